using System.Collections;
using System.Drawing;
using System.Numerics;

namespace OpenGLBrickPile.global.Section.Services
{
    /// <summary>
    /// Undo and redo. "History" holds the changes made, newest last; "Future" the ones undone.
    /// </summary>
    class HistoryService
    {
        class Entry
        {
            public List<int> uids;
            public string kind;
            public List<object> oldValues;
            public List<object> newValues;
        }

        static readonly Dictionary<string, List<Entry>> stacks = new Dictionary<string, List<Entry>>()
        {
            { "History", new List<Entry>() },
            { "Future", new List<Entry>() }
        };

        /// <summary>
        /// Records a change of the bricks in uids (an int or a List&lt;int&gt;). The lists are
        /// copied, since callers go on to clear or reuse theirs. Whatever could be redone is dropped.
        /// </summary>
        public static void writeHistory(string stack, object uids, string kind, IList oldValues = null, IList newValues = null)
        {
            stacks[stack].Add(new Entry()
            {
                uids = uids is int uid ? new List<int>() { uid } : new List<int>((List<int>)uids),
                kind = kind,
                oldValues = oldValues?.Cast<object>().ToList(),
                newValues = newValues?.Cast<object>().ToList()
            });
            stacks["Future"].Clear();
            Program.changed = true;
        }

        /// <summary>Undoes the newest change and moves it onto the given stack.</summary>
        public static void rewind(string stack)
        {
            step(stacks["History"], stacks[stack], true);
        }

        /// <summary>Redoes the newest undone change.</summary>
        public static void wind()
        {
            step(stacks["Future"], stacks["History"], false);
        }

        static void step(List<Entry> from, List<Entry> to, bool undo)
        {
            if (from.Count == 0)
            {
                return;
            }
            Entry entry = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            apply(entry, undo);
            to.Add(entry);
        }

        public static void clearHistoryService()
        {
            stacks["History"].Clear();
            stacks["Future"].Clear();
        }

        static void apply(Entry entry, bool undo)
        {
            List<object> values = undo ? entry.oldValues : entry.newValues;
            if (entry.kind == "create" || entry.kind == "delete")
            {
                if ((entry.kind == "create") == undo)
                {
                    Cube.deleteCube(entry.uids);
                }
                else
                {
                    Cube.undeleteCube(entry.uids);
                }
            }
            else if (entry.kind == "colorPicker")
            {
                // Four floats a brick: red, green, blue (0..255) and transparency.
                List<Color> colors = new List<Color>();
                List<float> transparencies = new List<float>();
                for (int i = 0; i < entry.uids.Count; i++)
                {
                    colors.Add(Color.FromArgb((int)Convert.ToSingle(values[i * 4]), (int)Convert.ToSingle(values[i * 4 + 1]), (int)Convert.ToSingle(values[i * 4 + 2])));
                    transparencies.Add(Convert.ToSingle(values[i * 4 + 3]));
                }
                Cube.setColor(entry.uids, colors);
                Cube.setTransparency(entry.uids, transparencies);
            }
            else if (entry.kind == "matrixOffset")
            {
                // Centre, origin scale, position offset, scale offset, rotation offset, group ids.
                Cube.matrixOffset(entry.uids, (Vector3)values[0], (Vector3)values[1], (Vector3)values[2], (Vector3)values[3], (Vector3)values[4], true, (string)values[5]);
            }
        }
    }
}
