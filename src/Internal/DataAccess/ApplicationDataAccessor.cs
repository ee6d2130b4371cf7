/*
 * Reads and writes two boolean columns of an application's row in the Application table, one
 * public pair per column, through the shared GetFlag and SetFlag helpers, and each call opens and
 * disposes its own connection. Both helpers throw ApplicationNotRegisteredException when the id
 * matches no row, so a flag can be read or set only for a registered application.
 */
using System.Data.Common;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess
{
    /// <summary>
    /// The shared-downloads roles of an application, kept in its Application row: the server
    /// role in SharedDownloadsFeatureEnabled (what registration sets), the client role in
    /// SharedDownloadsClient.
    /// </summary>
    internal class ApplicationDataAccessor : DeliveryTargetBaseDataAccessor
    {
        internal ApplicationDataAccessor(string directory)
            : base(directory)
        {
        }

        /// <summary>
        /// Server role: a missing row raises ApplicationNotRegisteredException instead of returning
        /// false.
        /// </summary>
        internal bool GetSharedDownloadsServer(string applicationId)
        {
            return GetFlag(applicationId, "SharedDownloadsFeatureEnabled");
        }

        internal void SetSharedDownloadsServer(string applicationId, bool sharedDownloadsServer)
        {
            SetFlag(applicationId, "SharedDownloadsFeatureEnabled", sharedDownloadsServer);
        }

        internal bool GetSharedDownloadsClient(string applicationId)
        {
            return GetFlag(applicationId, "SharedDownloadsClient");
        }

        internal void SetSharedDownloadsClient(string applicationId, bool sharedDownloadsClient)
        {
            SetFlag(applicationId, "SharedDownloadsClient", sharedDownloadsClient);
        }

        /// <exception cref="ApplicationNotRegisteredException">The application has no row.</exception>
        private bool GetFlag(string applicationId, string column)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();
                // The column name is pasted into the SQL text because a parameter can carry only a
                // value; the only names that reach here are the two fixed ones from the public
                // methods, while the id is bound as a parameter.
                command.CommandText = "SELECT " + column + " FROM Application WHERE ApplicationId = @applicationId;";
                PersistenceHelper.AddParameter(command, "@applicationId", applicationId);

                object result = mPersistenceHelper.ExecuteScalar(command);
                // A null scalar is taken to mean that no Application row has this id.
                if (result == null)
                    throw new ApplicationNotRegisteredException(applicationId);

                return (bool)result;
            }
        }

        /// <exception cref="ApplicationNotRegisteredException">The application has no row.</exception>
        private void SetFlag(string applicationId, string column, bool value)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();
                command.CommandText = "UPDATE Application SET " + column + " = @value WHERE ApplicationId = @applicationId;";
                PersistenceHelper.AddParameter(command, "@value", value);
                PersistenceHelper.AddParameter(command, "@applicationId", applicationId);

                // An affected-row count of zero means no Application row has this id, and it is
                // reported the same way as in GetFlag.
                if (mPersistenceHelper.ExecuteNonQuery(command) <= 0)
                    throw new ApplicationNotRegisteredException(applicationId);
            }
        }
    }
}
