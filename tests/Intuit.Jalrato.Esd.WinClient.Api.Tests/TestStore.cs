using System;
using System.Collections.ObjectModel;
using System.IO;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using MySqlConnector;

namespace Intuit.Jalrato.Esd.WinClient.Api.Tests
{
    /// <summary>
    /// A fresh data directory, and so a fresh store, for one test; dropped when disposed.
    /// </summary>
    public class TestStore : IDisposable
    {
        /// <summary>
        /// Also used as the Windows Installer product code, so it must parse as a GUID;
        /// WindowsInstaller.InstallProduct passes it to new Guid.
        /// </summary>
        public const string ApplicationId = "{6D1E2A3B-4C5D-4E6F-8A9B-0C1D2E3F4A5B}";

        public TestStore()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets a directory of
            // its own.
            Directory = Path.Combine(Path.GetTempPath(), "esd-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ESD_DATA_DIRECTORY", Directory);
        }

        public string Directory { get; private set; }

        /// <summary>
        /// Registers the sample application (channel CTG/SampleApp/1.0) with the given components.
        /// </summary>
        public static ApplicationDescriptor Register(params ComponentDescriptor[] components)
        {
            return Register("1.0", components);
        }

        public static ApplicationDescriptor Register(string version, params ComponentDescriptor[] components)
        {
            ApplicationDescriptor application = new ApplicationDescriptor();
            application.Initialize(ApplicationId, "CTG", "SampleApp", "Sample App", version,
                new ReporterSettingsDescriptor(new ProblemReporterSettingsDescriptor("http://problems/", null), null, "Sample", "1.0"));
            UXSettingsDescriptor ux = new UXSettingsDescriptor();
            ux.SetRecommendedAutomaticUpdateSetting(AutomaticUpdateSetting.AutoCheck);
            application.SetUXSettings(ux);
            application.SetComponents(new Collection<ComponentDescriptor>(components));
            // The returned descriptor can be changed and registered again, as several tests do.
            application.Register();
            return application;
        }

        /// <summary>
        /// Installs the sample application's product, with one file, in the Windows Installer stand-in.
        /// </summary>
        public string InstallProduct()
        {
            string file = Path.Combine(Directory, "SampleApp.exe");
            // An empty file, created so that the product record holds a real path and a test can
            // keep it open.
            File.WriteAllText(file, "");
            // Replaces any earlier record of the product, together with the patches recorded for
            // it.
            WindowsInstaller.InstallProduct(ApplicationId, "Sample App", new[] { file });
            return file;
        }

        /// <summary>
        /// Runs SQL on this store's database, for checks the API does not offer.
        /// </summary>
        public object Scalar(string sql)
        {
            // The connection string is derived from this directory, which points at the same
            // database that Dispose drops.
            using (MySqlConnection connection = new MySqlConnection(ApplicationPersistenceManager.GetConnectionString(Directory)))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Connects with the connection string in ESD_DATABASE, not the store's own, and drops
            // the database named after the directory. IF EXISTS lets a test that never created the
            // database still dispose without an error.
            using (MySqlConnection connection = new MySqlConnection(Environment.GetEnvironmentVariable("ESD_DATABASE")))
            using (MySqlCommand command = new MySqlCommand("DROP DATABASE IF EXISTS `" + ApplicationPersistenceManager.GetDatabaseName(Directory) + "`;", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }

            // An IOException while deleting is ignored, so the directory may be left behind; the
            // database has been dropped by this point.
            try
            {
                System.IO.Directory.Delete(Directory, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
