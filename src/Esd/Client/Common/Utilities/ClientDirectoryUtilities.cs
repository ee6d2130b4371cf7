using System;
using System.IO;

namespace Intuit.Jalrato.Esd.Client.Common.Utilities
{
    /// <summary>
    /// Where the client keeps its files: one data directory (the persistent store directory of
    /// all registered applications) with its logs, downloads and help below it.
    /// </summary>
    internal static class ClientDirectoryUtilities
    {
        /// <summary>
        /// The environment variable that moves the data directory.
        /// </summary>
        internal const string DATA_DIRECTORY_VARIABLE = "ESD_DATA_DIRECTORY";

        /// <summary>
        /// Gets the data directory: ESD_DATA_DIRECTORY when set, else a folder under the user's
        /// local application data.
        /// </summary>
        internal static string GetDataDirectory()
        {
            string directory = Environment.GetEnvironmentVariable(DATA_DIRECTORY_VARIABLE);
            if (String.IsNullOrEmpty(directory))
            {
                directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Path.Combine("Intuit", "Esd"));
            }

            return Path.GetFullPath(directory);
        }

        internal static string GetLogFileDirectory()
        {
            return Path.Combine(GetDataDirectory(), "Logs");
        }

        /// <summary>
        /// Creates the directory when it is missing.
        /// </summary>
        internal static void InitializeFileDirectory(string directory)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(directory, "directory");
            Directory.CreateDirectory(directory);
        }
    }
}
