/*
 * Keeps a static list of teams, each a name and RGB colour, where a team's list index serves as
 * its UID. instanceTeam proposes the next index with default values, and addTeam appends the team
 * and sets Program.changed and Program.setfps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenGLBrickPile
{
    class Teams
    {
        public struct teamTemplate
        {
            public string Name;
            public byte R;
            public byte G;
            public byte B;
        }
        private static readonly teamTemplate defaultTeam = new teamTemplate { Name = "New Team", R = 200, G = 200, B = 200 };
        public static List<teamTemplate> TeamObjects = new List<teamTemplate>();

        public static void reset()
        {
            TeamObjects.Clear();
            TeamObjects.TrimExcess();
        }

        /// <summary>
        /// Returns the next free index with the default team but does not add it to the list.
        /// </summary>
        public static (int index, teamTemplate team) instanceTeam()
        {
            // Count is the index the team will receive once passed to addTeam.
            return (TeamObjects.Count, defaultTeam);
        }

        public static int findTeamUIDByName(string teamname)
        {
            int iter = 0;
            foreach (teamTemplate team in TeamObjects)
            {
                // The first match wins, so duplicate names resolve to the earliest team; ==
                // compares ordinally and case-sensitively.
                if (team.Name == teamname) { return iter; }
                iter += 1;
            }
            return -1;
        }

        public static void setTeam(int teamUID, teamTemplate team)
        {
            // teamUID must lie in 0..Count-1, or the indexer throws ArgumentOutOfRangeException.
            Teams.TeamObjects[teamUID] = team;
        }

        public static void addTeam(teamTemplate team)
        {
            Teams.TeamObjects.Add(team);
            Program.changed = true;
            Program.setfps = true;
        }
    }
}
