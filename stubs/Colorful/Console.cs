// Replacement for the Colorful.Console package (namespace Colorful), which no package registry
// serves. Only the calls the editor makes: text written in a colour with ANSI 24-bit escape codes,
// then the colour reset.
using System.Drawing;

namespace Colorful
{
    public static class Console
    {
        public static void Write(string value, Color color)
        {
            System.Console.Write("\u001b[38;2;" + color.R + ";" + color.G + ";" + color.B + "m" + value + "\u001b[0m");
        }

        public static void WriteLine(string value, Color color)
        {
            Write(value, color);
            System.Console.WriteLine();
        }

        public static void WriteLine(string value)
        {
            System.Console.WriteLine(value);
        }
    }
}
