using System.Drawing;
using System.Globalization;
using System.Numerics;

namespace BrickPile
{
    /// <summary>
    /// Reads a .brk map as Program.buildMapString writes it. File axes have the third axis up;
    /// positions, sizes and rotations are turned into the editor's axes here.
    /// </summary>
    class BrkParser
    {
        static float num(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        static int channel(string text)
        {
            return (int)Math.Round(Math.Clamp(num(text) * 255, 0, 255));
        }

        public class BRICK
        {
            public string name = "Part";
            public string uid = null;
            public string shape = "cube";
            public string modelid = "";
            public Vector3 position;
            public Vector3 size;
            public Vector3 rotation;
            /// <summary>Alpha is the opacity: 255 opaque.</summary>
            public Color color;
            public bool collision = true;
            public bool locked = false;
            /// <summary>Range first (-1 for no light), then red, green and blue from 0 to 255.</summary>
            public float[] lightColor = { -1, 0, 0, 0 };
        }

        public class BRK
        {
            public class TEAM
            {
                public string name;
                public Color color;
            }

            public class GROUP
            {
                /// <summary>The whole ">GROUP" line: number, rotation, then the member UIDs.</summary>
                public string uids;
                public Vector3 rotation;
            }

            public Color AmbienceColor;
            public Color BaseplateColor;
            public Color SkyColor;
            public float BaseplateSize;
            public float SunIntensity;
            public List<BRICK> bricks = new List<BRICK>();
            public List<TEAM> teams = new List<TEAM>();
            public List<GROUP> groups = new List<GROUP>();

            private Vector3? cameraPosition;
            private Vector3? sunDirection;
            /// <summary>Null when the map has no camera line.</summary>
            public Vector3? CameraLookAt;
            /// <summary>Throws when the map has no camera line.</summary>
            public Vector3 CameraPosition => cameraPosition.Value;
            /// <summary>Throws when the map has no camera line.</summary>
            public Vector3 SunDirection => sunDirection.Value;

            public BRK(string path)
            {
                string[] lines = File.ReadAllText(path).Replace("\r", "").Split('\n');
                string[] ambience = lines[2].Split(' ');
                AmbienceColor = Color.FromArgb(channel(ambience[2]), channel(ambience[1]), channel(ambience[0]));
                string[] baseplate = lines[3].Split(' ');
                BaseplateColor = Color.FromArgb(channel(baseplate[3]), channel(baseplate[2]), channel(baseplate[1]), channel(baseplate[0]));
                string[] sky = lines[4].Split(' ');
                SkyColor = Color.FromArgb(channel(sky[0]), channel(sky[1]), channel(sky[2]));
                BaseplateSize = num(lines[5]);
                SunIntensity = num(lines[6]);

                BRICK brick = null;
                TEAM team = null;
                for (int i = 7; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line == "")
                    {
                        continue;
                    }
                    if (line.StartsWith("+"))
                    {
                        string[] parts = line.Split(' ');
                        string rest = line.Substring(parts[0].Length).Trim();
                        if (parts[0] == "+COLOR" && team != null)
                        {
                            team.color = Color.FromArgb(channel(parts[1]), channel(parts[2]), channel(parts[3]));
                        }
                        else if (brick == null)
                        {
                            continue;
                        }
                        else if (parts[0] == "+NAME")
                        {
                            brick.name = rest;
                        }
                        else if (parts[0] == "+UID")
                        {
                            brick.uid = rest;
                        }
                        else if (parts[0] == "+ROT")
                        {
                            if (parts.Length > 3)
                            {
                                brick.rotation = new Vector3(num(parts[1]), num(parts[3]), num(parts[2]));
                            }
                            else
                            {
                                float rotation = num(parts[1]);
                                brick.rotation = new Vector3(0, Math.IEEERemainder(rotation, 90) != 0 ? rotation + 90 : 0, 0);
                            }
                        }
                        else if (parts[0] == "+NOCOLLISION")
                        {
                            brick.collision = false;
                        }
                        else if (parts[0] == "+LOCKED")
                        {
                            brick.locked = true;
                        }
                        else if (parts[0] == "+SHAPE")
                        {
                            brick.shape = rest;
                        }
                        else if (parts[0] == "+MODEL")
                        {
                            brick.modelid = rest;
                        }
                        else if (parts[0] == "+LIGHT")
                        {
                            brick.lightColor = new float[] { num(parts[4]), channel(parts[1]), channel(parts[2]), channel(parts[3]) };
                        }
                    }
                    else if (line.StartsWith(">TEAM "))
                    {
                        brick = null;
                        team = new TEAM() { name = line.Substring(6), color = Color.White };
                        teams.Add(team);
                    }
                    else if (line.StartsWith(">GROUP "))
                    {
                        brick = null;
                        team = null;
                        string[] parts = line.Split(' ');
                        groups.Add(new GROUP() { uids = line, rotation = new Vector3(num(parts[2]), num(parts[3]), num(parts[4])) });
                    }
                    else if (line.StartsWith(">CAM "))
                    {
                        brick = null;
                        team = null;
                        string[] parts = line.Split(' ');
                        int n = parts.Length - 9;
                        cameraPosition = new Vector3(num(parts[n]), num(parts[n + 1]), num(parts[n + 2]));
                        CameraLookAt = new Vector3(num(parts[n + 3]), num(parts[n + 4]), num(parts[n + 5]));
                        sunDirection = new Vector3(num(parts[n + 6]), num(parts[n + 7]), num(parts[n + 8]));
                    }
                    else if (!line.StartsWith(">"))
                    {
                        team = null;
                        string[] parts = line.Split(' ');
                        float x = num(parts[0]), y = num(parts[1]), z = num(parts[2]);
                        float sx = num(parts[3]), sy = num(parts[4]), sz = num(parts[5]);
                        brick = new BRICK()
                        {
                            position = new Vector3(x + sx / 2, z + sz / 2, y + sy / 2),
                            size = new Vector3(sx, sz, sy),
                            color = Color.FromArgb(channel(parts[9]), channel(parts[6]), channel(parts[7]), channel(parts[8]))
                        };
                        bricks.Add(brick);
                    }
                }
            }
        }
    }
}
