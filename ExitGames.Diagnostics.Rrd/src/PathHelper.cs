using System.IO;
using System.Reflection;

namespace ExitGames.Diagnostics.Rrd
{
    public static class PathHelper
    {
        /// <summary>
        /// Rooted paths pass through unchanged. Relative paths resolve against the executing
        /// assembly's folder, or against the current directory when the assembly has no location.
        /// </summary>
        public static string GetPathFromExecutingAssmbly(string path)
        {
            if (Path.IsPathRooted(path))
            {
                return path;
            }

            Assembly assm = Assembly.GetExecutingAssembly();
            if (string.IsNullOrEmpty(assm.Location))
            {
                return Path.Combine(Directory.GetCurrentDirectory(), path);
            }

            string location = Path.GetDirectoryName(assm.Location);
            return Path.Combine(location, path);
        }
    }
}
