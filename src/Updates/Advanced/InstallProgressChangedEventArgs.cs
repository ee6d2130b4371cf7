using System;
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// Progress of the install of one update.
    /// </summary>
    public class InstallProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal InstallProgressChangedEventArgs(int progressPercentage, TimeSpan estimatedTimeRemaining, string currentTaskDescription,
            bool allowCancelation, bool waitingForInstallerService)
            : base(progressPercentage, null)
        {
            EstimatedTimeRemaining = estimatedTimeRemaining;
            CurrentTaskDescription = currentTaskDescription;
            AllowCancelation = allowCancelation;
            WaitingForInstallerService = waitingForInstallerService;
        }

        public TimeSpan EstimatedTimeRemaining { get; }

        /// <summary>
        /// What the install is doing.
        /// </summary>
        public string CurrentTaskDescription { get; }

        public bool AllowCancelation { get; }

        /// <summary>
        /// Whether the install waits for another install to end.
        /// </summary>
        public bool WaitingForInstallerService { get; }
    }
}
