// Stands in for the registry values of Internet Explorer Enhanced Security Configuration (ESC) and
// of its trusted zone. It is a stand-in because Windows isn't available here: the values are kept in
// the file IESecurity.txt under the data directory, one "EnhancedSecurityConfiguration=on|off" line
// and one "TrustedExecutable=<name>" line a trusted executable. ESC is off unless the file says on.
using System;
using System.IO;
using System.Linq;
using Intuit.Jalrato.Esd.Client.Common.Utilities;

namespace Intuit.Jalrato.Esd.Stubs.Windows
{
    /// <summary>
    /// Internet Explorer's Enhanced Security Configuration switch and trusted executables.
    /// </summary>
    internal static class InternetExplorerSecurity
    {
        private const string EnhancedSecurityKey = "EnhancedSecurityConfiguration=";
        private const string TrustedKey = "TrustedExecutable=";

        /// <summary>
        /// Tells whether Enhanced Security Configuration is on.
        /// </summary>
        internal static bool IsEnhancedSecurityEnabled()
        {
            return ReadLines().Contains(EnhancedSecurityKey + "on");
        }

        /// <summary>
        /// Turns Enhanced Security Configuration on or off (as an administrator would).
        /// </summary>
        internal static void SetEnhancedSecurityEnabled(bool enabled)
        {
            string[] lines = ReadLines().Where(line => !line.StartsWith(EnhancedSecurityKey)).ToArray();
            File.WriteAllLines(GetFile(), lines.Concat(new[] { EnhancedSecurityKey + (enabled ? "on" : "off") }));
        }

        /// <summary>
        /// Adds an executable (a file name such as "Host.exe") to the trusted zone, once.
        /// </summary>
        internal static void AddTrustedExecutable(string executable)
        {
            if (!GetTrustedExecutables().Contains(executable, StringComparer.OrdinalIgnoreCase))
            {
                File.AppendAllLines(GetFile(), new[] { TrustedKey + executable });
            }
        }

        /// <summary>
        /// Gets the executables in the trusted zone.
        /// </summary>
        internal static string[] GetTrustedExecutables()
        {
            return ReadLines().Where(line => line.StartsWith(TrustedKey)).Select(line => line.Substring(TrustedKey.Length)).ToArray();
        }

        private static string[] ReadLines()
        {
            string file = GetFile();
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        private static string GetFile()
        {
            return Path.Combine(ClientDirectoryUtilities.GetDataDirectory(), "IESecurity.txt");
        }
    }
}
