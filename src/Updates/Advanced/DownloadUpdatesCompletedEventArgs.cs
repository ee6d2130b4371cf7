using System;
using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// The end of a download of updates: its error or cancellation.
    /// </summary>
    public class DownloadUpdatesCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DownloadUpdatesCompletedEventArgs(Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
        }
    }
}
