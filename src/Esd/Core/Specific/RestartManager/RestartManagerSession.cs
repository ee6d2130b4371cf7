using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.Core.Specific.RestartManager
{
    /// <summary>
    /// A Restart Manager session: shuts down processes that hold files an install updates, and
    /// starts them again afterwards.
    /// </summary>
    internal class RestartManagerSession
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private ProcessRestartManager mManager = new ProcessRestartManager();

        private RestartManagerSession()
        {
        }

        /// <summary>
        /// Starts a session.
        /// </summary>
        public static RestartManagerSession CreateInstance()
        {
            return new RestartManagerSession();
        }

        /// <summary>
        /// Registers the processes to shut down and restart.
        /// </summary>
        public void RegisterProcesses(Collection<Process> processes)
        {
            foreach (Process process in processes)
            {
                mLog.Debug("Registering process " + process.Id);
                mManager.Register(process);
            }
        }

        /// <summary>
        /// Shuts the registered processes down.
        /// </summary>
        public void ShutdownProcesses()
        {
            mLog.Info("Shutting down the registered processes");
            mManager.Shutdown();
        }

        /// <summary>
        /// Starts again the processes that were shut down.
        /// </summary>
        /// <returns>True when every one of them was started.</returns>
        public bool RestartProcesses()
        {
            bool restarted = mManager.Restart();
            if (!restarted)
            {
                mLog.Warning("Some processes could not be restarted");
            }
            return restarted;
        }

        /// <summary>
        /// Ends the session; it may not be used afterwards.
        /// </summary>
        public void EndSession()
        {
            mManager = null;
        }
    }
}
