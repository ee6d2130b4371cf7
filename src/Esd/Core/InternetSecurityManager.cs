using System.Reflection;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.Core
{
    /// <summary>
    /// Reads Internet Explorer's Enhanced Security Configuration and adds executables to its
    /// trusted zone.
    /// </summary>
    internal class InternetSecurityManager
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Tells whether Internet Explorer Enhanced Security Configuration is on.
        /// </summary>
        public bool IsInternetExplorerEnhancedSecurityEnabled()
        {
            return InternetExplorerSecurity.IsEnhancedSecurityEnabled();
        }

        /// <summary>
        /// Adds executables (file names such as "Host.exe") to Internet Explorer's trusted zone.
        /// </summary>
        public void AddExecutablesToInternetExplorerTrustedList(string[] executables)
        {
            foreach (string executable in executables)
            {
                mLog.Info("Adding " + executable + " to the Internet Explorer trusted zone");
                InternetExplorerSecurity.AddTrustedExecutable(executable);
            }
        }
    }
}
