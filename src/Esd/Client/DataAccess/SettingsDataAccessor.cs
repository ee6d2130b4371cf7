/*
 * Reads and writes the Settings table of the store that belongs to the data directory. The helper
 * is created when the accessor is constructed, and each get or set opens and closes its own
 * connection. A missing row or a NULL column reads as 0, because the helper turns both into null
 * and Convert maps null to 0.
 */
using System;
using System.Data.Common;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;

namespace Intuit.Jalrato.Esd.Client.DataAccess
{
    /// <summary>
    /// The client's own settings in the store of the data directory: the running average install
    /// rate and how many installs it averages; both 0 until set.
    /// </summary>
    public class SettingsDataAccessor
    {
        private readonly PersistenceHelper mPersistenceHelper =
            new PersistenceHelper(ClientDirectoryUtilities.GetDataDirectory());

        public int GetInstallCount()
        {
            // If several rows exist, ExecuteScalar takes the first one returned.
            return Convert.ToInt32(mPersistenceHelper.ExecuteNonTransactedScalar("SELECT InstallCount FROM Settings;"));
        }

        public void SetInstallCount(int installCount)
        {
            Set("InstallCount", installCount);
        }

        public double GetInstallRate_BytesPerSec()
        {
            return Convert.ToDouble(mPersistenceHelper.ExecuteNonTransactedScalar("SELECT InstallRateBytesPerSec FROM Settings;"));
        }

        public void SetInstallRate_BytesPerSec(double bytesPerSecond)
        {
            Set("InstallRateBytesPerSec", bytesPerSecond);
        }

        private void Set(string column, object value)
        {
            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                DbCommand command = connection.CreateCommand();
                // The column is always one of the two fixed names passed by the setters, and only
                // the value goes in as a parameter. With no WHERE clause, every row is updated. If
                // the table is empty nothing changes, and the gets keep returning 0.
                command.CommandText = "UPDATE Settings SET " + column + " = @value;";
                PersistenceHelper.AddParameter(command, "@value", value);
                mPersistenceHelper.ExecuteNonQuery(command);
            }
        }
    }
}
