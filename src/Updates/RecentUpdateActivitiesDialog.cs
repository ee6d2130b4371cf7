using System.Windows.Forms;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.UX;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates
{
    /// <summary>
    /// Shows the recent update activities (the installs not yet acknowledged) and acknowledges
    /// them when it closes.
    /// </summary>
    public class RecentUpdateActivitiesDialog : UXDialog
    {
        private UpdateManagerModel mModel;

        #region Constructors

        private RecentUpdateActivitiesDialog(string applicationId)
            : base(applicationId, 560, 260)
        {
            mModel = new UpdateManagerModel(applicationId);
            AddLabel("activitiesLabel", "Recent update activities of " + DialogData.DisplayName + ":");
            AddActivities(AddList("activityList", 170, "Date", "Update", "Activity", "Result"), mModel.RecentUpdateActivities);
            AcceptButton = AddButton("okButton", "OK", delegate { Finish(DialogResult.OK); });
        }

        /// <summary>
        /// Creates the dialog of a registered application.
        /// </summary>
        /// <param name="applicationId">The unique identifier of the application.</param>
        public static RecentUpdateActivitiesDialog CreateInstance(string applicationId)
        {
            return new RecentUpdateActivitiesDialog(applicationId);
        }

        #endregion

        #region Form overrides

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            mModel.AcknowledgeRecentUpdateActivities();
            base.OnFormClosed(e);
        }

        #endregion
    }
}
