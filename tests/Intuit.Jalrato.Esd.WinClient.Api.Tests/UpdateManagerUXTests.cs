/*
 * Tests the update user interface end to end. Each test registers the sample application in its
 * own store, creates a dialog through UpdateManagerUX, presses its named controls, and then checks
 * both the dialog result and what a data accessor reads back from the store directory. The update
 * server fixture's address reaches the code under test only through the ESD_MESSAGE_SERVER
 * environment variable, which the constructor sets and Dispose clears. ShowAndClick drives modal
 * dialogs from their Shown event. WaitFor drives modeless ones by pumping messages until a button
 * appears. InstallSampleUpdates leaves updates installed for the tests that need them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Updates;
using Xunit;

namespace Intuit.Jalrato.Esd.WinClient.Api.Tests
{
    /// <summary>
    /// UpdateManagerUX and its dialogs, shown under a display (test.sh uses xvfb-run without one)
    /// and driven through their named controls.
    /// </summary>
    public class UpdateManagerUXTests : IClassFixture<UpdateServerProcess>, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh store, and Dispose
        /// removes it.
        /// </summary>
        private readonly TestStore mStore = new TestStore();

        public UpdateManagerUXTests(UpdateServerProcess server)
        {
            // xUnit hands the same fixture to every test in the class, so the server starts once,
            // while the process-wide variable is set again for each test.
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", server.Uri.ToString());
        }

        public void Dispose()
        {
            // Cleared so that tests outside this class do not inherit this server's address.
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", null);
            mStore.Dispose();
        }

        private static T Find<T>(Form dialog, string name) where T : Control
        {
            // The true argument searches nested controls. An unknown name gives an empty array and
            // an IndexOutOfRangeException, and a control of another type gives an
            // InvalidCastException.
            return (T)dialog.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Shows a dialog modally and, once shown, runs the clicks; closes it if they did not.
        /// </summary>
        private static DialogResult ShowAndClick(Form dialog, Action clicks)
        {
            // Holds any exception from the clicks, so the handler can still close the dialog; it
            // is rethrown once ShowDialog has returned.
            Exception error = null;
            dialog.Shown += delegate
            {
                try { clicks(); }
                catch (Exception ex) { error = ex; }
                // If the clicks set no result, for example because an assertion failed, closing
                // ends the modal loop so ShowDialog cannot block forever.
                if (dialog.DialogResult == DialogResult.None) dialog.Close();
            };
            DialogResult result = dialog.ShowDialog();
            if (error != null) throw error;
            return result;
        }

        /// <summary>
        /// Lets a shown dialog work until the named button is visible, and returns the button.
        /// </summary>
        private static Button WaitFor(Form dialog, string name)
        {
            Button button = Find<Button>(dialog, name);
            // Polls every 20 ms for up to two minutes. The dialog is modeless, so nothing else
            // pumps messages on this thread.
            for (DateTime end = DateTime.Now.AddMinutes(2); !button.Visible; Thread.Sleep(20))
            {
                // On timeout, the failure message carries the status label text to show where the
                // dialog stopped.
                Assert.True(DateTime.Now < end, name + " not shown; status: " + Find<Label>(dialog, "statusLabel").Text);
                // Pumping messages lets the dialog's work update its controls and make the button
                // visible.
                Application.DoEvents();
            }
            return button;
        }

        /// <summary>
        /// Installs the sample product, then installs the sample updates in the update dialog,
        /// accepting Patch1's licence; returns the dialog, which then offers the restart.
        /// </summary>
        private UpdateDialog InstallSampleUpdates(Action<UpdateDialog> beforeInstall = null)
        {
            TestStore.Register();
            mStore.InstallProduct();

            UpdateDialog dialog = new UpdateManagerUX(TestStore.ApplicationId).CreateUpdateDialog();
            // Show rather than ShowDialog keeps control on the test thread, which then drives the
            // dialog through WaitFor.
            dialog.Show();
            Button install = WaitFor(dialog, "installButton");
            // Runs after the update list is shown but before anything is installed, so callers can
            // inspect the pending updates.
            beforeInstall?.Invoke(dialog);
            install.PerformClick();
            // The licence prompt appears only after install is clicked, so it is awaited
            // separately.
            WaitFor(dialog, "acceptButton").PerformClick();
            WaitFor(dialog, "restartButton");
            return dialog;
        }

        private DeliveryTargetDataAccessor DataAccessor()
        {
            // A new accessor per call reads the store directory, so results reflect what the
            // dialogs wrote.
            return new DeliveryTargetDataAccessor(mStore.Directory);
        }

        [Fact]
        public void StaticConstructorTrustsHostAndUpdaterOnlyWhenEnhancedSecurityIsOn()
        {
            // No Register call here, so the directory must exist before the static constructor
            // runs.
            Directory.CreateDirectory(mStore.Directory);
            System.Reflection.ConstructorInfo staticConstructor = typeof(UpdateManagerUX).TypeInitializer;
            // Invoking the type initializer by reflection reruns the static constructor, so its
            // effect can be observed with enhanced security first off and then on.
            staticConstructor.Invoke(null, null);
            Assert.Empty(InternetExplorerSecurity.GetTrustedExecutables());

            InternetExplorerSecurity.SetEnhancedSecurityEnabled(true);
            staticConstructor.Invoke(null, null);
            // The current process executable comes first, then the updater.
            Assert.Equal(new[] { Process.GetCurrentProcess().ProcessName + ".exe", "IntuitUpdater.exe" },
                InternetExplorerSecurity.GetTrustedExecutables());
        }

        [Fact]
        public void SetupDialogStoresTheChosenSetting()
        {
            TestStore.Register();
            // Setup is required until a setting is stored; the check after OK expects it cleared.
            Assert.True(new UpdateManagerUX(TestStore.ApplicationId).IsSetupRequired);
            SetupDialog dialog = new UpdateManagerUX(TestStore.ApplicationId).CreateSetupDialog();
            // AutoCheck is the preselected choice, so choosing AskUserToCheck proves the stored
            // value came from the click.
            Assert.True(Find<RadioButton>(dialog, "settingAutoCheck").Checked);

            Assert.Equal(DialogResult.OK, ShowAndClick(dialog, delegate
            {
                Find<RadioButton>(dialog, "settingAskUserToCheck").Checked = true;
                Find<Button>(dialog, "okButton").PerformClick();
            }));
            Assert.Equal(DialogResult.OK, dialog.DialogData.DialogResult);
            Assert.Equal(AutomaticUpdateSetting.AskUserToCheck, DataAccessor().GetAutomaticUpdateSetting(TestStore.ApplicationId));
            Assert.False(new UpdateManagerUX(TestStore.ApplicationId).IsSetupRequired);
        }

        [Fact]
        public void AskUserCheckForUpdatesDialogAnswersAndRecordsTheReminder()
        {
            TestStore.Register();
            // The one-second margin lets the stored reminder time compare as not earlier than
            // this.
            DateTime before = DateTime.Now.AddSeconds(-1);
            AskUserCheckForUpdatesDialog dialog = new UpdateManagerUX(TestStore.ApplicationId).CreateAskUserCheckForUpdatesDialog();

            // Enter presses the focused button: Yes.
            Assert.Equal(DialogResult.Yes, ShowAndClick(dialog, delegate { ((Button)dialog.ActiveControl).PerformClick(); }));
            Assert.Equal(DialogResult.Yes, dialog.DialogData.DialogResult);
            Assert.True(DataAccessor().GetLastCheckForUpdatesReminder(TestStore.ApplicationId) >= before);
        }

        [Fact]
        public void RemindUserCheckForUpdatesDialogSaysNeverCheckedAnswersAndRecordsTheReminder()
        {
            TestStore.Register();
            DateTime before = DateTime.Now.AddSeconds(-1);
            RemindUserCheckForUpdatesDialog dialog = new UpdateManagerUX(TestStore.ApplicationId).CreateRemindUserCheckForUpdatesDialog();
            // A fresh registration has never checked, hence this wording.
            Assert.Contains("never been checked", Find<Label>(dialog, "reminderLabel").Text);

            // Enter presses the focused button: Check now.
            Assert.Equal(DialogResult.Yes, ShowAndClick(dialog, delegate { ((Button)dialog.ActiveControl).PerformClick(); }));
            Assert.Equal(DialogResult.Yes, dialog.DialogData.DialogResult);
            Assert.True(DataAccessor().GetLastCheckForUpdatesReminder(TestStore.ApplicationId) >= before);
        }

        [Fact]
        public void UpdateDialogInstallsTheSampleUpdatesAndRestartsTheComputer()
        {
            UpdateDialog dialog = InstallSampleUpdates(delegate(UpdateDialog shown)
            {
                ListView list = Find<ListView>(shown, "updateList");
                Assert.Equal(new[] { "SampleApp 1.0 Patch1", "SampleApp 1.0 Patch2" }, list.Items.Cast<ListViewItem>().Select(item => item.Text));
                Assert.Equal(new[] { "Critical", "Recommended" }, list.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text));
                // Startup updates are expected only with AutoCheck stored while updates are still
                // pending.
                DataAccessor().SetAutomaticUpdateSetting(TestStore.ApplicationId, AutomaticUpdateSetting.AutoCheck);
                Assert.True(new UpdateManagerUX(TestStore.ApplicationId).AreStartupUpdatesAvailable);
            });
            Assert.Contains("installed. Restart the computer", Find<Label>(dialog, "statusLabel").Text);

            Find<Button>(dialog, "restartButton").PerformClick();
            Assert.Equal(DialogResult.OK, dialog.DialogData.DialogResult);
            // Exactly one restart request was logged.
            Assert.Single(File.ReadAllLines(MachineRestart.LogFile));
            // After the install and restart, no startup updates remain.
            Assert.False(new UpdateManagerUX(TestStore.ApplicationId).AreStartupUpdatesAvailable);
        }

        [Fact]
        public void ViewUpdateHistoryDialogShowsTheInstallsAndTheInstalledUpdates()
        {
            // Only the store contents matter here, so the finished dialog is closed unused.
            InstallSampleUpdates().Close();
            ViewUpdateHistoryDialog dialog = new UpdateManagerUX(TestStore.ApplicationId).CreateViewUpdateHistoryDialog();

            Assert.Equal(DialogResult.OK, ShowAndClick(dialog, delegate
            {
                // Keeps only the install rows and joins product, action and outcome. Sorting makes
                // the check independent of row order.
                Assert.Equal(new[] { "SampleApp 1.0 Patch1 Install Succeeded", "SampleApp 1.0 Patch2 Install Succeeded" },
                    Find<ListView>(dialog, "historyList").Items.Cast<ListViewItem>().Where(item => item.SubItems[2].Text == "Install")
                        .Select(item => item.SubItems[1].Text + " Install " + item.SubItems[3].Text).OrderBy(text => text));
                Assert.Equal(new[] { "SampleApp 1.0 Patch1", "SampleApp 1.0 Patch2" },
                    Find<ListView>(dialog, "installedList").Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).OrderBy(text => text));
                Find<Button>(dialog, "closeButton").PerformClick();
            }));
        }

        [Fact]
        public void RecentUpdateActivitiesDialogShowsTheInstallsAndAcknowledgesThem()
        {
            InstallSampleUpdates().Close();
            UpdateManagerUX ux = new UpdateManagerUX(TestStore.ApplicationId);
            // Installing the updates produced unacknowledged activities.
            Assert.True(ux.AreRecentUpdateActivitiesAvailable);
            RecentUpdateActivitiesDialog dialog = ux.CreateRecentUpdateActivitiesDialog();

            Assert.Equal(DialogResult.OK, ShowAndClick(dialog, delegate
            {
                Assert.Equal(2, Find<ListView>(dialog, "activityList").Items.Count);
                Find<Button>(dialog, "okButton").PerformClick();
            }));
            // The same instance reads false once OK has acknowledged the two installs.
            Assert.False(ux.AreRecentUpdateActivitiesAvailable);
        }
    }
}
