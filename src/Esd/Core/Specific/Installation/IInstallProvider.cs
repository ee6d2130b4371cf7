using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;

namespace Intuit.Jalrato.Esd.Core.Specific.Installation
{
    /// <summary>
    /// Installs one update's content, with progress, pause, resume and cancel.
    /// </summary>
    internal interface IInstallProvider
    {
        /// <summary>
        /// Raised as the install progresses.
        /// </summary>
        event EventHandler<InstallProviderProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Raised before the install when running processes hold files that it updates.
        /// </summary>
        event EventHandler<FilesInUseDetectedEventArgs> FilesInUseDetected;

        /// <summary>
        /// Turns the install log on (written to <paramref name="logFile"/>) or off (<see cref="InstallLoggingMode.None"/>).
        /// </summary>
        void EnableInstallLogging(InstallLoggingMode mode, string logFile);

        /// <summary>
        /// Requests that the install pause before its next step.
        /// </summary>
        void PauseAsync();

        /// <summary>
        /// Requests that a paused install go on.
        /// </summary>
        void ResumeAsync();

        /// <summary>
        /// Requests that the install stop before its next step.
        /// </summary>
        void CancelAsync();

        /// <summary>
        /// Runs the install; returns normally when it is canceled.
        /// </summary>
        /// <param name="ownerHandle">The window that owns any window of the installer, or IntPtr.Zero.</param>
        /// <param name="userCanceled">True when the install was canceled.</param>
        /// <returns>True when the computer must be restarted.</returns>
        bool Install(IntPtr ownerHandle, out bool userCanceled);
    }

    /// <summary>
    /// Progress of an install provider.
    /// </summary>
    internal class InstallProviderProgressChangedEventArgs : ProgressChangedEventArgs
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public InstallProviderProgressChangedEventArgs(int progressPercentage, string description, bool waitingForInstallerService)
            : base(progressPercentage, null)
        {
            Description = description;
            WaitingForInstallerService = waitingForInstallerService;
        }

        /// <summary>
        /// What the install is doing.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// True while the install waits for another install to finish.
        /// </summary>
        public bool WaitingForInstallerService { get; }
    }

    /// <summary>
    /// The running processes that hold files an install updates.
    /// </summary>
    internal class FilesInUseDetectedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public FilesInUseDetectedEventArgs(Collection<Process> processes)
        {
            Processes = processes;
        }

        /// <summary>
        /// The processes.
        /// </summary>
        public Collection<Process> Processes { get; }
    }
}
