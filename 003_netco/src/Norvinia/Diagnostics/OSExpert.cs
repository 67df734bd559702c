using System.IO;

namespace Norvinia.Diagnostics
{
    /// <summary>
    /// Path conventions of the running OS.
    /// </summary>
    public static class OSExpert
    {
        public static char GetPathSeparatorChar()
        {
            return Path.DirectorySeparatorChar;
        }

        public static string GetPathSeparator()
        {
            return Path.DirectorySeparatorChar.ToString();
        }

        /// <summary>
        /// Turns both '\' and '/' into the running OS's separator.
        /// </summary>
        public static string AutoReplacePathCharsToRunningOS(string path)
        {
            return path.Replace('\\', GetPathSeparatorChar()).Replace('/', GetPathSeparatorChar());
        }
    }
}
