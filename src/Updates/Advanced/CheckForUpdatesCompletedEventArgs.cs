using System;
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// The end of a check for updates: its error or cancellation, and what it found.
    /// </summary>
    public class CheckForUpdatesCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal CheckForUpdatesCompletedEventArgs(Exception error, bool cancelled, bool updatesAvailable, bool downloadRequired)
            : base(error, cancelled, null)
        {
            mUpdatesAvailable = updatesAvailable;
            mDownloadRequired = downloadRequired;
        }

        private bool mUpdatesAvailable;
        /// <summary>
        /// Whether updates are available.
        /// </summary>
        public bool UpdatesAvailable
        {
            get { return mUpdatesAvailable; }
        }

        private bool mDownloadRequired;
        /// <summary>
        /// Whether any available update still has to be downloaded.
        /// </summary>
        public bool DownloadRequired
        {
            get { return mDownloadRequired; }
        }
    }
}
