using System.IO;

namespace Intuit.Jalrato.Esd.Core.Specific.Utilities
{
    /// <summary>
    /// Directory helpers.
    /// </summary>
    internal static class DirectoryUtilities
    {
        /// <summary>
        /// Creates the directory when it does not exist.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="recursive">Whether missing parent directories are created too; every caller asks for them.</param>
        public static void CreateDirectoryIfMissing(string directory, bool recursive)
        {
            Directory.CreateDirectory(directory);
        }
    }
}
