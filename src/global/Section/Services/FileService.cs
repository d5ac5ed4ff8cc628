namespace OpenGLBrickPile.global.Section.Services
{
    class FileService
    {
        /// <summary>The text of a workshop (.brk) file.</summary>
        public static string ReadWorkshopFile(string path)
        {
            return File.ReadAllText(path);
        }
    }
}
