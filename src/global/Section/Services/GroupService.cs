using System.Numerics;

namespace OpenGLBrickPile.global.Section.Services
{
    /// <summary>
    /// Groups of bricks. ObjectGroups and GroupRotations are parallel lists indexed by group id;
    /// an emptied group keeps its slot, so ids stay valid.
    /// </summary>
    class GroupService
    {
        public static List<List<int>> ObjectGroups = new List<List<int>>();
        public static List<Vector3> GroupRotations = new List<Vector3>();

        /// <summary>Makes a new group of these bricks, taking them out of any other group.</summary>
        public static void groupSpecific(List<int> uids, Vector3 rotation)
        {
            int groupId = ObjectGroups.Count;
            foreach (List<int> group in ObjectGroups)
            {
                group.RemoveAll(uids.Contains);
            }
            ObjectGroups.Add(new List<int>(uids));
            GroupRotations.Add(rotation);
            setGroupId(uids, groupId);
            PluginService.runEvent("onGrouped", uids.ToArray());
        }

        public static int getGroupId(int uid)
        {
            return ObjectGroups.FindIndex(group => group.Contains(uid));
        }

        /// <summary>Selects the brick's whole group, when it has one.</summary>
        public static bool selectGroupIfExist(int uid, bool pseudoCtrl = false)
        {
            int groupId = getGroupId(uid);
            if (groupId == -1)
            {
                return false;
            }
            Cube.selectCube(new List<int>(ObjectGroups[groupId]), groupId, pseudoCtrl);
            Program.AgroupIsSelected = true;
            return true;
        }

        public static void groupSelected()
        {
            if (Cube.SelectedCubeUIDS.Count < 2)
            {
                return;
            }
            List<int> uids = new List<int>(Cube.SelectedCubeUIDS);
            groupSpecific(uids, Vector3.Zero);
            Cube.unselectObjects();
            selectGroupIfExist(uids[0]);
        }

        public static void ungroupSelected()
        {
            foreach (int uid in Cube.SelectedCubeUIDS)
            {
                int groupId = getGroupId(uid);
                if (groupId != -1)
                {
                    List<int> members = new List<int>(ObjectGroups[groupId]);
                    ObjectGroups[groupId].Clear();
                    setGroupId(members, -1);
                    PluginService.runEvent("onUngrouped", members.ToArray());
                }
            }
            Cube.groupsSelected.Clear();
            Program.AgroupIsSelected = false;
        }

        static void setGroupId(List<int> uids, int groupId)
        {
            foreach (int uid in uids)
            {
                Cube.cubeTemplate cube = Cube.getList()[uid];
                cube.GROUPID = groupId;
                Cube.setCube(uid, cube, false);
            }
        }
    }
}
