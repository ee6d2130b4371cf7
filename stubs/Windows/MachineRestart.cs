// Stands in for the restart of the computer (ExitWindowsEx). It is a stand-in because Windows isn't
// available here, and a test must never restart the machine: a request is only recorded, as a line
// in RestartRequests.log under the data directory.
using System;
using System.IO;
using Intuit.Jalrato.Esd.Client.Common.Utilities;

namespace Intuit.Jalrato.Esd.Stubs.Windows
{
    /// <summary>
    /// Records requests to restart the computer.
    /// </summary>
    internal static class MachineRestart
    {
        /// <summary>
        /// The file that the requests are recorded in, one line each: UTC time and force flag,
        /// e.g. "2024-05-01T10:00:00.0000000Z force=False".
        /// </summary>
        internal static string LogFile
        {
            get { return Path.Combine(ClientDirectoryUtilities.GetDataDirectory(), "RestartRequests.log"); }
        }

        /// <summary>
        /// Records a request to restart the computer; nothing is restarted.
        /// </summary>
        /// <param name="force">True to close applications without asking them.</param>
        internal static void RequestRestart(bool force)
        {
            File.AppendAllText(LogFile, DateTime.UtcNow.ToString("o") + " force=" + force + Environment.NewLine);
        }
    }
}
