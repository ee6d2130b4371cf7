using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using Intuit.Jalrato.Esd.Core.Specific.Net;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal
{
    /// <summary>
    /// Uploads an application's recent update activities to its metrics server, when its
    /// settings name one and permit the upload. An upload never fails its caller: errors are logged.
    /// </summary>
    internal class UploadDiagnosticDataWorker
    {
        /// <summary>
        /// How many of the newest activities an upload holds.
        /// </summary>
        private const int MAX_ACTIVITIES = 50;

        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);
        private static Random mRandom = new Random();

        private string mApplicationId;

        internal UploadDiagnosticDataWorker(string applicationId)
        {
            mApplicationId = applicationId;
        }

        /// <summary>
        /// Whether to test the connection to the metrics server first and skip the upload when it
        /// cannot be reached.
        /// </summary>
        internal bool CheckConnection { get; set; }

        /// <summary>
        /// Whether to wait a short random time (up to two seconds) first, so that many clients do
        /// not upload at the same moment.
        /// </summary>
        internal bool Randomize { get; set; }

        /// <summary>
        /// POSTs, as plain text, the application, its targets' channels and their newest activities,
        /// one line each, to
        /// "&lt;metrics server&gt;/diagnostics?application=&lt;id&gt;".
        /// </summary>
        internal void UploadDiagnosticData(DeliveryTarget[] targets)
        {
            mLog.Method(MethodBase.GetCurrentMethod(), targets.Length);
            try
            {
                string dataDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(mApplicationId);
                if (false == ConfigurationManager.GetSettings(mApplicationId).IsMetricsSender)
                {
                    mLog.Debug("Diagnostic data upload is not permitted");
                    return;
                }

                if (Randomize)
                {
                    int delay;
                    lock (mRandom)
                        delay = mRandom.Next(2000);
                    Thread.Sleep(delay);
                }

                string metricsServer = new DeliveryTargetDataAccessor(dataDirectory).GetMetricsServer(mApplicationId);
                Uri uri = new Uri(new Uri(metricsServer.TrimEnd('/') + "/"),
                    "diagnostics?application=" + Uri.EscapeDataString(mApplicationId));
                HttpClientBase client = new HttpClientFactory().CreateHttpClient(NetworkUtilities.GetIntuitUpdaterUserAgentText());
                if (CheckConnection && false == client.CanConnect(uri, 5000))
                {
                    mLog.Info("Metrics server not reachable; diagnostic data not uploaded");
                    return;
                }

                StringBuilder text = new StringBuilder("Application " + mApplicationId + "\n");
                foreach (DeliveryTarget target in targets)
                    text.Append("Target " + target.ChannelIdFromServer + "\n");
                List<ActivityBase> activities = new DeliveryPackageDataAccessor(dataDirectory).GetAllActivities(targets, null, null, MAX_ACTIVITIES);
                foreach (ActivityBase activity in activities)
                {
                    UpdateActivity updateActivity = activity as UpdateActivity;
                    text.AppendFormat(CultureInfo.InvariantCulture, "{0} {1:o} {2:o} result={3} package={4}\n",
                        activity.GetType().Name, activity.StartDateTime.ToUniversalTime(), activity.EndDateTime.ToUniversalTime(),
                        activity.ResultCode, updateActivity != null && updateActivity.UpdatePackage != null ? updateActivity.UpdatePackage.UniqueId : "");
                }

                client.UploadData(uri, Encoding.UTF8.GetBytes(text.ToString()), "text/plain; charset=utf-8");
                mLog.Debug("Uploaded " + activities.Count + " activities to " + uri);
            }
            catch (Exception ex)
            {
                mLog.Error("Failed to upload diagnostic data", ex);
            }
        }
    }
}
