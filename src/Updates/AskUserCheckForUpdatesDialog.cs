using System;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.UX;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates
{
    /// <summary>
    /// Asks the user whether to check for updates now: the result is Yes or No. Showing it
    /// records the date of the last check-for-updates reminder.
    /// </summary>
    public class AskUserCheckForUpdatesDialog : UXDialog
    {
        #region Constructors

        private AskUserCheckForUpdatesDialog(string applicationId)
            : base(applicationId, 400, 85)
        {
            AddLabel("questionLabel", "Do you want " + DialogData.DisplayName + " to check for updates now?");
            AddButton("noButton", "No", delegate { Finish(DialogResult.No); });
            AcceptButton = AddButton("yesButton", "Yes", delegate { Finish(DialogResult.Yes); });
            ActiveControl = (Control)AcceptButton;
        }

        /// <summary>
        /// Creates the dialog of a registered application.
        /// </summary>
        /// <param name="applicationId">The unique identifier of the application.</param>
        public static AskUserCheckForUpdatesDialog CreateInstance(string applicationId)
        {
            return new AskUserCheckForUpdatesDialog(applicationId);
        }

        #endregion

        #region Form overrides

        protected override void OnShown(EventArgs e)
        {
            string directory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(DialogData.ApplicationId);
            new DeliveryTargetDataAccessor(directory).SetLastCheckForUpdatesReminder(DialogData.ApplicationId, DateTime.Now);
            base.OnShown(e);
        }

        #endregion
    }
}
