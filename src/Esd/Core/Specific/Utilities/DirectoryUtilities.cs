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
        /// <param name="recursive">True to create missing parent directories too; otherwise the parent must exist.</param>
        /// <exception cref="DirectoryNotFoundException">The parent is missing and <paramref name="recursive"/> is false.</exception>
        public static void CreateDirectoryIfMissing(string directory, bool recursive)
        {
            if (!recursive && !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(directory))))
            {
                throw new DirectoryNotFoundException("The parent of " + directory + " does not exist");
            }
            Directory.CreateDirectory(directory);
        }
    }
}
