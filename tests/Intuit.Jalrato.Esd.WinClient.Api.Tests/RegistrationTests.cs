/*
 * Tests that registering the sample application through ApplicationDescriptor writes the
 * application, its components and their settings into the test's own store, and that registering
 * again or unregistering follows the new component list. It also tests that
 * DeliveryTargetDataAccessor reads and writes the update settings kept there. xUnit builds a new
 * instance for each test, so each test gets a fresh TestStore, which sets the data directory
 * variable before the test body runs and drops its database on Dispose. The UpdateServerProcess
 * fixture is shared by the whole class, and only the check for updates uses it. Tests that set
 * ESD_MESSAGE_SERVER clear it again at their end, because the variable is process-wide.
 */
using System;
using System.Linq;
using System.Threading;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;
using Xunit;

namespace Intuit.Jalrato.Esd.WinClient.Api.Tests
{
    public class RegistrationTests : IClassFixture<UpdateServerProcess>, IDisposable
    {
        /// <summary>
        /// A field initializer, so the data directory is switched to a new one before the
        /// constructor and every registration in the test.
        /// </summary>
        private readonly TestStore mStore = new TestStore();
        /// <summary>
        /// The class fixture, shared by all tests of the class; only its Uri is read here.
        /// </summary>
        private readonly UpdateServerProcess mServer;

        public RegistrationTests(UpdateServerProcess server)
        {
            mServer = server;
        }

        /// <summary>
        /// Drops this test's database and deletes its data directory, so no registration carries
        /// over to the next test.
        /// </summary>
        public void Dispose()
        {
            mStore.Dispose();
        }

        /// <summary>
        /// The component's name and display name are built from the id: Component("Reports", "1.0")
        /// gives ReportsName and "Reports Display". The name is what appears in the component's
        /// channel id, CTG/SampleApp/ReportsName/1.0.
        /// </summary>
        private static ComponentDescriptor Component(string id, string version)
        {
            return new ComponentDescriptor(id, "CTG", id + "Name", id + " Display", version);
        }

        [Fact]
        public void RegisterStoresApplicationComponentsAndSettings()
        {
            // Checked before Register, to show that the fresh store holds no registration of this
            // application.
            Assert.False(ApplicationDescriptor.IsRegistered(TestStore.ApplicationId));
            ComponentDescriptor reports = Component("Reports", "1.0");
            // A setting other than the default, so the read-back further down proves it was stored
            // and not just defaulted.
            reports.SetAutomaticUpdateSetting(AutomaticUpdateSetting.AutoInstall);
            TestStore.Register(reports, Component("Payroll", "2.0"));

            Assert.True(ApplicationDescriptor.IsRegistered(TestStore.ApplicationId));
            // The registered store directory is the one that TestStore put into
            // ESD_DATA_DIRECTORY.
            Assert.Equal(mStore.Directory, ApplicationDescriptor.GetExistingPersistentStoreDirectory(TestStore.ApplicationId));
            Assert.True(ComponentDescriptor.IsRegistered(TestStore.ApplicationId, "Payroll"));
            Assert.False(ComponentDescriptor.IsRegistered(TestStore.ApplicationId, "Other"));

            ApplicationDescriptor stored = ApplicationDescriptor.FromDatabase(TestStore.ApplicationId);
            Assert.Equal("Sample App", stored.DisplayName);
            // The application channel is built from the category, the application name and the
            // version that TestStore.Register passes.
            Assert.Equal("CTG/SampleApp/1.0", stored.ChannelIdFromServer);
            // Sorted, so the check does not depend on the order in which the store returns
            // components.
            Assert.Equal(new[] { "Payroll", "Reports" }, stored.Components.Select(c => c.GetComponentId()).OrderBy(c => c));
            ComponentDescriptor storedReports = stored.Components.Single(c => c.GetComponentId() == "Reports");
            Assert.Equal(AutomaticUpdateSetting.AutoInstall, storedReports.AutomaticUpdateSetting);
            Assert.Equal("CTG/SampleApp/ReportsName/1.0", storedReports.ChannelIdFromServer);
            // This value comes from the UX settings that TestStore.Register attaches, not from the
            // components.
            Assert.Equal(AutomaticUpdateSetting.AutoCheck, stored.UXSettings.RecommendedAutomaticUpdateSetting);
            Assert.Equal("http://problems/", stored.ReporterSettings.ProblemReporterSettings.Destination);
            // TestStore.Register passes null for the diagnostics reporter settings, and null is
            // what reads back.
            Assert.Null(stored.ReporterSettings.DiagnosticsReporterSettings);
        }

