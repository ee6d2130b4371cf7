using System;
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// The end of an install of updates: its error or cancellation, the restart it requires and
    /// whether a failed install may be tried again.
    /// </summary>
    public class InstallUpdatesCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal InstallUpdatesCompletedEventArgs(Exception error, bool cancelled, RestartType requiredRestartType, bool retryable)
            : base(error, cancelled, null)
        {
            mRequiredRestartType = requiredRestartType;
            mRetryable = retryable;
        }

        private RestartType mRequiredRestartType;
        /// <summary>
        /// The restart the installed updates require.
        /// </summary>
        public RestartType RequiredRestartType
        {
            get { return mRequiredRestartType; }
        }

        private bool mRetryable;
        /// <summary>
        /// Whether a failed install may be tried again.
        /// </summary>
        public bool Retryable
        {
            get { return mRetryable; }
        }
    }
}
