/*
 * The constructor resolves the connection string once, from the directory's hashed database name
 * and the server named by ESD_DATABASE, so building a helper throws InvalidOperationException when
 * that setting is empty. Callers that need several statements on one connection call
 * OpenConnection, create commands, add parameters with AddParameter and pass them to
 * ExecuteScalar, ExecuteNonQuery or ExecuteReader. The string overloads wrap that sequence and
 * dispose command and connection before returning.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MySqlConnector;

namespace Intuit.Jalrato.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// Runs SQL against the MariaDB database of one persistent store directory. A command runs on
    /// the connection that created it; the NonTransacted members open a connection of their own.
    /// Readers and scalars give null for DBNull and for no row.
    /// </summary>
    internal class PersistenceHelper
    {
        private readonly string mConnectionString;

        internal PersistenceHelper(string directory)
        {
            mConnectionString = ApplicationPersistenceManager.GetConnectionString(directory);
        }

        /// <summary>
        /// The connection comes back already open, and the caller owns it and must dispose it.
        /// </summary>
        internal DbConnection OpenConnection()
        {
            MySqlConnection connection = new MySqlConnection(mConnectionString);
            connection.Open();
            return connection;
        }

        internal object ExecuteScalar(DbCommand command)
        {
            object value = command.ExecuteScalar();
            return value == DBNull.Value ? null : value;
        }

        /// <returns>The number of rows affected.</returns>
        internal int ExecuteNonQuery(DbCommand command)
        {
            return command.ExecuteNonQuery();
        }

        internal int ExecuteNonQuery(string sql)
        {
            using (DbConnection connection = OpenConnection())
            using (DbCommand command = CreateCommand(connection, sql))
            {
                return ExecuteNonQuery(command);
            }
        }

        internal List<object[]> ExecuteReader(DbCommand command)
        {
            List<object[]> rows = new List<object[]>();
            // Every row is copied into memory and the reader is disposed before returning, so the
            // caller can close the connection and still use the rows.
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A fresh array per row keeps earlier rows intact as the reader moves on;
                    // GetValues fills it in column order.
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (row[i] == DBNull.Value)
                        {
                            row[i] = null;
                        }
                    }

                    rows.Add(row);
                }
            }

            return rows;
        }

        internal object ExecuteNonTransactedScalar(string sql)
        {
            using (DbConnection connection = OpenConnection())
            using (DbCommand command = CreateCommand(connection, sql))
            {
                return ExecuteScalar(command);
            }
        }

        internal List<object[]> ExecuteNonTransactedReader(string sql)
        {
            using (DbConnection connection = OpenConnection())
            using (DbCommand command = CreateCommand(connection, sql))
            {
                // The list is complete before the using blocks dispose the command and connection,
                // so nothing is read after they close.
                return ExecuteReader(command);
            }
        }

        /// <summary>
        /// Adds a parameter named <paramref name="name"/> (e.g. "@id") with a value; null is
        /// stored as NULL.
        /// </summary>
        internal static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // ADO.NET sends SQL NULL only for DBNull.Value, so a plain null value is swapped for
            // it here.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        private static DbCommand CreateCommand(DbConnection connection, string sql)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }
    }
}