        [Fact]
        public void RegisterAgainFollowsDroppedChangedAndNewComponents()
        {
            TestStore.Register(Component("Reports", "1.0"), Component("Payroll", "2.0"));
            ComponentDescriptor payroll = Component("Payroll", "2.1");
            payroll.SetEnabled(false);
            // The second list drops Reports, changes Payroll's version and enabled flag, and adds
            // Banking.
            TestStore.Register(payroll, Component("Banking", "1.0"));

            ApplicationDescriptor stored = ApplicationDescriptor.FromDatabase(TestStore.ApplicationId);
            Assert.Equal(new[] { "Banking", "Payroll" }, stored.Components.Select(c => c.GetComponentId()).OrderBy(c => c));
            ComponentDescriptor storedPayroll = stored.Components.Single(c => c.GetComponentId() == "Payroll");
            Assert.Equal("2.1", storedPayroll.Version);
            Assert.False(storedPayroll.GetEnabled());
            // Reports is missing from the second list, so it no longer counts as registered, even
            // though the first registration stored it.
            Assert.False(ComponentDescriptor.IsRegistered(TestStore.ApplicationId, "Reports"));
        }

        [Fact]
        public void UnregisterThenRegisterAgain()
        {
            // Registered as version 0.9, so the later registration as 1.0 shows the version being
            // replaced.
            TestStore.Register("0.9", Component("Reports", "1.0"), Component("Payroll", "2.0"));
            ApplicationDescriptor.Unregister(TestStore.ApplicationId);

            Assert.False(ApplicationDescriptor.IsRegistered(TestStore.ApplicationId));
            Assert.False(ComponentDescriptor.IsRegistered(TestStore.ApplicationId, "Reports"));
            // An unregistered application makes FromDatabase throw instead of returning null.
            Assert.Throws<ApplicationNotRegisteredException>(() => ApplicationDescriptor.FromDatabase(TestStore.ApplicationId));

            // A newer version without Payroll, then Payroll added back.
            TestStore.Register(Component("Reports", "1.0"));
            // Payroll is added back by a second registration, and the descriptor it returns is
            // renamed and registered once more, to update an application that is already
            // registered.
            ApplicationDescriptor application = TestStore.Register(Component("Reports", "1.0"), Component("Payroll", "2.0"));
            application.DisplayName = "Sample App 2";
            application.Register();
            Assert.True(ApplicationDescriptor.IsRegistered(TestStore.ApplicationId));
            Assert.True(ComponentDescriptor.IsRegistered(TestStore.ApplicationId, "Payroll"));
            Assert.Equal("Sample App 2", ApplicationDescriptor.FromDatabase(TestStore.ApplicationId).DisplayName);
            // 1.0 is the default version of TestStore.Register, so it replaces the 0.9 stored
            // before the unregister.
            Assert.Equal("1.0", ApplicationDescriptor.FromDatabase(TestStore.ApplicationId).Version);

            // The reinstalled application checks for updates.
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", mServer.Uri.ToString());
            // The model is built after ESD_MESSAGE_SERVER points at the fixture, and the check
            // goes to that server.
            UpdateManagerModel model = new UpdateManagerModel(TestStore.ApplicationId);
            CheckForUpdatesCompletedEventArgs result = null;
            // The completed event may be raised on another thread, so the test blocks on this
            // event for up to 60 seconds.
            ManualResetEvent done = new ManualResetEvent(false);
            model.CheckForUpdatesCompleted += (sender, args) => { result = args; done.Set(); };
            model.CheckForUpdatesAsync();
            Assert.True(done.WaitOne(60000));
            // Cleared before the assertion on the result, so later tests in the process do not
            // inherit the server address.
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", null);
            Assert.Null(result.Error);
        }

