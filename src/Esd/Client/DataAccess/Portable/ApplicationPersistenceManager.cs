using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace Intuit.Jalrato.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// Locates and creates persistent stores. Each persistent store directory has its own MariaDB
    /// database, named from the directory's full path, on the server that the setting
    /// ESD_DATABASE names (a connection string without a database).
    /// </summary>
    internal class ApplicationPersistenceManager
    {
        internal const string DATABASE_VARIABLE = "ESD_DATABASE";
        private const string SCHEMA_RESOURCE_NAME = "Intuit.Jalrato.Esd.Client.DataAccess.Portable.Schema.sql";

        private static readonly ApplicationPersistenceManager mInstance = new ApplicationPersistenceManager();
        private readonly object mSyncRoot = new object();

        internal static ApplicationPersistenceManager Instance
        {
            get { return mInstance; }
        }

        /// <summary>
        /// Tells whether the store of the directory exists.
        /// </summary>
        internal bool PersistentStoreExists(string directory)
        {
            using (MySqlConnection connection = new MySqlConnection(GetServerConnectionString()))
            using (MySqlCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = "SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = @name;";
                command.Parameters.AddWithValue("@name", GetDatabaseName(directory));
                return command.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Creates the directory and its store (database, tables and the one State row) when the
        /// store does not exist yet.
        /// </summary>
        internal void CreatePersistentStoreIfMissing(string directory)
        {
            lock (mSyncRoot)
            {
                Directory.CreateDirectory(directory);
                if (PersistentStoreExists(directory))
                {
                    return;
                }

                string schema;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SCHEMA_RESOURCE_NAME))
                using (StreamReader reader = new StreamReader(stream))
                {
                    schema = reader.ReadToEnd();
                }

                using (MySqlConnection connection = new MySqlConnection(GetServerConnectionString()))
                using (MySqlCommand command = connection.CreateCommand())
                {
                    connection.Open();
                    // The name is made of hex digits only, so it needs no quoting beyond the backticks.
                    command.CommandText = "CREATE DATABASE `" + GetDatabaseName(directory) + "` CHARACTER SET utf8mb4;" +
                        " USE `" + GetDatabaseName(directory) + "`; " + schema;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The database of a directory: "esd_" and the first 16 hex digits of the SHA-256 of its
        /// full path.
        /// </summary>
        internal static string GetDatabaseName(string directory)
        {
            string path = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(path));
                return "esd_" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        internal static string GetConnectionString(string directory)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(GetServerConnectionString());
            builder.Database = GetDatabaseName(directory);
            builder.IgnoreCommandTransaction = true;
            return builder.ConnectionString;
        }

        private static string GetServerConnectionString()
        {
            string connectionString = Environment.GetEnvironmentVariable(DATABASE_VARIABLE);
            if (String.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("The setting " + DATABASE_VARIABLE + " names no database server.");
            }

            return connectionString;
        }
    }
}
