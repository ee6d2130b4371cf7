using System;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.UX;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates
{
    /// <summary>
    /// Reminds the user that updates have not been checked since the last server check (or ever)
    /// and offers to check now (result Yes) or later (result No). Showing it records the date of
    /// the last check-for-updates reminder.
    /// </summary>
    public class RemindUserCheckForUpdatesDialog : UXDialog
    {
        private DeliveryTargetDataAccessor mDataAccessor;

        #region Constructors

        private RemindUserCheckForUpdatesDialog(string applicationId)
            : base(applicationId, 400, 100)
        {
            mDataAccessor = new DeliveryTargetDataAccessor(ApplicationDescriptor.GetExistingPersistentStoreDirectory(applicationId));
            DateTime? lastServerCheck = mDataAccessor.GetLastServerCheck(applicationId);
            AddLabel("reminderLabel", (lastServerCheck == null
                ? "Updates for " + DialogData.DisplayName + " have never been checked."
                : "Updates for " + DialogData.DisplayName + " have not been checked since " + lastServerCheck.Value.ToString("D") + ".")
                + " Do you want to check for updates now?");
            AddButton("laterButton", "Later", delegate { Finish(DialogResult.No); });
            AcceptButton = AddButton("checkNowButton", "Check now", delegate { Finish(DialogResult.Yes); });
            ActiveControl = (Control)AcceptButton;
        }

        /// <summary>
        /// Creates the dialog of a registered application.
        /// </summary>
        /// <param name="applicationId">The unique identifier of the application.</param>
        public static RemindUserCheckForUpdatesDialog CreateInstance(string applicationId)
        {
            return new RemindUserCheckForUpdatesDialog(applicationId);
        }

        #endregion

        #region Form overrides

        protected override void OnShown(EventArgs e)
        {
            mDataAccessor.SetLastCheckForUpdatesReminder(DialogData.ApplicationId, DateTime.Now);
            base.OnShown(e);
        }

        #endregion
    }
}
