using System;
using System.Reflection;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;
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
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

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
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod(), applicationId);

                return new RecentUpdateActivitiesDialog(applicationId);
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (!(ex is BaseException))
                    throw new GeneralException(ex.Message, ex);
                else
                    throw;
            }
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
