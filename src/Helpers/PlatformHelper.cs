using System.IO;

namespace PrilaRen.Drivers.Helpers
{
    public static class PlatformHelper
    {
        /// <summary>
        /// Writes the path with this platform's directory separator.
        /// </summary>
        public static string GetPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
