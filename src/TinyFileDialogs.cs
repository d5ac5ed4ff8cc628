using TinyDialogsNet;

namespace OpenGLBrickPile
{
    /// <summary>
    /// The editor's open and save file dialogs. Both return "" when the dialog is cancelled.
    /// </summary>
    class TinyFileDialogs
    {
        public static string openFile(string title, string defaultPath, string[] filterPatterns, string filterDescription, bool allowMultiple)
        {
            var (canceled, paths) = Dialogs.OpenFileDialog(title, defaultPath, filterPatterns, filterDescription, allowMultiple);
            return canceled ? "" : string.Join("|", paths);
        }

        /// <summary>
        /// Asks for a path. With write, the content is written there, with the extension added
        /// when the chosen name lacks it.
        /// </summary>
        public static string saveFile(string title, string defaultName, string content, string filterDescription, string extension, bool write)
        {
            string[] patterns = string.IsNullOrEmpty(extension) ? null : new[] { "*." + extension };
            var (canceled, path) = Dialogs.SaveFileDialog(title, defaultName, patterns, filterDescription);
            if (canceled)
            {
                return "";
            }
            if (!string.IsNullOrEmpty(extension) && !path.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
            {
                path += "." + extension;
            }
            if (write)
            {
                File.WriteAllText(path, content);
            }
            return path;
        }
    }
}