        [Fact]
        public void SettingsComeFromTheStoreAndTheEnvironment()
        {
            // Registered with no components, because only application-level settings are read
            // here.
            TestStore.Register();
            DeliveryTargetDataAccessor dataAccessor = new DeliveryTargetDataAccessor(mStore.Directory);
            // While the store holds no message server, the settings report this environment value;
            // once the store has one (set below), the store's value is reported instead.
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", "http://127.0.0.1:1/");

            ApplicationSettings settings = ConfigurationManager.GetSettings(TestStore.ApplicationId);
            // True on a fresh registration, and false once the setters below have stored their
            // values.
            Assert.True(settings.IsSetupRequired);
            Assert.Equal("http://127.0.0.1:1/", settings.MessageServer);
            Assert.False(settings.IsMetricsSender);
            Assert.False(settings.SharedDownloadsClient);
            Assert.Equal(Intuit.Jalrato.Esd.Core.Specific.Installation.InstallLoggingMode.None, settings.InstallLoggingMode);

            dataAccessor.SetAutomaticUpdateSetting(TestStore.ApplicationId, AutomaticUpdateSetting.AutoCheck);
            dataAccessor.SetMessageServer(TestStore.ApplicationId, "http://localhost:2/");
            dataAccessor.SetMetricsServer(TestStore.ApplicationId, "http://localhost:3/");
            dataAccessor.SetPermitDiagnosticDataUpload(TestStore.ApplicationId, true);
            dataAccessor.SetSharedDownloadsClient(TestStore.ApplicationId, true);
            dataAccessor.SetInstallLoggingMode(TestStore.ApplicationId, Intuit.Jalrato.Esd.Core.Specific.Installation.InstallLoggingMode.Verbose);

            // Read again after the store changed, and without reading ESD_MESSAGE_SERVER anew: it
            // still holds port 1, yet the store's server wins.
            settings = ConfigurationManager.GetSettings(TestStore.ApplicationId);
            Assert.False(settings.IsSetupRequired);
            Assert.Equal("http://localhost:2/", settings.MessageServer);
            Assert.True(settings.IsMetricsSender);
            Assert.True(settings.SharedDownloadsClient);
            Assert.Equal(Intuit.Jalrato.Esd.Core.Specific.Installation.InstallLoggingMode.Verbose, settings.InstallLoggingMode);
            Environment.SetEnvironmentVariable("ESD_MESSAGE_SERVER", null);
        }

