/*
 * Tests a Windows Installer patch-set update package against the shared update server process,
 * which every test in the class uses. Package fetches the sample publication from that server,
 * picks one package, optionally changes it, stores it in the per-test TestStore directory, reads
 * it back and converts it, so each assertion sees data that has gone through storage and
 * conversion. The constructor points ESD_MESSAGE_SERVER at the server and registers the store, and
 * Dispose undoes both. The nested Probe subclass exposes protected rules, such as the install-rate
 * average and the verbose-logging choice, to the rule tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Intuit.Jalrato.Esd.Client.DataAccess;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Portable.Exceptions;
using Intuit.Jalrato.Esd.Core.Specific.Installation;
using Intuit.Jalrato.Esd.Core.Specific.Net;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataConversion;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;
using Xunit;

namespace Intuit.Jalrato.Esd.WinClient.Api.Tests
{
    /// <summary>
    /// What a package does beside the model's jobs: its facts, pre-installation files, licence and
    /// a failed install, against the update server stand-in and the Windows Installer stand-in;
    /// then the rules they rest on.
    /// </summary>
    public class UpdatePackageTests : IClassFixture<UpdateServerProcess>, IDisposable
    {
        /// <summary>
        /// Expected both in Patch1's patch metadata and in the Windows Installer log after a
        /// successful install.
        /// </summary>
        private const string Patch1Code = "{A1B2C3D4-0001-4000-8000-000000000001}";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh store, which
        /// Dispose removes.
        /// </summary>
        private readonly TestStore mStore = new TestStore();
        private readonly UpdateServerProcess mServer;

        public UpdatePackageTests(UpdateServerProcess server)
        {
            mServer = server;
            // The variable is process-wide, so Dispose clears it again; it must be set before any
            // package code runs.
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", server.Uri.ToString());
            TestStore.Register();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", null);
            mStore.Dispose();
        }

        /// <summary>
        /// Stores the sample publication's package of that name, changed as given, and converts the
        /// stored data.
        /// </summary>
        private MicrosoftPatchSetUpdatePackage Package(string name, Action<DeliveryPackageData> change = null)
        {
            // The response is XML for an array of DeliveryPackageData covering the Live and Test
            // phases of the CTG/SampleApp/1.0 channel.
            byte[] xml = new HttpClientBase("tests").DownloadData(new Uri(mServer.Uri, "messages?channel=CTG/SampleApp/1.0&phases=Live,Test"), null);
            // Single throws if the publication has no package of that name, or more than one.
            DeliveryPackageData data = ((DeliveryPackageData[])new XmlSerializer(typeof(DeliveryPackageData[]))
                .Deserialize(new MemoryStream(xml))).Single(p => p.InternalName == name);
            // The change is applied before storing, so an edited field goes through the accessor
            // and converter like server data.
            change?.Invoke(data);
            DeliveryPackageDataAccessor accessor = new DeliveryPackageDataAccessor(mStore.Directory);
            accessor.AddDeliveryPackage(data);
            // Reading the package back through GetUpdates for the registered application means the
            // test uses what the store returns, not the in-memory object.
            DeliveryPackageData stored = accessor.GetUpdates(new DeliveryTarget[] { ApplicationDescriptor.FromDatabase(TestStore.ApplicationId) })
                .Single(p => p.InternalName == name);
            // The cast fails if the converter yields another kind of package.
            return (MicrosoftPatchSetUpdatePackage)DataConverter.Convert(stored, TestStore.ApplicationId);
        }

        /// <summary>
        /// Install tests start from downloaded content, and this fails the test at once if the
        /// download did not complete.
        /// </summary>
        private static MicrosoftPatchSetUpdatePackage Downloaded(MicrosoftPatchSetUpdatePackage package)
        {
            bool completed;
            package.Download(out completed);
            Assert.True(completed);
            return package;
        }

        #region Jobs

        [Fact]
        public void FactsComeFromTheStoredData()
        {
            MicrosoftPatchSetUpdatePackage package = Package("Patch1");

            Assert.Equal(UpdateType.Normal, package.UpdateType);
            Assert.Equal(UpdateImportance.Critical, package.Importance);
            Assert.Equal(OptionalUpdateSelectionType.SelectedByDefault, package.OptionalUpdateSelectionType);
            Assert.Equal(RequiresComputerRestart.No, package.RequiresComputerRestart);
            Assert.True(package.HasReleaseNotes && package.HasEndUserLicenseAgreement);
            Assert.False(Package("Patch2").HasEndUserLicenseAgreement);
            // 59 bytes at the CTG rate of 36000 bytes per second, the same rate that turns 3600000
            // bytes into 100 seconds below.
            Assert.Equal(59, package.InstallableContentSizeInBytes);
            Assert.Equal(TimeSpan.FromSeconds(59 / 36000.0), package.EstimatedInstallTime);
            Assert.Equal(new[] { Patch1Code }, package.MicrosoftPatchMetaInfoList.Select(p => p.PatchCode));
            // Either the conversion or the Importance getter must throw GeneralException for the
            // unrecognized importance "Urgent".
            Assert.Throws<GeneralException>(() => Package("Patch2", d => d.UpdateInfo.Importance = "Urgent").Importance);
        }

        [Fact]
        public void PreInstallationFilesAreDownloadedBesideTheContent()
        {
            MicrosoftPatchSetUpdatePackage package = Package("Patch1");
            // Nothing is available before the pre-installation files are fetched.
            Assert.Null(package.ReleaseNotes);
            Assert.Null(package.EndUserLicenseAgreement);
            int progress = 0;
            package.DownloadPreInstallationFilesProgressChanged += (sender, args) => progress++;
            bool canceled;

            package.DownloadPreInstallationFiles(true, true, out canceled);

            Assert.False(canceled);
            Assert.True(progress > 0);
            // Release notes are stored under the localized "N" subdirectory for en-US, the same
            // place the release-notes theory writes to.
            Assert.EndsWith("/N/en-US/notes.htm", package.ReleaseNotes.LocalPath);
            Assert.True(File.Exists(package.EndUserLicenseAgreement.LocalPath));
            // Through the Work Manager stand-in: a one-line .txt main file gives the URL it holds.
            MicrosoftPatchSetUpdatePackage online = Package("Patch2");
            online.DownloadPreInstallationFiles(true, false, out canceled);
            Assert.Equal(new Uri("https://example.com/sampleapp/1.0/patch2-notes.htm"), online.ReleaseNotes);

            // Pointing the release-notes content at a file the server lacks makes the server
            // answer 404.
            MicrosoftPatchSetUpdatePackage missing = Package("Patch3", d => d.InstallerInfo.ReleaseNotes[0].FileContent = "content/Patch3/gone.htm 1 00");
            // The HTTP status is kept as the exception's ErrorCode and is also logged as the only
            // activity for the package's target.
            Assert.Equal(404, Assert.Throws<DownloadException>(() => missing.DownloadPreInstallationFiles(true, true, out canceled)).ErrorCode);
            ActivityBase activity = Assert.Single(missing.DataAccessor.GetAllActivities(new[] { missing.DeliveryTarget }, null, null, null));
            Assert.Equal(404, activity.ResultCode);
        }

        [Fact]
        public void AFailedInstallIsLoggedAndTheNextOneWritesAVerboseLog()
        {
            MicrosoftPatchSetUpdatePackage package = Downloaded(Package("Patch1"));
            bool canceled;

            // The product is not installed yet, so the patch has no target, and the failure is
            // logged with that installer code.
            Assert.Throws<GeneralException>(() => package.Install(true, null, out canceled));
            Assert.Equal(MsiPatchSetInstallProvider.ErrorPatchTargetNotFound,
                Assert.Single(package.DataAccessor.GetInstallActivitiesForPackage(package)).ResultCode);

            // Once the product is present, the same package installs, and because the latest
            // logged install failed, this run writes a verbose .wil log under Logs/MSI.
            mStore.InstallProduct();
            package.Install(true, null, out canceled);
            string log = Assert.Single(Directory.GetFiles(Path.Combine(mStore.Directory, "Logs", "MSI"), "Patch1_1.0_*.wil"));
            Assert.Contains("Applying patch " + Patch1Code, File.ReadAllText(log));
        }

        #endregion

        #region Rules

        /// <summary>
        /// Exposes Installer's protected rules.
        /// </summary>
        private class Probe : MicrosoftPatchSetUpdatePackage
        {
            /// <summary>
            /// Built straight from data, bypassing DataConverter, so its base-class rules can be
            /// called directly.
            /// </summary>
            public Probe(DeliveryPackageData data)
                : base(data, TestStore.ApplicationId)
            {
            }

            /// <summary>
            /// Static: the running average is kept in the shared settings, not per package.
            /// </summary>
            public static void Record(double bytes, double seconds)
            {
                UpdateAverageInstallRate(bytes, TimeSpan.FromSeconds(seconds));
            }

            public InstallLoggingMode VerboseLogging()
            {
                return ShouldEnableVerboseLogging();
            }
        }

        [Fact]
        public void TimeEstimateUsesDomainRatesUntilTheFirstInstallThenTheRunningAverage()
        {
            MicrosoftPatchSetUpdatePackage ctg = Package("Patch1");
            // CTG: 3600000 bytes / 36000 per second = 100 seconds; POS gives 36 seconds, that is
            // 100000 bytes per second.
            Assert.Equal(100, ctg.CalculateTimeEstimate(3600000).TotalSeconds);
            Assert.Equal(36, Package("Patch2", d => d.Domain = "POS").CalculateTimeEstimate(3600000).TotalSeconds);
            // At the CTG rate 50000000 bytes would take about 1389 seconds, yet the expected
            // result is 300.
            Assert.Equal(300, ctg.CalculateTimeEstimate(50000000).TotalSeconds);
            Assert.Equal(300, Package("Patch3", d => d.Domain = "QB").CalculateTimeEstimate(1000).TotalSeconds);

            // Neither of these first two records (50000 and 2000 bytes per second) is counted, as
            // the install count below shows.
            Probe.Record(50000, 1);
            Probe.Record(200000, 100);
            Assert.Equal(0, new SettingsDataAccessor().GetInstallCount());
            Probe.Record(200000, 2);
            Probe.Record(600000, 2);

            Assert.Equal(2, new SettingsDataAccessor().GetInstallCount());
            // 1000000 bytes in 5 seconds is 200000 bytes per second, the mean of the counted
            // records' 100000 and 300000 (also 800000 bytes over 4 seconds).
            Assert.Equal(5, ctg.CalculateTimeEstimate(1000000).TotalSeconds);
        }

        [Theory]
        [InlineData("notes.txt", "https://example.com/notes.htm", "https://example.com/notes.htm")]
        [InlineData("notes.txt", "http://example.com/notes.htm", "http://example.com/notes.htm")]
        [InlineData("notes.txt", "https://example.com/a.htm\nhttps://example.com/b.htm", null)]
        [InlineData("notes.htm", "https://example.com/notes.htm", null)]
        public void ReleaseNotesAreTheUrlOfAOneLineTextFileElseTheFile(string mainFile, string content, string url)
        {
            MicrosoftPatchSetUpdatePackage package = Package("Patch2", d => d.InstallerInfo.ReleaseNotes[0].MainFile = mainFile);
            // Writing the main file where a download would put it lets the test choose its content
            // without the server.
            string path = package.Combine(package.GetLocalizedSubdirectory("N", "en-US"), mainFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);

            // A null expected url means the package must fall back to the local file path.
            Assert.Equal(new Uri(url ?? path), package.ReleaseNotes);
        }

        [Fact]
        public void VerboseLoggingFollowsTheSettingElseTheLatestInstall()
        {
            Probe probe = new Probe(Package("Patch1").Data);
            DateTime now = DateTime.Now;
            // With no logged installs and no setting, logging stays off.
            Assert.Equal(InstallLoggingMode.None, probe.VerboseLogging());

            // The failure (1603) ended 2 minutes ago and is logged first; the success ended 4
            // minutes ago and is logged second, so the choice must follow the times, not the order
            // of logging.
            probe.DataAccessor.LogInstallActivity(probe, now.AddMinutes(-3), now.AddMinutes(-2), 1603, null, "failed", null,
                RestartType.None, false, true, false, null, false);
            probe.DataAccessor.LogInstallActivity(probe, now.AddMinutes(-5), now.AddMinutes(-4), 0, null, null, null,
                RestartType.None, false, true, false, null, false);
            Assert.Equal(InstallLoggingMode.Verbose, probe.VerboseLogging());

            // A success newer than the failure turns verbose logging off again.
            probe.DataAccessor.LogInstallActivity(probe, now.AddMinutes(-1), now, 0, null, null, null,
                RestartType.None, false, true, false, null, false);
            Assert.Equal(InstallLoggingMode.None, probe.VerboseLogging());

            // An explicit Verbose setting for the application wins over a latest successful
            // install.
            new DeliveryTargetDataAccessor(mStore.Directory).SetInstallLoggingMode(TestStore.ApplicationId, InstallLoggingMode.Verbose);
            Assert.Equal(InstallLoggingMode.Verbose, probe.VerboseLogging());
        }

        [Fact]
        public void ACancelBeforeTheInstallStartsInstallsNothingAndLogsNothing()
        {
            // The product is present, so only the cancel can stop the install.
            mStore.InstallProduct();
            MicrosoftPatchSetUpdatePackage package = Downloaded(Package("Patch1"));
            InstallCompletedEventArgs result = null;
            package.InstallCompleted += (sender, args) => result = args;
            package.CancelAsync();
            bool canceled;

            package.Install(true, null, out canceled);

            // A cancel requested before Install reports canceled, raises no InstallCompleted,
            // applies no patch and logs no activity.
            Assert.True(canceled);
            Assert.Null(result);
            Assert.Empty(WindowsInstaller.GetAppliedPatches(TestStore.ApplicationId));
            Assert.Empty(package.DataAccessor.GetInstallActivitiesForPackage(package));
        }

        #endregion
    }
}
