using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Client.DataAccess;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Specific.Net;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;
using Xunit;

namespace Intuit.Jalrato.Esd.WinClient.Api.Tests
{
    /// <summary>
    /// The jobs through UpdateManagerModel's public members, against the update server
    /// stand-in and the Windows Installer stand-in; then the rules they rest on.
    /// </summary>
    public class UpdateManagerModelTests : IClassFixture<UpdateServerProcess>, IDisposable
    {
        private const string AppId = TestStore.ApplicationId;
        private readonly TestStore mStore = new TestStore();
        private readonly UpdateServerProcess mServer;
        private readonly UpdateManagerModel mModel;
        private readonly DeliveryTargetDataAccessor mSettings;
        /// <summary>
        /// One context for the whole test, so Posts counts the events of every operation started in
        /// it.
        /// </summary>
        private readonly InlineContext mContext = new InlineContext();

        public UpdateManagerModelTests(UpdateServerProcess server)
        {
            mServer = server;
            // Set before the model is created; Dispose clears it, together with the shared
            // downloads variable that one test sets.
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", server.Uri.ToString());
            TestStore.Register();
            mModel = new UpdateManagerModel(AppId);
            mSettings = new DeliveryTargetDataAccessor(mStore.Directory);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", null);
            Environment.SetEnvironmentVariable("ESD_SHARED_DOWNLOADS_SERVER", null);
            mStore.Dispose();
        }