        [Fact]
        public void UpdateSettingsRoundTripThroughTheStore()
        {
            // Reports is registered so that component-level settings can be tested beside the
            // application-level ones.
            TestStore.Register(Component("Reports", "1.0"));
            DeliveryTargetDataAccessor dataAccessor = new DeliveryTargetDataAccessor(mStore.Directory);
            // A local-time value, so the difference between what is returned (local) and what is
            // stored (UTC) can be seen below.
            DateTime now = new DateTime(2026, 12, 13, 10, 20, 30, DateTimeKind.Local);

            dataAccessor.SetAutomaticUpdateSetting(TestStore.ApplicationId, AutomaticUpdateSetting.AskUserToCheck);
            Assert.Equal(AutomaticUpdateSetting.AskUserToCheck, dataAccessor.GetAutomaticUpdateSetting(TestStore.ApplicationId));

            // Nothing is stored before the first set, and the getter returns null for it.
            Assert.Null(dataAccessor.GetRemindMeLaterDate(TestStore.ApplicationId));
            dataAccessor.SetRemindMeLaterDate(TestStore.ApplicationId, now);
            Assert.Equal(now, dataAccessor.GetRemindMeLaterDate(TestStore.ApplicationId));
            // Stored in UTC.
            Assert.Equal(now.ToUniversalTime(), (DateTime)mStore.Scalar("SELECT RemindMeLaterDate FROM Application"));

            // The Test phase starts out unsupported.
            Assert.False(dataAccessor.IsPhaseSupported(TestStore.ApplicationId, DeliveryPackagePublishingPhase.Test));
            dataAccessor.SetPhaseSupported(TestStore.ApplicationId, DeliveryPackagePublishingPhase.Test, true);
            // A component's phase setting is kept apart from the application's: Test is enabled
            // for the application while Live is disabled for Reports.
            dataAccessor.SetPhaseSupported(TestStore.ApplicationId, "Reports", DeliveryPackagePublishingPhase.Live, false);
            Assert.True(dataAccessor.IsPhaseSupported(TestStore.ApplicationId, DeliveryPackagePublishingPhase.Test));
            Assert.False(dataAccessor.IsPhaseSupported(TestStore.ApplicationId, "Reports", DeliveryPackagePublishingPhase.Live));

            dataAccessor.SetLastServerCheck(TestStore.ApplicationId, now);
            dataAccessor.SetLastServerCheck(TestStore.ApplicationId, "Reports", now.AddDays(1));
            Assert.Equal(now.AddDays(1), dataAccessor.GetLastServerCheck(TestStore.ApplicationId, "Reports"));
            // The application's own row is the DeliveryTarget with an empty ParentName. It keeps
            // the application's time even though Reports was then given a time one day later.
            Assert.Equal(now.ToUniversalTime(), (DateTime)mStore.Scalar("SELECT LastServerCheck FROM DeliveryTarget WHERE ParentName = ''"));

            // A store-wide flag with no application id; the Check tests later set it straight in
            // the State table.
            dataAccessor.IsCheckingForUpdates = true;
            Assert.True(dataAccessor.IsCheckingForUpdates);
            dataAccessor.IsCheckingForUpdates = false;
            Assert.False(dataAccessor.IsCheckingForUpdates);

            dataAccessor.SetLastCheckForUpdatesReminder(TestStore.ApplicationId, now);
            Assert.Equal(now, dataAccessor.GetLastCheckForUpdatesReminder(TestStore.ApplicationId));

            // A component flagged as unregistered, or with no row, is reported as not registered.
            dataAccessor.UnregisterDeliveryTarget(TestStore.ApplicationId, "Reports");
            // Reports still has a row, but it is flagged as unregistered, and that is enough for
            // the component exception.
            Assert.Throws<ComponentNotRegisteredException>(() => dataAccessor.GetLastServerCheck(TestStore.ApplicationId, "Reports"));
            Assert.Throws<ComponentNotRegisteredException>(() => dataAccessor.SetPhaseSupported(TestStore.ApplicationId, "Reports", DeliveryPackagePublishingPhase.Live, true));
            // Other never had a row; both readers and writers of a missing component throw the
            // same exception.
            Assert.Throws<ComponentNotRegisteredException>(() => dataAccessor.IsPhaseSupported(TestStore.ApplicationId, "Other", DeliveryPackagePublishingPhase.Live));
            Assert.Throws<ComponentNotRegisteredException>(() => dataAccessor.GetLastServerCheck(TestStore.ApplicationId, "Other"));
            Assert.Throws<ComponentNotRegisteredException>(() => dataAccessor.SetLastServerCheck(TestStore.ApplicationId, "Other", now));
            Assert.Throws<ComponentNotRegisteredException>(() => dataAccessor.SetPhaseSupported(TestStore.ApplicationId, "Other", DeliveryPackagePublishingPhase.Live, true));
            // An id with no registration raises the application exception instead of the component
            // one.
            Assert.Throws<ApplicationNotRegisteredException>(() => dataAccessor.SetPhaseSupported("{00000000-0000-0000-0000-000000000000}", DeliveryPackagePublishingPhase.Live, true));
            Assert.Throws<ApplicationNotRegisteredException>(() => dataAccessor.SetLastServerCheck("{00000000-0000-0000-0000-000000000000}", now));
        }
    }
}
