namespace OpenGLBrickPile
{
    /// <summary>
    /// Copies and empties folder trees, for the Node-Hill-S export and play-test copies.
    /// </summary>
    class PathCloner
    {
        public static void ClonePath(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                ClonePath(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }

        /// <summary>Empties the folder, and removes the folder itself only with removeFolder.</summary>
        public static void CleanFiles(string folder, bool removeFolder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }
            foreach (string sub in Directory.GetDirectories(folder))
            {
                Directory.Delete(sub, true);
            }
            if (removeFolder)
            {
                Directory.Delete(folder);
            }
        }
    }
}
