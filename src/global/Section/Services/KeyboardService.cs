namespace OpenGLBrickPile.global.Section.Services
{
    /// <summary>
    /// The keys held down now, by their SDL key names ("Left Ctrl", "A", ...).
    /// </summary>
    class KeyboardService
    {
        public static List<string> KeyDown = new List<string>();

        public static void setKeyDown(string key)
        {
            if (!KeyDown.Contains(key))
            {
                KeyDown.Add(key);
            }
        }

        public static void setKeyUp(string key)
        {
            KeyDown.Remove(key);
        }

        public static bool isKeyDown(string key)
        {
            return KeyDown.Contains(key);
        }
    }
}