        /// <summary>
        /// The caller's synchronization context: runs each posted event at once, in order, and
        /// counts them.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            /// <summary>
            /// Read by CheckForUpdatesStoresWhatIsNewWithItsFiles, which expects one post per
            /// progress event plus one for the completed event.
            /// </summary>
            internal int Posts;

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Posts run the callback on the posting thread; the lock makes callbacks from
                // different threads run one at a time and keeps the count exact.
                lock (this)
                {
                    Posts++;
                    callback(state);
                }
            }
        }

        /// <summary>
        /// Starts an operation from the <see cref="InlineContext"/>; the result waits up to the
        /// given time for its completed event (null when it did not come).
        /// </summary>
        private Func<int, T> Start<T>(Action<EventHandler<T>> subscribe, Action start) where T : AsyncCompletedEventArgs
        {
            T result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            subscribe((sender, args) => { result = args; done.Set(); });
            // The model is started with InlineContext as the current context; the previous context
            // is restored even if start throws, so it does not stick to the test thread.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(mContext);
            try
            {
                start();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            // Returns null when the time runs out first; the install tests rely on this to show
            // that a paused install has not completed.
            return milliseconds => done.WaitOne(milliseconds) ? result : null;
        }

        private CheckForUpdatesCompletedEventArgs Check()
        {
            // Adds a new handler on each call; each handler signals only its own event.
            return Start<CheckForUpdatesCompletedEventArgs>(h => mModel.CheckForUpdatesCompleted += h, mModel.CheckForUpdatesAsync)(60000);
        }

        private DownloadUpdatesCompletedEventArgs Download(Collection<UpdatePackage> packages)
        {
            return Start<DownloadUpdatesCompletedEventArgs>(h => mModel.DownloadUpdatesCompleted += h, () => mModel.DownloadUpdatesAsync(packages))(60000);
        }

        private Func<int, InstallUpdatesCompletedEventArgs> StartInstall(Collection<UpdatePackage> packages)
        {
            // Returns the waiter without calling it, so the caller can pause, resume or cancel
            // before waiting.
            return Start<InstallUpdatesCompletedEventArgs>(h => mModel.InstallUpdatesCompleted += h, () => mModel.InstallUpdatesAsync(packages, null));
        }

        private static string[] Names(IEnumerable<UpdatePackage> packages)
        {
            return packages.Select(p => p.InternalName).ToArray();
        }

        /// <summary>
        /// Checks, then downloads and installs every available update.
        /// </summary>
        private InstallUpdatesCompletedEventArgs CheckDownloadInstall()
        {
            // The product is installed first, because without it the check offers no applicable
            // update.
            mStore.InstallProduct();
            Assert.Null(Check().Error);
            Assert.Null(Download(mModel.GetAvailableUpdates()).Error);
            return StartInstall(mModel.GetAvailableUpdates())(60000);
        }

        #region Jobs

        [Fact]
        public void CheckForUpdatesStoresWhatIsNewWithItsFiles()
        {
            mStore.InstallProduct();
            List<int> progress = new List<int>();
            mModel.CheckForUpdatesProgressChanged += (sender, args) => progress.Add(args.ProgressPercentage);

            CheckForUpdatesCompletedEventArgs result = Check();

            Assert.Null(result.Error);
            Assert.True(result.UpdatesAvailable && result.DownloadRequired);
            // Progress ends at 100, and every progress and completed event went through
            // InlineContext: one post per progress event, plus one for the completion.
            Assert.Equal(100, progress.Last());
            Assert.Equal(progress.Count + 1, mContext.Posts);
            Assert.NotNull(mStore.Scalar("SELECT LastServerCheck FROM DeliveryTarget"));
            Collection<UpdatePackage> updates = mModel.GetAvailableUpdates();
            Assert.Equal(new[] { "Patch1", "Patch2" }, Names(updates));
            // The licence text is saved to a local file during the check.
            Assert.True(File.Exists(updates[0].EndUserLicenseAgreement.LocalPath));
            Assert.NotNull(updates[0].ReleaseNotes);

            // A second check gets only what is new: Patch3, once its Test phase is wanted.
            mStore.Scalar("DELETE FROM DeliveryPackage");
            mSettings.SetPhaseSupported(AppId, DeliveryPackagePublishingPhase.Test, true);
            Assert.Null(Check().Error);
            Assert.Equal(new[] { "Patch3" }, Names(mModel.GetAvailableUpdates()));

            // A check that was interrupted (its flag still set) makes the next one start afresh.
            mStore.Scalar("UPDATE State SET CheckingForUpdates = 1");
            Assert.Null(Check().Error);
            Assert.Equal(new[] { "Patch1", "Patch2", "Patch3" }, Names(mModel.GetAvailableUpdates()));
            // The flag is cleared after a successful check, and the column reads back as a bool.
            Assert.Equal(false, mStore.Scalar("SELECT CheckingForUpdates FROM State"));
        }

        [Fact]
        public void CheckForUpdatesCancelsAndRunsOneOperationAtATime()
        {
            Exception busy = null;
            // While the first check runs, the handler tries to start a second one, keeping only
            // the first failure, and then cancels.
            mModel.CheckForUpdatesProgressChanged += (sender, args) =>
            {
                busy = busy ?? Record.Exception(() => mModel.CheckForUpdatesAsync());
                mModel.CancelAsync();
            };

            Assert.True(Check().Cancelled);
            // The failure is wrapped; its inner exception is the InvalidOperationException thrown
            // for a second operation.
            Assert.IsType<InvalidOperationException>(busy.InnerException);
            // A canceled check stores no packages.
            Assert.Equal(0L, mStore.Scalar("SELECT COUNT(*) FROM DeliveryPackage"));
        }

        [Fact]
        public void AnUnreachableServerFailsTheCheckUnlessSharedDownloadsAnswer()
        {
            mStore.InstallProduct();
            // Nothing answers on port 1, so the check fails with a network error.
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", "http://127.0.0.1:1/");

            Assert.IsType<NetworkCommunicationException>(Check().Error.InnerException);
            // The failed check is still recorded as an activity that the user asked for.
            Assert.Equal(1L, mStore.Scalar("SELECT COUNT(*) FROM Activity WHERE ActivityType = 'CheckForUpdates' AND UserSolicited = 1"));

            mSettings.SetSharedDownloadsClient(AppId, true);
            Environment.SetEnvironmentVariable("ESD_SHARED_DOWNLOADS_SERVER", mServer.Uri.ToString());
            Assert.Null(Check().Error);
            // With shared downloads enabled and its server pointed at the fixture, the same check
            // succeeds and stores three packages.
            Assert.Equal(3L, mStore.Scalar("SELECT COUNT(*) FROM DeliveryPackage"));
            Assert.NotNull(mStore.Scalar("SELECT LastServerCheck FROM DeliveryTarget"));
        }

        [Fact]
        public void AvailableUpdatesAreTheApplicableOnesWithTheirLicenceText()
        {
            mStore.InstallProduct();
            Check();
            bool downloadRequired;
            // Updates are available, and downloadRequired is true because nothing has been
            // downloaded yet.
            Assert.True(mModel.AreUpdatesAvailable(out downloadRequired) && downloadRequired);
            Assert.Equal(new[] { "Patch1", "Patch2" }, Names(mModel.GetAvailableUpdates()));

            // Records Patch2 as applied outside the model, which makes it no longer applicable.
            WindowsInstaller.ApplyPatch(AppId, "{A1B2C3D4-0002-4000-8000-000000000002}", "Patch2.msp");
            // Deletes the folder holding Patch1's licence file; a package whose licence text is
            // gone is no longer offered either.
            Directory.Delete(Path.GetDirectoryName(mModel.GetAvailableUpdates()[0].EndUserLicenseAgreement.LocalPath), true);

            Assert.False(mModel.AreUpdatesAvailable(out downloadRequired));
            Assert.Empty(mModel.GetAvailableUpdates());
        }

        [Fact]
        public void DownloadUpdatesReportsEachFailedPackageAndCancels()
        {
            mStore.InstallProduct();
            Check();
            DeliveryPackageDataAccessor store = new DeliveryPackageDataAccessor(mStore.Directory);
            DeliveryPackageData patch2 = store.GetDeliveryPackages(null).Single(p => p.InternalName == "Patch2");
            string sha256 = patch2.ContentFiles[0].Sha256;
            // A hash the downloaded file cannot match; AddDeliveryPackage writes over the stored
            // row, so Patch2's download fails its check.
            patch2.ContentFiles[0].Sha256 = new string('0', 64);
            store.AddDeliveryPackage(patch2);
            List<DownloadUpdatesProgressChangedEventArgs> progress = new List<DownloadUpdatesProgressChangedEventArgs>();
            mModel.DownloadUpdatesProgressChanged += (sender, args) => progress.Add(args);

            DownloadUpdatesCompletedEventArgs result = Download(mModel.GetAvailableUpdates());

            // One failed package fails the operation with a summary that names it, while Patch1
            // still completes.
            Assert.Contains("SampleApp.Patch2_1.0", Assert.IsType<UpdatePackageErrorSummaryException>(result.Error).Message);
            Assert.Equal(new[] { DeliveryPackageDownloadPhase.DownloadCompleted, DeliveryPackageDownloadPhase.NotDownloaded },
                mModel.GetAvailableUpdates().Select(p => p.DownloadPhase).ToArray());
            // With two packages, a progress of 50 is reported at the boundary between them, with a
            // time estimate.
            Assert.Contains(progress, p => p.ProgressPercentage == 50 && p.EstimatedTimeRemaining != null);

            // A canceled download leaves its package to download on the next call.
            patch2.ContentFiles[0].Sha256 = sha256;
            store.AddDeliveryPackage(patch2);
            Collection<UpdatePackage> updates = mModel.GetAvailableUpdates();
            // Cancels at the first progress event of the download.
            EventHandler<DownloadUpdatesProgressChangedEventArgs> cancel = (sender, args) => mModel.CancelAsync();
            mModel.DownloadUpdatesProgressChanged += cancel;
            Assert.True(Download(updates).Cancelled);
            Assert.Equal(DeliveryPackageDownloadPhase.NotDownloaded, mModel.GetAvailableUpdates()[1].DownloadPhase);
            // The canceled package keeps no partial file in its content folder.
            Assert.False(File.Exists(Path.Combine(updates[1].GetContentDirectory(), "Patch2.msp")));
            mModel.DownloadUpdatesProgressChanged -= cancel;
            // With the handler removed, the same collection downloads completely.
            Assert.Null(Download(updates).Error);
            Assert.All(mModel.GetAvailableUpdates(), p => Assert.Equal(DeliveryPackageDownloadPhase.DownloadCompleted, p.DownloadPhase));
        }

        [Fact]
        public void InstallUpdatesPausesResumesAndReportsTheRestart()
        {
            string file = mStore.InstallProduct();
            // tail -f keeps the product's file open, so the install finds the file in use.
            Process holder = Process.Start(new ProcessStartInfo("tail", "-f \"" + file + "\"") { UseShellExecute = false });
            try
            {
                Check();
                // Large enough, by its data, to count in the running install rate.
                DeliveryPackageDataAccessor store = new DeliveryPackageDataAccessor(mStore.Directory);
                DeliveryPackageData patch1 = store.GetDeliveryPackages(null).Single(p => p.InternalName == "Patch1");
                // Patch1 is made large enough, by its data, to count in the running install rate.
                patch1.ContentSizeInBytes = 1000000;
                store.AddDeliveryPackage(patch1);
                Collection<UpdatePackage> updates = mModel.GetAvailableUpdates();
                Download(updates);
                List<int> progress = new List<int>();
                mModel.InstallUpdatesProgressChanged += (sender, args) => progress.Add(args.ProgressPercentage);

                // Paused before the start, so the install waits; install(1000) returning null
                // shows that it has not finished.
                mModel.PauseInstallAsync();
                Func<int, InstallUpdatesCompletedEventArgs> install = StartInstall(updates);
                Assert.Null(install(1000));
                mModel.ResumeInstallAsync();
                InstallUpdatesCompletedEventArgs result = install(60000);

                Assert.Null(result.Error);
                // The operation reports a computer restart overall, while Patch1's own activity
                // records an application restart.
                Assert.Equal(RestartType.ComputerRestart, result.RequiredRestartType);
                Assert.Equal(100, progress.Last());
                Assert.Empty(mModel.GetAvailableUpdates());
                // Patch1 found the product's file in use: the application is to restart.
                Assert.Equal(RestartType.ApplicationRestart, mModel.GetUpdateHistory(null, null, null).OfType<InstallUpdateActivity>()
                    .Single(a => a.UpdatePackage.InternalName == "Patch1").RestartType);
                // One install operation is counted, even though it installed two packages.
                Assert.Equal(1, new SettingsDataAccessor().GetInstallCount());
                // false lists only updates installed through the model, and true adds patches
                // applied outside it: 2 become 3 once External.msp is applied.
                Assert.Equal(2, mModel.GetCurrentlyInstalledUpdates(false).Count);
                WindowsInstaller.ApplyPatch(AppId, "{A1B2C3D4-00EE-4000-8000-0000000000EE}", "External.msp");
                Assert.Equal(3, mModel.GetCurrentlyInstalledUpdates(true).Count);
                // Restarting applications replaces the tail process holding the file, so the
                // holder is no longer the only process using it.
                Assert.True(mModel.RestartApplications());
                Assert.NotEqual(new[] { holder.Id }, ProcessRestartManager.GetProcessesUsingFiles(new[] { file }).Select(p => p.Id));
                UpdateManagerModel.RestartComputer();
                Assert.True(File.Exists(MachineRestart.LogFile));
            }
            finally
            {
                // Kills the tail process and any process restarted in its place, even when an
                // assertion failed.
                foreach (Process process in ProcessRestartManager.GetProcessesUsingFiles(new[] { file }).Concat(new[] { holder }))
                    if (!process.HasExited)
                        process.Kill();
            }
        }

        [Fact]
        public void InstallUpdatesReportsEachFailedPackageAndCancels()
        {
            mStore.InstallProduct();
            Check();
            Collection<UpdatePackage> updates = mModel.GetAvailableUpdates();
            Download(updates);
            string patch2 = Path.Combine(updates[1].GetContentDirectory(), "Patch2.msp");
            // Changes the downloaded file so that it no longer matches its hash; the install then
            // rejects Patch2, deletes its file and sets it back to NotDownloaded.
            File.AppendAllText(patch2, "tampered");

            InstallUpdatesCompletedEventArgs result = StartInstall(updates)(60000);

            Assert.Contains("SampleApp.Patch2_1.0", Assert.IsType<UpdatePackageErrorSummaryException>(result.Error).Message);
            Assert.False(File.Exists(patch2));
            // Patch1 installs anyway, so only Patch2 is still available.
            Assert.Equal(new[] { "Patch2" }, Names(mModel.GetAvailableUpdates()));
            Assert.Equal(DeliveryPackageDownloadPhase.NotDownloaded, mModel.GetAvailableUpdates()[0].DownloadPhase);

            updates = mModel.GetAvailableUpdates();
            Download(updates);
            mModel.PauseInstallAsync();
            Func<int, InstallUpdatesCompletedEventArgs> install = StartInstall(updates);
            Assert.Null(install(1000));
            // Cancels the install while it is still waiting in the paused state.
            mModel.CancelAsync();
            Assert.True(install(60000).Cancelled);
            Assert.Equal(new[] { "Patch2" }, Names(mModel.GetAvailableUpdates()));

            // Resumed after the cancel, the canceled package installs on the next call.
            mModel.ResumeInstallAsync();
            // The pause outlasts the cancel, so it has to be resumed before the next install runs.
            Assert.Null(StartInstall(updates)(60000).Error);
            Assert.Empty(mModel.GetAvailableUpdates());
        }

        [Fact]
        public void HiddenUpdatesStayOutUntilAllAreUnhidden()
        {
            mStore.InstallProduct();
            Check();

            // Hides Patch1, the first available update.
            mModel.GetAvailableUpdates()[0].Hide();

            Assert.Equal(new[] { "Patch2" }, Names(mModel.GetAvailableUpdates()));
            mModel.UnhideAllUpdates();
            Assert.Equal(new[] { "Patch1", "Patch2" }, Names(mModel.GetAvailableUpdates()));
        }

        [Fact]
        public void RecentActivitiesLastUntilAcknowledged()
        {
            // A fresh store has no recent activity.
            Assert.False(mModel.AreRecentUpdateActivitiesAvailable);
            CheckDownloadInstall();

            Assert.True(mModel.AreRecentUpdateActivitiesAvailable);
            // Sorted, so the order of the recent activities is not asserted.
            Assert.Equal(new[] { "Patch1", "Patch2" }, mModel.RecentUpdateActivities.Select(a => a.UpdatePackage.InternalName).OrderBy(n => n));
            mModel.AcknowledgeRecentUpdateActivities();
            Assert.False(mModel.AreRecentUpdateActivitiesAvailable);
        }

        [Fact]
        public void UpdateHistoryIsNewestFirstWithinItsRangeAndMaximum()
        {
            CheckDownloadInstall();
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", "http://127.0.0.1:1/");
            // A failed check is added to the history after the installs.
            Assert.NotNull(Check().Error);

            // The maximum counts update activities: the failed check is not one.
            Assert.Equal(new[] { "Patch2", "Patch1" }, mModel.GetUpdateHistory(null, null, 2).Select(a => a.UpdatePackage.InternalName));
            // Only activities from the last hour count, and with a maximum of 1 only the newest,
            // Patch2, is kept.
            Assert.Equal("Patch2", Assert.Single(mModel.GetUpdateHistory(DateTime.Now.AddHours(-1), null, 1)).UpdatePackage.InternalName);
            // An end bound one hour ago leaves out everything this test created.
            Assert.Empty(mModel.GetUpdateHistory(null, DateTime.Now.AddHours(-1), null));
        }

        [Fact]
        public void HelpTopicsAreExtractedWithTheApplicationsSettings()
        {
            ApplicationDescriptor application = ApplicationDescriptor.FromDatabase(AppId);
            // Stored so that the help page can show it through its token.
            application.UXSettings.SetCustomerSupportPhoneNumber("800-555-0100");
            application.Register();

            // Extracts the help pages under the store's Help folder and fills in the application's
            // settings.
            string page = mModel.GetHelpTopic("UpdateDialog").LocalPath;

            string text = File.ReadAllText(page);
            Assert.Contains("available updates of Sample App.", text);
            Assert.Contains("Customer support: 800-555-0100.", text);
            Assert.Contains("check for updates again later", text);
            // No token or if-block marker is left in the page.
            Assert.DoesNotContain("%", text);
            Assert.DoesNotContain("<!--", text);
            Assert.Null(mModel.GetHelpTopic("NoSuchDialog"));
            Assert.All(new[] { "AskUserCheckForUpdatesDialog", "RemindUserCheckForUpdatesDialog", "ViewUpdateHistoryDialog", "SetupDialog",
                "RecentUpdateActivitiesDialog" }, topic => Assert.DoesNotContain("%", File.ReadAllText(mModel.GetHelpTopic(topic).LocalPath)));
            File.WriteAllText(page, "old");
            mModel.GetHelpTopic("UpdateDialog");
            // An existing page is left alone while the help version still matches.
            Assert.Equal("old", File.ReadAllText(page));
            File.WriteAllText(Path.Combine(mStore.Directory, "Help", "HelpVersion.txt"), "0.0.0.0");
            mModel.GetHelpTopic("UpdateDialog");
            // Once HelpVersion.txt names a different version, the pages are extracted again and
            // the first text comes back.
            Assert.Equal(text, File.ReadAllText(page));
        }

        [Fact]
        public void DiagnosticDataAreUploadedAfterACheckAndAnInstallWhenPermitted()
        {
            // The fixture is shared, so uploads made before this test are left out of the count.
            string[] earlier = Directory.GetFiles(mServer.UploadsDirectory);
            Func<string[]> uploads = () => Directory.GetFiles(mServer.UploadsDirectory).Except(earlier).ToArray();
            mStore.InstallProduct();
            mSettings.SetMetricsServer(AppId, mServer.Uri.ToString());
            Check();
            // A metrics server alone does not upload anything without permission.
            Assert.Empty(uploads());

            mSettings.SetPermitDiagnosticDataUpload(AppId, true);
            CheckDownloadInstall();

            // Two uploads: one after the check and one after the install, each naming the
            // application's channel.
            Assert.Equal(2, uploads().Length);
            Assert.All(uploads().Select(File.ReadAllText), t => Assert.Contains("Target CTG/SampleApp/1.0", t));
            Assert.Contains(uploads().Select(File.ReadAllText), t => t.Contains("InstallUpdateActivity") && t.Contains("SampleApp.Patch2_1.0"));
        }

        #endregion

        #region Rules

        [Fact]
        public void ProgressFollowsItsMappings()
        {
            Assert.Equal(30, ProgressUtilities.CalculatePercentage(300, 1000));
            // The percentage is truncated: 1 of 3 gives 33, not 34.
            Assert.Equal(33, ProgressUtilities.CalculatePercentage(1, 3));
            mStore.InstallProduct();
            // The Test phase is enabled so that the check finds three updates.
            mSettings.SetPhaseSupported(AppId, DeliveryPackagePublishingPhase.Test, true);
            List<int> progress = new List<int>();
            mModel.CheckForUpdatesProgressChanged += (sender, args) => progress.Add(args.ProgressPercentage);

            Check();

            // Fetching gives 5, 40, 50; each update's files then a share of the second half.
            Assert.Equal(new[] { 5, 40, 50, 66, 83, 100 }, progress);

            // A download's share of the bar follows its size: 3 x 59 bytes against 59 gives 75.
            DeliveryPackageDataAccessor store = new DeliveryPackageDataAccessor(mStore.Directory);
            DeliveryPackageData patch1 = store.GetDeliveryPackages(null).Single(p => p.InternalName == "Patch1");
            // Patch1 becomes three times the size of Patch2, so it takes three quarters of the
            // download bar.
            patch1.ContentSizeInBytes *= 3;
            store.AddDeliveryPackage(patch1);
            progress.Clear();
            mModel.DownloadUpdatesProgressChanged += (sender, args) => progress.Add(args.ProgressPercentage);
            Download(new Collection<UpdatePackage>(mModel.GetAvailableUpdates().Take(2).ToList()));
            // Progress reaches exactly 75 at the boundary between Patch1 and Patch2, and then goes
            // on to 100.
            Assert.Equal(75, progress.Last(p => p <= 75));
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void StartupUpdatesFollowTheSettingTheReminderAndTheLicence()
        {
            mStore.InstallProduct();
            Check();

            // Before setup stores a setting, nothing is a startup update, not even a critical one.
            Assert.False(mModel.AreStartupUpdatesAvailable);
            // AskUserToCheck still offers no startup updates.
            mSettings.SetAutomaticUpdateSetting(AppId, AutomaticUpdateSetting.AskUserToCheck);
            Assert.False(mModel.AreStartupUpdatesAvailable);
            mSettings.SetAutomaticUpdateSetting(AppId, AutomaticUpdateSetting.AutoCheck);
            // AutoCheck offers both updates, even though neither has been downloaded.
            Assert.Equal(new[] { "Patch1", "Patch2" }, Names(mModel.GetAvailableStartupUpdates()));
            // A reminder set for later holds back all but critical updates; a past one nothing.
            mModel.RemindMeLaterDate = DateTime.Now.AddDays(1);
            Assert.Equal(new[] { "Patch1" }, Names(mModel.GetAvailableStartupUpdates()));
            mModel.RemindMeLaterDate = DateTime.Now.AddDays(-1);
            // Other settings than AutoCheck offer a non-critical update once it is downloaded.
            mSettings.SetAutomaticUpdateSetting(AppId, AutomaticUpdateSetting.AutoInstall);
            Assert.Equal(new[] { "Patch1" }, Names(mModel.GetAvailableStartupUpdates()));
            // Downloads Patch2, the second available update.
            Download(new Collection<UpdatePackage> { mModel.GetAvailableUpdates()[1] });
            Assert.Equal(new[] { "Patch1", "Patch2" }, Names(mModel.GetAvailableStartupUpdates()));
            // A declined licence holds back even a critical update, until it is accepted.
            mModel.GetAvailableUpdates()[0].DeclineEndUserLicenseAgreement();
            Assert.Equal(new[] { "Patch2" }, Names(mModel.GetAvailableStartupUpdates()));
            mModel.GetAvailableUpdates()[0].AcceptEndUserLicenseAgreement();
            Assert.Equal(new[] { "Patch1", "Patch2" }, Names(mModel.GetAvailableStartupUpdates()));
        }

        [Fact]
        public void ExternalPatchesAreListedForTargetsWithGuidIds()
        {
            const string ReportsId = "7A1B2C3D-0000-4000-8000-00000000000C";
            TestStore.Register(new ComponentDescriptor(ReportsId, "CTG", "Reports", "Reports", "1.0"),
                new ComponentDescriptor("Payroll", "CTG", "Payroll", "Payroll", "1.0"));
            mStore.InstallProduct();
            WindowsInstaller.ApplyPatch(AppId, "{A1B2C3D4-00EE-4000-8000-0000000000EE}", "External.msp");
            WindowsInstaller.InstallProduct(ReportsId, "Reports", new string[0]);
            WindowsInstaller.ApplyPatch(ReportsId, "{A1B2C3D4-00EF-4000-8000-0000000000EF}", "Reports.msp");

            // false leaves out patches applied outside the model; true lists them for the
            // application and for Reports.
            Assert.Empty(mModel.GetCurrentlyInstalledUpdates(false));
            Assert.Equal(new[] { AppId, ReportsId }, mModel.GetCurrentlyInstalledUpdates(true).Select(a => a.ApplicationId));
        }

        [Fact]
        public void HelpBlocksAndTokensFollowTheirRules()
        {
            ApplicationDescriptor application = ApplicationDescriptor.FromDatabase(AppId);
            // Calls the model's private static methods through reflection, passing the same
            // patterns the help pages use for if-blocks and tokens.
            Func<string, string, string> replace = (method, text) => (string)typeof(UpdateManagerModel)
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, method == "ReplaceIfBlocks"
                    ? new object[] { text, new Regex(@"<!--\s*(ifdef|ifndef)\s+(\w+)\s*-->"), new Regex(@"<!--\s*endif\s*-->"), application }
                    : new object[] { text, new Regex(@"%([\w\(\),'-]+)%"), application });

            // DisplayName is defined, so the ifdef block keeps [x] and the ifndef block drops y,
            // which gives "a[x]c".
            Assert.Equal("a[x]c", replace("ReplaceIfBlocks", "a<!-- ifdef DisplayName -->[x]<!-- endif -->c<!-- ifndef DisplayName -->y<!-- endif -->"));
            // An unknown name counts as undefined; an if without endif leaves the rest as it is.
            Assert.Equal("y", replace("ReplaceIfBlocks", "<!-- ifdef Nothing -->x<!-- endif --><!-- ifndef Nothing -->y<!-- endif -->"));
            Assert.Equal("a<!-- ifdef DisplayName -->b", replace("ReplaceIfBlocks", "a<!-- ifdef DisplayName -->b"));
            // An unknown token stays; a solution-online token becomes its link and script.
            Assert.Equal("Sample App %Nothing% Do not notify me", replace("ReplaceVariableTokens", "%DisplayName% %Nothing% %AskUserToCheckOptionText%"));
            Assert.Contains("window.external.CheckForSolutionOnline(-1);", replace("ReplaceVariableTokens", "%CheckForSolutionOnline(-1)%"));
        }

        #endregion
    }
}
