using System.Windows.Forms;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.UX;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates
{
    /// <summary>
    /// Shows the update history of the application and its components, newest first, and the
    /// updates that are currently installed.
    /// </summary>
    public class ViewUpdateHistoryDialog : UXDialog
    {
        #region Constructors

        private ViewUpdateHistoryDialog(string applicationId)
            : base(applicationId, 560, 370)
        {
            UpdateManagerModel model = new UpdateManagerModel(applicationId);
            AddLabel("historyLabel", "Update history of " + DialogData.DisplayName + ":");
            AddActivities(AddList("historyList", 150, "Date", "Update", "Activity", "Result"), model.GetUpdateHistory(null, null, null));
            AddLabel("installedLabel", "Installed updates:");
            AddActivities(AddList("installedList", 120, "Date", "Update", "Activity", "Result"), model.GetCurrentlyInstalledUpdates(true));
            AcceptButton = AddButton("closeButton", "Close", delegate { Finish(DialogResult.OK); });
        }

        /// <summary>
        /// Creates the dialog of a registered application.
        /// </summary>
        /// <param name="applicationId">The unique identifier of the application.</param>
        public static ViewUpdateHistoryDialog CreateInstance(string applicationId)
        {
            return new ViewUpdateHistoryDialog(applicationId);
        }

        #endregion
    }
}
