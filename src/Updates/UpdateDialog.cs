/*
 * Drives one update pass through an UpdateManagerModel. Showing the dialog starts an asynchronous
 * check, whose completion fills a checkbox list. Install collects the checked packages into
 * mChosen and walks their licences one at a time; it then downloads them and, when the download
 * succeeds, installs them. Every completion and progress event is handed to the dialog thread
 * through OnDialogThread. Stage alone sets the status text, the visible buttons, whether the list
 * or the licence shows, and the busy flag that OnFormClosing uses to turn a close into a cancel.
 * mRestartType keeps the restart the install asked for, so the Restart button knows which restart
 * to perform.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.UX;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates
{
    /// <summary>
    /// Checks for updates when shown, lists the available ones (title, importance, size), asks
    /// for the acceptance of each chosen update's licence, downloads and installs the chosen
    /// updates, says which restart they need and performs it on request. The result is OK once
    /// updates were installed, Ignore when the user asked to be reminded later, Cancel otherwise.
    /// </summary>
    public class UpdateDialog : UXDialog
    {
        private UpdateManagerModel mModel;
        private Label mStatus;
        private ProgressBar mProgress;
        private ListView mList;
        private TextBox mLicence;
        private Button mCancel;
        private Button mInstall;
        private Button mAccept;
        private Button mDecline;
        private Button mRemind;
        private Button mRestart;
        /// <summary>
        /// The packages checked at the last Install click, minus those whose licence was declined;
        /// the same collection goes to both download and install.
        /// </summary>
        private Collection<UpdatePackage> mChosen = new Collection<UpdatePackage>();
        /// <summary>
        /// Licences accepted in this dialog; OnInstall does not clear this list, so a licence
        /// accepted once is not asked again after a later Install click.
        /// </summary>
        private List<UpdatePackage> mAccepted = new List<UpdatePackage>();
        private RestartType mRestartType = RestartType.None;
        /// <summary>
        /// True while a check, download or install runs; only Stage sets it.
        /// </summary>
        private bool mBusy;
        /// <summary>
        /// Set only when an install finishes without error or cancel, so Close then reports OK.
        /// </summary>
        private bool mInstalled;

        #region Constructors

        private UpdateDialog(string applicationId, StringCollection componentIds, bool excludeApplication)
            : base(applicationId, 560, 310)
        {
            DialogData.ComponentIds = componentIds;
            DialogData.ExcludeApplication = excludeApplication;
            mModel = new UpdateManagerModel(applicationId, componentIds, excludeApplication);
            // ShowProgress hands each percentage to OnDialogThread before it touches the progress
            // bar.
            mModel.CheckForUpdatesProgressChanged += (sender, e) => ShowProgress(e.ProgressPercentage);
            mModel.DownloadUpdatesProgressChanged += (sender, e) => ShowProgress(e.ProgressPercentage);
            mModel.InstallUpdatesProgressChanged += (sender, e) => ShowProgress(e.ProgressPercentage);
            // The completion handlers change controls and start the next step, so they run through
            // OnDialogThread.
            mModel.CheckForUpdatesCompleted += (sender, e) => OnDialogThread(delegate { OnCheckCompleted(e); });
            mModel.DownloadUpdatesCompleted += (sender, e) => OnDialogThread(delegate { OnDownloadCompleted(e); });
            mModel.InstallUpdatesCompleted += (sender, e) => OnDialogThread(delegate { OnInstallCompleted(e); });

            mStatus = AddLabel("statusLabel", "");
            mProgress = AddControl("progressBar", new ProgressBar());
            mList = AddList("updateList", 200, "Update", "Importance", "Size");
            mList.CheckBoxes = true;
            mLicence = AddControl("licenceText", new TextBox());
            mLicence.Multiline = true;
            mLicence.ReadOnly = true;
            mLicence.ScrollBars = ScrollBars.Vertical;
            mLicence.Height = 200;
            // Stage relabels this button "Cancel" while a step runs; its close is then held by
            // OnFormClosing.
            mCancel = AddButton("cancelButton", "Close", delegate { Finish(mInstalled ? DialogResult.OK : DialogResult.Cancel); });
            mRestart = AddButton("restartButton", "Restart", OnRestart);
            mRemind = AddButton("remindButton", "Remind me later", OnRemind);
            mDecline = AddButton("declineButton", "Decline", delegate { AnswerLicence(false); });
            mAccept = AddButton("acceptButton", "Accept", delegate { AnswerLicence(true); });
            mInstall = AddButton("installButton", "Install", OnInstall);
        }

        /// <summary>
        /// Creates the update dialog of a registered application.
        /// </summary>
        /// <param name="applicationId">The unique identifier of the application.</param>
        /// <param name="componentIds">The components to update, or <c>null</c> for all of them.</param>
        /// <param name="excludeApplication">True to leave out the updates of the application itself.</param>
        public static UpdateDialog CreateInstance(string applicationId, StringCollection componentIds, bool excludeApplication)
        {
            return new UpdateDialog(applicationId, componentIds, excludeApplication);
        }

        #endregion

        #region Form overrides

        protected override void OnShown(EventArgs e)
        {
            // The busy stage is set before the check starts, so closing the dialog during the
            // check cancels it.
            Stage("Checking for updates...", true);
            mModel.CheckForUpdatesAsync();
            base.OnShown(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing while the model works cancels the work and keeps the dialog open until it
            // has stopped.
            if (mBusy)
            {
                // The close stays held until the step's completion handler calls Stage with busy
                // false; after that, Close works.
                mModel.CancelAsync();
                e.Cancel = true;
                DialogResult = DialogResult.None;
            }
            base.OnFormClosing(e);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shows a status and the buttons of one step; only the list step enables the list.
        /// </summary>
        private void Stage(string status, bool busy, params Button[] buttons)
        {
            mBusy = busy;
            mStatus.Text = status;
            mCancel.Text = busy ? "Cancel" : "Close";
            // The bar is zeroed whenever a step ends, so the next step starts from empty.
            if (!busy)
                mProgress.Value = 0;
            // Buttons not passed are hidden; for example, Stage(status, false) after a failure
            // leaves only Close.
            foreach (Button button in new Button[] { mInstall, mAccept, mDecline, mRemind, mRestart })
                button.Visible = Array.IndexOf(buttons, button) >= 0;
            // The list can be edited only at the list stage, and the licence box takes the list's
            // place whenever Accept shows, as in the Accept/Decline stage.
            mList.Enabled = mInstall.Visible;
            mList.Visible = !mAccept.Visible;
            mLicence.Visible = mAccept.Visible;
        }

        private void ShowProgress(int percentage)
        {
            // The value is clamped to 0–100, the ProgressBar's default range, whose Value setter
            // throws outside it; a report of 130 shows as 100.
            OnDialogThread(delegate { mProgress.Value = Math.Max(0, Math.Min(100, percentage)); });
        }

        private void OnCheckCompleted(CheckForUpdatesCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                // Cancelled is tested first, so a cancelled step gets the cancel text even when
                // Error is also set.
                Stage(e.Cancelled ? "The check for updates was cancelled." : "The check for updates failed: " + e.Error.Message, false);
                return;
            }

            mList.Items.Clear();
            foreach (UpdatePackage package in mModel.GetAvailableUpdates())
            {
                ListViewItem item = new ListViewItem(new string[] { package.DisplayTitle, package.Importance.ToString(),
                    Math.Ceiling(package.ContentSizeInBytes / 1024.0).ToString("N0") + " KB" });
                item.Tag = package;
                // Every update starts checked.
                item.Checked = true;
                mList.Items.Add(item);
            }
            mList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
            if (mList.Items.Count == 0)
                Stage("No updates are available.", false);
            else
                Stage(mList.Items.Count + (mList.Items.Count == 1 ? " update is" : " updates are") + " available. Choose the ones to install.", false, mInstall, mRemind);
        }

        private void OnInstall(object sender, EventArgs e)
        {
            // mChosen is rebuilt from the checkboxes on each click, so an update unchecked before
            // Install is left out.
            mChosen.Clear();
            foreach (ListViewItem item in mList.Items)
            {
                if (item.Checked)
                    mChosen.Add((UpdatePackage)item.Tag);
            }
            AskNextLicence();
        }

        /// <summary>
        /// Shows the licence of the first chosen update whose licence is not accepted yet, or,
        /// when all are accepted, downloads the chosen updates.
        /// </summary>
        private void AskNextLicence()
        {
            // Licences are asked in list order, one per call; AnswerLicence calls back here until
            // none is left unanswered.
            foreach (UpdatePackage package in mChosen)
            {
                if (package.HasEndUserLicenseAgreement && !mAccepted.Contains(package))
                {
                    mLicence.Tag = package;
                    // The shown text is the whole file at the licence URI's LocalPath.
                    mLicence.Text = File.ReadAllText(package.EndUserLicenseAgreement.LocalPath);
                    Stage("Do you accept the licence of " + package.DisplayTitle + "?", false, mAccept, mDecline);
                    return;
                }
            }

            // Reached once every chosen licence is accepted; if every chosen update was declined,
            // the list stage returns instead of a download.
            if (mChosen.Count == 0)
            {
                Stage("Choose the updates to install.", false, mInstall, mRemind);
                return;
            }
            Stage("Downloading updates...", true);
            mModel.DownloadUpdatesAsync(mChosen);
        }

        private void AnswerLicence(bool accepted)
        {
            // AskNextLicence put the package of the shown licence in this Tag.
            UpdatePackage package = (UpdatePackage)mLicence.Tag;
            if (accepted)
            {
                package.AcceptEndUserLicenseAgreement();
                mAccepted.Add(package);
            }
            else
            {
                // A declined update is not installed; it stays in the list, unchosen.
                package.DeclineEndUserLicenseAgreement();
                // Removing the package is safe here because AskNextLicence's loop has already
                // returned.
                mChosen.Remove(package);
                foreach (ListViewItem item in mList.Items)
                {
                    // Tag is typed object, so == compares references here.
                    if (item.Tag == package)
                        item.Checked = false;
                }
            }
            AskNextLicence();
        }

        private void OnDownloadCompleted(DownloadUpdatesCompletedEventArgs e)
        {
            // A failed or cancelled download ends the pass; no install is attempted.
            if (e.Error != null || e.Cancelled)
            {
                Stage(e.Cancelled ? "The download was cancelled." : "The download failed: " + e.Error.Message, false);
                return;
            }
            Stage("Installing updates...", true);
            mModel.InstallUpdatesAsync(mChosen, this);
        }

        private void OnInstallCompleted(InstallUpdatesCompletedEventArgs e)
        {
            // The restart prompt follows RequiredRestartType whatever the outcome, so it can also
            // appear after a failed or cancelled install.
            mInstalled = !e.Cancelled && e.Error == null;
            mRestartType = e.RequiredRestartType;
            string status = e.Cancelled ? "The install was cancelled." : e.Error != null ? "The install failed: " + e.Error.Message : "The updates were installed.";
            if (mRestartType == RestartType.ComputerRestart)
            {
                // The button's label names the restart kind, and Stage shows it as the only action
                // besides Close.
                mRestart.Text = "Restart computer";
                Stage(status + " Restart the computer to finish.", false, mRestart);
            }
            else if (mRestartType == RestartType.ApplicationRestart)
            {
                mRestart.Text = "Restart " + DialogData.DisplayName;
                Stage(status + " Restart " + DialogData.DisplayName + " to finish.", false, mRestart);
            }
            else
            {
                Stage(status, false);
            }
        }

        private void OnRestart(object sender, EventArgs e)
        {
            // The Restart button shows only for these two restart types, so the else branch runs
            // for an application restart.
            if (mRestartType == RestartType.ComputerRestart)
                UpdateManagerModel.RestartComputer();
            else
                mModel.RestartApplications();
            Finish(DialogResult.OK);
        }

        private void OnRemind(object sender, EventArgs e)
        {
            // A click at 15:00 local time sets the reminder to 15:00 the next day; the dialog then
            // returns Ignore.
            mModel.RemindMeLaterDate = DateTime.Now.AddDays(1);
            Finish(DialogResult.Ignore);
        }

        #endregion
    }
}
