using System;
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// The end of the install of one update: its error or cancel, the restart it requires, and
    /// whether it may be tried again.
    /// </summary>
    public class InstallCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal InstallCompletedEventArgs(Exception error, bool cancelled, RestartType requiredRestartType, bool retryable)
            : base(error, cancelled, null)
        {
            RequiredRestartType = requiredRestartType;
            Retryable = retryable;
        }

        public RestartType RequiredRestartType { get; }

        /// <summary>
        /// True when the install switched to its fallback mode and may be tried again.
        /// </summary>
        public bool Retryable { get; }
    }

    /// <summary>
    /// The restart that an install requires.
    /// </summary>
    public enum RestartType
    {
        None,
        ApplicationRestart,
        ComputerRestart
    }
}
