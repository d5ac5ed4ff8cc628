// Stand-in for the built-in UI.dll plug-in, which is not part of these sources. It does one thing:
// it listens for the "Questionaire" event and shows the question in the window through the plug-in
// API (a box registered as a UI zone, its text and two buttons), then calls the event's callback
// with true or false when a button is clicked.
using System;
using System.Drawing;

public class Plugin
{
    public static event Func<Tuple<string, object[]>, object> OnCommandExecuted;

    static readonly object gate = new object();
    static object[] question;

    static object Run(string command, params object[] parameters)
    {
        return OnCommandExecuted?.Invoke(Tuple.Create(command, parameters));
    }

    public static void Main()
    {
        Run("listenEvent", "Questionaire", (Action<object[]>)(args => { lock (gate) question = args; }));
        Run("onMouseLeft", (Action<bool>)(down => { if (down) Click(); }));
        Run("bindUILoop", (Action)Draw);
    }

    /// <summary>The box and its two buttons: left, top, right, bottom.</summary>
    static int[][] Layout()
    {
        int[] size = (int[])Run("getWindowData");
        int x = size[0] / 2, y = size[1] / 2;
        return new[]
        {
            new[] { x - 200, y - 90, x + 200, y + 90 },
            new[] { x - 180, y + 35, x - 20, y + 75 },
            new[] { x + 20, y + 35, x + 180, y + 75 }
        };
    }

    static void Rectangle(int[] box, Color color)
    {
        Run("drawElement", "Rectangle", box[0], box[1], box[2], box[3], true, color, 0);
    }

    static void Text(string text, int x, int y, float size)
    {
        Run("drawElement", "Text", text, x, y, size, Color.White, 5, "DejaVu Sans", true);
    }

    static void Draw()
    {
        object[] shown;
        lock (gate) shown = question;
        if (shown == null) return;
        int[][] layout = Layout();
        Rectangle(layout[0], Color.FromArgb(235, 40, 44, 52));
        Rectangle(layout[1], Color.FromArgb(255, 46, 125, 50));
        Rectangle(layout[2], Color.FromArgb(255, 150, 40, 40));
        Text((string)shown[0], (layout[0][0] + layout[0][2]) / 2, layout[0][1] + 22, 14f);
        Text((string)shown[1], (layout[0][0] + layout[0][2]) / 2, layout[0][1] + 70, 11f);
        Text((string)shown[2], (layout[1][0] + layout[1][2]) / 2, (layout[1][1] + layout[1][3]) / 2, 12f);
        Text((string)shown[3], (layout[2][0] + layout[2][2]) / 2, (layout[2][1] + layout[2][3]) / 2, 12f);
    }

    static bool Inside(int[] box, int x, int y)
    {
        return x > box[0] && x < box[2] && y > box[1] && y < box[3];
    }

    static void Click()
    {
        object[] shown;
        lock (gate) shown = question;
        if (shown == null) return;
        int[] mouse = (int[])Run("getMouseData");
        int[][] layout = Layout();
        bool yes = Inside(layout[1], mouse[0], mouse[1]);
        if (!yes && !Inside(layout[2], mouse[0], mouse[1])) return;
        lock (gate) question = null;
        ((Action<bool>)shown[4])(yes);
    }
}
