// Replacement for the TinyDialogsNet package (a wrapper of tinyfiledialogs), which no package
// registry serves: the open and save file dialogs, shown through zenity.
using System.Diagnostics;

namespace TinyDialogsNet
{
    public static class Dialogs
    {
        /// <summary>Shows an open dialog; canceled is true when nothing was chosen.</summary>
        public static (bool canceled, IEnumerable<string> paths) OpenFileDialog(string title, string defaultPath, string[] filterPatterns, string filterDescription, bool allowMultiple)
        {
            var args = new List<string> { "--file-selection", "--title=" + title };
            if (!string.IsNullOrEmpty(defaultPath)) args.Add("--filename=" + defaultPath);
            if (filterPatterns != null && filterPatterns.Length > 0)
                args.Add("--file-filter=" + (filterDescription ?? "") + " | " + string.Join(" ", filterPatterns));
            if (allowMultiple) args.Add("--multiple");
            string output = Run(args);
            return (output == "", output.Split('|', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Shows a save dialog; canceled is true when no path was chosen.</summary>
        public static (bool canceled, string path) SaveFileDialog(string title, string defaultPath, string[] filterPatterns, string filterDescription)
        {
            var args = new List<string> { "--file-selection", "--save", "--title=" + title };
            if (!string.IsNullOrEmpty(defaultPath)) args.Add("--filename=" + defaultPath);
            if (filterPatterns != null && filterPatterns.Length > 0)
                args.Add("--file-filter=" + (filterDescription ?? "") + " | " + string.Join(" ", filterPatterns));
            string output = Run(args);
            return (output == "", output);
        }

        private static string Run(List<string> args)
        {
            var info = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using Process process = Process.Start(info);
            string output = process.StandardOutput.ReadToEnd().TrimEnd('\n');
            process.WaitForExit();
            return process.ExitCode == 0 ? output : "";
        }
    }
}
