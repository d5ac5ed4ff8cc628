using SDL2;

namespace OpenGLBrickPile
{
    /// <summary>
    /// The SDL system cursors, created once and set by name.
    /// </summary>
    static class Cursors
    {
        private static readonly Dictionary<string, SDL.SDL_SystemCursor> kinds = new Dictionary<string, SDL.SDL_SystemCursor>()
        {
            { "arrow", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_ARROW },
            { "ibeam", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_IBEAM },
            { "wait", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_WAIT },
            { "crosshair", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_CROSSHAIR },
            { "hand", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_HAND },
            { "sizeall", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZEALL },
            { "sizewe", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZEWE },
            { "sizens", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZENS },
            { "sizenwse", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZENWSE },
            { "sizenesw", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_SIZENESW },
            { "no", SDL.SDL_SystemCursor.SDL_SYSTEM_CURSOR_NO }
        };
        private static readonly Dictionary<string, IntPtr> cursors = new Dictionary<string, IntPtr>();

        public static void RegisterCursors()
        {
            foreach (var kind in kinds)
            {
                cursors[kind.Key] = SDL.SDL_CreateSystemCursor(kind.Value);
            }
        }

        public static void setCursorByName(string name)
        {
            if (cursors.TryGetValue(name, out IntPtr cursor))
            {
                SDL.SDL_SetCursor(cursor);
            }
        }

        public static void CleanupCursors()
        {
            foreach (IntPtr cursor in cursors.Values)
            {
                SDL.SDL_FreeCursor(cursor);
            }
            cursors.Clear();
        }
    }
}
