using System.Net.NetworkInformation;
using System.Reflection;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.Core.Specific.Utilities
{
    /// <summary>
    /// Operating system helpers.
    /// </summary>
    internal static class OSUtilities
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True when a network connection is available.
        /// </summary>
        public static bool IsConnectedToInternet
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        /// <summary>
        /// Restarts the computer.
        /// </summary>
        /// <param name="force">True to close applications without asking them.</param>
        public static void RestartWindows(bool force)
        {
            mLog.Info("Restarting the computer, force = " + force);
            MachineRestart.RequestRestart(force);
        }
    }
}
