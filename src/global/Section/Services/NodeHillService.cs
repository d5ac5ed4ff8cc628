using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;

namespace OpenGLBrickPile.global.Section.Services
{
    /// <summary>
    /// Play-tests the map on a local Node-Hill-S server, with game clients joining it.
    /// </summary>
    class NodeHillService
    {
        public const int Port = 42480;
        static Process server;
        static bool stopOnExit = false;

        public static string playPath => Path.Combine(Program.exePath, "UserData", "PlayTest");

        /// <summary>The open map is maps/*.brk of a Node-Hill-S folder (start.js beside maps).</summary>
        public static bool isNodeHill()
        {
            string maps = Path.GetDirectoryName(Program.mapPath);
            return Path.GetExtension(Program.mapPath).Equals(".brk", StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(maps) == "maps"
                && File.Exists(Path.Combine(Path.GetDirectoryName(maps), "start.js"));
        }

        public static void play(int clients, bool here = false)
        {
            Program.exportMap(false, false);
            stop();
            makePlayCopy(here);
            Task.Run(() =>
            {
                if (!Directory.Exists(Path.Combine(playPath, "node_modules")))
                {
                    Console.WriteLine("Installing Node-Hill-S packages (npm install)...");
                    run("npm", "install").WaitForExit();
                }
                server = run("node", "start.js");
                for (int i = 0; i < 300 && !server.HasExited && !listening(); i++)
                {
                    Thread.Sleep(100);
                }
                for (int i = 0; i < clients; i++)
                {
                    Process.Start(new ProcessStartInfo("brickhill.legacy://client/" + RNG.randomshort() + "/127.0.0.1/" + Port) { UseShellExecute = true });
                }
            });
        }

        /// <summary>
        /// Copies the map's own Node-Hill-S folder (else the bundled one) to the play folder, with
        /// the current map as maps/mainmap.brk, and with here a user script that spawns the
        /// players at the camera.
        /// </summary>
        public static void makePlayCopy(bool here)
        {
            string source = isNodeHill() ? Path.GetDirectoryName(Path.GetDirectoryName(Program.mapPath)) : Path.Combine(Program.exePath, "NODE-HILL-S");
            PathCloner.CleanFiles(Path.Combine(playPath, "maps"), false);
            PathCloner.CleanFiles(Path.Combine(playPath, "user_scripts"), false);
            PathCloner.ClonePath(source, playPath);
            Directory.CreateDirectory(Path.Combine(playPath, "maps"));
            Directory.CreateDirectory(Path.Combine(playPath, "user_scripts"));
            File.WriteAllText(Path.Combine(playPath, "maps", "mainmap.brk"), Program.buildMapString(false));
            if (here)
            {
                // File axes: x, then the editor's Z, then its Y (up).
                var c = Program.CameraPosition;
                string position = string.Join(", ", new[] { c.X, c.Z, c.Y }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
                File.WriteAllText(Path.Combine(playPath, "user_scripts", "spawnAtCamera.js"),
                    "Game.on(\"initialSpawn\", p => p.setPosition(new Vector3(" + position + ")))\n");
            }
        }

        public static void stop()
        {
            if (server != null && !server.HasExited)
            {
                server.Kill(true);
                server.WaitForExit();
            }
            server = null;
        }

        public static object manageNodeHill(object[] parameters)
        {
            string action = (string)parameters[0];
            int clients = parameters.Length > 1 ? Convert.ToInt32(parameters[1]) : 1;
            if (action == "play")
            {
                play(clients);
            }
            else if (action == "playhere")
            {
                play(clients, true);
            }
            else if (action == "stop")
            {
                stop();
            }
            else if (action == "isRunning")
            {
                return server != null && !server.HasExited;
            }
            return null;
        }

        static Process run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = playPath, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Console.WriteLine("[Node-Hill-S] " + e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.WriteLine("[Node-Hill-S] " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!stopOnExit)
            {
                stopOnExit = true;
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop();
            }
            return process;
        }

        static bool listening()
        {
            try
            {
                using TcpClient client = new TcpClient("127.0.0.1", Port);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
