/*
 * Stores delivered packages and activity records in a persistent store's DeliveryPackage and
 * Activity tables, opening a new connection for each call. Packages are upserted by unique id, and
 * their Hidden, EndUserLicenseAgreementDeclined and DownloadPhase columns are read and written one
 * column at a time. Activities are inserted from name/value pairs whose names double as column
 * names, and they are read back through a join to DeliveryPackage with times kept in UTC. Queries
 * by target expand the targets' channel ids into numbered @channelN parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataConversion;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess
{
    /// <summary>
    /// The delivered packages of a persistent store (with their hidden, declined-licence and
    /// download states) and the activities on them. Packages and activities belong to a delivery
    /// target through its channel id.
    /// </summary>
    internal class DeliveryPackageDataAccessor : DeliveryPackageBaseDataAccessor
    {
        /// <summary>
        /// These values go into the ActivityType column and are compared in ToActivities: a check
        /// for updates becomes a plain ActivityBase, an install an InstallUpdateActivity and
        /// anything else an UpdateActivity.
        /// </summary>
        private const string CHECK_FOR_UPDATES = "CheckForUpdates";
        private const string DOWNLOAD = "Download";
        private const string INSTALL = "Install";

        internal DeliveryPackageDataAccessor(string directory)
            : base(directory)
        {
        }

        #region Packages

        /// <summary>
        /// Stores a package, or replaces the stored data of a package with the same unique id.
        /// </summary>
        internal void AddDeliveryPackage(DeliveryPackageData package)
        {
            ParamValidator.CheckIsNotNull(package, "package");
            // ChannelId is required because every channel-based query finds the package through
            // it.
            ParamValidator.CheckIsNotNullOrEmptyString(package.ChannelId, "ChannelId");

            // On a duplicate key, a re-delivered package gets new ChannelId, Sequence and Data,
            // while Hidden, EndUserLicenseAgreementDeclined and DownloadPhase are not in the
            // update list and so keep their stored values.
            Execute("INSERT INTO DeliveryPackage (UniqueId, ChannelId, Sequence, Data)" +
                " VALUES (@uniqueId, @channelId, @sequence, @data)" +
                " ON DUPLICATE KEY UPDATE ChannelId = VALUES(ChannelId), Sequence = VALUES(Sequence), Data = VALUES(Data);",
                "@uniqueId", package.GetUniqueId(), "@channelId", package.ChannelId, "@sequence", package.Sequence,
                "@data", ToXml(package));
        }

        /// <summary>
        /// Gets the packages of the targets that are not hidden, in publication order.
        /// </summary>
        internal DeliveryPackageData[] GetUpdates(DeliveryTarget[] targets)
        {
            // Sequence gives publication order, and hidden packages stay out until
            // UnhideAllUpdates clears the flag. For two targets the IN list is @channel0,
            // @channel1, bound to their ChannelIdFromServer values.
            return ToPackages(Read("SELECT Data FROM DeliveryPackage WHERE Hidden = 0 AND ChannelId IN (" +
                ChannelList(targets) + ") ORDER BY Sequence;", ChannelParameters(targets)));
        }

        internal void HideUpdate(DeliveryPackage package)
        {
            SetPackageColumn(package, "Hidden", true);
        }

        internal void UnhideAllUpdates(DeliveryTarget[] targets)
        {
            // Clears Hidden on every package whose channel belongs to one of the targets.
            Execute("UPDATE DeliveryPackage SET Hidden = 0 WHERE ChannelId IN (" + ChannelList(targets) + ");",
                ChannelParameters(targets));
        }

        internal void SetEndUserLicenseAgreementDeclined(DeliveryPackage package, bool declined)
        {
            SetPackageColumn(package, "EndUserLicenseAgreementDeclined", declined);
        }

        internal bool IsEndUserLicenseAgreementDeclined(DeliveryPackage package)
        {
            // true.Equals returns true only for a boxed true, so an unstored package (null) and a
            // stored false both read as not declined.
            return true.Equals(GetPackageColumn(package, "EndUserLicenseAgreementDeclined"));
        }

        /// <summary>
        /// Gets how far the package's content is downloaded; NotDownloaded for a package that is
        /// not stored.
        /// </summary>
        internal DeliveryPackageDownloadPhase GetDownloadPhase(DeliveryPackage package)
        {
            object phase = GetPackageColumn(package, "DownloadPhase");
            // SetDownloadPhase stores the phase as its enum name, e.g. "DownloadCompleted", and it
            // is parsed back by name; a missing row gives null and so NotDownloaded.
            return phase == null ? DeliveryPackageDownloadPhase.NotDownloaded
                : (DeliveryPackageDownloadPhase)Enum.Parse(typeof(DeliveryPackageDownloadPhase), (string)phase);
        }

        internal void SetDownloadPhase(DeliveryPackage package, DeliveryPackageDownloadPhase phase)
        {
            SetPackageColumn(package, "DownloadPhase", phase.ToString());
        }

        private object GetPackageColumn(DeliveryPackage package, string column)
        {
            List<object[]> rows = Read("SELECT " + column + " FROM DeliveryPackage WHERE UniqueId = @uniqueId;",
                "@uniqueId", package.UniqueId);
            // The first column of the first row is returned, or null when no row has the unique
            // id.
            return rows.Count == 0 ? null : rows[0][0];
        }

        private void SetPackageColumn(DeliveryPackage package, string column, object value)
        {
            // Execute ignores the affected-row count, so setting a column of a package that is not
            // stored changes nothing and raises no error.
            Execute("UPDATE DeliveryPackage SET " + column + " = @value WHERE UniqueId = @uniqueId;",
                "@value", value, "@uniqueId", package.UniqueId);
        }

        #endregion

        #region Activities

        internal void LogCheckForUpdatesActivity(string applicationId, DateTime startDateTime, DateTime endDateTime,
            int? errorCode, Exception exception, string message, string stackTrace, bool userSolicited, bool isMetricsSender)
        {
            // A check for updates has no package, so its ChannelId and PackageUniqueId are stored
            // as null, and GetAllActivities finds it by ApplicationId instead.
            LogActivity(CHECK_FOR_UPDATES, applicationId, null, startDateTime, endDateTime, errorCode, message, stackTrace,
                "@UserSolicited", userSolicited, "@MetricsSender", isMetricsSender);
        }

        internal void LogDownloadActivity(DeliveryPackage package, DateTime startDateTime, DateTime endDateTime,
            int? errorCode, Exception exception, string message, string stackTrace, long bytesTransferred,
            string remoteName, string localName, bool userSolicited, bool isMetricsSender)
        {
            // The stack trace is stored in the Details column; the pairs after it become extra
            // Activity columns.
            LogActivity(DOWNLOAD, package.ApplicationId, package, startDateTime, endDateTime, errorCode, message, stackTrace,
                "@BytesTransferred", bytesTransferred, "@RemoteName", remoteName, "@LocalName", localName,
                "@UserSolicited", userSolicited, "@MetricsSender", isMetricsSender);
        }

        /// <param name="userCanceled">Not stored: callers log no activity for a canceled install.</param>
        internal void LogInstallActivity(DeliveryPackage package, DateTime startDateTime, DateTime endDateTime,
            int? errorCode, Exception exception, string message, string details, RestartType restartType,
            bool userCanceled, bool userSolicited, bool fallbackMode, int? fallbackTrigger, bool isMetricsSender)
        {
            // RestartType is stored as its enum name, which ToActivities parses back;
            // fallbackTrigger may be null.
            LogActivity(INSTALL, package.ApplicationId, package, startDateTime, endDateTime, errorCode, message, details,
                "@RestartType", restartType.ToString(), "@UserSolicited", userSolicited, "@FallbackMode", fallbackMode,
                "@FallbackTrigger", fallbackTrigger, "@MetricsSender", isMetricsSender);
        }

        /// <summary>
        /// Gets the install activities of the package, in no particular order.
        /// </summary>
        internal List<ActivityBase> GetInstallActivitiesForPackage(DeliveryPackage package)
        {
            // ActivityQuery appends ORDER BY a.EndDateTime DESC, a.Id DESC, so these rows arrive
            // newest first.
            return ToActivities(Read(ActivityQuery("a.ActivityType = @type AND a.PackageUniqueId = @uniqueId"),
                "@type", INSTALL, "@uniqueId", package.UniqueId));
        }

        /// <summary>
        /// Gets the activities of the targets that ended within the range, newest first.
        /// </summary>
        /// <param name="startDateTime">null: from the first.</param>
        /// <param name="endDateTime">null: until now.</param>
        /// <param name="maxActivities">The most update activities (downloads and installs) to
        /// return, the checks for updates among them aside; null: all.</param>
        internal List<ActivityBase> GetAllActivities(DeliveryTarget[] targets, DateTime? startDateTime,
            DateTime? endDateTime, int? maxActivities)
        {
            List<object> parameters = new List<object>(ChannelParameters(targets));
            // Checks for updates carry no channel, so they are matched by the id of the first
            // ApplicationDescriptor among the targets, and null is bound when there is none. The
            // end defaults to now, and both bounds are converted to UTC as the stored times are.
            parameters.AddRange(new object[] { "@applicationId", targets.OfType<ApplicationDescriptor>().Select(a => a.ApplicationId).FirstOrDefault(),
                "@end", (endDateTime ?? DateTime.Now).ToUniversalTime() });
            string condition = "(a.ChannelId IN (" + ChannelList(targets) + ")" +
                " OR (a.ChannelId IS NULL AND a.ApplicationId = @applicationId)) AND a.EndDateTime <= @end";
            if (startDateTime.HasValue)
            {
                condition += " AND a.EndDateTime >= @start";
                parameters.AddRange(new object[] { "@start", startDateTime.Value.ToUniversalTime() });
            }

            // Only UpdateActivity rows count toward the limit, and the first one that takes
            // updatesLeft below zero ends the list along with every row after it. With a limit of
            // 2 and rows Check, Install, Check, Download, Install, the counter goes 2, 1, 1, 0,
            // -1, so the first four rows are returned.
            int updatesLeft = maxActivities ?? Int32.MaxValue;
            return ToActivities(Read(ActivityQuery(condition) + ";", parameters.ToArray()))
                .TakeWhile(activity => (updatesLeft -= activity is UpdateActivity ? 1 : 0) >= 0).ToList();
        }

        /// <summary>
        /// Gets the install activities of the targets that are not acknowledged yet, newest first.
        /// </summary>
        internal List<InstallUpdateActivity> GetUnacknowledgedInstallActivities(DeliveryTarget[] targets)
        {
            object[] parameters = ChannelParameters(targets).Concat(new object[] { "@type", INSTALL }).ToArray();
            // The Cast holds because the condition keeps only Install rows, which ToActivities
            // always builds as InstallUpdateActivity.
            return ToActivities(Read(ActivityQuery("a.ActivityType = @type AND a.Acknowledged = 0 AND a.ChannelId IN (" +
                ChannelList(targets) + ")"), parameters)).Cast<InstallUpdateActivity>().ToList();
        }

        internal void AcknowledgeUnacknowledgedInstallActivities(DeliveryTarget[] targets)
        {
            object[] parameters = ChannelParameters(targets).Concat(new object[] { "@type", INSTALL }).ToArray();
            // Acknowledges every install activity of the targets' channels, so
            // GetUnacknowledgedInstallActivities returns none for them until new installs are
            // logged.
            Execute("UPDATE Activity SET Acknowledged = 1 WHERE ActivityType = @type AND ChannelId IN (" +
                ChannelList(targets) + ");", parameters);
        }

        /// <param name="more">Pairs of a parameter, named "@" and its column, and its value.</param>
        private void LogActivity(string type, string applicationId, DeliveryPackage package, DateTime startDateTime,
            DateTime endDateTime, int? resultCode, string message, string details, params object[] more)
        {
            // The nine fixed pairs come first and the caller's extra pairs are appended after
            // them.
            object[] parameters = new object[]
            {
                "@ActivityType", type, "@ApplicationId", applicationId,
                "@ChannelId", package == null ? null : package.Data.ChannelId,
                "@PackageUniqueId", package == null ? null : package.UniqueId,
                "@StartDateTime", startDateTime.ToUniversalTime(), "@EndDateTime", endDateTime.ToUniversalTime(),
                "@ResultCode", resultCode, "@Message", message, "@Details", details
            }.Concat(more).ToArray();

            // Every even index holds a name, and each column name is that name without its leading
            // @, so every name in more must match an Activity column.
            string[] names = parameters.Where((p, i) => i % 2 == 0).Cast<string>().ToArray();
            Execute("INSERT INTO Activity (" + String.Join(", ", names.Select(n => n.Substring(1))) +
                ") VALUES (" + String.Join(", ", names) + ");", parameters);
        }

        private static string ActivityQuery(string condition)
        {
            // ToActivities reads these columns by position (0 the type through 7 the package
            // data), so the select list and those indexes must change together. The LEFT JOIN
            // keeps an activity whose package row is gone, with null data.
            return "SELECT a.ActivityType, a.ApplicationId, a.StartDateTime, a.EndDateTime, a.ResultCode, a.RestartType, a.FallbackMode, p.Data" +
                " FROM Activity AS a LEFT JOIN DeliveryPackage AS p ON p.UniqueId = a.PackageUniqueId" +
                " WHERE " + condition + " ORDER BY a.EndDateTime DESC, a.Id DESC";
        }

        /// <summary>
        /// Builds the activities of rows of <see cref="ActivityQuery"/>: an install or download
        /// with its package, a check for updates as a plain activity.
        /// </summary>
        private static List<ActivityBase> ToActivities(List<object[]> rows)
        {
            List<ActivityBase> activities = new List<ActivityBase>();
            foreach (object[] row in rows)
            {
                string type = (string)row[0];
                string applicationId = (string)row[1];
                ActivityBase activity;
                // A check for updates gets only its times and result code; its application id is
                // not carried over.
                if (type == CHECK_FOR_UPDATES)
                {
                    activity = new ActivityBase();
                }
                else
                {
                    UpdateActivity updateActivity;
                    if (type == INSTALL)
                    {
                        InstallUpdateActivity installActivity = new InstallUpdateActivity();
                        installActivity.ApplicationId = applicationId;
                        // RestartType and FallbackMode are read only for installs, the one type
                        // that LogInstallActivity stores them for.
                        installActivity.RestartType = (RestartType)Enum.Parse(typeof(RestartType), (string)row[5]);
                        installActivity.FallbackMode = (bool)row[6];
                        updateActivity = installActivity;
                    }
                    else
                    {
                        // Download rows, and any type other than the three constants, become a
                        // plain UpdateActivity.
                        updateActivity = new UpdateActivity();
                    }

                    // Null data means the joined package row is missing, and UpdatePackage is left
                    // unset.
                    if (row[7] != null)
                    {
                        // The stored XML is turned back into package data and converted, for the
                        // activity's application, into an UpdatePackage.
                        updateActivity.UpdatePackage = (UpdatePackage)DataConverter.Convert(FromXml((string)row[7]), applicationId);
                    }

                    activity = updateActivity;
                }

                // Reverses the UTC conversion made in LogActivity.
                activity.SetStartDateTime(((DateTime)row[2]).ToLocalTime());
                activity.SetEndDateTime(((DateTime)row[3]).ToLocalTime());
                // Convert.ToInt32 accepts whichever integer type the reader returns.
                activity.ResultCode = row[4] == null ? (int?)null : Convert.ToInt32(row[4]);
                activities.Add(activity);
            }

            return activities;
        }

        #endregion

        #region SQL

        /// <summary>
        /// The parameter list "@channel0, @channel1, …" of the targets' channels.
        /// </summary>
        private static string ChannelList(DeliveryTarget[] targets)
        {
            // For three targets this gives "@channel0, @channel1, @channel2"; ChannelParameters
            // numbers the targets the same way, so each placeholder is bound to the channel id of
            // the target at that index.
            return String.Join(", ", Enumerable.Range(0, targets.Length).Select(i => "@channel" + i));
        }

        private static object[] ChannelParameters(DeliveryTarget[] targets)
        {
            // The result is flattened name/value pairs, e.g. "@channel0", the id of targets[0],
            // "@channel1", the id of targets[1], in the shape CreateCommand expects.
            return Enumerable.Range(0, targets.Length)
                .SelectMany(i => new object[] { "@channel" + i, targets[i].ChannelIdFromServer }).ToArray();
        }

        /// <param name="parameters">Pairs of a parameter name and its value.</param>
        private List<object[]> Read(string sql, params object[] parameters)
        {
            // Each read opens and disposes its own connection; the rows come back as a list, so
            // they can be used after the connection closes.
            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                return mPersistenceHelper.ExecuteReader(CreateCommand(connection, sql, parameters));
            }
        }

        /// <param name="parameters">Pairs of a parameter name and its value.</param>
        private void Execute(string sql, params object[] parameters)
        {
            using (DbConnection connection = mPersistenceHelper.OpenConnection())
            {
                mPersistenceHelper.ExecuteNonQuery(CreateCommand(connection, sql, parameters));
            }
        }

        private static DbCommand CreateCommand(DbConnection connection, string sql, object[] parameters)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // Walks the array two entries at a time, so an odd-length array makes parameters[i +
            // 1] throw IndexOutOfRangeException.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                PersistenceHelper.AddParameter(command, (string)parameters[i], parameters[i + 1]);
            }

            return command;
        }

        #endregion
    }
}
