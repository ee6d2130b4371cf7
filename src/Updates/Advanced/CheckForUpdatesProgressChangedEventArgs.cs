using System.ComponentModel;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// Progress of a check for updates.
    /// </summary>
    public class CheckForUpdatesProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal CheckForUpdatesProgressChangedEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
        }
    }
}
