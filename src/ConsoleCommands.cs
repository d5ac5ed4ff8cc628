/*
 * Turns typed or bound slash commands into editor actions. runCommand lowercases the text, takes
 * the word after the first slash as the command name, and looks it up first in the built-in
 * Commands table and then in PluginCommands. Each handler gets both the lowercased and the raw
 * text, so arguments such as names and ids can keep their casing. Handlers change shared editor
 * state through Program, Cube, ToolService, HistoryService, Teams and the other services, and the
 * scene-color and baseplate commands hand part of their work to Program.QueueMainThreadAction.
 * Bound keys do nothing until initializeCommands has loaded the saved KeyBinds list that runKey
 * replays on Ctrl plus a digit.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Colorful;
using Newtonsoft.Json.Linq;
using OpenGL;
using OpenGLBrickPile.global.Section.Api;
using OpenGLBrickPile.global.Section.Services;
using SDL2;
using TinyDialogsNet;
using static OpenGLBrickPile.Cube;
using static OpenGLBrickPile.Teams;
using Console = System.Console;
using Vector3 = System.Numerics.Vector3;

namespace OpenGLBrickPile
{
    /// <summary>
    /// All of its state is static: the bind list, its load flag and both command tables are shared
    /// by every caller in the process.
    /// </summary>
    public static class ConsoleCommands
    {
        /// <summary>
        /// Clears the console and reprints the welcome banner with the key and mouse reference,
        /// ending with the line that marks where command output starts. The /clear command calls
        /// it, so the banner survives a clear.
        /// </summary>
        public static void clearConsole()
        {
            Console.Clear();
            Console.WriteLine("Welcome to BrickPile! This is a 3D buildmaker for brk files.\n\n----FUNCTIONS----");
            Console.WriteLine(
                "[W/A/S/D/E/Q]: Movement,\n[Space]: Speed Up,\n[Left Shift]: Micro Speed,\n[Scroll Wheel]: Zoom In/Out,\n[Middle Click]: Pan Move,\n[Middle Click + Scroll Wheel]: Adjust Camera Speed,\n[Left/Right Click]: Select/Drag Rotate Camera,\n[ALT + Left Click]: Select through models,\n[CTRL + Left Click]: Select multiple objects,\n[CTRL + E]: Load Map BRK,\n[Drag BRK]: Load Model BRK\n[CTRL + S]: Save BRK,\n[CTRL + SHIFT + S]: Export BRK,\n[CTRL + B]: Create Brick,\n[CTRL + C/D/V]: Copy/Duplicate/Paste Parts/Groups\n[Delete]: Delete Brick,\n[Tab]: Switch to Console,\n[F11]: Fullscreen,\n[L]: Close/Open Simple Mode,\n[R]: Rotate Sun (Adapts to Camera Direction),\n[V]: Enable/Disable V-SYNC (Locks Fps At 60, depends on screen hertz.)\n[F]: Focus on Part (Teleports near part and looks at it)\n[C]: Cinematic on Part\n[1/2/3/4]: Move/Scale/Rotate/Color Tools,\n[CTRL + Z/Y]: Undo/Redo\n\nType /help for commands");
            Console.WriteLine("\n----Console Start----");
        }

        /// <summary>
        /// Brings the console window to the front with two native calls: GetConsoleWindow supplies
        /// the handle and SetForegroundWindow activates it.
        /// </summary>
        public static void setConsoleOnTop()
        {
            NativeMethods.SetForegroundWindow(NativeMethods.GetConsoleWindow());
        }

        /// <summary>
        /// Command strings bound to Ctrl plus a digit; the entry at position i runs on Ctrl+(i+1).
        /// bindKey caps the list at nine entries so the digits 1 to 9 cover it, and every change is
        /// written back through saveKeys.
        /// </summary>
        static List<string> KeyBinds = new List<string>();
        /// <summary>
        /// Set on the first loadKeys call so the stored list is read only once, however many times
        /// initializeCommands runs.
        /// </summary>
        static bool loadedkeys = false;

        /// <summary>
        /// Acts only when Left Ctrl is held and the key name parses as an integer. The digit picks
        /// the bind at digit-1, so Ctrl+1 runs the first entry.
        /// </summary>
        public static void runKey(string keyName)
        {
            if (KeyboardService.isKeyDown("Left Ctrl") && int.TryParse(keyName, out int digit) )
            {
                // Ctrl+0 gives index -1, and a digit past the list's end gives an index beyond it;
                // both throw and are dropped here, so unbound digits do nothing.
                try
                {
                    runCommand(KeyBinds[digit-1]);
                    // Left Ctrl is marked up in the key service once the bound command returns, so
                    // it no longer reads as held after the replay.
                    KeyboardService.setKeyUp("Left Ctrl");
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Stores the whole list under the "KeyBinds" key; loadKeys reads the same key back.
        /// </summary>
        static void saveKeys()
        {
            DataStoreService.saveKey("KeyBinds", KeyBinds);
        }

        /// <summary>
        /// Reads the saved binds once. When nothing is stored under the key, KeyBinds keeps its
        /// current contents.
        /// </summary>
        static void loadKeys()
        {
            if (!loadedkeys)
            {
                loadedkeys = true;
                // The stored value is expected to come back as a JSON array, which is converted to
                // a list of strings below.
                JArray data = (JArray)DataStoreService.loadKey("KeyBinds");
                if (data != null)
                {
                    KeyBinds = data.ToObject<List<string>>();
                }
            }
        }

        /// <summary>
        /// Appends a bind and persists it. The returned message doubles as the result: success
        /// starts with "S" and failure with "F", which the /bindkey handler tests to pick the
        /// message color. Example: with three binds stored, the new one becomes entry four and the
        /// message ends with "Ctrl + 4".
        /// </summary>
        static string bindKey(string command)
        {
            if (KeyBinds.Count < 9)
            {
                KeyBinds.Add(command);
                saveKeys();
                return "Sucesfully binded command (" + command + ") -> Ctrl + " + KeyBinds.Count;
            }
            else
            {
                return "Failed to bind command";
            }
            
        }

        

        /// <summary>
        /// Dispatches one line of input. Handlers get the lowercased text as their first argument
        /// and the original text as the second. Any exception from a built-in handler is caught
        /// here and dropped without output; only plugin failures print their message.
        /// </summary>
        public static void runCommand(string commandName)
        {
            bool plugin = false;
            try
            {
                string raw = commandName;
                commandName = commandName.ToLower();
                // The name sits between the first and second slash of the first word. Example:
                // "/WriteTeam Red 255 0 0" becomes "/writeteam red 255 0 0", its first word
                // "/writeteam" splits into "" and "writeteam", and index 1 is the name. Text with
                // no slash in its first word throws at index 1 and ends silently in the catch.
                string command = commandName.Split(" ")[0].Split("/")[1];
                // Built-in names are checked before plugin names, so a plugin command that shares
                // a built-in's name never runs from here. Table keys must be lowercase to match.
                if (Commands.ContainsKey(command))
                {
                    // The lowercased text is published before the handler runs, so the handler and
                    // anything it calls can read the current command.
                    Program.commandWritten = commandName;
                    Commands[command](commandName, raw);
                }
                else if(PluginCommands.ContainsKey(command))
                {
                    // Marks that a failure from here on comes from plugin code, so the catch
                    // prints its message. Index 1 of the plugin entry holds the handler.
                    plugin = true;
                    Program.commandWritten = commandName;
                    ((Action<string, string>)PluginCommands[command][1])(commandName, raw);
                }
                else
                {
                    // Only text that begins with a slash gets the error; something like "a/b" with
                    // an unknown name is ignored without output.
                    if(commandName.StartsWith("/"))
                    {
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        Console.WriteLine("Invalid Command");
                        Console.ResetColor();
                    }
                }
            }catch(Exception e){
                // Built-in failures, including parse errors from handlers without their own catch,
                // produce no output.
                if(plugin)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Loads key binds, then reads one console line on a thread-pool task and returns it, so
        /// the caller can await input without blocking its own loop. Each call reads exactly one
        /// line.
        /// </summary>
        public static Task<string> initializeCommands()
        {
            loadKeys();
            var inputTask = Task.Run(async () => Console.ReadLine());
            return inputTask;
        }
        /// <summary>
        /// Built-in commands keyed by lowercase name. Handlers that must keep casing, such as
        /// /name, /loadmodel, /bindkey and the team commands, split the raw line; most others read
        /// the lowercased one.
        /// </summary>
        public static Dictionary<string, Action<string, string>> Commands = new Dictionary<string, Action<string, string>>()
        {

            {
                "help", delegate(string command, string rawCommand)
                {
                    Console.WriteLine("         ---More Features---");
                    Console.WriteLine("    (If you don't understand one of the features below, dm creator to explain it to you)");
                    Console.WriteLine("    Example Usage Of A Command -> /writeTeam Brick_Hillians 255 127 0 -> underscores are replaced by space");
                    Console.WriteLine(
                        "\n    /transparency [Amount] -> Sets transparency of selected object(s)\n    /color [R G B] -> Sets specific color for selected object (i'm recommending color tool though)\n    /collision [true/false] or [Empty] -> Sets collision of selected object(s) true or false\n    /locked [true/false]  or [Empty] -> Sets selected object(s) Locked or Unlocked\n    /studsnap [Amount] -> Sets object stud snapping\n    /anglesnap [Angle] -> Sets object rotation snapping\n    /loadmodel [ID] -> Creates a model from SandPile Toolbox\n    /toolboxweb -> Opens the SandPile Toolbox\n    /clear -> Clears the console\n    /clearMap -> Loads a blank baseplate map\n    /fieldofview [Angle]-> Sets the FOV (Default:85)\n    /skycolor [R G B] -> Sky coloring\n    /ambiencecolor [R G B] -> Ambience coloring\n    /baseplatecolor [R G B] -> Baseplate coloring\n    /baseplatesize [Amount] -> Baseplate sizing (Recommended: 100 studs)\n    /setLight [Range/Empty] -> Sets selected brick as a light brick (lights only functions in play-test)\n    /createshape [cube,sphere,cylinder,wedge,slope,spawnpoint,dome] -> Creates a new brick with shape\n    /sunintensity [Amount] -> Sets sun intensity (Default: 450 studs)\n    /team -> Shows you the existing teams\n    /writeTeam [NAME R G B] -> Overwrites an existing team or creates if non existant\n    /deleteTeam [NAME] -> Deletes a specific team from current map data\n    /clearTeam -> Clears teams from current map data\n    /bindKey [/commandName arguments] -> Assigns a command to one of the numeration keys(1/2.../9) in your keyboard\n    /key -> Writes binded key commands\n    /clearKey -> Clears all assigned commands\n    /play [Optional Client Amount] -> Save changes & Play-test your map (Adapts to any Node-Hill-S)\n    Type /help2 to see plugin related functions");
                    Console.WriteLine("         ~~~Plugin Features~~~");
                    // Plugin entries are listed after the built-in text; element 0 of each entry
                    // is printed as its usage text.
                    foreach(KeyValuePair<string, object[]> pluginCommand in PluginCommands)
                    {
                        Console.WriteLine("    /" + pluginCommand.Key + " " + pluginCommand.Value[0]);
                    }
                }
            },
            {
                "help2", delegate(string command, string rawCommand)
                {
                    Console.WriteLine(
                        "\n         ~ Functions made for Plugin Enviorments ~\n    /openfile -> Opens a brk file\n    /savefile -> Saves the map as brk file\n    /savefileas -> Saves the map as new brk file\n    /saveasraw -> Saves the map as new brk file but without groups and uids\n    /export -> Exports map as node-hill-s\n    /undo -> Undo the changes you've made\n    /redo -> Redo the changes you've undone\n    /tool [move, scale, rotate, color] -> Selects current tool\n    /cut -> Copies and deletes selected bricks\n    /copy -> Copies selected bricks\n    /paste -> Pastes copied bricks\n    /duplicate -> Duplicates selected bricks\n    /delete -> Deletes selected bricks\n    /group -> Groups selected bricks\n    /ungroup -> Ungroups selected bricks\n    /rotatesun -> Camera direction becomes the sun direction (run again to disable)\n    /togglelighting -> Switches Lights On/Off\n    /togglevsync -> Switches VSYNC On/Off\n    /togglefocus -> Switches Player Inputs On/Off\n    /togglestuds -> Switches Stud Visuals On/Off\n    /vboupdate [true/false] -> Enables/Disables updating vertices of cubes\n    /console -> Opens console");
                }
            },
            {
                "template", delegate(string command, string rawCommand)
                {
                    // savable is cleared because the template comes from the program folder;
                    // /export saves first only when savable is set, and /openfile sets it after
                    // loading a user's file.
                    Program.savable = false;
                    Program.loadMap(Program.exePath + "Template.brk");
                }
            },
            {
                "selectionbox", delegate(string command, string rawCommand)
                {
                    try
                    {
                        // Holding Left Ctrl adds to the current selection; otherwise the previous
                        // selection is cleared first. The clear happens before the arguments are
                        // parsed, so a malformed box still empties the selection.
                        if (!KeyboardService.isKeyDown("Left Ctrl"))
                        {
                            unselectObjects();
                        }
                        // Arguments are two screen corners, x y x2 y2, as integers.
                        string[] args = command.Split(" ");
                        int x = int.Parse(args[1]);
                        int y = int.Parse(args[2]);
                        int x2 = int.Parse(args[3]);
                        int y2 = int.Parse(args[4]);
                        // The swaps order the corners so x is the smaller and y the larger of each
                        // pair, whichever way the box was dragged. Example: a drag from (300,100)
                        // to (100,400) becomes x=100, x2=300, y=400, y2=100. The frustum normals
                        // below depend on this fixed winding.
                        if (y < y2)
                        {
                            int tmp = y2;
                            y2 = y;
                            y = tmp;
                        }
                        if (x > x2)
                        {
                            int tmp = x2;
                            x2 = x;
                            x = tmp;
                        }
                        // Each corner is turned into a world-space direction from the camera;
                        // checkIfInFrustum builds its side planes from these four rays.
                        cameraData cameraData = new cameraData();
                        cameraData.cameraPosition = Program.CameraPosition;
                        cameraData.topLeftDir = Program.pointToRealWorld(x, y);
                        cameraData.topRightDir = Program.pointToRealWorld(x2, y);
                        cameraData.bottomRightDir = Program.pointToRealWorld(x2, y2);
                        cameraData.bottomLeftDir = Program.pointToRealWorld(x, y2);
                        
                        List<cubeTemplate> cubeList = getList();
                        List<int> selected = new List<int>();
                        // cubeId counts list positions and is what selectCube receives, so it must
                        // advance for every cube, selected or not.
                        int cubeId = 0;
                        
                        // Group ids already handled, so a group is selected once however many of
                        // its members fall inside the box.
                        List<int> groupsScouted = new List<int>();
                        // With Left Alt held, every cube inside the box is added on its own:
                        // locked cubes are included and group membership is ignored.
                        if (KeyboardService.isKeyDown("Left Alt"))
                        {
                            foreach (cubeTemplate cube in cubeList)
                            {
                                // Position 0 is skipped in both paths; it is the same index the
                                // baseplate commands resize and recolor.
                                if (cubeId != 0)
                                {
                                    Vector3 cubePos = new Vector3(cube.Xpos, cube.Ypos, cube.Zpos);

                                    if (checkIfInFrustum(cubePos, ref cameraData))
                                    {
                                        selected.Add(cubeId);
                                    }
                                }
                                cubeId++;
                            }
                        }
                        else
                        {
                            foreach (cubeTemplate cube in cubeList)
                            {
                                // Without Alt, locked cubes and members of groups already selected
                                // during this scan are passed over. Only the cube's position point
                                // is tested, so a cube whose point lies outside the box is not
                                // picked even if part of it is inside.
                                if (cubeId != 0 && !groupsScouted.Contains(cube.GROUPID) && cube.Locked == false)
                                {
                                    Vector3 cubePos = new Vector3(cube.Xpos, cube.Ypos, cube.Zpos);

                                    if (checkIfInFrustum(cubePos, ref cameraData))
                                    {
                                        if (cube.GROUPID != -1)
                                        {
                                            // When selectGroupIfExist reports a group selection,
                                            // the group id is remembered; when it reports none,
                                            // the cube is added singly like an ungrouped one.
                                            if(!GroupService.selectGroupIfExist(cubeId, true))
                                            {
                                                selected.Add(cubeId);
                                            } else
                                            {
                                                groupsScouted.Add(cube.GROUPID);
                                            }
                                        }
                                        else
                                        {
                                            selected.Add(cubeId);
                                        }
                                    }
                                }
                                cubeId++;
                            }
                        }
                        // All singly chosen cubes are selected in one call after the scan; group
                        // selections have already been made inside the loop.
                        selectCube(selected,-1, true);
                        // The flag is set only if at least one group was selected through the box.
                        if(groupsScouted.Count > 0)
                        {
                            Program.AgroupIsSelected = true;
                        }

                    }
                    catch
                    {

                    }
                }
            },
            {
                "console", delegate(string command, string rawCommand)
                {
                    // Restores the console window's normal size and position and gives it focus,
                    // using the handle kept in Program.
                    NativeMethods.ShowWindow(Program.consoleWindowHandle, NativeMethods.ShowWindowCommands.Restore);
                    NativeMethods.SetForegroundWindow(Program.consoleWindowHandle);

                }
            },
            {
                "openfile", delegate(string command, string rawCommand)
                {
                    string[] filters  = { "*.brk" };

                    string res =TinyFileDialogs.openFile("Open .brk File", "", filters,"BRK Files",false);
                    // The map loads only when the dialog returns a path that is neither null,
                    // empty nor a single space.
                    if (res != "" && res  != " " && !string.IsNullOrEmpty(res))
                    {
                        Program.loadMap(res);
                        // savable is set after loading, so /export runs a plain save before its
                        // export prompt.
                        Program.savable = true;
                    }
                }
            },
            {
                "checkupdate", delegate(string command, string rawCommand)
                {
                    // The check runs on a thread-pool task so the network request does not hold up
                    // the caller. When API.IsWifiConnected reports no connection, it does nothing.
                    Task.Run(async () =>
                    {
                        if (API.IsWifiConnected())
                        {
                            const string url =
                            "https://raw.githubusercontent.com/torriVo/brickpile-build/main/updates";
                            string Version = "";
                            try
                            {
                                Version = File.ReadAllText(Program.exePath +
                                                           "/updates");
                            }
                            catch
                            {
                                
                            }
                      
                            using var client = new HttpClient();
                           string response = await client.GetStringAsync(url);
                            
                           // An unreadable or empty local file counts as out of date. Any
                           // difference in text, even whitespace, also triggers the updater,
                           // a Windows program started through cmd.exe.
                           if ((Version != response || Version == "") && OperatingSystem.IsWindows())
                            {
                                ProcessStartInfo startInfo = new ProcessStartInfo
                                {
                                    FileName = "cmd.exe",
                                    Arguments = "/c \"" + Program.exePath + "/AutoUpdater.exe\"",
                                    WorkingDirectory = Program.exePath,
                                    CreateNoWindow = false
                                    ,UseShellExecute = true
                                };

                                // Start the process
                                Process.Start(startInfo);
                                // SDL is shut down and the process exits right after the updater
                                // starts, so the editor does not keep running alongside it.
                                SDL.SDL_Quit();
                                System.Environment.Exit(0); 
                            }
                        }
                    });
                }
            },
            {
                "savefile", delegate(string command, string rawCommand)
                {
                    // Going by /help2, the first flag asks for a new file and the second drops
                    // groups and uids; this is the plain save with both off.
                    Program.exportMap(false,false);
                }
            },
            {
                "savefileas", delegate(string command, string rawCommand)
                {
                    // New file, with groups and uids kept.
                    Program.exportMap(true,false);
                }
            },
            {
                "saveasraw", delegate(string command, string rawCommand)
                {
                    // New file, without groups and uids.
                    Program.exportMap(true,true);

                }
            },
            {
                "export", delegate(string command, string rawCommand)
                {
                    // A savable map is saved first, whatever the answer to the prompt below.
                    if (Program.savable)
                    {
                        Program.exportMap(false,false);
                    }
                    // The prompt is raised as a plugin event carrying a title, a message, two
                    // button labels and a callback; the node hill export runs only when the
                    // callback gets true.
                    PluginService.fireEvent("Questionaire","Exporting Map","Do you want to export\nthis map as a node hill\nfile?", "Yes", "Cancel", new Action<bool>((success)=>
                    {
                        if (success)
                        {
                            Program.exportNodeHill();
                        }
                    }) );
                }
            },
            {
                "undo", delegate(string command, string rawCommand)
                {
                    // The selection is copied before it is cleared and the history step applied,
                    // then the same ids are selected again.
                    List<int> selection = new List<int>(Cube.SelectedCubeUIDS);
                    Cube.unselectObjects();
                    HistoryService.rewind("Future");
                    Cube.selectCube(selection);
                }
            },
            {
                "redo", delegate(string command, string rawCommand)
                {
                    // Same pattern as /undo, with HistoryService.wind applying the step.
                    List<int> selection = new List<int>(Cube.SelectedCubeUIDS);
                    Cube.unselectObjects();
                    HistoryService.wind();
                    Cube.selectCube(selection);
                }
            },
            {
                "vboupdate", delegate(string command, string rawCommand)
                {
                    try
                    {
                        string[] args = rawCommand.Split(" ");
                        // Only "true", in any casing, enables VBO updates. Any other word, or no
                        // argument at all through the catch, disables them; "/vboupdate yes" turns
                        // them off.
                        if (args[1].ToLower() == "true")
                        {
                            Program.updateVbo = true;
                        }
                        else if (args[1].ToLower() == "false")
                        {
                            Program.updateVbo = false;
                            
                        }
                        else
                        {
                            Program.updateVbo = false;
                        }

                    }
                    catch
                    {
                        Program.updateVbo =  false;
                    }
                }
            },
            {
                "tool", delegate(string command, string rawCommand)
                {
                    string[] args = command.Split(" ");
                    // The tool word comes from the lowercased line and must match exactly; the
                    // tests are independent ifs, and an unknown word changes nothing. The move,
                    // scale and rotate tools also record their name in lastTool.
                    if(args[1] == "move")
                    {
                        ToolService.selectTool("Positioner");
                        ToolService.lastTool = "Positioner";
                    }
                    if(args[1] == "scale")
                    {
                        ToolService.selectTool("Scaler");
                        ToolService.lastTool = "Scaler";
                        // With more than one object selected, switching to the scaler clears the
                        // selection and selects the same ids again.
                        if(Cube.SelectedCubeUIDS.Count > 1)
                        {
                            List<int> selection = new List<int>(Cube.SelectedCubeUIDS);
                            Cube.unselectObjects();
                            Cube.selectCube(selection);
                        }
                    }
                    if(args[1] == "rotate")
                    {
                        ToolService.selectTool("Rotator");
                        ToolService.lastTool = "Rotator";
                    }
                    if(args[1] == "color")
                    {
                        // The color tool goes through ColorPickerService and leaves lastTool as it
                        // was.
                        ColorPickerService.ColorInteractionWS();
                    }
                }
            },
            {
                "cut", delegate(string command, string rawCommand)
                {
                    // cut and copy share copySelected; the flag true is the one /help2 describes
                    // as copying and deleting.
                    Cube.copySelected(true);
                }
            },
            {
                "copy", delegate(string command, string rawCommand)
                {
                    Cube.copySelected(false);
                }
            },
            {
                "duplicate", delegate(string command, string rawCommand)
                {
                    Cube.duplicateSelected();
                }
            },
            {
                "paste", delegate(string command, string rawCommand)
                {
                    Cube.pasteSelected();
                }
            },
            {
                "delete", delegate(string command, string rawCommand)
                {
                    Cube.deleteSelected();
                }
            },
            {
                "group", delegate(string command, string rawCommand)
                {
                    GroupService.groupSelected();
                }
            },
            {
                "ungroup", delegate(string command, string rawCommand)
                {
                    GroupService.ungroupSelected();
                }
            },
            {
                "rotatesun", delegate(string command, string rawCommand)
                {
                    Program.KeyR = !Program.KeyR;
                }
            },
            {
                "togglelighting", delegate(string command, string rawCommand)
                {
                    Program.lighting = !Program.lighting;
                }
            },
            {
                "togglevsync", delegate(string command, string rawCommand)
                {
                    Program.VSYNC();
                }
            },
            {
                "togglestuds", delegate(string command, string rawCommand)
                {
                    Program.studs = !Program.studs;
                }
            },
            {"togglespecular",
                new Action<string, string>((command, rawCommand) =>
                {
                    Program.specularLighting =  !Program.specularLighting;
                })
            },
            {
                "togglefocus", delegate(string command, string rawCommand)
                {
                    // A trailing space is added so args[1] always exists. Example: "/togglefocus"
                    // becomes "/togglefocus " and splits into the name and an empty string, which
                    // falls to the toggle; "/togglefocus true" sets the value outright.
                    string[] args = (command + " ").Split(" ");
                    if (args[1] == "true")
                    {
                        Program.focused = true;
                    }
                    else if (args[1] == "false")
                    {
                        Program.focused = false;
                    }
                    else
                    {
                        Program.focused = !Program.focused;
                    }
                }
            },
            {
                "clear", delegate(string command, string rawCommand)
                {
                    clearConsole();
                }
            },
            {
                "clearmap", delegate(string command, string rawCommand)
                {
                    // Like /template, this loads a map from the program folder, here a blank one,
                    // and clears savable first.
                    Program.savable = false;
                    Program.loadMap(Program.exePath + "blankMap.brk");
                }
            },
            {
                "collision", delegate(string command, string rawCommand)
                {
                    try
                    {
                        string[] args = rawCommand.Split(" ");
                        // Only "true", in any casing, turns collision on. Any other word turns it
                        // off, and so does a missing argument, which throws at args[1] and lands
                        // in the catch; "/collision" alone disables collision on the selection.
                        if (args[1].ToLower() == "true")
                        {
                            setCollision(Cube.SelectedCubeUIDS, true);
                            Console.WriteLine("Have set collision of objects true");
                        }
                        else if (args[1].ToLower() == "false")
                        {
                            setCollision(Cube.SelectedCubeUIDS, false);
                            Console.WriteLine("Have set collision of objects false");
                        }
                        else
                        {
                            setCollision(Cube.SelectedCubeUIDS, false);
                            Console.WriteLine("Have set collision of objects false");
                        }

                    }
                    catch
                    {
                        setCollision(Cube.SelectedCubeUIDS, false);
                        Console.WriteLine("Have set collision of objects false");
                    }
                }
            },
            {
                "locked", delegate(string command, string rawCommand)
                {
                    try
                    {
                        // Same rules as /collision: "true" locks, and anything else or no argument
                        // unlocks.
                        string[] args = rawCommand.Split(" ");
                        if (args[1].ToLower() == "true")
                        {
                            setLocked(Cube.SelectedCubeUIDS, true);
                            Console.WriteLine("Have set locked of objects true");
                        }
                        else if (args[1].ToLower() == "false")
                        {
                            setLocked(Cube.SelectedCubeUIDS, false);
                            Console.WriteLine("Have set locked of objects false");
                        }
                        else
                        {
                            setLocked(Cube.SelectedCubeUIDS, false);
                            Console.WriteLine("Have set locked of objects false");
                        }

                    }
                    catch
                    {
                        setLocked(Cube.SelectedCubeUIDS, false);
                        Console.WriteLine("Have set locked of objects false");
                    }
                }
            },
            {
                "name", delegate(string command, string rawCommand)
                {
                    try
                    {
                        // The raw line keeps the name's casing. Every word after the command is
                        // joined back with single spaces, and empty pieces from repeated spaces
                        // are kept, so "/name My  Brick" yields "My  Brick".
                        string[] args = rawCommand.Split(" ");
                        var sb = new System.Text.StringBuilder("");
                        int index =0;
                        foreach (var item in args)
                        {
                            if (index != 0)
                            {
                                
                                if (index == 1)
                                {
                                    sb.Append(item);
                                }
                                else if(index >1)
                                {
                                    sb.Append(" ").Append(item);
                                }
                            }
                            index++;
                        }
                        // With no words after the command the builder stays empty, and the
                        // selection's names are set to an empty string without reaching the catch.
                        setName(Cube.SelectedCubeUIDS, sb.ToString());
                        Colorful.Console.WriteLine("Have set name of objects: " + sb.ToString(),Color.FromArgb(0, 255, 0));

                    }
                    catch
                    {
                        Colorful.Console.WriteLine("Failed to set name of object",Color.FromArgb(197, 15, 31));
                    }
                }
            },
            {
                "setlight",async delegate(string command, string rawCommand)
                {
                    try
                    {
                        // With no range given, or one that is not a number, the index or the parse
                        // throws and the catch below clears the light from the selection instead.
                        setSelectedLight(float.Parse(rawCommand.Split(" ")[1]).ToString(),false);
                    }
                    catch
                    {
                        Colorful.Console.WriteLine("Cleared selected objects' light property", System.Drawing.Color.FromArgb(197, 15, 31));
                        // Clearing passes nocolor, so no picker opens and setSelectedLight resets
                        // the light directly.
                        setSelectedLight("-1",true);
                    }
                }
            },
            {
                "studsnap", delegate(string command, string rawCommand)
                {
                    string[] args = rawCommand.Split(" ");
                    try
                    {
                        // Parsed with the invariant culture, so "0.5" uses a dot in any locale. A
                        // missing or invalid value leaves the current snap unchanged.
                        ToolService.snapping = float.Parse(args[1],CultureInfo.InvariantCulture);
                    }catch
                    {
                        
                    }
                }
            },
            {
                "anglesnap", delegate(string command, string rawCommand)
                {
                    string[] args = rawCommand.Split(" ");
                    try
                    {
                        // Same parsing and failure rule as /studsnap, applied to the rotation
                        // snap.
                        ToolService.anglesnapping = float.Parse(args[1],CultureInfo.InvariantCulture);
                    }catch
                    {
                        
                    }
                }
            },
            
            {
                "fieldofview", delegate(string command, string rawCommand)
                {
                    string[] args = rawCommand.Split(" ");
                    try
                    {
                        // The angle is given in degrees and stored in radians: 85 becomes 85 * π /
                        // 180, about 1.484. OnReshape is called only after the value parses.
                        Program.FOV = float.Parse(args[1],CultureInfo.InvariantCulture) * MathF.PI / 180;
                        Program.OnReshape();
                    }catch
                    {
                        
                    }
                }
            },
            {
                "loadmodel", delegate(string command, string rawCommand)
                {
                    string[] args = rawCommand.Split(" ");
                    try
                    {
                        // The id comes from the raw line, so its casing is kept; a missing id or a
                        // load failure is ignored.
                        Program.loadHTTPOBJ(args[1]);
                    }catch
                    {
                        
                    }
                }
            },
            
            
            {
                "createshape", delegate(string command, string rawCommand)
                {
                    try
                    {
                        // The shape name is matched in lowercase.
                        string[] args = command.ToLower().Split(" ");
                        bool created = false;
                        // The lowercased line is echoed to the console before the shape is chosen.
                        Console.WriteLine(command);
                        if (args[1] == "cylinder")
                        {
                            // Each shape follows the same pattern: BrickActionOnMouse is given a
                            // callback that receives a position, and the callback creates the part
                            // and records a "create" history entry with the new index. created
                            // only records that the request was handed over.
                            Program.BrickActionOnMouse(false, new Action<Vector3, int>((newPos, a) =>
                            {
                                // X and Z are stud-snapped, and Y is raised by half the part's
                                // height so its base sits at the given height: a 2-unit-tall cube,
                                // cylinder, sphere or slope goes up by 1. All shapes start with
                                // the same gray and no rotation.
                                int index = Program.createOBJ(Program.exePath+"cylinder.obj","Part",new Vector3(ToolService.studSnap(newPos.X),newPos.Y,ToolService.studSnap(newPos.Z))+new Vector3(0,1,0),new Vector3(2,2,2), new Vector3(0,0,0),191,191,188,0,null,null,null,null,null,null);
                                HistoryService.writeHistory("History", index, "create");
                            }), true, null);
                            created = true;
                        }
                        else if (args[1] == "sphere")
                        {
                            Program.BrickActionOnMouse(false, new Action<Vector3, int>((newPos, a) =>
                            {
                                int index = Program.createOBJ(Program.exePath+"sphere.obj","Part",new Vector3(ToolService.studSnap(newPos.X),newPos.Y,ToolService.studSnap(newPos.Z))+new Vector3(0,1,0),new Vector3(2,2,2), new Vector3(0,0,0),191,191,188,0,null,null,null,null,null,null);
                                HistoryService.writeHistory("History", index, "create");
                            }), true, null);
                            created = true;
                        }
                        else if (args[1] == "wedge")
                        {
                            Program.BrickActionOnMouse(false, new Action<Vector3, int>((newPos, a) =>
                            {
                                // Wedges and domes are 1 unit tall, so they are raised by 0.5.
                                int index = Program.createOBJ(Program.exePath+"wedge.obj","Part",new Vector3(ToolService.studSnap(newPos.X),newPos.Y,ToolService.studSnap(newPos.Z))+new Vector3(0,0.5f,0),new Vector3(2,1,2), new Vector3(0,0,0),191,191,188,0,null,null,null,null,null,null);
                                HistoryService.writeHistory("History", index, "create");
                            }), true, null);
                            created = true;
                        }
                        else if (args[1] == "slope")
                        {
                            Program.BrickActionOnMouse(false, new Action<Vector3, int>((newPos, a) =>
                            {
                                int index = Program.createOBJ(Program.exePath+"slope.obj","Part",new Vector3(ToolService.studSnap(newPos.X),newPos.Y,ToolService.studSnap(newPos.Z))+new Vector3(0,1,0),new Vector3(2,2,2), new Vector3(0,0,0),191,191,188,0,null,null,null,null,null,null);
                                HistoryService.writeHistory("History", index, "create");
                            }), true, null);
                            created = true;

                        }
                        else if (args[1] == "cube")
                        {
                            Program.BrickActionOnMouse(false, new Action<Vector3, int>((newPos, a) =>
                            {
                                int index = Program.createOBJ(Program.exePath+"cube.obj","Part",new Vector3(ToolService.studSnap(newPos.X),newPos.Y,ToolService.studSnap(newPos.Z))+new Vector3(0,1,0),new Vector3(2,2,2), new Vector3(0,0,0),191,191,188,0,null,null,null,null,null,null);
                                HistoryService.writeHistory("History", index, "create");
                            }), true, null);
                            created = true;

                        }
                        else if (args[1] == "dome")
                        {
                            Program.BrickActionOnMouse(false, new Action<Vector3, int>((newPos, a) =>
                            {
                                int index = Program.createOBJ(Program.exePath+"dome.obj","Part",new Vector3(ToolService.studSnap(newPos.X),newPos.Y,ToolService.studSnap(newPos.Z))+new Vector3(0,0.5f,0),new Vector3(2,1,2), new Vector3(0,0,0),191,191,188,0,null,null,null,null,null,null);
                                HistoryService.writeHistory("History", index, "create");
                            }), true, null);
                            created = true;

                        } else if (args[1] == "spawnpoint")
                        {
                            Program.BrickActionOnMouse(false, new Action<Vector3, int>((newPos, a) =>
                            {
                                // The spawn point is a 4 by 4 pad, 0.5 tall, raised by 0.25.
                                int index = Program.createOBJ(Program.exePath+"spawnpoint.obj","Part",new Vector3(ToolService.studSnap(newPos.X),newPos.Y,ToolService.studSnap(newPos.Z))+new Vector3(0,0.25f,0),new Vector3(4,0.5f,4), new Vector3(0,0,0),191,191,188,0,null,null,null,null,null,null);
                                HistoryService.writeHistory("History", index, "create");
                            }), true, null);
                            created = true;
                        }

                        // created is true only if a known shape name matched. Unknown names, or a
                        // missing name that throws, report a failure.
                        if (created)
                        {
                            Colorful.Console.WriteLine("Created new shape: " + args[1],Color.FromArgb(0, 255, 0));
                        }
                        else
                        {
                            Colorful.Console.WriteLine("Failed to create shape",Color.FromArgb(197, 15, 31));
                        }
                    }
                        catch
                        {
            Colorful.Console.WriteLine("Failed to create shape",Color.FromArgb(197, 15, 31));

                        }
                }
            },
            {
                "toolbox", delegate(string command, string rawCommand)
                {
                    // Fires the toggleToolbox plugin event with no extra arguments.
                    PluginService.fireEvent("toggleToolbox");
                }
            },
            {
                "toolboxweb", delegate(string command, string rawCommand)
                {
                    // Opens the web toolbox through the API class.
                    API.openToolbox();
                }
            },
            {
                "play", delegate(string command, string rawCommand)
                {
                    try
                    {
                        // The client count is the text after "play ". "/play 3" plays with 3;
                        // "/play abc" fails TryParse and passes 0; "/play" alone has no text after
                        // the split, throws at index 1 and falls back to 1.
                        int.TryParse(command.Split("play ")[1], out int clientCount);
                        NodeHillService.play(clientCount);
                    }
                    catch
                    {
                        NodeHillService.play(1);
                    }
                }
            },
            {
                "playhere", delegate(string command, string rawCommand)
                {
                    try
                    {
                        int.TryParse(command.Split("playhere ")[1], out int clientCount);
                        // Same parsing as /play, with a second argument of true; with no count it
                        // falls back to 1.
                        NodeHillService.play(clientCount,true);
                    }
                    catch
                    {
                        NodeHillService.play(1,true);
                    }
                }
            },
            {
                "bindkey", delegate(string command, string rawCommand)
                {
                    try
                    {
                        // Splitting with a limit of 2 keeps the whole bound command, spaces
                        // included, as one string from the raw line. It must itself start with a
                        // slash so runCommand can parse it when the key is pressed.
                        if (!rawCommand.Split(" ", 2)[1].StartsWith("/"))
                        {
                            Colorful.Console.WriteLine("Command has to start with '/'",Color.FromArgb(197, 15, 31));
                            return;
                        }
                        string returnedBound = bindKey(rawCommand.Split(" ", 2)[1]);
                        // bindKey's failure message starts with "F" and its success message with
                        // "S", so the first letter selects the color.
                        if (returnedBound.StartsWith("F"))
                        {
                            Colorful.Console.WriteLine(returnedBound,Color.FromArgb(197, 15, 31));

                        }
                        else
                        {
                            Colorful.Console.WriteLine(returnedBound , Color.FromArgb(0, 255, 0));
                        }
                    }
                    catch
                    {
                        
                        Colorful.Console.WriteLine("Failed to bind key",Color.FromArgb(197, 15, 31));
                    }
                }
            },
            {
                "key", delegate(string command, string rawCommand)
                {
                    int Id = 0;
                    // Numbering starts at 1 to match the Ctrl digit runKey uses for each entry.
                    foreach (string bind in KeyBinds)
                    {
                        Id++;
                        Console.WriteLine("    Ctrl + "+Id+ " -> "+bind);
                    }
                    if (KeyBinds.Count == 0)
                    {
                        Colorful.Console.WriteLine("No Keys Assigned",Color.FromArgb(197, 15, 31));
                    }
                }
            },
            {
                "clearkey", delegate(string command, string rawCommand)
                {
                    // The count is printed before the list is emptied, and the empty list is saved
                    // so the clear survives a restart.
                    Colorful.Console.Write("Cleared all of "+KeyBinds.Count+" Keys",Color.FromArgb(0, 255, 0));
                    KeyBinds.Clear();
                    saveKeys();
                }
            },
            {
                "clearteam", delegate(string command, string rawCommand)
                {
                    
                    // The count is read before the clear; team data is cleared in memory only, and
                    // unlike the key binds nothing is persisted here.
                    Colorful.Console.WriteLine("Cleared "+TeamObjects.Count + " Team(s)",Color.FromArgb(197, 15, 31));
                    TeamObjects.Clear();
                    
                }
            },
            {
                "team", delegate(string command, string rawCommand)
                {
                    
                    foreach (teamTemplate team in TeamObjects)
                    {
                        // Each team is printed in its own RGB color.
                        Colorful.Console.WriteLine("    "+team.Name + ": "+team.R+" "+team.G+" "+team.B, System.Drawing.Color.FromArgb(team.R,team.G,team.B));
                    }
                    if (TeamObjects.Count == 0)
                    {
                        Colorful.Console.WriteLine("No Teams Assigned",Color.FromArgb(197, 15, 31));
                    }
                }
            },
            {
                "deleteteam", delegate(string command, string rawCommand)
                {
                    // The raw text is used so the team name keeps its casing. Underscores
                    // become spaces, so "/deleteteam Red_Team" looks for "Red Team".
                    string[] args = rawCommand.Split(" ", 2);
                    // findTeamUIDByName returns -1 when no team has that name; otherwise the value
                    // is used directly as a list index. A missing name throws at args[1], and
                    // runCommand drops it without output.
                    int uid = Teams.findTeamUIDByName(args[1].Replace("_"," "));
                    if (uid == -1)
                    {
                        Colorful.Console.WriteLine("This team doesn't exist",Color.FromArgb(197, 15, 31));
                        return;
                    }
                    Teams.TeamObjects.RemoveAt(uid);
                    Colorful.Console.WriteLine("Deleted team: "+args[1].Replace("_"," "),Color.FromArgb(197, 15, 31));

                }
            },
            {
                "writeteam", delegate(string command, string rawCommand)
                {
                    string[] args = rawCommand.Split(" ");
                    // Fewer than five words (command, name, R, G, B) does nothing. The name is
                    // read from the raw line, and underscores become spaces.
                    if (args.Length >= 5)
                    {
                        int uid = Teams.findTeamUIDByName(args[1].Replace("_"," "));
                        if (uid == -1)
                        {
                            teamTemplate newTeam = Teams.instanceTeam().Item2;
                            newTeam.Name = args[1].Replace("_"," ");
                            // For a new team, TryParse turns a value that is not a byte into 0:
                            // "/writeteam Red 300 0 0" creates Red as black.
                            byte.TryParse(args[2],out byte red);
                            byte.TryParse(args[3],out byte green);
                            byte.TryParse(args[4],out byte blue);
                            newTeam.R = red;
                            newTeam.G = green;
                            newTeam.B = blue;
                            Teams.addTeam(newTeam);
                            Colorful.Console.WriteLine("Created Team: "+newTeam.Name,Color.FromArgb(newTeam.R,newTeam.G,newTeam.B));
                        }
                        else
                        {
                            teamTemplate newTeam = Teams.TeamObjects[uid];
                            newTeam.Name = args[1].Replace("_"," ");
                            // For an existing team, byte.Parse throws on such a value, so the
                            // command ends without output through runCommand's catch before
                            // setTeam runs. The name is rewritten too, so its casing follows the
                            // latest command.
                            newTeam.R = byte.Parse(args[2]);
                            newTeam.G = byte.Parse(args[3]);
                            newTeam.B = byte.Parse(args[4]);
                            Teams.setTeam(uid,newTeam);
                            Colorful.Console.WriteLine("Rewritten Team: "+newTeam.Name,Color.FromArgb(newTeam.R,newTeam.G,newTeam.B));
                        }
                    }
                }
            },

            {
                "color", delegate(string command, string rawCommand)
                {
                    try
                    {
                        string[] args = command.Split(" ");
                        // The first form is three space-separated integers, as in "/color 255 128
                        // 0".
                        Color color =  Color.FromArgb(int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]));
                        Colorful.Console.WriteLine("Have set color of selected objects",Color.FromArgb(int.Parse(args[1]), int.Parse(args[2]),
                            int.Parse(args[3])));
                        setSelectedColor(color);
                        // The selection is cleared once the color is applied.
                        unselectObjects();
                    }
                    catch
                    {
                        try
                        {
                            // The fallback accepts values separated by a comma and a space:
                            // "/color 255, 0, 0" fails the first form at int.Parse("255,"), then
                            // splits "255, 0, 0" on ", " into 255, 0 and 0. Values outside 0 to
                            // 255 make FromArgb throw in both forms and end at the usage message.
                            string[] args = command.Split(" ", 2)[1].Split(", ");
                            setSelectedColor(Color.FromArgb(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2])));
                            unselectObjects();
                            
                            Colorful.Console.WriteLine("Have set color of selected objects to ",Color.FromArgb(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2])));
                        }
                        catch
                        {
                            Colorful.Console.WriteLine("Wrong usage of command",Color.FromArgb(197, 15, 31));
                        }
                    }
                }
            },
            {
                "skycolor", delegate(string command, string rawCommand)
                {
                    try
                    {
                        // changed is set before the arguments are parsed, so it is raised even
                        // when parsing fails.
                        Program.changed = true;
                        string[] args = command.Split(" ");
                        Program.skyColor = Color.FromArgb(int.Parse(args[1]), int.Parse(args[2]),
                            int.Parse(args[3]));
                        // Only the stored color is set here; clearSky is handed to
                        // QueueMainThreadAction rather than called from this handler.
                        Program.QueueMainThreadAction(new (() =>
                        {
                            Program.clearSky();
                        }));
                    }
                    catch
                    {
                        
                    }
                }
            },
            {
                "ambiencecolor", delegate(string command, string rawCommand)
                {
                    try
                    {
                        Program.changed = true;
                        string[] res = command.Split(" ");
                        // The parse runs inside the action handed to QueueMainThreadAction,
                        // guarded by its own try; a bad value leaves the ambience unchanged.
                        Program.QueueMainThreadAction(new(() =>
                        {
                            try
                            { 
                                // Components are stored as the whole numbers typed; 128 stays 128
                                // and is not scaled to the 0 to 1 range here.
                                Program.AmbienceColor = new Vector3(int.Parse(res[1]), int.Parse(res[2]),
                                    int.Parse(res[3]));
                            }
                            catch
                            {
                        
                            }
                        }));
                    }
                    catch
                    {
                        
                    }
                }
            },
            {
                "baseplatecolor",delegate(string command, string rawCommand)
                {
                    try
                    {
                        Program.changed = true;
                        string[] res = command.Split(" ");
                        Program.QueueMainThreadAction(new (() =>
                        {
                            try
                            {
                                // Index 0 is the baseplate; its color is parsed and applied inside
                                // the queued action, with the same inner try as /ambiencecolor.
                                setColor(0,Color.FromArgb(int.Parse(res[1]), int.Parse(res[2]), int.Parse(res[3])));
                            }
                            catch
                            {
                        
                            }
                    
                        }));
                    }
                    catch 
                    {
                        
                    }

                }
            },
            {
                "baseplatesize", delegate(string command, string rawCommand)
                {
                    try
                    {
                        Program.changed = true;
                        string[] args = command.Split(" ");
                        // The size is parsed here, in the current culture, so a bad value stops
                        // the command before anything is queued. The baseplate keeps a fixed
                        // thickness of 0.01.
                        float Size = float.Parse(args[1]);
                        Program.QueueMainThreadAction(new (() => { setSize(0, new Vector3(Size, 0.01f, Size)); }));
                        // baseMultiplier is the size relative to 100 studs: 200 gives 2, and 50
                        // gives 0.5.
                        Program.baseMultiplier = Size / 100f;
                        Colorful.Console.WriteLine("Have set size of baseplate to " + args[1],Color.FromArgb(0, 255, 0));
                        
                    }
                    catch 
                    {
                        
                    }
                }
            },
            {
                "sunintensity", delegate(string command, string rawCommand)
                {
                    try
                    {
                        Program.changed = true;
                        string[] args = command.Split(" ");
                        float Intensity = float.Parse(args[1]);
                        // Negative input is stored as its absolute value, while the message shows
                        // the number as typed: -450 stores 450 and prints -450.
                        Program.SunIntensity = Math.Abs(Intensity);
                        Colorful.Console.WriteLine("Have set sun intensity to "+Intensity,Color.FromArgb(0, 255, 0));
                    }
                    catch
                    {
                        
                    }
                }
            },
            // /transparency 0.5
            {
                "transparency", delegate(string command, string rawCommand)
                {
                    try
                    {
                        string[] args = command.Split(" ");
                        // Parsed with the invariant culture; a missing or invalid value ends the
                        // command with nothing changed or recorded.
                        float transparency = float.Parse(args[1],CultureInfo.InvariantCulture);
                        List<cubeTemplate> cubeList = getList();
                        List<float> oldValues = new List<float>();
                        List<float> newValues = new List<float>();
                        // For each selected cube, four values are recorded in selection order: R,
                        // G, B and transparency. Color is carried over unchanged, so only the
                        // fourth value differs; the layout matches setSelectedColor's.
                        foreach (int c in Cube.SelectedCubeUIDS)
                        {
                            cubeTemplate cube = cubeList[c];
                            oldValues.Add(cube.R);
                            oldValues.Add(cube.G);
                            oldValues.Add(cube.B);
                            oldValues.Add(cube.Transparency);
                            
                            newValues.Add(cube.R);
                            newValues.Add(cube.G);
                            newValues.Add(cube.B);
                            newValues.Add(transparency);
                            
                        }
                        Cube.setTransparency(SelectedCubeUIDS, transparency);
                        // The history entry is written after the change, under the same
                        // "colorPicker" tag that setSelectedColor uses.
                        HistoryService.writeHistory("History", Cube.SelectedCubeUIDS, "colorPicker", oldValues, newValues);
                        Colorful.Console.WriteLine("Have set transparency of object");
                    }
                    catch
                    {
                        
                    }
                }
            }
        };

        /// <summary>
        /// Commands added by plugins, keyed by name. Element 0 is the usage text /help prints, and
        /// element 1 is the Action&lt;string, string&gt; that runCommand casts and calls with the
        /// lowercased and raw lines.
        /// </summary>
        public static Dictionary<string,object[]> PluginCommands = new Dictionary<string, object[]>();

        /// <summary>
        /// Camera position plus the world-space directions through the four selection corners,
        /// filled by /selectionbox in top-left, top-right, bottom-right, bottom-left order.
        /// </summary>
        struct cameraData
        {
            public Vector3 cameraPosition;
            public Vector3 topLeftDir;
            public Vector3 topRightDir;
            public Vector3 bottomRightDir;
            public Vector3 bottomLeftDir;
        }

        /// <summary>
        /// Tests whether a point lies inside the pyramid formed by the camera and the four corner
        /// rays. Each pair of adjacent rays spans a plane through the camera, and the point is
        /// inside when it lies on the inner side of all four. There is no near or far limit, so any
        /// distance counts. The struct is passed by reference, so the five vectors are not copied
        /// for every cube.
        /// </summary>
        static bool checkIfInFrustum(Vector3 cubePos,ref cameraData cameraData)
        {
            // Normalizing does not change the sign of the dot products below. A cube exactly at
            // the camera position gives a zero vector, which normalizes to NaN, so every
            // comparison is false and the cube is not selected.
            Vector3 camToCube = Vector3.Normalize(cubePos - cameraData.cameraPosition);

            // Crossing consecutive corners in their fixed winding gives the four side normals;
            // their signs rely on the corner order set up in /selectionbox.
            Vector3 normalUp = Vector3.Cross(cameraData.topLeftDir,cameraData.topRightDir);
            Vector3 normalRight = Vector3.Cross(cameraData.topRightDir, cameraData.bottomRightDir);
            Vector3 normalDown = Vector3.Cross(cameraData.bottomRightDir, cameraData.bottomLeftDir);
            Vector3 normalLeft = Vector3.Cross(cameraData.bottomLeftDir, cameraData.topLeftDir);
            
            // Points lying on a side plane count as inside, since the test is <= 0.
            bool insideUp = Vector3.Dot(camToCube,normalUp) <= 0;
            bool insideRight = Vector3.Dot(camToCube, normalRight) <= 0;
            bool insideDown = Vector3.Dot(camToCube, normalDown) <= 0;
            bool insideLeft = Vector3.Dot(camToCube, normalLeft) <= 0;

            return insideUp && insideRight && insideDown && insideLeft;
        }

        /// <summary>
        /// Sets or clears the light on every selected object. With nocolor false it opens the color
        /// picker, seeded with the first selected object's light color, waits for a choice and
        /// applies that color with the given range. With nocolor true it sets black with range -1,
        /// the value the /setlight clearing path relies on.
        /// </summary>
        async internal static void setSelectedLight(string rangetext,bool nocolor)
        {
            Color? defaultColor = new Color?();
            List<Cube.cubeTemplate> cubeList = Cube.getList();
            
            if (Cube.SelectedCubeUIDS.Count > 0)
            {
                Cube.cubeTemplate targetCube = cubeList[Cube.SelectedCubeUIDS[0]];
                // Alpha is derived from transparency: 0.25 gives 255 - 63.75 = 191.25, cast to
                // 191. With nothing selected the picker gets no default color.
                defaultColor = Color.FromArgb((int)(255-targetCube.Transparency*255),targetCube.LR,targetCube.LG,targetCube.LB);
            }

            if (!nocolor)
            {
                // The caller has checked that the range is a number before the picker opens.
                Color newColor = await ColorPickerService.PickColor(defaultColor);
                float Range = float.Parse(rangetext);
                // The chosen color and range go to every selected object in one setLight call.
                Cube.setLight(Cube.SelectedCubeUIDS,newColor,Range);
                Colorful.Console.WriteLine("Have set new light color for selected objects: "+newColor.R+","+newColor.G+","+newColor.B ,Color.FromArgb(newColor.R,newColor.G,newColor.B));
            }
            else
            {
                Cube.setLight(Cube.SelectedCubeUIDS,Color.Black,-1);
            }
        }
        
        /// <summary>
        /// Applies one color to every selected object and records an undo entry. Each object
        /// contributes four old and four new values in the order R, G, B, transparency; the new
        /// values keep the object's own transparency, so only the color changes.
        /// </summary>
        internal static void setSelectedColor(Color c)
        {
            List<Cube.cubeTemplate> cubeList = Cube.getList();
            List<float> oldValues = new List<float>();
            List<float> newValues = new List<float>();
            foreach (int uid in Cube.SelectedCubeUIDS)
            {
                cubeTemplate cube = cubeList[uid];
                oldValues.Add(cube.R);
                oldValues.Add(cube.G);
                oldValues.Add(cube.B);
                oldValues.Add(cube.Transparency);
                            
                newValues.Add(c.R);
                newValues.Add(c.G);
                newValues.Add(c.B);
                newValues.Add(cube.Transparency);
                            
            }
            Cube.setColor(Cube.SelectedCubeUIDS,c);
            // The history entry is written after setColor, with the selection list and the two
            // value lists aligned by position.
            HistoryService.writeHistory("History", Cube.SelectedCubeUIDS, "colorPicker", oldValues, newValues);
        }
    }
}
