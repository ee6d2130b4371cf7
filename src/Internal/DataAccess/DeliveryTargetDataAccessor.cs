using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Client.DataAccess.Specific.Utilities;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.Core.Specific.Installation;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess
{
    /// <summary>
    /// Handles data access for the Update Client API.
    /// </summary>
    internal class DeliveryTargetDataAccessor : DeliveryTargetBaseDataAccessor
    {
        /// <summary>
        /// Phase defaults for every newly registered delivery target (application or component):
        /// only the Live phase is on (1); Author, Test and Verified are off (0).
        /// </summary>
        private const int DEFAULT_APPLICATION_AUTHOR_PHASE = 0;
        private const int DEFAULT_APPLICATION_TEST_PHASE = 0;
        private const int DEFAULT_APPLICATION_VERIFIED_PHASE = 0;
        private const int DEFAULT_APPLICATION_LIVE_PHASE = 1;
        /// <summary>
        /// Times of day are stored as 24-hour four-digit strings, e.g. 2:30 PM is stored as "1430"
        /// and 9:05 AM as "0905".
        /// </summary>
        private const string TIME_OF_DAY_FORMAT = "HHmm";

        /// <summary>
        /// Logger is shared by all instances and named after this class.
        /// </summary>
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Creates a data accessor for the persistent store in the given directory.
        /// </summary>
        /// <param name="directory">
        /// The directory of the persistent store.
        /// </param>
        internal DeliveryTargetDataAccessor(string directory)
            : base(directory)
        {
        }

        /// <summary>
        /// Finds the DeliveryTarget record ID of an application.
        /// </summary>
        /// <param name="connection">
        /// The open connection.
        /// </param>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The record ID, or <code>null</code> if the application has no record.
        /// </returns>
        private string FindDeliveryTargetRecordIdByApplicationId(DbConnection connection, string applicationId)
        {
            // Returns the DeliveryTarget Id linked to the Application row, whether or not that
            // DeliveryTarget is marked unregistered. Returns null when no Application row has this
            // ApplicationId.
            DbCommand command = connection.CreateCommand();

            command.CommandText =
                "SELECT DeliveryTargetId FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            object deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

            if (deliveryTargetId == null)
            {
                return null;
            }

            return deliveryTargetId.ToString();
        }

        #region Registration
        /// <summary>
        /// Registers an installed delivery target.
        /// </summary>
        /// <param name="applicationDescriptor">
        /// The delivery target to register.
        /// </param>
        /// <exception cref="ApplicationAlreadyRegisteredException">
        /// The application (either desktop or web) is already registered.
        /// </exception>
        internal void RegisterDeliveryTarget(ApplicationDescriptor applicationDescriptor)
        {
            ParamValidator.CheckIsNotNull(applicationDescriptor, "applicationDescriptor");

            // Every command below runs on this one connection. SELECT @@IDENTITY reads the
            // identity of the most recent insert on that connection, so each identity query must
            // follow its INSERT directly.
            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                DbCommand command = connection.CreateCommand();

                // First delete any unregistered records.

                command.CommandText =
                    "DELETE FROM DeliveryTarget" +
                    " WHERE Domain = " + SqlFormatter.FormatString(applicationDescriptor.Domain) +
                    " AND ParentName = ''" +
                    " AND Name = " + SqlFormatter.FormatString(applicationDescriptor.Name) +
                    " AND Version = " + SqlFormatter.FormatString(applicationDescriptor.Version) +
                    " AND Unregistered = 1;";

                mPersistenceHelper.ExecuteNonQuery(command);

                // Then delete the unregistered records left by this application ID in another
                // version, and those of its components, which this registration may leave out.
                // The rows that point at them go with them (ON DELETE CASCADE in the schema).

                command.CommandText =
                    "DELETE FROM DeliveryTarget" +
                    " WHERE Unregistered = 1" +
                    " AND (Id IN (SELECT DeliveryTargetId FROM Application WHERE ApplicationId = @applicationId)" +
                    " OR Id IN (SELECT DeliveryTargetId FROM Component WHERE ApplicationId = @applicationId));";
                PersistenceHelper.AddParameter(command, "@applicationId", applicationDescriptor.ApplicationId);

                mPersistenceHelper.ExecuteNonQuery(command);
                command.Parameters.Clear();

                // Create a new record

                command.CommandText =
                    "INSERT INTO DeliveryTarget" +
                        " (Domain, Name, DisplayName, Version, RegistrationDateTime, AuthorPhase, TestPhase, VerifiedPhase, LivePhase)" +
                    " VALUES (" +
                        SqlFormatter.FormatString(applicationDescriptor.Domain) + "," +
                        SqlFormatter.FormatString(applicationDescriptor.Name) + "," +
                        SqlFormatter.FormatString(applicationDescriptor.DisplayName) + "," +
                        SqlFormatter.FormatString(applicationDescriptor.Version) + "," +
                        SqlFormatter.FormatDateTime(DateTime.Now) + "," +
                        DEFAULT_APPLICATION_AUTHOR_PHASE + "," +
                        DEFAULT_APPLICATION_TEST_PHASE + "," +
                        DEFAULT_APPLICATION_VERIFIED_PHASE + "," +
                        DEFAULT_APPLICATION_LIVE_PHASE + ");";

                mPersistenceHelper.ExecuteNonQuery(command);

                // This is the new application DeliveryTarget Id. The Application row below links
                // to it.
                command.CommandText = "SELECT @@IDENTITY;";

                object deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                // Create application row

                command.CommandText =
                    "INSERT INTO Application" +
                        " (DeliveryTargetId, ApplicationId, SharedDownloadsFeatureEnabled, LastCheckForUpdatesReminder, LastUsedDateTime, InactiveIfNotUsedDays, InternetConnectionMethod, InstallLoggingMode, ServerLoggingMode)" +
                    " VALUES (" +
                        deliveryTargetId.ToString() + "," +
                        SqlFormatter.FormatString(applicationDescriptor.ApplicationId) + "," +
                        SqlFormatter.FormatBoolean(applicationDescriptor.SharedDownloadsFeatureEnabled) + "," +
                        SqlFormatter.FormatDateTime(DateTime.Now) + "," +
                        SqlFormatter.FormatDateTime(DateTime.Now) + "," +
                        applicationDescriptor.InactiveIfNotUsedDays + "," +
                        SqlFormatter.FormatString(applicationDescriptor.InternetConnectionMethod.ToString()) + "," +
                        SqlFormatter.FormatString(InstallLoggingMode.None.ToString()) + "," +
                        SqlFormatter.FormatString(ServerLoggingMode.None.ToString()) + ");";

                mPersistenceHelper.ExecuteNonQuery(command);

                command.CommandText = "SELECT @@IDENTITY;";

                // This is the numeric Id of the new Application row, not the string ApplicationId.
                // UXSettings and ReporterSettings key on this number.
                object applicationRecordId = mPersistenceHelper.ExecuteScalar(command);

                // Create UX settings row

                command.CommandText =
                    "INSERT INTO UXSettings" +
                        " (ApplicationId)" +
                    " VALUES (" + applicationRecordId.ToString() + ");";

                mPersistenceHelper.ExecuteNonQuery(command);

                // Create Reporter settings row

                command.CommandText =
                    "INSERT INTO ReporterSettings" +
                        " (ApplicationId)" +
                    " VALUES (" + applicationRecordId.ToString() + ");";

                mPersistenceHelper.ExecuteNonQuery(command);

                // Iterate through installed components

                Collection<ComponentDescriptor> components = applicationDescriptor.Components;

                // Each component gets its own DeliveryTarget row, whose ParentName is the
                // application's name, plus a Component row. The Component row carries the string
                // ApplicationId, not the numeric Application Id.
                foreach (ComponentDescriptor componentDescriptor in components)
                {
                    // A null setting is stored as NULL, meaning the component follows the
                    // application-level automatic update setting.
                    AutomaticUpdateSetting? automaticUpdateSetting = componentDescriptor.AutomaticUpdateSetting;

                    // First delete any unregistered parent records.

                    command.CommandText =
                        "DELETE FROM DeliveryTarget" +
                        " WHERE Domain = " + SqlFormatter.FormatString(componentDescriptor.Domain) +
                        " AND ParentName = " + SqlFormatter.FormatNonNullableString(applicationDescriptor.Name) +
                        " AND Name = " + SqlFormatter.FormatString(componentDescriptor.Name) +
                        " AND Version = " + SqlFormatter.FormatString(componentDescriptor.Version) +
                        " AND Unregistered = 1;";

                    mPersistenceHelper.ExecuteNonQuery(command);

                    // Create parent record

                    command.CommandText =
                        "INSERT INTO DeliveryTarget" +
                            " (Domain, ParentName, Name, DisplayName, Version, RegistrationDateTime, AuthorPhase, TestPhase, VerifiedPhase, LivePhase)" +
                        " VALUES (" +
                            SqlFormatter.FormatString(componentDescriptor.Domain) + "," +
                            SqlFormatter.FormatNonNullableString(applicationDescriptor.Name) + "," +
                            SqlFormatter.FormatString(componentDescriptor.Name) + "," +
                            SqlFormatter.FormatString(componentDescriptor.DisplayName) + "," +
                            SqlFormatter.FormatString(componentDescriptor.Version) + "," +
                            SqlFormatter.FormatDateTime(DateTime.Now) + "," +
                            DEFAULT_APPLICATION_AUTHOR_PHASE + "," +
                            DEFAULT_APPLICATION_TEST_PHASE + "," +
                            DEFAULT_APPLICATION_VERIFIED_PHASE + "," +
                            DEFAULT_APPLICATION_LIVE_PHASE + ");";

                    mPersistenceHelper.ExecuteNonQuery(command);

                    command.CommandText = "SELECT @@IDENTITY;";

                    // This reuses the variable for the component's DeliveryTarget Id. The
                    // application's Id is no longer needed because the Application row is already
                    // written.
                    deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                    // Create component record

                    command.CommandText =
                        "INSERT INTO Component" +
                            " (DeliveryTargetId, ApplicationId, ComponentId, Enabled, AutomaticUpdateSetting)" +
                        " VALUES (" +
                            deliveryTargetId.ToString() + "," +
                            SqlFormatter.FormatString(applicationDescriptor.ApplicationId) + "," +
                            SqlFormatter.FormatString(componentDescriptor.GetComponentId()) + "," +
                            SqlFormatter.FormatBoolean(componentDescriptor.GetEnabled()) + "," +
                            SqlFormatter.FormatString(automaticUpdateSetting.HasValue ? automaticUpdateSetting.ToString() : null) + ");";

                    mPersistenceHelper.ExecuteNonQuery(command);
                }

                transaction.Commit();
            }

            // Both calls run after the block above has committed its inserts and closed its
            // connection. Each opens its own connection and updates the rows inserted above.
            SetReporterSettings(applicationDescriptor.ApplicationId, applicationDescriptor.ReporterSettings);
            // A null UXSettings is written as a default descriptor; see SetUXSettings.
            SetUXSettings(applicationDescriptor.ApplicationId, applicationDescriptor.UXSettings);
        }

        /// <summary>
        /// Reregisters an installed delivery target.
        /// </summary>
        /// <param name="applicationDescriptor">
        /// The delivery target to reregister.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void ReregisterDeliveryTarget(ApplicationDescriptor applicationDescriptor)
        {
            ParamValidator.CheckIsNotNull(applicationDescriptor, "applicationDescriptor");

            string applicationId = applicationDescriptor.ApplicationId;

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                // The application's own DeliveryTarget row keeps its Id and registration data;
                // only the descriptive columns are overwritten.
                string deliveryTargetId = FindDeliveryTargetRecordIdByApplicationId(connection, applicationId);

                DbCommand command = connection.CreateCommand();

                // Update DeliveryTarget row

                command.CommandText =
                    "UPDATE DeliveryTarget" +
                    " SET Domain = " + SqlFormatter.FormatString(applicationDescriptor.Domain) + "," +
                        " Name = " + SqlFormatter.FormatString(applicationDescriptor.Name) + "," +
                        " DisplayName = " + SqlFormatter.FormatString(applicationDescriptor.DisplayName) + "," +
                        " Version = " + SqlFormatter.FormatString(applicationDescriptor.Version) +
                    " WHERE Id = " + deliveryTargetId + ";";

                mPersistenceHelper.ExecuteNonQuery(command);

                // Update Application row

                command.CommandText =
                    "UPDATE Application" +
                    " SET SharedDownloadsFeatureEnabled = " + SqlFormatter.FormatBoolean(applicationDescriptor.SharedDownloadsFeatureEnabled) + "," +
                        " InactiveIfNotUsedDays = " + applicationDescriptor.InactiveIfNotUsedDays + "," +
                        " InternetConnectionMethod = " + SqlFormatter.FormatString(applicationDescriptor.InternetConnectionMethod.ToString()) +
                    " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                mPersistenceHelper.ExecuteNonQuery(command);

                // Iterate through installed components

                Collection<ComponentDescriptor> components = applicationDescriptor.Components;

                // This loads the components that are currently registered, i.e. those whose
                // DeliveryTarget is not marked unregistered. The read goes through a separate
                // non-transacted query, not through this connection.
                Collection<ComponentDescriptor> registeredComponents = GetRegisteredComponents(applicationId);

                // First pass: a registered component that is absent from the new descriptor loses
                // its DeliveryTarget row outright. It is deleted, not marked unregistered.
                // Component IDs are compared with ordinal, case-sensitive Equals.
                foreach (ComponentDescriptor registeredComponent in registeredComponents)
                {
                    bool found = false;

                    foreach (ComponentDescriptor componentDescriptor in components)
                    {
                        if (registeredComponent.GetComponentId().Equals(componentDescriptor.GetComponentId()))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        command.CommandText =
                            "SELECT DeliveryTargetId FROM Component" +
                            " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) +
                            " AND ComponentId = " + SqlFormatter.FormatString(registeredComponent.GetComponentId()) + ";";

                        object componentDeliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                        // Deleting the DeliveryTarget row deletes the Component row pointing
                        // at it (ON DELETE CASCADE in the schema).
                        command.CommandText =
                            "DELETE FROM DeliveryTarget" +
                            " WHERE Id = " + componentDeliveryTargetId.ToString() + ";";

                        mPersistenceHelper.ExecuteNonQuery(command);
                    }
                }

                // Iterate through installed components

                foreach (ComponentDescriptor componentDescriptor in components)
                {
                    bool found = false;

                    foreach (ComponentDescriptor registeredComponent in registeredComponents)
                    {
                        if (componentDescriptor.GetComponentId().Equals(registeredComponent.GetComponentId()))
                        {
                            // Update DeliveryTarget row

                            command.CommandText =
                                "SELECT DeliveryTargetId FROM Component" +
                                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) +
                                " AND ComponentId = " + SqlFormatter.FormatString(componentDescriptor.GetComponentId()) + ";";

                            object componentDeliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                            command.CommandText =
                                "UPDATE DeliveryTarget" +
                                " SET Domain = " + SqlFormatter.FormatString(componentDescriptor.Domain) + "," +
                                    " ParentName = " + SqlFormatter.FormatNonNullableString(applicationDescriptor.Name) + "," +
                                    " Name = " + SqlFormatter.FormatString(componentDescriptor.Name) + "," +
                                    " DisplayName = " + SqlFormatter.FormatString(componentDescriptor.DisplayName) + "," +
                                    " Version = " + SqlFormatter.FormatString(componentDescriptor.Version) +
                                " WHERE Id = " + componentDeliveryTargetId.ToString() + ";";

                            mPersistenceHelper.ExecuteNonQuery(command);

                            // Update Component row

                            AutomaticUpdateSetting? componentAutomaticUpdateSetting = componentDescriptor.AutomaticUpdateSetting;

                            command.CommandText =
                                "UPDATE Component" +
                                " SET Enabled = " + SqlFormatter.FormatBoolean(componentDescriptor.GetEnabled()) + "," +
                                    " AutomaticUpdateSetting = " + SqlFormatter.FormatString(componentAutomaticUpdateSetting.HasValue ? componentAutomaticUpdateSetting.ToString() : null) +
                                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) +
                                " AND ComponentId = " + SqlFormatter.FormatString(componentDescriptor.GetComponentId()) + ";";

                            mPersistenceHelper.ExecuteNonQuery(command);

                            found = true;
                            break;
                        }
                    }

                    // The component is not registered yet. No leftover unregistered row is
                    // deleted here; RegisterDeliveryTarget deletes those of an application.
                    if (!found)
                    {
                        AutomaticUpdateSetting? componentAutomaticUpdateSetting = componentDescriptor.AutomaticUpdateSetting;

                        // Create new DeliveryTarget row

                        command.CommandText =
                            "INSERT INTO DeliveryTarget" +
                                " (Domain, ParentName, Name, DisplayName, Version, RegistrationDateTime, AuthorPhase, TestPhase, VerifiedPhase, LivePhase)" +
                            " VALUES (" +
                                SqlFormatter.FormatString(componentDescriptor.Domain) + "," +
                                SqlFormatter.FormatNonNullableString(applicationDescriptor.Name) + "," +
                                SqlFormatter.FormatString(componentDescriptor.Name) + "," +
                                SqlFormatter.FormatString(componentDescriptor.DisplayName) + "," +
                                SqlFormatter.FormatString(componentDescriptor.Version) + "," +
                                SqlFormatter.FormatDateTime(DateTime.Now) + "," +
                                DEFAULT_APPLICATION_AUTHOR_PHASE + "," +
                                DEFAULT_APPLICATION_TEST_PHASE + "," +
                                DEFAULT_APPLICATION_VERIFIED_PHASE + "," +
                                DEFAULT_APPLICATION_LIVE_PHASE + ");";

                        mPersistenceHelper.ExecuteNonQuery(command);

                        command.CommandText = "SELECT @@IDENTITY;";

                        object componentDeliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                        // Create Component row

                        command.CommandText =
                            "INSERT INTO Component" +
                                " (DeliveryTargetId, ApplicationId, ComponentId, Enabled, AutomaticUpdateSetting)" +
                            " VALUES (" +
                                componentDeliveryTargetId.ToString() + "," +
                                SqlFormatter.FormatString(applicationId) + "," +
                                SqlFormatter.FormatString(componentDescriptor.GetComponentId()) + "," +
                                SqlFormatter.FormatBoolean(componentDescriptor.GetEnabled()) + "," +
                                SqlFormatter.FormatString(componentAutomaticUpdateSetting.HasValue ? componentAutomaticUpdateSetting.ToString() : null) + ");";

                        mPersistenceHelper.ExecuteNonQuery(command);
                    }
                }

                transaction.Commit();
            }

            SetReporterSettings(applicationDescriptor.ApplicationId, applicationDescriptor.ReporterSettings);
            SetUXSettings(applicationDescriptor.ApplicationId, applicationDescriptor.UXSettings);
        }

        /// <summary>
        /// Unregisters an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        internal void UnregisterDeliveryTarget(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                // Unregistering keeps every row and only sets the Unregistered flag. The next
                // RegisterDeliveryTarget of this application ID deletes the flagged rows. An
                // unknown application ID returns without changing anything.
                string deliveryTargetId = FindDeliveryTargetRecordIdByApplicationId(connection, applicationId);

                if (deliveryTargetId == null)
                {
                    // Not installed, just eat the request
                    return;
                }

                DbCommand command = connection.CreateCommand();

                // Mark the application's DeliveryTarget record as unregistered

                command.CommandText =
                    "UPDATE DeliveryTarget SET Unregistered = 1 WHERE Id = " + deliveryTargetId + ";";

                mPersistenceHelper.ExecuteNonQuery(command);

                // Get records of installed components

                command.CommandText =
                    "SELECT DeliveryTargetId FROM Component WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                List<object[]> results = mPersistenceHelper.ExecuteReader(command);

                string[] deliveryTargetIds = new string[results.Count];

                for (int i = 0; i < results.Count; i++)
                {
                    deliveryTargetIds[i] = results[i][0].ToString();
                }

                // The check avoids sending an empty "IN ()" list when the application has no
                // components.
                if (deliveryTargetIds.Length > 0)
                {
                    // Mark component DeliveryTarget records as unregistered

                    command.CommandText =
                        "UPDATE DeliveryTarget SET Unregistered = 1 WHERE Id IN (" + String.Join(",", deliveryTargetIds) + ");";

                    mPersistenceHelper.ExecuteNonQuery(command);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Unregisters an installed component.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        internal void UnregisterDeliveryTarget(string applicationId, string componentId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT DeliveryTargetId FROM Component" +
                    " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) +
                    " AND ComponentId = " + SqlFormatter.FormatString(componentId) + ";";

                // This finds the row whether or not it is already flagged. Flagging it again
                // leaves it unchanged.
                object deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                if (deliveryTargetId == null)
                {
                    // Not registered, just eat the request
                    return;
                }

                // Mark the component's DeliveryTarget record as unregistered

                command.CommandText =
                    "UPDATE DeliveryTarget SET Unregistered = 1 WHERE Id = " + deliveryTargetId.ToString() + ";";

                mPersistenceHelper.ExecuteNonQuery(command);
            }
        }
        #endregion

        #region Registration Status - DB Table: DeliveryTarget
        #region IsDeliveryTargetRegistered
        /// <summary>
        /// Checks if an installed delivery target is registered.
        /// </summary>
        /// <param name="applicationId">
        /// The delivery target application ID.
        /// </param>
        /// <returns>
        /// Indicates whether or not the delivery target is registered.
        /// </returns>
        internal bool IsDeliveryTargetRegistered(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            // When the store does not exist, the method returns false without running the query.
            if (!ApplicationPersistenceManager.Instance.PersistentStoreExists(mDirectory))
            {
                return false;
            }

            // An application counts as registered only while its DeliveryTarget row is not flagged
            // as unregistered.
            string sql =
                "SELECT a.ApplicationId FROM DeliveryTarget AS dt, Application AS a" +
                " WHERE dt.Id = a.DeliveryTargetId AND a.ApplicationId = " + SqlFormatter.FormatString(applicationId) +
                " AND dt.Unregistered = 0;";

            return mPersistenceHelper.ExecuteNonTransactedScalar(sql) != null;
        }

        /// <summary>
        /// Checks if an installed component is registered.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <returns>
        /// Indicates whether or not the component is registered.
        /// </returns>
        internal bool IsDeliveryTargetRegistered(string applicationId, string componentId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            if (!ApplicationPersistenceManager.Instance.PersistentStoreExists(mDirectory))
            {
                return false;
            }

            string sql =
                "SELECT c.ApplicationId FROM DeliveryTarget AS dt, Component AS c" +
                " WHERE dt.Id = c.DeliveryTargetId AND c.ApplicationId = " + SqlFormatter.FormatString(applicationId) +
                " AND c.ComponentId = " + SqlFormatter.FormatString(componentId) +
                " AND dt.Unregistered = 0;";

            return mPersistenceHelper.ExecuteNonTransactedScalar(sql) != null;
        }
        #endregion

        #region GetRegisteredApplications
        /// <summary>
        /// Gets the collection of registered applications.
        /// </summary>
        /// <returns>
        /// The collection of registered applications.
        /// </returns>
        internal ApplicationDescriptor[] GetRegisteredApplications()
        {
            string sql =
                "SELECT dt.Domain, dt.Name, dt.DisplayName, dt.Version, a.ApplicationId," +
                " a.SharedDownloadsFeatureEnabled, a.InactiveIfNotUsedDays, a.InternetConnectionMethod" +
                " FROM DeliveryTarget AS dt, Application AS a WHERE dt.Id = a.DeliveryTargetId AND dt.Unregistered = 0;";

            List<Object[]> results = mPersistenceHelper.ExecuteNonTransactedReader(sql);

            ApplicationDescriptor[] applicationDescriptors = new ApplicationDescriptor[results.Count];

            for (int i = 0; i < results.Count; i++)
            {
                string domain = results[i][0].ToString();
                string name = results[i][1].ToString();
                string displayName = results[i][2].ToString();
                string version = results[i][3].ToString();
                string applicationId = results[i][4].ToString();
                bool sharedDownloadsFeatureEnabled = Convert.ToBoolean(
                    results[i][5], CultureInfo.InvariantCulture);

                ReporterSettingsDescriptor reporterSettingsDescriptor =
                    GetReporterSettings(applicationId);

                ApplicationDescriptor applicationDescriptor = new ApplicationDescriptor();

                applicationDescriptor.Initialize(applicationId, domain, name, displayName, version, reporterSettingsDescriptor);

                // The column is cast directly to int, so it must come back from the reader as a
                // boxed Int32.
                applicationDescriptor.SetInactiveIfNotUsedDays((int)results[i][6]);

                // When the column is NULL the descriptor keeps its own default connection method.
                // Parsing ignores case.
                if (results[i][7] != null)
                {
                    applicationDescriptor.SetInternetConnectionMethod(
                        (InternetConnectionMethod)Enum.Parse(typeof(InternetConnectionMethod), results[i][7].ToString(), true));
                }

                applicationDescriptor.SetSharedDownloadsFeatureEnabled(sharedDownloadsFeatureEnabled);

                applicationDescriptor.SetComponents(GetRegisteredComponents(applicationId));

                applicationDescriptor.SetUXSettings(GetUXSettings(applicationId));

                applicationDescriptors[i] = applicationDescriptor;
            }

            return applicationDescriptors;
        }

        /// <summary>
        /// Gets the collection of registered components for an application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The collection of registered components.
        /// </returns>
        private Collection<ComponentDescriptor> GetRegisteredComponents(string applicationId)
        {
            string sql =
                "SELECT dt.Domain, dt.ParentName, dt.Name, dt.DisplayName, dt.Version, c.ComponentId, c.Enabled, c.AutomaticUpdateSetting" +
                " FROM DeliveryTarget AS dt, Component AS c WHERE dt.Id = c.DeliveryTargetId AND dt.Unregistered = 0 AND c.ApplicationId = " +
                SqlFormatter.FormatString(applicationId);

            List<Object[]> results = mPersistenceHelper.ExecuteNonTransactedReader(sql);

            Collection<ComponentDescriptor> componentDescriptors = new Collection<ComponentDescriptor>();

            for (int i = 0; i < results.Count; i++)
            {
                string domain = results[i][0].ToString();
                string parentName = results[i][1].ToString();
                string name = results[i][2].ToString();
                string displayName = results[i][3].ToString();
                string version = results[i][4].ToString();
                string componentId = results[i][5].ToString();

                ComponentDescriptor componentDescriptor = new ComponentDescriptor(componentId, domain, name, displayName, version);
                componentDescriptor.ParentName = parentName;
                componentDescriptor.SetEnabled((bool)results[i][6]);

                // NULL means the component has no setting of its own; parsing ignores case.
                if (results[i][7] != null)
                {
                    componentDescriptor.SetAutomaticUpdateSetting((AutomaticUpdateSetting?)Enum.Parse(typeof(AutomaticUpdateSetting), results[i][7].ToString(), true));
                }

                componentDescriptors.Add(componentDescriptor);
            }

            return componentDescriptors;
        }

        #endregion
        #endregion

        #region Publishing Phase - DB Table: DeliveryTarget
        /// <summary>
        /// Gets whether or not an installed application supports a particular publishing phase.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="phase">
        /// The publishing phase.
        /// </param>
        /// <returns>
        /// Whether or not the component supports the publishing phase.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal bool IsPhaseSupported(string applicationId, DeliveryPackagePublishingPhase phase)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            // The column name comes from the enum member name, so each
            // DeliveryPackagePublishingPhase name must have a matching "<name>Phase" column: Live
            // becomes "LivePhase", and Test becomes "TestPhase".
            string phaseColumnName = phase.ToString() + "Phase";

            // Unlike the component overload, this query does not filter on Unregistered.
            string sql =
                "SELECT dt." + phaseColumnName + " FROM DeliveryTarget AS dt, Application AS a" +
                " WHERE dt.Id = a.DeliveryTargetId AND a.ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // The result is unboxed straight to bool, so the application row must exist.
            return (bool)mPersistenceHelper.ExecuteNonTransactedScalar(sql);
        }

        /// <summary>
        /// Gets whether or not an installed component supports a particular publishing phase.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <param name="phase">
        /// The publishing phase.
        /// </param>
        /// <returns>
        /// Whether or not the component supports the publishing phase.
        /// </returns>
        /// <exception cref="ComponentNotRegisteredException">
        /// The component is not registered.
        /// </exception>
        internal bool IsPhaseSupported(string applicationId, string componentId, DeliveryPackagePublishingPhase phase)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            // The column name follows the same "<phase name>Phase" rule as above.
            string phaseColumnName = phase.ToString() + "Phase";

            string sql =
                "SELECT dt." + phaseColumnName + " FROM DeliveryTarget AS dt, Component AS c" +
                " WHERE dt.Id = c.DeliveryTargetId AND dt.Unregistered = 0 AND c.ComponentId = " + SqlFormatter.FormatString(componentId) +
                " AND c.ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // A null result means the component has no row or its row is flagged as unregistered;
            // both are reported as not registered.
            object result = mPersistenceHelper.ExecuteNonTransactedScalar(sql);

            if (result == null)
            {
                throw new ComponentNotRegisteredException(applicationId, componentId);
            }

            return (bool)result;
        }

        /// <summary>
        /// Sets whether or not an installed application supports a particular publishing phase.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="phase">
        /// The publishing phase.
        /// </param>
        /// <param name="supported">
        /// Whether or not the application supports the publishing phase.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetPhaseSupported(string applicationId, DeliveryPackagePublishingPhase phase, bool supported)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT DeliveryTargetId FROM Application" +
                    " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                // The Id is looked up without checking the Unregistered flag, so a flagged
                // application's phase can still be set.
                object deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                if (deliveryTargetId == null)
                {
                    throw new ApplicationNotRegisteredException(applicationId);
                }

                string phaseColumnName = phase.ToString() + "Phase";

                command.CommandText =
                    "UPDATE DeliveryTarget" +
                    " SET " + phaseColumnName + " = " + SqlFormatter.FormatBoolean(supported) +
                    " WHERE Id = " + deliveryTargetId.ToString() + ";";

                mPersistenceHelper.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Sets whether or not an installed component supports a particular publishing phase.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <param name="phase">
        /// The publishing phase.
        /// </param>
        /// <param name="supported">
        /// Whether or not the component supports the publishing phase.
        /// </param>
        /// <exception cref="ComponentNotRegisteredException">
        /// The component is not registered.
        /// </exception>
        internal void SetPhaseSupported(string applicationId, string componentId, DeliveryPackagePublishingPhase phase, bool supported)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT DeliveryTargetId FROM Component" +
                    " WHERE ComponentId = " + SqlFormatter.FormatString(componentId) +
                    " AND ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                object deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                if (deliveryTargetId == null)
                {
                    throw new ComponentNotRegisteredException(applicationId, componentId);
                }

                string phaseColumnName = phase.ToString() + "Phase";

                // The Unregistered = 0 filter makes the UPDATE affect zero rows for a flagged
                // component. The check below turns that into ComponentNotRegisteredException.
                command.CommandText =
                    "UPDATE DeliveryTarget" +
                    " SET " + phaseColumnName + " = " + SqlFormatter.FormatBoolean(supported) +
                    " WHERE Unregistered = 0 AND Id = " + deliveryTargetId.ToString() + ";";

                // Note that we eat the result of ExecuteNonQuery here since we need to handle
                // the 0 records updated case. This usually means that the record was not found,
                // since we already checked for unregistered records.

                int ret = mPersistenceHelper.ExecuteNonQuery(command);

                if (ret <= 0)
                {
                    throw new ComponentNotRegisteredException(applicationId, componentId);
                }

                transaction.Commit();
            }
        }
        #endregion

        #region LastServerCheck - DB Table: DeliveryTarget
        /// <summary>
        /// Gets the date of the last server check for an installed component.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <returns>
        /// The date of the last server check for a component, or <code>null</code> if the
        /// component has never made a server request.
        /// </returns>
        /// <exception cref="ComponentNotRegisteredException">
        /// The component is not registered.
        /// </exception>
        internal DateTime? GetLastServerCheck(string applicationId, string componentId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            DateTime? lastServerCheck;

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT DeliveryTargetId FROM Component" +
                    " WHERE ComponentId = " + SqlFormatter.FormatString(componentId) +
                    " AND ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                object deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                if (deliveryTargetId == null)
                {
                    throw new ComponentNotRegisteredException(applicationId, componentId);
                }

                // Unregistered = 0 makes a flagged component produce no rows, which is reported as
                // not registered.
                command.CommandText =
                    "SELECT LastServerCheck, Id FROM DeliveryTarget" +
                    " WHERE Unregistered = 0 AND Id = " + deliveryTargetId.ToString() + ";";

                List<Object[]> results = mPersistenceHelper.ExecuteReader(command);

                if (results.Count == 0)
                {
                    throw new ComponentNotRegisteredException(applicationId, componentId);
                }

                const int LAST_SERVER_CHECK_INDEX = 0;

                Object[] objects = results[0];

                // A NULL column means the component has never checked the server. Stored values
                // are returned converted with ToLocalTime.
                lastServerCheck = objects[LAST_SERVER_CHECK_INDEX] == null
                    ? (DateTime?)null
                    : ((DateTime)objects[LAST_SERVER_CHECK_INDEX]).ToLocalTime();
            }

            return lastServerCheck;
        }

        /// <summary>
        /// Gets the date of the last server check for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The date of the last server check for the application, or <code>null</code> if the
        /// application has never made a server request.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal DateTime? GetLastServerCheck(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT dt.LastServerCheck FROM DeliveryTarget dt" +
                    " JOIN Application a ON a.DeliveryTargetId = dt.Id" +
                    " WHERE dt.Unregistered = 0 AND a.ApplicationId = @applicationId;";
                PersistenceHelper.AddParameter(command, "@applicationId", applicationId);

                List<Object[]> results = mPersistenceHelper.ExecuteReader(command);

                if (results.Count == 0)
                {
                    throw new ApplicationNotRegisteredException(applicationId);
                }

                // A NULL column means the application has never checked the server.
                return results[0][0] == null ? (DateTime?)null : ((DateTime)results[0][0]).ToLocalTime();
            }
        }

        /// <summary>
        /// Sets the date of the last server check for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="lastServerCheck">
        /// The date of the last server check for the application.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetLastServerCheck(string applicationId, DateTime lastServerCheck)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT DeliveryTargetId FROM Application" +
                    " WHERE ApplicationId = @applicationId;";
                PersistenceHelper.AddParameter(command, "@applicationId", applicationId);

                object deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                command.CommandText =
                    "UPDATE DeliveryTarget SET LastServerCheck = @lastServerCheck" +
                    " WHERE Unregistered = 0 AND Id = @deliveryTargetId;";
                PersistenceHelper.AddParameter(command, "@lastServerCheck", lastServerCheck.ToUniversalTime());
                PersistenceHelper.AddParameter(command, "@deliveryTargetId", deliveryTargetId);

                // No row is updated when the application has no row or is flagged unregistered.
                if (mPersistenceHelper.ExecuteNonQuery(command) <= 0)
                {
                    throw new ApplicationNotRegisteredException(applicationId);
                }
            }
        }

        /// <summary>
        /// Sets the date of the last server check for an installed component.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <param name="lastServerCheck">
        /// The date of the last server check for a component.
        /// </param>
        /// <exception cref="ComponentNotRegisteredException">
        /// The component is not registered.
        /// </exception>
        internal void SetLastServerCheck(string applicationId, string componentId, DateTime lastServerCheck)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT DeliveryTargetId FROM Component" +
                    " WHERE ComponentId = " + SqlFormatter.FormatString(componentId) +
                    " AND ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                object deliveryTargetId = mPersistenceHelper.ExecuteScalar(command);

                if (deliveryTargetId == null)
                {
                    throw new ComponentNotRegisteredException(applicationId, componentId);
                }

                command.CommandText =
                    "UPDATE DeliveryTarget SET LastServerCheck = " + SqlFormatter.FormatDateTime(lastServerCheck) +
                    " WHERE Unregistered = 0 AND Id = " + deliveryTargetId.ToString() + ";";

                // Note that we eat the result of ExecuteNonQuery here since we need to handle
                // the 0 records updated case. This usually means that the record was not found,
                // since we already checked for unregistered records.

                int ret = mPersistenceHelper.ExecuteNonQuery(command);

                if (ret <= 0)
                {
                    throw new ComponentNotRegisteredException(applicationId, componentId);
                }
            }
        }
        #endregion

        #region AutomaticUpdateSetting - DB Tables: Application, Component
        /// <summary>
        /// Returns a flag indicating whether or not the AutomaticUpdateSetting is set for an
        /// installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The automatic update setting.
        /// </returns>
        internal bool IsAutomaticUpdateSettingSet(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT AutomaticUpdateSetting FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // A NULL column and a missing application row both produce null, so both count as "not
            // set".
            object result = mPersistenceHelper.ExecuteNonTransactedScalar(sql);

            return result != null;
        }

        /// <summary>
        /// Gets the automatic update setting for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The automatic update setting.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal AutomaticUpdateSetting GetAutomaticUpdateSetting(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT AutomaticUpdateSetting FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            object result = mPersistenceHelper.ExecuteNonTransactedScalar(sql);

            // Parsing ignores case. A NULL column (no setting stored yet) is Unknown, not an error.
            if (result != null)
            {
                return (AutomaticUpdateSetting)Enum.Parse(typeof(AutomaticUpdateSetting), (string)result, true);
            }
            else
            {
                return AutomaticUpdateSetting.Unknown;
            }
        }

        /// <summary>
        /// Gets the automatic update setting for an installed component.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <returns>
        /// The automatic update setting is returned for the specified <paramref name=
        /// "componentId" />, or <code>null</code> if the specified component does not have its
        /// own automatic update setting (i.e. the component is using the application-level
        /// automatic update setting).
        /// </returns>
        /// <exception cref="ComponentNotRegisteredException">
        /// The component is not registered.
        /// </exception>
        internal AutomaticUpdateSetting? GetAutomaticUpdateSetting(string applicationId, string componentId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            // This check runs first, so a NULL setting below always means "use the
            // application-level setting" and never "no such component".
            if (!IsDeliveryTargetRegistered(applicationId, componentId))
            {
                throw new ComponentNotRegisteredException(applicationId, componentId);
            }

            string sql =
                "SELECT AutomaticUpdateSetting FROM Component" +
                " WHERE ComponentId = " + SqlFormatter.FormatString(componentId) +
                " AND ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            object result = mPersistenceHelper.ExecuteNonTransactedScalar(sql);

            if (result != null)
            {
                return (AutomaticUpdateSetting)Enum.Parse(typeof(AutomaticUpdateSetting), (string)result, true);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the automatic update setting for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="setting">
        /// The automatic update setting.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetAutomaticUpdateSetting(
            string applicationId, AutomaticUpdateSetting setting)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "UPDATE Application" +
                " SET AutomaticUpdateSetting = " + SqlFormatter.FormatString(setting.ToString()) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Sets the automatic update setting for an installed component.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <param name="setting">
        /// The automatic update setting is applied to the specified <paramref name=
        /// "componentId" />, or <code>null</code> if the component should use the
        /// application-level automatic update setting.
        /// </param>
        /// <exception cref="ComponentNotRegisteredException">
        /// The component is not registered.
        /// </exception>
        internal void SetAutomaticUpdateSetting(
            string applicationId, string componentId, AutomaticUpdateSetting? setting)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            if (!IsDeliveryTargetRegistered(applicationId, componentId))
            {
                throw new ComponentNotRegisteredException(applicationId, componentId);
            }

            // A null setting is written as SQL NULL, which makes the component fall back to the
            // application-level setting.
            string settingStr = null;

            if (setting != null)
            {
                settingStr = setting.Value.ToString();
            }

            string sql =
                "UPDATE Component" +
                " SET AutomaticUpdateSetting = " + SqlFormatter.FormatString(settingStr) +
                " WHERE ComponentId = " + SqlFormatter.FormatString(componentId) +
                " AND ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region AutomaticUpdateSchedule - DB Table: Application
        /// <summary>
        /// Gets the automatic update schedule for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The schedule for the installed application.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal InstallSchedule GetAutomaticUpdateSchedule(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT TimeOfDay, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday" +
                " FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            List<Object[]> results = mPersistenceHelper.ExecuteNonTransactedReader(sql);

            // This assumes the application row exists; with no row the list is empty and indexing
            // it throws.
            Object[] objects = results[0];

            // A NULL TimeOfDay means no schedule has been stored, and null is returned. The
            // weekday columns are read only when a time exists.
            if (objects[0] != null)
            {
                // "HHmm" is parsed with a fixed culture, so "0630" always means 06:30. The date
                // part of the result is not meaningful.
                DateTime timeOfDay = DateTime.ParseExact((string)objects[0], TIME_OF_DAY_FORMAT, new CultureInfo("en-US"));

                // Each true weekday column adds its flag. For example, Monday and Friday true
                // gives DaysOfWeek.Monday | DaysOfWeek.Friday.
                DaysOfWeek daysOfWeek =
                    (DaysOfWeek)(
                        ((bool)objects[1] ? DaysOfWeek.Monday : 0) |
                        ((bool)objects[2] ? DaysOfWeek.Tuesday : 0) |
                        ((bool)objects[3] ? DaysOfWeek.Wednesday : 0) |
                        ((bool)objects[4] ? DaysOfWeek.Thursday : 0) |
                        ((bool)objects[5] ? DaysOfWeek.Friday : 0) |
                        ((bool)objects[6] ? DaysOfWeek.Saturday : 0) |
                        ((bool)objects[7] ? DaysOfWeek.Sunday : 0));

                return new InstallSchedule(timeOfDay, daysOfWeek);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the automatic update schedule for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="schedule">
        /// The schedule for the installed application.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetAutomaticUpdateSchedule(string applicationId, InstallSchedule schedule)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNull(schedule, "schedule");

            string sql =
                "UPDATE Application" +
                " SET TimeOfDay = " + SqlFormatter.FormatString(schedule.TimeOfDay.ToString(TIME_OF_DAY_FORMAT, DateTimeFormatInfo.InvariantInfo)) + "," +
                    " Monday = " + SqlFormatter.FormatBoolean((schedule.DaysOfWeek & DaysOfWeek.Monday) == DaysOfWeek.Monday) + "," +
                    " Tuesday = " + SqlFormatter.FormatBoolean((schedule.DaysOfWeek & DaysOfWeek.Tuesday) == DaysOfWeek.Tuesday) + "," +
                    " Wednesday = " + SqlFormatter.FormatBoolean((schedule.DaysOfWeek & DaysOfWeek.Wednesday) == DaysOfWeek.Wednesday) + "," +
                    " Thursday = " + SqlFormatter.FormatBoolean((schedule.DaysOfWeek & DaysOfWeek.Thursday) == DaysOfWeek.Thursday) + "," +
                    " Friday = " + SqlFormatter.FormatBoolean((schedule.DaysOfWeek & DaysOfWeek.Friday) == DaysOfWeek.Friday) + "," +
                    " Saturday = " + SqlFormatter.FormatBoolean((schedule.DaysOfWeek & DaysOfWeek.Saturday) == DaysOfWeek.Saturday) + "," +
                    " Sunday = " + SqlFormatter.FormatBoolean((schedule.DaysOfWeek & DaysOfWeek.Sunday) == DaysOfWeek.Sunday) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region MessageServer - DB Table: Application
        /// <summary>
        /// Gets the message server for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The message server for the application.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal string GetMessageServer(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT MessageServer FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // Returns null when the column is NULL or when no application row matches.
            return (string)mPersistenceHelper.ExecuteNonTransactedScalar(sql);
        }

        /// <summary>
        /// Sets the message server for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="messageServer">
        /// The message server for the application.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetMessageServer(string applicationId, string messageServer)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "UPDATE Application" +
                " SET MessageServer = " + SqlFormatter.FormatString(messageServer) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region MetricsServer - DB Table: Application
        /// <summary>
        /// Gets the metrics server for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The metrics server for the application.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal string GetMetricsServer(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT MetricsServer FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // Returns null when the column is NULL or when no application row matches.
            return (string)mPersistenceHelper.ExecuteNonTransactedScalar(sql);
        }

        /// <summary>
        /// Sets the metrics server for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="metricsServer">
        /// The metrics server for the application.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetMetricsServer(string applicationId, string metricsServer)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "UPDATE Application" +
                " SET MetricsServer = " + SqlFormatter.FormatString(metricsServer) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region InstallLoggingMode - DB Table: Application
        /// <summary>
        /// Gets the install logging mode for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The install logging mode for the application.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal InstallLoggingMode GetInstallLoggingMode(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT InstallLoggingMode FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // The column is filled at registration with InstallLoggingMode.None, so a registered
            // application always has a value to parse. Parsing ignores case.
            string mode = (string)mPersistenceHelper.ExecuteNonTransactedScalar(sql);

            return (InstallLoggingMode)Enum.Parse(typeof(InstallLoggingMode), mode, true);
        }

        /// <summary>
        /// Sets the install logging mode for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="mode">
        /// The logging mode for the application.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetInstallLoggingMode(string applicationId, InstallLoggingMode mode)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "UPDATE Application" +
                " SET InstallLoggingMode = " + SqlFormatter.FormatString(mode.ToString()) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region PermitDiagnosticDataUpload - DB Table: Application
        /// <summary>
        /// Gets whether or not the application is allowed to automatically upload diagnostic data
        /// to the server (set by the end user).
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// <code>true</code> if diagnostic data uploads are permitted, <code>false</code> if the
        /// user has opted to disable them.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal bool GetPermitDiagnosticDataUpload(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT PermitDiagnosticDataUpload FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // The result is unboxed straight to bool, so a missing row or a NULL column throws
            // here.
            return (bool)mPersistenceHelper.ExecuteNonTransactedScalar(sql);
        }

        /// <summary>
        /// Sets whether or not the application is allowed to automatically upload diagnostic data
        /// to the server (set by the end user).
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="permit">
        /// <code>true</code> if diagnostic data uploads are permitted, <code>false</code> if the
        /// user has opted to disable them.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetPermitDiagnosticDataUpload(string applicationId, bool permit)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "UPDATE Application SET PermitDiagnosticDataUpload = " + SqlFormatter.FormatBoolean(permit) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region RemindMeLaterDate - DB Table: Application
        /// <summary>
        /// Gets the "remind me later" date for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The "remind me later" date for the application.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal DateTime? GetRemindMeLaterDate(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT RemindMeLaterDate FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            object result = mPersistenceHelper.ExecuteNonTransactedScalar(sql);

            // NULL means no reminder is pending. Stored values are returned converted with
            // ToLocalTime.
            if (result != null)
            {
                return ((DateTime)result).ToLocalTime();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the "remind me later" date for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="remindMeLaterDate">
        /// The "remind me later" date for the application.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetRemindMeLaterDate(string applicationId, DateTime? remindMeLaterDate)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "UPDATE Application" +
                " SET RemindMeLaterDate = " + SqlFormatter.FormatNullableDateTime(remindMeLaterDate) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region ReporterSettings - DB Tables: Application, ReporterSettings
        /// <summary>
        /// Sets the reporter settings for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="settings">
        /// The reporter settings.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetReporterSettings(string applicationId, ReporterSettingsDescriptor settings)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNull(settings, "settings");

            string diagnosticsDestination = null;
            string diagnosticsAlternateDestination = null;

            // With no diagnostics settings, both diagnostics destination columns are written as
            // NULL. GetReporterSettings then returns a null DiagnosticsReporterSettings.
            if (settings.DiagnosticsReporterSettings != null)
            {
                diagnosticsDestination = settings.DiagnosticsReporterSettings.Destination;
                diagnosticsAlternateDestination = settings.DiagnosticsReporterSettings.AlternateDestination;
            }

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT Id FROM Application" +
                    " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                // ReporterSettings is keyed by the numeric Application.Id, so the string ID is
                // translated to it first.
                object applicationRecordId = mPersistenceHelper.ExecuteScalar(command);

                command.CommandText =
                    "UPDATE ReporterSettings" +
                    " SET ProblemReporterDestination = " + SqlFormatter.FormatString(settings.ProblemReporterSettings.Destination) + "," +
                    " ProblemReporterAlternateDestination = " + SqlFormatter.FormatString(settings.ProblemReporterSettings.AlternateDestination) + "," +
                    " DiagnosticsReporterDestination = " + SqlFormatter.FormatString(diagnosticsDestination) + "," +
                    " DiagnosticsReporterAlternateDestination = " + SqlFormatter.FormatString(diagnosticsAlternateDestination) + "," +
                    " ProductName = " + SqlFormatter.FormatString(settings.ProductName) + "," +
                    " Version = " + SqlFormatter.FormatString(settings.Version) +
                    " WHERE ApplicationId = " + applicationRecordId.ToString() + ";";

                mPersistenceHelper.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Sets the UX settings for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="settings">
        /// The UX settings.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetUXSettings(string applicationId, UXSettingsDescriptor settings)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            // A null settings argument is replaced by a default descriptor, so every UX column is
            // overwritten with that descriptor's values.
            if (settings == null)
            {
                settings = new UXSettingsDescriptor();
            }

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT Id FROM Application" +
                    " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                // UXSettings is keyed by the numeric Application.Id, not by the string
                // ApplicationId.
                object applicationRecordId = mPersistenceHelper.ExecuteScalar(command);

                // Nullable enums and numbers are written as SQL NULL when they have no value. The
                // font size uses invariant culture so the decimal separator is always "."; for
                // example, 8.25 is written as 8.25.
                command.CommandText =
                    "UPDATE UXSettings" +
                    " SET AppIconLocation = " + SqlFormatter.FormatString(settings.AppIconLocation) + "," +
                    " BackgroundColor = " + SqlFormatter.FormatString(settings.BackgroundColor) + "," +
                    " BackgroundImageLocation = " + SqlFormatter.FormatString(settings.BackgroundImageLocation) + "," +
                    " BackgroundImageLayout = " + (settings.BackgroundImageLayout.HasValue ? SqlFormatter.FormatString(settings.BackgroundImageLayout.Value.ToString()) : "NULL") + "," +
                    " BannerImageLocation = " + SqlFormatter.FormatString(settings.BannerImageLocation) + "," +
                    " BaseFlatStyle = " + (settings.BaseFlatStyle.HasValue ? SqlFormatter.FormatString(settings.BaseFlatStyle.Value.ToString()) : "NULL") + "," +
                    " BaseFontFamilyName = " + SqlFormatter.FormatString(settings.BaseFontFamilyName) + "," +
                    " BaseFontSizeInPoints = " + (settings.BaseFontSizeInPoints.HasValue ? settings.BaseFontSizeInPoints.Value.ToString(CultureInfo.InvariantCulture) : "NULL") + "," +
                    " ForegroundColor = " + SqlFormatter.FormatString(settings.ForegroundColor) + "," +
                    " RecommendedAutomaticUpdateSetting = " + (settings.RecommendedAutomaticUpdateSetting.HasValue ? SqlFormatter.FormatString(settings.RecommendedAutomaticUpdateSetting.Value.ToString()) : "NULL") + "," +
                    " UpdateWebsiteUri = " + SqlFormatter.FormatUri(settings.UpdateWebsiteUri) + "," +
                    " UpdatesByMailSupported = " + SqlFormatter.FormatBoolean(settings.UpdatesByMailSupported) + "," +
                    " PrivacyStatementUri = " + SqlFormatter.FormatUri(settings.PrivacyStatementUri) + "," +
                    " CustomerSupportWebsiteUri = " + SqlFormatter.FormatUri(settings.CustomerSupportWebsiteUri) + "," +
                    " CustomerSupportPhoneNumber = " + SqlFormatter.FormatString(settings.CustomerSupportPhoneNumber) + "," +
                    " UpdatesByMailPhoneNumber = " + SqlFormatter.FormatString(settings.UpdatesByMailPhoneNumber) + "," +
                    " SupportedAutomaticUpdateSettings = " + SqlFormatter.FormatString(ConvertAutomaticUpdateSettingArrayToString(settings.SupportedAutomaticUpdateSettings)) + "," +
                    " HighlightColor = " + SqlFormatter.FormatString(settings.HighlightColor) + "," +
                    " MaxDaysBetweenServerChecks = " + SqlFormatter.FormatNullableInt(settings.MaxDaysBetweenServerChecks) +
                    " WHERE ApplicationId = " + applicationRecordId.ToString() + ";";

                mPersistenceHelper.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Converts an AutomaticUpdateSetting array to a comma-delimited string.
        /// </summary>
        /// <param name="array">
        /// The array.
        /// </param>
        /// <returns>
        /// The comma-delimited string.
        /// </returns>
        private static string ConvertAutomaticUpdateSettingArrayToString(AutomaticUpdateSetting[] array)
        {
            // A null array is stored as NULL, which reads back as null, not as an empty array.
            if (array == null)
            {
                return null;
            }

            // Elements are joined by commas with no spaces or trailing comma; [A, B] becomes
            // "A,B".
            String str = "";

            for (int i = 0; i < array.Length; i++)
            {
                str += array[i].ToString();

                if (i < array.Length - 1)
                {
                    str += ",";
                }
            }

            return str;
        }

        /// <summary>
        /// Converts a comma-delimited string to an AutomaticUpdateSetting array.
        /// </summary>
        /// <param name="s">
        /// The string.
        /// </param>
        /// <returns>
        /// The AutomaticUpdateSetting array.
        /// </returns>
        private static AutomaticUpdateSetting[] ConvertAutomaticUpdateSettingStringToArray(string s)
        {
            if (s == null)
            {
                return null;
            }

            List<AutomaticUpdateSetting> list = new List<AutomaticUpdateSetting>();

            // Items are parsed ignoring case, and repeated values are kept once in first-seen
            // order, so "A,b,a" becomes [A, B].
            string[] items = s.Split(new char[] { ',' });

            for (int i = 0; i < items.Length; i++)
            {
                AutomaticUpdateSetting setting = (AutomaticUpdateSetting)Enum.Parse(typeof(AutomaticUpdateSetting), items[i], true);
                if (!list.Contains(setting))
                {
                    list.Add(setting);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Gets the UX settings for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The UX settings.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal UXSettingsDescriptor GetUXSettings(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            List<Object[]> results;

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                // The result is discarded; only the Application Id query below determines which UX
                // row is read.
                FindDeliveryTargetRecordIdByApplicationId(connection, applicationId);

                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT Id FROM Application" +
                    " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                object applicationRecordId = mPersistenceHelper.ExecuteScalar(command);

                command.CommandText =
                    "SELECT AppIconLocation, BackgroundColor, BackgroundImageLocation, BackgroundImageLayout," +
                    " BannerImageLocation, BaseFlatStyle, BaseFontFamilyName, BaseFontSizeInPoints, ForegroundColor," +
                    " RecommendedAutomaticUpdateSetting, UpdateWebsiteUri, UpdatesByMailSupported, PrivacyStatementUri," +
                    " CustomerSupportWebsiteUri, CustomerSupportPhoneNumber, UpdatesByMailPhoneNumber," +
                    " SupportedAutomaticUpdateSettings, HighlightColor, MaxDaysBetweenServerChecks" +
                    " FROM UXSettings WHERE ApplicationId = " + applicationRecordId.ToString() + ";";

                results = mPersistenceHelper.ExecuteReader(command);
            }

            // Any row count other than exactly one gives a default descriptor and not an error.
            if (results.Count == 1)
            {
                object[] uxSettings = results[0];

                const int APP_ICON_LOCATION_INDEX = 0;
                const int BACKGROUND_COLOR_INDEX = 1;
                const int BACKGROUND_IMAGE_LOCATION_INDEX = 2;
                const int BACKGROUND_IMAGE_LAYOUT_INDEX = 3;
                const int BANNER_IMAGE_LOCATION_INDEX = 4;
                const int BASE_FLAT_STYLE_INDEX = 5;
                const int BASE_FONT_FAMILY_NAME_INDEX = 6;
                const int BASE_FONT_SIZE_IN_POINTS_INDEX = 7;
                const int FOREGROUND_COLOR_INDEX = 8;
                const int RECOMMENDED_AUTOMATIC_UPDATE_SETTING_INDEX = 9;
                const int UPDATE_WEBSITE_URI_INDEX = 10;
                const int UPDATES_BY_MAIL_SUPPORTED_INDEX = 11;
                const int PRIVACY_STATEMENT_URI_INDEX = 12;
                const int CUSTOMER_SUPPORT_WEBSITE_URI_INDEX = 13;
                const int CUSTOMER_SUPPORT_PHONE_NUMBER_INDEX = 14;
                const int UPDATES_BY_MAIL_PHONE_NUMBER_INDEX = 15;
                const int SUPPORTED_AUTOMATIC_UPDATE_SETTINGS_INDEX = 16;
                const int HIGHLIGHT_COLOR_INDEX = 17;
                const int MAX_DAYS_BETWEEN_SERVER_CHECKS_INDEX = 18;

                UXSettingsDescriptor settings = new UXSettingsDescriptor();

                // An invalid stored location is logged and skipped, so one bad path does not stop
                // the remaining settings from loading. The same applies to the background and
                // banner image locations.
                try
                {
                    settings.SetAppIconLocation((string)uxSettings[APP_ICON_LOCATION_INDEX]);
                }
                catch (Exception ex)
                {
                    mLog.Warning("Invalid app icon location", ex);
                }

                settings.SetBackgroundColor((string)uxSettings[BACKGROUND_COLOR_INDEX]);

                try
                {
                    settings.SetBackgroundImageLocation((string)uxSettings[BACKGROUND_IMAGE_LOCATION_INDEX]);
                }
                catch (Exception ex)
                {
                    mLog.Warning("Invalid background image location", ex);
                }

                // Nullable appearance values stay unset when their column is NULL. Enum names are
                // parsed ignoring case.
                if (uxSettings[BACKGROUND_IMAGE_LAYOUT_INDEX] != null)
                {
                    settings.SetBackgroundImageLayout(
                        (ImageLayout)Enum.Parse(typeof(ImageLayout), (string)uxSettings[BACKGROUND_IMAGE_LAYOUT_INDEX], true));
                }

                try
                {
                    settings.SetBannerImageLocation((string)uxSettings[BANNER_IMAGE_LOCATION_INDEX]);
                }
                catch (Exception ex)
                {
                    mLog.Warning("Invalid banner image location", ex);
                }

                if (uxSettings[BASE_FLAT_STYLE_INDEX] != null)
                {
                    settings.SetBaseFlatStyle(
                        (FlatStyle)Enum.Parse(typeof(FlatStyle), (string)uxSettings[BASE_FLAT_STYLE_INDEX], true));
                }

                settings.SetBaseFontFamilyName((string)uxSettings[BASE_FONT_FAMILY_NAME_INDEX]);

                // Read with invariant culture to match how SetUXSettings writes the value.
                if (uxSettings[BASE_FONT_SIZE_IN_POINTS_INDEX] != null)
                {
                    settings.SetBaseFontSizeInPoints(
                        (float)Convert.ToDouble(
                            uxSettings[BASE_FONT_SIZE_IN_POINTS_INDEX], CultureInfo.InvariantCulture));
                }

                settings.SetForegroundColor((string)uxSettings[FOREGROUND_COLOR_INDEX]);

                if (uxSettings[RECOMMENDED_AUTOMATIC_UPDATE_SETTING_INDEX] != null)
                {
                    settings.SetRecommendedAutomaticUpdateSetting(
                        (AutomaticUpdateSetting)Enum.Parse(typeof(AutomaticUpdateSetting), (string)uxSettings[RECOMMENDED_AUTOMATIC_UPDATE_SETTING_INDEX], true));
                }

                if (uxSettings[UPDATE_WEBSITE_URI_INDEX] != null)
                {
                    settings.SetUpdateWebsiteUri(new Uri((string)uxSettings[UPDATE_WEBSITE_URI_INDEX]));
                }

                // The column is unboxed straight to bool, so it must never be NULL.
                settings.SetUpdatesByMailSupported((bool)uxSettings[UPDATES_BY_MAIL_SUPPORTED_INDEX]);

                if (uxSettings[PRIVACY_STATEMENT_URI_INDEX] != null)
                {
                    settings.SetPrivacyStatementUri(new Uri((string)uxSettings[PRIVACY_STATEMENT_URI_INDEX]));
                }

                if (uxSettings[CUSTOMER_SUPPORT_WEBSITE_URI_INDEX] != null)
                {
                    settings.SetCustomerSupportWebsiteUri(
                        new Uri((string)uxSettings[CUSTOMER_SUPPORT_WEBSITE_URI_INDEX]));
                }

                settings.SetCustomerSupportPhoneNumber(
                    (string)uxSettings[CUSTOMER_SUPPORT_PHONE_NUMBER_INDEX]);

                settings.SetUpdatesByMailPhoneNumber(
                    (string)uxSettings[UPDATES_BY_MAIL_PHONE_NUMBER_INDEX]);

                settings.SetSupportedAutomaticUpdateSettings(
                    ConvertAutomaticUpdateSettingStringToArray((string)uxSettings[SUPPORTED_AUTOMATIC_UPDATE_SETTINGS_INDEX]));

                settings.SetHighlightColor(
                    (string)uxSettings[HIGHLIGHT_COLOR_INDEX]);

                if (uxSettings[MAX_DAYS_BETWEEN_SERVER_CHECKS_INDEX] != null)
                {
                    settings.MaxDaysBetweenServerChecks = Convert.ToInt32(
                        uxSettings[MAX_DAYS_BETWEEN_SERVER_CHECKS_INDEX], CultureInfo.InvariantCulture);
                }

                return settings;
            }
            else
            {
                return new UXSettingsDescriptor();
            }
        }

        /// <summary>
        /// Gets the reporter settings for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The reporter settings.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal ReporterSettingsDescriptor GetReporterSettings(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();

                command.CommandText =
                    "SELECT Id FROM Application" +
                    " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

                // This is the numeric Application.Id, which is the key of the ReporterSettings
                // row.
                object applicationRecordId = mPersistenceHelper.ExecuteScalar(command);

                command.CommandText =
                    "SELECT ProblemReporterDestination, ProblemReporterAlternateDestination, DiagnosticsReporterDestination, DiagnosticsReporterAlternateDestination, ProductName, Version" +
                    " FROM ReporterSettings WHERE ApplicationId = " + applicationRecordId.ToString() + ";";

                List<Object[]> results = mPersistenceHelper.ExecuteReader(command);

                const int PROBLEM_REPORTER_DESTINATION_INDEX = 0;
                const int PROBLEM_REPORTER_ALTERNATE_DESTINATION_INDEX = 1;
                const int DIAGNOSTICS_REPORTER_DESTINATION_INDEX = 2;
                const int DIAGNOSTICS_REPORTER_ALTERNATE_DESTINATION_INDEX = 3;
                const int PRODUCT_NAME_INDEX = 4;
                const int VERSION_INDEX = 5;

                // This assumes the row created at registration exists; with no row, indexing the
                // empty list throws.
                Object[] reporterSettings = results[0];

                ProblemReporterSettingsDescriptor problemReporterSettings =
                    new ProblemReporterSettingsDescriptor(
                        (string)reporterSettings[PROBLEM_REPORTER_DESTINATION_INDEX],
                        (string)reporterSettings[PROBLEM_REPORTER_ALTERNATE_DESTINATION_INDEX]);

                DiagnosticsReporterSettingsDescriptor diagnosticsReporterSettings = null;

                // A diagnostics descriptor is built only when its main destination is set. This
                // mirrors SetReporterSettings writing NULL when there are no diagnostics settings.
                if (reporterSettings[DIAGNOSTICS_REPORTER_DESTINATION_INDEX] != null)
                {
                    diagnosticsReporterSettings =
                        new DiagnosticsReporterSettingsDescriptor(
                            (string)reporterSettings[DIAGNOSTICS_REPORTER_DESTINATION_INDEX],
                            (string)reporterSettings[DIAGNOSTICS_REPORTER_ALTERNATE_DESTINATION_INDEX]);
                }

                return new ReporterSettingsDescriptor(
                        problemReporterSettings,
                        diagnosticsReporterSettings,
                        (string)reporterSettings[PRODUCT_NAME_INDEX],
                        (string)reporterSettings[VERSION_INDEX]);
            }
        }
        #endregion

        #region IsCheckingForUpdates - DB Table: State
        /// <summary>
        /// Gets or sets the checking for updates state.
        /// </summary>
        internal bool IsCheckingForUpdates
        {
            get
            {
                string sql =
                    "SELECT CheckingForUpdates FROM State;";

                // The result is unboxed straight to bool, so State must hold at least one row with
                // a non-NULL value.
                return (bool)mPersistenceHelper.ExecuteNonTransactedScalar(sql);
            }
            set
            {
                // No WHERE clause, so every row in State is set.
                string sql =
                    "UPDATE State SET CheckingForUpdates = " + SqlFormatter.FormatBoolean(value) + ";";

                mPersistenceHelper.ExecuteNonQuery(sql);
            }
        }
        #endregion

        #region LastCheckForUpdatesReminder - DB Table: Application
        /// <summary>
        /// Gets the date the user was last shown the "check for updates" reminder.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The date the user was last shown the "check for updates" reminder.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal DateTime GetLastCheckForUpdatesReminder(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT LastCheckForUpdatesReminder FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // The column is set at registration and is returned converted with ToLocalTime. A NULL
            // value would throw on the unboxing.
            return ((DateTime)mPersistenceHelper.ExecuteNonTransactedScalar(sql)).ToLocalTime();
        }

        /// <summary>
        /// Sets the date the user was last shown the "check for updates" reminder.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="lastCheckForUpdatesReminder">
        /// The date the user was last shown the "check for updates" reminder.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetLastCheckForUpdatesReminder(string applicationId, DateTime lastCheckForUpdatesReminder)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "UPDATE Application" +
                " SET LastCheckForUpdatesReminder = " + SqlFormatter.FormatDateTime(lastCheckForUpdatesReminder) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region Enabled - DB Table: Component
        /// <summary>
        /// Returns whether or not an installed component is enabled.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <returns>
        /// Whether or not the component is enabled.
        /// </returns>
        /// <exception cref="ComponentNotRegisteredException">
        /// The component is not registered.
        /// </exception>
        internal bool IsComponentEnabled(string applicationId, string componentId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            if (!IsDeliveryTargetRegistered(applicationId, componentId))
            {
                throw new ComponentNotRegisteredException(applicationId, componentId);
            }

            string sql = "SELECT Enabled FROM Component" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) +
                " AND ComponentId = " + SqlFormatter.FormatString(componentId);

            return (bool)mPersistenceHelper.ExecuteNonTransactedScalar(sql);
        }

        /// <summary>
        /// Sets whether or not an installed component is enabled.
        /// </summary>
        /// <param name="applicationId">
        /// The component's application ID.
        /// </param>
        /// <param name="componentId">
        /// The component ID.
        /// </param>
        /// <param name="enabled">
        /// Indicates whether or not the component should be enabled.
        /// </param>
        /// <exception cref="ComponentNotRegisteredException">
        /// The component is not registered.
        /// </exception>
        internal void SetComponentEnabled(string applicationId, string componentId, bool enabled)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNullOrEmptyString(componentId, "componentId");

            if (!IsDeliveryTargetRegistered(applicationId, componentId))
            {
                throw new ComponentNotRegisteredException(applicationId, componentId);
            }

            string sql = "UPDATE Component SET Enabled = " + SqlFormatter.FormatBoolean(enabled) + 
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) +
                " AND ComponentId = " + SqlFormatter.FormatString(componentId);

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region LastUsedDateTime - DB Table: Application
        /// <summary>
        /// Gets the "last used" date/time for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <returns>
        /// The "last used" date/time for the application.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal DateTime GetLastUsedDateTime(string applicationId)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "SELECT LastUsedDateTime FROM Application" +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            // The column is set at registration and is returned converted with ToLocalTime.
            return ((DateTime)mPersistenceHelper.ExecuteNonTransactedScalar(sql)).ToLocalTime();
        }

        /// <summary>
        /// Sets the "last used" date/time for an installed application.
        /// </summary>
        /// <param name="applicationId">
        /// The application ID.
        /// </param>
        /// <param name="lastUsedDateTime">
        /// The "last used" date/time for the application.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetLastUsedDateTime(string applicationId, DateTime lastUsedDateTime)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            string sql =
                "UPDATE Application SET LastUsedDateTime = " + SqlFormatter.FormatDateTime(lastUsedDateTime) +
                " WHERE ApplicationId = " + SqlFormatter.FormatString(applicationId) + ";";

            mPersistenceHelper.ExecuteNonQuery(sql);
        }
        #endregion

        #region SharedDownloadsServer - DB Table: Application
        /// <summary>
        /// Gets whether or not the specified application has agreed to participate in the
        /// plan-driven shared downloads feature in the server role. An application is
        /// agreeing to participate in the server role by specifying SharedDownloadsFeatureEnabled=true during registration.
        /// </summary>
        /// <param name="applicationId">
        /// The application id, from registration.
        /// </param>
        /// <returns>
        /// Whether or not the specified application has agreed to participate in the
        /// plan-driven shared downloads feature in the server role.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal bool GetSharedDownloadsServer(string applicationId)
        {
            // This delegates to ApplicationDataAccessor, which reads the same store directory.
            ApplicationDataAccessor appDAL = new ApplicationDataAccessor(mDirectory);
            return appDAL.GetSharedDownloadsServer(applicationId);
        }

        /// <summary>
        /// Sets whether or not the specified application has agreed to participate in the
        /// plan-driven shared downloads feature in the server role. An application is
        /// agreeing to participate in the server role by specifying SharedDownloadsFeatureEnabled=true during registration.
        /// </summary>
        /// <param name="applicationId">
        /// The application id, from registration.
        /// </param>
        /// <param name="sharedDownloadsServer">
        /// Whether or not the specified application has agreed to participate in the
        /// plan-driven shared downloads feature in the server role.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        internal void SetSharedDownloadsServer(string applicationId, bool sharedDownloadsServer)
        {
            // This delegates to ApplicationDataAccessor, which writes to the same store directory.
            ApplicationDataAccessor appDAL = new ApplicationDataAccessor(mDirectory);
            appDAL.SetSharedDownloadsServer(applicationId, sharedDownloadsServer);
        }
        #endregion

        #region SharedDownloadsClient - DB Table: Application
        /// <summary>
        /// Gets whether or not the specified application supports the plan-driven shared
        /// downloads feature in the client role.
        /// </summary>
        /// <param name="applicationId">
        /// The application id, from registration.
        /// </param>
        /// <returns>
        /// Whether or not the specified application supports the plan-driven shared downloads
        /// feature in the client role.
        /// </returns>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        public bool GetSharedDownloadsClient(string applicationId)
        {
            // This delegates to ApplicationDataAccessor for the same store directory.
            ApplicationDataAccessor appDAL = new ApplicationDataAccessor(mDirectory);
            return appDAL.GetSharedDownloadsClient(applicationId);
        }

        /// <summary>
        /// Sets whether or not the specified application supports the plan-driven shared
        /// downloads feature in the client role.
        /// </summary>
        /// <param name="applicationId">
        /// The application id, from registration.
        /// </param>
        /// <param name="sharedDownloadsClient">
        /// Whether or not the specified application supports the plan-driven shared downloads
        /// feature in the client role.
        /// </param>
        /// <exception cref="ApplicationNotRegisteredException">
        /// The application is not registered.
        /// </exception>
        public void SetSharedDownloadsClient(string applicationId, bool sharedDownloadsClient)
        {
            // This delegates to ApplicationDataAccessor for the same store directory.
            ApplicationDataAccessor appDAL = new ApplicationDataAccessor(mDirectory);
            appDAL.SetSharedDownloadsClient(applicationId, sharedDownloadsClient);
        }
        #endregion
    }
}
