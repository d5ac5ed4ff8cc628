/*
 * Loads plugin assemblies from the program folder and from UserData/Plugins, then gives them one
 * string-keyed command channel back into the host. Each file is first read with Mono.Cecil and
 * turned away if any method body references a method on a type under a listed namespace. Files
 * that pass are loaded into a new CustomAssemblyLoadContext, the Plugin type's OnCommandExecuted
 * event is wired to HandleCommandExecuted, and the first public Main found is invoked. Through
 * that channel, plugins register callbacks in the static handler lists, which the host later fires
 * through runEvent, or they listen to and fire named events through fireEvent. The same channel
 * reads host state, draws UI elements and viewports, and creates, edits, selects and deletes
 * bricks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.Loader;
using System.Security;
using System.Drawing;
using Mono.Cecil;
using Mono.Cecil.Cil;
using TextCopy;
using System.Runtime;
using Colorful;
using Console = Colorful.Console;

namespace OpenGLBrickPile
{
    /// <summary>
    /// A static hub: every field is shared by all loaded plugins and by the host code that calls
    /// runEvent.
    /// </summary>
    class PluginService
    {
        /// <summary>
        /// Set by the first bindUILoop command, so that later bindUILoop calls chain onto uiloop
        /// instead of replacing it.
        /// </summary>
        public static bool UIBinded = false;
        /// <summary>
        /// Each of these lists is appended to by the matching HandleCommandExecuted command and
        /// walked by runEvent in the order of registration. Nothing here removes entries, so a
        /// registered callback stays live for the rest of the process.
        /// </summary>
        public static List<Action<int, object[]>> onBrickCreated = new List<Action<int, object[]>>();
        public static List<Action<int, string>> onBrickDeleted = new List<Action<int, string>>();
        public static List<Action<int, object[]>> onBrickChanged = new List<Action<int, object[]>>();
        public static List<Action<List<int>>> onSelectionChanged = new List<Action<List<int>>>();
        public static List<Action<int[]>> onGrouped = new List<Action<int[]>>();
        public static List<Action<int[]>> onUngrouped = new List<Action<int[]>>();
        public static List<Action> onMapChanged = new List<Action>();
        public static List<Action<int>> onMouseScroll = new List<Action<int>>();
        public static List<Action<bool>> onLeftDown = new List<Action<bool>>();
        public static List<Action<bool>> onRightDown = new List<Action<bool>>();
        public static List<Action<bool>> onMiddleDown = new List<Action<bool>>();
        public static List<Action<string>> onTextInput = new List<Action<string>>();
        public static List<Action<string, string>> onFileDropped = new List<Action<string, string>>();
        /// <summary>
        /// Events named by plugins. The listenEvent command creates a list on first use and appends
        /// to it; fireEvent, and the runEvent command, invoke every callback under a name with the
        /// same argument array.
        /// </summary>
        public static Dictionary<string, List<Action<object[]>>> eventListeners = new Dictionary<string, List<Action<object[]>>>();
        /// <summary>
        /// The combined UI callback built up by bindUILoop; it stays null until the first bind.
        /// </summary>
        public static Action uiloop;
        /// <summary>
        /// Everything written to the console since Program.Main set up the ConsoleRecorder; the
        /// consoleMessages variable reads it.
        /// </summary>
        public static StringWriter consoleMessages = new StringWriter();

        /// <summary>Passes console output on to the console and keeps a copy in consoleMessages.</summary>
        public class ConsoleRecorder : TextWriter
        {
            /// <summary>
            /// The writer that receives every character first, before the copy is written to
            /// consoleMessages.
            /// </summary>
            private readonly TextWriter console;
            public ConsoleRecorder(TextWriter console) { this.console = console; }
            public override System.Text.Encoding Encoding => console.Encoding;
            /// <summary>
            /// Only these three Write overloads are overridden. The base TextWriter routes its
            /// other Write and WriteLine overloads through them, so all text sent here reaches both
            /// writers.
            /// </summary>
            public override void Write(char value) { console.Write(value); consoleMessages.Write(value); }
            public override void Write(string value) { console.Write(value); consoleMessages.Write(value); }
            public override void Write(char[] buffer, int index, int count) { console.Write(buffer, index, count); consoleMessages.Write(buffer, index, count); }
        }

        /// <summary>
        /// Loads four bundled assemblies first, then every *.dll in UserData/Plugins, and finally
        /// UIx.dll, so UIx's Main runs after every other plugin has registered. Failures of the
        /// bundled files are swallowed silently. Failures of user plugins are printed with the
        /// innermost exception's message.
        /// </summary>
        public static async void Initialize()
        {
            try
            {
                // Each bundled file has its own try, so a missing or turned-away file does not
                // stop the next one from loading.
                runDll(Program.exePath + "/UI.dll");
            }
            catch { }
            try
            {
                runDll(Program.exePath + "/Toolbox.dll");
            }
            catch { }
            try
            {
                runDll(Program.exePath + "/NodeHillManager.dll");
            }
            catch { }
            try
            {
                runDll(Program.exePath + "/Animator.dll");
            }
            catch { }
            // Path.Combine joins exePath, "UserData" and "Plugins" with the platform's directory
            // separator.
            string path = Path.Combine(Program.exePath, "UserData", "Plugins");
            // Counts only user plugins that pass the scan; the bundled files loaded before and
            // after are never counted.
            int i = 0;
            if (Directory.Exists(path))
            {
                string[] files = Directory.GetFiles(path, "*.dll");
                foreach (string file in files)
                {
                    try
                    {
                        // runDll returns false only when the scan turns the file away. A file with
                        // no Main still counts as loaded.
                        if (runDll(file))
                            i++;
                    }
                    catch (Exception e) { System.Console.WriteLine(file + " failed to load: " + e.GetBaseException().Message); }
                }
            }

            try
            {
                runDll(Program.exePath + "/UIx.dll");
            }
            catch { }

            // Written through Colorful.Console, so the count prints in yellow-green.
            Console.WriteLine(i.ToString() + " Plugin(s) loaded", Color.YellowGreen);
        }

        /// <summary>
        /// Reads the assembly's IL with Cecil, without executing it, and rejects the file when any
        /// instruction in any method body has a method-reference operand whose declaring type falls
        /// under one of the listed namespace prefixes. Only after that does it load the file into
        /// the runtime, find a public Main, subscribe the command handler and run Main. Returns
        /// false on rejection and true otherwise. Load errors, a missing Plugin type or a missing
        /// event surface as exceptions to the caller.
        /// </summary>
        private static bool runDll(string pluginPath)
        {
            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(pluginPath);

            // Starts true and is only ever cleared, so one matching instruction anywhere in the
            // assembly rejects the whole file.
            bool check = true;

            // These are prefixes tested with StartsWith against a declaring type's full name, so
            // "System.Reflection" also matches every type under System.Reflection.Emit.
            string[] riskyNamespaces = {
                "System.IO",
                "System.Net",
                "System.Diagnostics",
                "System.Reflection",
                "System.Security",
                "System.Reflection.Emit",
                "System.Runtime.Loader",
                "System.Security",
                "System.AppDomain"
            };

            // Cecil's GetTypes walks every type in the main module, nested types included.
            foreach (TypeDefinition type in assembly.MainModule.GetTypes())
            {
                foreach (MethodDefinition method in type.Methods.ToList())
                {
                    // Abstract, extern and interface methods have no body and are skipped.
                    if (method.Body != null)
                    {
                        // Check for calls into risky namespaces
                        bool hasRiskyCalls = method.Body.Instructions.Any(i =>
                        {
                            var operand = i.Operand;
                            // This matches calls, virtual calls, object creation and any other
                            // opcode that carries a method operand. For example, a call to
                            // System.IO.File.ReadAllText has the declaring type "System.IO.File",
                            // which starts with "System.IO", so the file is rejected.
                            return operand is MethodReference mr &&
                                   riskyNamespaces.Any(ns => mr.DeclaringType.FullName.StartsWith(ns));
                        });

                        if (hasRiskyCalls)
                        {
                            check = false;
                        }
                    }
                }
            }


            if (!check)
            {
                System.Console.WriteLine(pluginPath + " is 'using' unsafe methods. Unable to load");
                return false;
            }
            // A fresh load context is created for each plugin file, and only after the scan has
            // passed.
            var loadContext = new CustomAssemblyLoadContext();
            Assembly PluginAssembly = loadContext.LoadFromAssemblyPath(pluginPath);

            // The file must have a top-level type named exactly "Plugin" with an event
            // OnCommandExecuted whose handler type accepts a Func<Tuple<string, object[]>,
            // object>. Otherwise GetType, GetEvent or AddEventHandler fails, and the exception
            // reaches Initialize.
            Type PluginType = PluginAssembly.GetType("Plugin");
            EventInfo evt = PluginType.GetEvent("OnCommandExecuted");
            foreach (var type in PluginAssembly.GetTypes())
            {
                // Looks on each type in turn for a public Main, static or instance. An instance
                // Main needs a public parameterless constructor for Activator.CreateInstance; for
                // a static Main the handler is added with a null target.
                var method = type.GetMethod("Main", BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
                if (method != null)
                {
                    object instance = null;
                    if (!method.IsStatic)
                    {
                        instance = Activator.CreateInstance(type);
                    }

                    // subscribe to event
                    evt.AddEventHandler(instance, new Func<Tuple<string, object[]>, object>(args => HandleCommandExecuted(args, PluginAssembly)));

                    // call Main
                    method.Invoke(instance, new object[] { });
                    // Only the first type with a Main is subscribed and run; later types are not
                    // examined.
                    return true;
                }
            }
            // Reached when no type has a Main. Nothing is subscribed or invoked, yet the file
            // still counts as loaded.
            return true;
        }



        /// <summary>
        /// Backs the getLibraryAssetMap command by listing the resource names of the requesting
        /// plugin's own assembly.
        /// </summary>
        public static string[] GetEmbeddedResourceNames(Assembly assembly)
        {
            return assembly.GetManifestResourceNames();
        }

        /// <summary>
        /// Returns the bytes of the first manifest resource whose name ends with datasource, or
        /// prints a message and returns null when none matches. Manifest names carry the default
        /// namespace and folder path, so "logo.png" matches a name such as
        /// "Sample.Assets.logo.png". Any other name ending in the same text can also match, and
        /// whichever is listed first wins.
        /// </summary>
        public static byte[] GetEmbeddedResource(string datasource, Assembly assembly)
        {
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(datasource));

            if (resourceName == null)
            {
                System.Console.WriteLine($"Resource '{datasource}' not found.");
                return null;
            }

            // Both streams are disposed when the method returns, after ToArray has copied the
            // bytes out.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                System.Console.WriteLine($"Resource stream for '{resourceName}' is null.");
                return null;
            }

            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray(); // returns the actual bytes
        }


        /// <summary>
        /// Host-side dispatcher for the fixed callback lists that plugins fill. The casts of arg1
        /// and arg2 happen per callback, so with no callbacks registered a wrong argument type goes
        /// unnoticed; with callbacks it throws InvalidCastException. An unknown eventName does
        /// nothing. A throwing callback stops the rest of its list, and a callback that adds to the
        /// list being walked makes the enumerator throw InvalidOperationException.
        /// </summary>
        public static void runEvent(string eventName, object arg1 = null, object arg2 = null)
        {
            if (eventName == "onBrickCreated")
            {
                foreach (var arg in onBrickCreated)
                {
                    // Each callback receives the brick uid from arg1 and the object array from
                    // arg2.
                    arg.Invoke((int)arg1, (object[])arg2);
                }
            }
            else if (eventName == "onBrickChanged")
            {
                foreach (var arg in onBrickChanged)
                {
                    arg.Invoke((int)arg1, (object[])arg2);
                }
            }
            else if (eventName == "onSelectionChanged")
            {
                foreach (var arg in onSelectionChanged)
                {
                    arg.Invoke((List<int>)arg1);
                }
            }
            else if (eventName == "onBrickDeleted")
            {
                foreach (var arg in onBrickDeleted)
                {
                    arg.Invoke((int)arg1, (string)arg2);
                }
            }
            else if (eventName == "onTextInput")
            {
                foreach (var arg in onTextInput)
                {
                    arg.Invoke((string)arg1);
                }
            }
            else if (eventName == "onGrouped")
            {
                foreach (var arg in onGrouped)
                {
                    arg.Invoke((int[])arg1);
                }
            }
            else if (eventName == "onUngrouped")
            {
                foreach (var arg in onUngrouped)
                {
                    arg.Invoke((int[])arg1);
                }
            }
            else if (eventName == "onMapChanged")
            {
                foreach (var arg in onMapChanged)
                {
                    arg.Invoke();
                }
            }
            else if (eventName == "onMouseScroll")
            {
                foreach (var arg in onMouseScroll)
                {
                    arg.Invoke((int)arg1);
                }
            }
            else if (eventName == "onMouseLeft")
            {
                // The names "onMouseLeft", "onMouseRight" and "onMouseMiddle" fire the onLeftDown,
                // onRightDown and onMiddleDown lists.
                foreach (var arg in onLeftDown)
                {
                    arg.Invoke((bool)arg1);
                }
            }
            else if (eventName == "onMouseRight")
            {
                foreach (var arg in onRightDown)
                {
                    arg.Invoke((bool)arg1);
                }
            }
            else if (eventName == "onMouseMiddle")
            {
                foreach (var arg in onMiddleDown)
                {
                    arg.Invoke((bool)arg1);
                }
            }
            else if (eventName == "onFileDropped")
            {
                foreach (var arg in onFileDropped)
                {
                    arg.Invoke((string)arg1, (string)arg2);
                }
            }
        }

        /// <summary>
        /// Invokes every listener registered under eventName with args exactly as passed; a name
        /// with no listeners is ignored. When the caller passes an object[] directly, as the
        /// runEvent command does, that array becomes args itself rather than being wrapped in
        /// another array.
        /// </summary>
        public static void fireEvent(string eventName, params object[] args)
        {
            if (eventListeners.ContainsKey(eventName))
            {
                foreach (var callback in eventListeners[eventName])
                {
                    callback.Invoke(args);
                }
            }
        }
        /// <summary>
        /// Receives every command a plugin raises through OnCommandExecuted: Item1 names the
        /// command and Item2 holds its positional arguments. A chain of string comparisons picks
        /// one branch. Branches that produce a value return it, and all others fall through to the
        /// final null. PluginAssembly is captured per plugin at subscription time, so the asset
        /// commands read from the sender's own assembly. Casts are unchecked, so a wrong type or
        /// too few entries throws back into the plugin's event invocation.
        /// </summary>
        private static object HandleCommandExecuted(Tuple<string, object[]> args, Assembly PluginAssembly)
        {
            var command = args.Item1;
            var parameters = args.Item2;
            if (command == "setClipboard")
            {
                ClipboardService.SetText((string)parameters[0]);
            }
            else if (command == "onBrickCreated")
            {
                // Registration commands take the callback in parameters[0] and append it, so
                // registering the same delegate twice makes it fire twice.
                onBrickCreated.Add((Action<int, object[]>)parameters[0]);
            }
            else if (command == "onBrickChanged")
            {
                onBrickChanged.Add((Action<int, object[]>)parameters[0]);
            }
            else if (command == "onSelectionChanged")
            {
                onSelectionChanged.Add((Action<List<int>>)parameters[0]);
            }
            else if (command == "onBrickDeleted")
            {
                onBrickDeleted.Add((Action<int, string>)parameters[0]);
            }
            else if (command == "onTextInput")
            {
                onTextInput.Add((Action<string>)parameters[0]);
            }
            else if (command == "onGrouped")
            {
                onGrouped.Add((Action<int[]>)parameters[0]);
            }
            else if (command == "onUngrouped")
            {
                onUngrouped.Add((Action<int[]>)parameters[0]);
            }
            else if (command == "onMapChanged")
            {
                onMapChanged.Add((Action)parameters[0]);
            }
            else if (command == "onMouseScroll")
            {
                onMouseScroll.Add((Action<int>)parameters[0]);
            }
            else if (command == "onMouseLeft")
            {
                onLeftDown.Add((Action<bool>)parameters[0]);
            }
            else if (command == "onMouseRight")
            {
                onRightDown.Add((Action<bool>)parameters[0]);
            }
            else if (command == "onMouseMiddle")
            {
                onMiddleDown.Add((Action<bool>)parameters[0]);
            }
            else if (command == "onFileDropped")
            {
                onFileDropped.Add((Action<string, string>)parameters[0]);
            }
            else if (command == "bindUILoop")
            {
                if (UIBinded)
                {
                    var oldAct = (Action)uiloop.Clone(); // Clone to avoid self-reference issues

                    // The lambda captures the local oldAct rather than reading the uiloop field,
                    // so the new delegate never calls itself. Each bind appends to the chain, and
                    // callbacks run in the order they were bound.
                    uiloop = () =>
                    {
                        oldAct();                   // Call the old delegate
                        ((Action)parameters[0])();  // Call new delegate
                    };
                }
                else
                {
                    uiloop = (Action)parameters[0];
                    UIBinded = true;

                }

            }
            else if (command == "listenEvent")
            {
                // parameters[0] is the event name and parameters[1] the callback that receives the
                // fired argument array.
                var eventName = (string)parameters[0]; var callback = (Action<object[]>)parameters[1];
                if (eventListeners.ContainsKey(eventName))
                {
                    eventListeners[eventName].Add(callback);
                }
                else
                {
                    eventListeners.Add(eventName, new List<Action<object[]>>() { callback });
                }
            }
            else if (command == "runEvent")
            {
                var eventName = (string)parameters[0];
                var obj = (object[])parameters[1];
                // parameters[1] must be an object[]. It is handed to fireEvent as its params
                // array, so every listener receives that same array.
                fireEvent(eventName, obj);
            }

            else if (command == "createViewport")
            {
                var viewport = new UIService.Viewport();

                // The id is used before the increment. For example, with nextViewportId at 3 the
                // viewport is stored under 3, the counter becomes 4, and 3 is returned.
                UIService.viewports.Add(UIService.nextViewportId, viewport);
                UIService.nextViewportId += 1;
                return UIService.nextViewportId - 1;
            }
            else if (command == "addViewportBrick")
            {
                // The viewport commands index UIService.viewports by the id that createViewport
                // returned; an unknown id throws KeyNotFoundException.
                var viewportUid = (int)parameters[0];
                var texture = (string)parameters[1];
                var position = (Vector3)parameters[2];
                var size = (Vector3)parameters[3];
                var rotation = (Vector3)parameters[4];
                var color = (Color)parameters[5];
                var alpha = (float)parameters[6];
                UIService.viewports[viewportUid].add(texture, position, size, rotation, color, alpha);
            }
            else if (command == "updateViewportVBO")
            {
                var viewportUid = (int)parameters[0];
                UIService.viewports[viewportUid].updateVbos();
            }
            else if (command == "clearViewportVBO")
            {
                var viewportUid = (int)parameters[0];
                UIService.viewports[viewportUid].clear();
            }
            else if (command == "deleteViewport")
            {
                try
                {
                    // Dictionary.Remove returns false for an unknown id rather than throwing, so
                    // the catch prints only other exceptions, such as a failed cast of
                    // parameters[0].
                    UIService.viewports.Remove((int)parameters[0]);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex);
                }
            }
            else if (command == "drawElement")
            {
                var addition = (string)parameters[0];
                // For every element type except Text, Viewport, readText and Line, parameters[1]
                // to [4] are x, y, w and h, and parameters[5] says whether to reserve that
                // rectangle in Program.UIZone.
                if (addition != "Text" && addition != "Viewport" && addition != "readText" && addition != "Line")
                {
                    string x = ((int)parameters[1]).ToString();
                    string y = ((int)parameters[2]).ToString();
                    string w = ((int)parameters[3]).ToString();
                    string h = ((int)parameters[4]).ToString();
                    bool apply = (bool)parameters[5];
                    // The key is the four numbers joined by commas, so 10, 20, 100, 50 gives
                    // "10,20,100,50", and the same rectangle is stored only once however often it
                    // is drawn.
                    string key = x + "," + y + "," + w + "," + h;
                    // Both operands of & are evaluated, and the entry is added only when the key
                    // is new and apply is true.
                    if (!Program.UIZone.ContainsKey(key) & apply == true)
                    {
                        Program.UIZone.Add(key, new Vector4(int.Parse(x), int.Parse(y), int.Parse(w), int.Parse(h)));
                    }
                }
                // Rectangle and Polygon share one layout: the colour is in parameters[6] and the
                // uid in parameters[7], because parameters[5] is already the apply flag.
                if (addition == "Rectangle")
                {
                    var x = (int)parameters[1];
                    var y = (int)parameters[2];
                    var w = (int)parameters[3];
                    var h = (int)parameters[4];
                    var color = (Color)parameters[6];
                    var uid = (int)parameters[7];
                    UIService.DrawRectangle(x, y, w, h, color, uid);
                }
                if (addition == "Polygon")
                {
                    var x = (int)parameters[1];
                    var y = (int)parameters[2];
                    var w = (int)parameters[3];
                    var h = (int)parameters[4];
                    var color = (Color)parameters[6];
                    var uid = (int)parameters[7];
                    UIService.DrawPolygon(x, y, w, h, color, uid);
                }
                // Line has no apply flag, so the colour is in parameters[5], the thickness in
                // parameters[6] and the uid in parameters[7]; DrawLine takes the thickness last.
                if (addition == "Line")
                {
                    var x = (int)parameters[1];
                    var y = (int)parameters[2];
                    var w = (int)parameters[3];
                    var h = (int)parameters[4];
                    var color = (Color)parameters[5];
                    var thickness = (int)parameters[6];
                    var uid = (int)parameters[7];
                    UIService.DrawLine(x, y, w, h, color, uid, thickness);
                }
                if (addition == "Text")
                {
                    // Text and readText share a layout: text, x, y, size, colour, uid, layout
                    // string and falloffEdge flag. The size must be a boxed float, because
                    // unboxing any other numeric type throws.
                    var Text = (string)parameters[1];
                    var x = (int)parameters[2];
                    var y = (int)parameters[3];
                    var texthsize = (float)parameters[4];
                    var textcolor = (Color)parameters[5];
                    var uid = (int)parameters[6];
                    var layout = (string)parameters[7];
                    var falloffEdge = (bool)parameters[8];
                    // An empty string is replaced with a single space before it is passed on.
                    if (Text == "")
                    {
                        Text = " ";
                    }

                    return UIService.DrawText(Text, x, y, texthsize, textcolor, uid, layout, falloffEdge);
                }
                if (addition == "readText")
                {
                    var Text = (string)parameters[1];
                    var x = (int)parameters[2];
                    var y = (int)parameters[3];
                    var texthsize = (float)parameters[4];
                    var textcolor = (Color)parameters[5];
                    var uid = (int)parameters[6];
                    var layout = (string)parameters[7];
                    var falloffEdge = (bool)parameters[8];
                    if (Text == "")
                    {
                        Text = " ";
                    }

                    // Returns the second item of the tuple from CreateTextTexture, which receives
                    // the text, layout, size, colour and falloffEdge.
                    return UIService.CreateTextTexture(Text, layout, texthsize, textcolor, falloffEdge).Item2;
                }

                if (addition == "Viewport")
                {
                    // Viewport takes the viewport id in parameters[1], the screen rectangle in
                    // parameters[2] to [5], and three camera vectors in parameters[6] to [8].
                    var x = (int)parameters[2];
                    var y = (int)parameters[3];
                    var w = (int)parameters[4];
                    var h = (int)parameters[5];
                    var position = (Vector3)parameters[6];
                    var rotation = (Vector3)parameters[7];
                    var viewportTarget = (Vector3)parameters[8];
                    UIService.viewports[(int)parameters[1]].draw(x, y, w, h, position, rotation, viewportTarget);
                }
            }
            else if (command == "fetchTextureBitmap")
            {
                return API.GetTexture(parameters[0].ToString());
            }
            else if (command == "getLibraryAsset")
            {
                // Resolved against the requesting plugin's own assembly; returns null when no
                // resource name ends with the given text.
                return GetEmbeddedResource((string)parameters[0],PluginAssembly);
            }
            else if (command == "getLibraryAssetMap")
            {
                return GetEmbeddedResourceNames(PluginAssembly);
            }
            else if (command == "getKeyboardData")
            {
                return KeyboardService.KeyDown;
            }
            else if (command == "getCameraData")
            {
                // Returns the position, look-at and up vectors, then the movement speed percentage
                // times 100, so a movespeedpercent of 0.5 is reported as 50.
                return new List<object>
                {
                    Program.CameraPosition,
                    Program.CameraLookAt,
                    Program.CameraUp,
                    Program.movespeedpercent*100
                };
            }
            else if (command == "getWorldData")
            {
                // The first entry of Cube.getList() is read as the sun, and its colour and Xsize
                // are reported. The list holds the ambience colour, sun colour, sky colour, sun
                // Xsize and SunIntensity, in that order. The float-to-int casts drop any fraction,
                // and Color.FromArgb throws ArgumentException for a component outside 0 to 255.
                Cube.cubeTemplate sun = Cube.getList()[0];
                Vector3 ambience = Program.AmbienceColor;
                return new List<object>
                {
                    Color.FromArgb((int)ambience.X,(int)ambience.Y,(int)ambience.Z),
                    Color.FromArgb((int)sun.R, (int)sun.G, (int)sun.B),
                    Color.FromArgb((int)Program.skyColor.R, (int)Program.skyColor.G, (int)Program.skyColor.B),
                    sun.Xsize,
                    Program.SunIntensity
                };
            }
            else if (command == "isCapsLockOn")
            {
                SDL2.SDL.SDL_Keymod state = SDL2.SDL.SDL_GetModState();
                // The modifier state is a bit set, so masking with KMOD_CAPS is true whenever the
                // caps-lock bit is on, whatever other modifiers are held.
                return (state & SDL2.SDL.SDL_Keymod.KMOD_CAPS) != 0;
            }
            else if (command == "createTexture")
            {
                byte[] bytes = (byte[])parameters[0];
                // The new texture is named after the current count of UIService.textureList, so
                // with 12 textures loaded it is named "12"; LoadTexture's result is returned.
                var textureId = UIService.textureList.Count;
                return UIService.LoadTexture(bytes, textureId.ToString(), false);
            }
            else if (command == "openFile")
            {
                // Arguments are passed in the order parameters[0], an empty string, parameters[2]
                // (a string array), parameters[1], then false.
                return TinyFileDialogs.openFile((string)parameters[0], "", (string[])parameters[2], (string)parameters[1], false);
            }
            else if (command == "readFile")
            {
                return File.ReadAllText((string)parameters[0]);
            }
            else if (command == "saveFile")
            {
                TinyFileDialogs.saveFile((string)parameters[0], (string)parameters[1], (string)parameters[2], (string)parameters[3], (string)parameters[4], true);
            }
            else if (command == "fetchURLData")
            {
                return API.FetchJsonDataFromUrl((string)parameters[0]);
            }
            else if (command == "fetchStringData")
            {
                return API.DownloadAndReadFileAsync((string)parameters[0]);
            }
            else if (command == "queueOnMainThread")
            {
                Program.QueueMainThreadAction((Action)parameters[0]);
            }
            else if (command == "nodeHillFunctions")
            {
                return NodeHillService.manageNodeHill(parameters);
            }
            else if (command == "colorInteraction")
            {
                return ColorPickerService.ColorInteractionPlugin((Color)parameters[0], (Action<Color>)parameters[1]);
            }
            else if (command == "getGlobalVariable")
            {
                // Each recognised name is tested in turn and returns at once. An unknown name, or
                // a lastSelectedTool value matching none of the four tool names, falls through to
                // the final null.
                if ((string)parameters[0] == "fps")
                {
                    return Program.fps;
                }
                if ((string)parameters[0] == "vsync")
                {
                    return Program.vsync;
                }
                if ((string)parameters[0] == "studsOn")
                {
                    return Program.studs;
                }
                if ((string)parameters[0] == "specularOn")
                {
                    return Program.specularLighting;
                }
                if ((string)parameters[0] == "isNodeHill")
                {
                    return NodeHillService.isNodeHill();
                }
                if ((string)parameters[0] == "clipboard")
                {
                    // Blocks the calling thread on the clipboard read through Result.
                    return ClipboardService.GetTextAsync().Result;
                }
                if ((string)parameters[0] == "fovDegrees")
                {
                    // FOV is held in radians, so π/3 converts to 60 degrees.
                    return Program.FOV * 180f / MathF.PI;
                }
                if ((string)parameters[0] == "lightOn")
                {
                    return Program.lighting;
                }
                if ((string)parameters[0] == "isFocused")
                {
                    return !Program.focused;
                }
                if ((string)parameters[0] == "mapName")
                {
                    return Program.mapName;
                }
                if ((string)parameters[0] == "mapPath")
                {
                    return Program.mapPath;
                }
                if ((string)parameters[0] == "mapChanged")
                {
                    return Program.changed;
                }
                if ((string)parameters[0] == "studSnapping")
                {
                    return ToolService.snapping;
                }
                if ((string)parameters[0] == "angleSnapping")
                {
                    return ToolService.anglesnapping;
                }
                if ((string)parameters[0] == "consoleMessages")
                {
                    return consoleMessages.ToString();
                }
                if ((string)parameters[0] == "sunCameraDirection")
                {
                    return Program.KeyR;
                }
                if ((string)parameters[0] == "movementSpeed")
                {
                    return Program.movespeed;
                }
                if ((string)parameters[0] == "brickCount")
                {
                    // Returned as a double one below ActualBrickCount, so 11 gives 10.0.
                    return Program.ActualBrickCount - 1d;
                }
                if ((string)parameters[0] == "brickHeaviness")
                {
                    return Program.BrickCount;
                }
                if ((string)parameters[0] == "toolHandleSelected")
                {
                    return ToolService.selectedToolIndex != -1;
                }
                if ((string)parameters[0] == "lastSelectedTool")
                {
                    // The internal tool names map to verbs: Positioner to move, Scaler to scale,
                    // Rotator to rotate and Color to color.
                    if (ToolService.lastTool == "Positioner")
                    {
                        return "move";
                    }
                    if (ToolService.lastTool == "Scaler")
                    {
                        return "scale";
                    }
                    if (ToolService.lastTool == "Rotator")
                    {
                        return "rotate";
                    }
                    if (ToolService.lastTool == "Color")
                    {
                        return "color";
                    }
                }
                if ((string)parameters[0] == "colorPanelOn")
                {
                    return ColorPickerService.InteractionStarted;
                }
                if ((string)parameters[0] == "lastColorPanelColor")
                {
                    return ColorPickerService.lastColor;
                }
                if ((string)parameters[0] == "returnTeamObjectList")
                {
                    return Teams.TeamObjects;
                }
            }
            else if (command == "getWindowData")
            {
                return new int[] { Program.width, Program.height };
            }

            else if (command == "getMouseData")
            {
                // The position comes from SDL's current mouse state, while the button flags come
                // from Program's fields as 1 or 0. The result is [x, y, left, right, middle].
                int mouseX, mouseY;
                SDL2.SDL.SDL_GetMouseState(out mouseX, out mouseY);
                int l = 0;
                if (Program.mouseLeftDown)
                {
                    l = 1;
                }
                int r = 0;
                if (Program.mouseRightDown)
                {
                    r = 1;
                }
                int m = 0;
                if (Program.mouseMiddleDown)
                {
                    m = 1;
                }
                return new int[] { mouseX, mouseY, l, r, m };
            }

            else if (command == "writeMessage")
            {
                // Unboxing to Color? accepts either a boxed Color or null, and null prints in
                // white.
                Console.WriteLine((string)parameters[0], (Color?)parameters[1] ?? Color.White);
            }
            else if (command == "runCommand")
            {
                ConsoleCommands.runCommand((string)parameters[0]);
            }
            else if (command == "setCursor")
            {
                Cursors.setCursorByName((string)parameters[0]);
            }
            else if (command == "createCommand")
            {
                var commands = ConsoleCommands.PluginCommands;
                void callback(string command, string rawCommand)
                {
                    // The callback drops the first space-separated token and hands the rest to the
                    // plugin's Action<string[]>, so "spawn 3 red" yields ["3", "red"]. Consecutive
                    // spaces produce empty entries.
                    var args = rawCommand.Split(' ');
                    args = args.Skip(1).ToArray();

                    // Now call the action with the args
                    ((Action<string[]>)parameters[2]).Invoke(args);
                }

                // The command is stored under the lower-cased name from parameters[0], together
                // with parameters[1] and the callback. Dictionary.Add throws ArgumentException if
                // that name is already registered.
                commands.Add(((string)parameters[0]).ToLower(), new object[]
                {
                    (string)parameters[1],
                    (Action<string, string>)callback
                });
            }
            else if (command == "createBrick")
            {
                string name = (string)parameters[0];
                string fileName = (string)parameters[1];
                // Each optional slot may be null, which gives the default shown; a present value
                // must be boxed as exactly that type.
                Vector3 position = (Vector3?)parameters[2] ?? Vector3.Zero;
                Vector3 size = (Vector3?)parameters[3] ?? Vector3.One;
                Vector3 rotation = (Vector3?)parameters[4] ?? Vector3.Zero;
                // A boxed double or int here throws InvalidCastException, because unboxing to
                // float? needs a boxed float.
                float transparency = (float?)parameters[5] ?? 0;
                Color color = (Color?)parameters[6] ?? Color.White;
                bool update = (bool)parameters[7];


                // The model path is exePath, fileName and ".obj" joined with no separator added,
                // so fileName must carry any separator it needs. The colour goes in as its R, G
                // and B bytes.
                int uid = Program.createOBJ(Program.exePath + fileName + ".obj", name, position, size, rotation, color.R, color.G, color.B, transparency);
                // The history entry is recorded with the new uid, and clearVBOs runs after each
                // single create.
                HistoryService.writeHistory("History", uid, "create");
                Program.clearVBOs();
                return uid;
            }

            else if (command == "createBricks")
            {
                List<int> uids = new List<int>();
                // parameters[0] must be exactly a List<List<object>>. Each inner list follows the
                // createBrick layout, without the trailing flag.
                var list = (List<List<object>>)parameters[0];
                foreach (List<object> brick in list)
                {
                    string name = (string)brick[0];
                    // Unlike createBrick, the file name is lower-cased here, and transparency goes
                    // through Convert.ToSingle, so any numeric type is accepted and null becomes
                    // 0.
                    string fileName = ((string)brick[1]).ToLower();
                    Vector3 position = ((Vector3?)brick[2]) ?? Vector3.Zero;
                    Vector3 size = ((Vector3?)brick[3]) ?? Vector3.One;
                    Vector3 rotation = ((Vector3?)brick[4]) ?? Vector3.Zero;
                    float transparency = Convert.ToSingle(brick[5] ?? 0f);
                    Color color = ((Color?)brick[6]) ?? Color.White;
                    int uid = Program.createOBJ(Program.exePath + fileName + ".obj", name, position, size, rotation, color.R, color.G, color.B, transparency);
                    uids.Add(uid);
                }
                // One history entry covers the whole batch, and clearVBOs runs once after all
                // bricks exist; an empty list still calls both.
                HistoryService.writeHistory("History", uids, "create");
                Program.clearVBOs();
                return uids;

            }
            else if (command == "groupBricks")
            {
                GroupService.groupSpecific((List<int>)parameters[0], Vector3.Zero);
            }
            else if (command == "rayCastFromCamera")
            {
                Vector3 newpos = System.Numerics.Vector3.Zero;
                int id = -1;

                // The callback stores the hit position and uid. Only the position is returned, and
                // it stays Vector3.Zero if the callback does not run.
                Program.BrickActionOnMouse(
                    true,
                    (newPos, uid) => { newpos = newPos; id = uid; },
                    false,
                    null
                );

                return newpos;
            }

            else if (command == "getSelectedBrickIds")
            {
                return Cube.SelectedCubeUIDS;
            }

            else if (command == "deleteBrickById")
            {
                // The history entry is written before the cube is removed, while the brick is
                // still present.
                HistoryService.writeHistory("History", (int)parameters[0], "delete");
                Cube.deleteCube((int)parameters[0]);
            }
            
            else if (command == "getBrickPropertyById")
            {
                var id = (int)parameters[0];
                // The uid is used directly as an index into Cube.getList(), so an id outside the
                // list throws ArgumentOutOfRangeException.
                Cube.cubeTemplate cube = Cube.getList()[id];
                var propertyDict = new Dictionary<string, object>();
                // Copies every public field of the brick into the dictionary under its field name.
                // "ID" is added afterwards, so a public field already named ID would make Add
                // throw.
                foreach (var field in cube.GetType().GetFields())
                {
                    string name = field.Name;
                    object value = field.GetValue(cube);
                    propertyDict.Add(name, value);
                }
                propertyDict.Add("ID", id);
                return propertyDict;
            }
            else if (command == "setBrickProperty")
            {
                var uid = (int)parameters[0];
                var property = (string)parameters[1];
                var obj = parameters[2];
                // Only Position, Size, Rotation and Name are handled; any other property name is
                // ignored without error.
                if (property == "Position")
                {
                    Cube.setPosition(uid, (Vector3)obj);
                }
                else if (property == "Size")
                {
                    Cube.setSize(uid, (Vector3)obj);
                }
                else if (property == "Rotation")
                {
                    Cube.setRotation(uid, (Vector3)obj);
                }
                else if (property == "Name")
                {
                    Cube.setName(uid, (string)obj);
                }
            }
            else if (command == "getSelectedBricks")
            {
                List<object> cubeObjects = new List<object>();
                List<Cube.cubeTemplate> cubes = Cube.getList();
                // Builds the same field dictionary as getBrickPropertyById, one per selected uid,
                // in the order that SelectedCubeUIDS yields them.
                foreach (int cuid in Cube.SelectedCubeUIDS)
                {
                    Cube.cubeTemplate cube = cubes[cuid];
                    var propertyDict = new Dictionary<string, object>();
                    foreach (var field in cube.GetType().GetFields())
                    {
                        string name = field.Name;
                        object value = field.GetValue(cube);
                        propertyDict.Add(name, value);
                    }
                    propertyDict.Add("ID", cuid);
                    cubeObjects.Add(propertyDict);
                }
                return cubeObjects;
            }

            else if (command == "selectBricks")
            {
                Cube.selectCube((List<int>)parameters[0]);
            }
            // Commands that only act, and unrecognised commands, return null to the plugin.
            return null;
        }
    }
}
