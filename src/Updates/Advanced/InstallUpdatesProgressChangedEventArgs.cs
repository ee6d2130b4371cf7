using System;
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// Progress of an install of updates, with an optional time-remaining estimate (null when none
    /// is available) and whether it waits for the Windows Installer service.
    /// </summary>
    public class InstallUpdatesProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal InstallUpdatesProgressChangedEventArgs(int progressPercentage, TimeSpan? estimatedTimeRemaining,
            bool waitingForInstallerService)
            : base(progressPercentage, null)
        {
            mEstimatedTimeRemaining = estimatedTimeRemaining;
            mWaitingForInstallerService = waitingForInstallerService;
        }

        private TimeSpan? mEstimatedTimeRemaining;
        public TimeSpan? EstimatedTimeRemaining
        {
            get { return mEstimatedTimeRemaining; }
        }

        private bool mWaitingForInstallerService;
        /// <summary>
        /// Whether the install waits for another install to end.
        /// </summary>
        public bool WaitingForInstallerService
        {
            get { return mWaitingForInstallerService; }
        }
    }
}
