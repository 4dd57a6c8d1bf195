using System.IO;
using System.Reflection;

namespace ExitGames.Diagnostics.Rrd
{
    public static class PathHelper
    {
        /// <summary>
        /// Rooted paths pass through unchanged. Relative paths resolve against the executing
        /// assembly's folder. When the assembly has no location, the current directory is returned
        /// without appending path.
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
                return Directory.GetCurrentDirectory();
            }

            string location = Path.GetDirectoryName(assm.Location);
            return Path.Combine(location, path);
        }
    }
}
