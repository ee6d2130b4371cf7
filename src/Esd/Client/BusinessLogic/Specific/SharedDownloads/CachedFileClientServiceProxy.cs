using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Serialization;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Specific.Net;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.Client.BusinessLogic.Specific.SharedDownloads
{
    /// <summary>
    /// Asks the shared-downloads server (another machine that keeps the packages it got from the
    /// message server) for the packages of an application's channels that this client lacks; used
    /// when the message server cannot be reached.
    /// </summary>
    internal class CachedFileClientServiceProxy
    {
        /// <summary>
        /// The environment variable that names the shared-downloads server (an absolute URI).
        /// </summary>
        internal const string SHARED_DOWNLOADS_SERVER_VARIABLE = "ESD_SHARED_DOWNLOADS_SERVER";

        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets the packages of the application's channels (its own and its components') that the
        /// client does not have.
        /// </summary>
        /// <param name="applicationId">The application ID.</param>
        /// <param name="currentPackageIds">The unique IDs of the packages the client has.</param>
        /// <param name="lastServerCheck">The time the shared-downloads server last checked the
        /// message server, or null when it does not tell.</param>
        /// <returns>The packages the client lacks.</returns>
        /// <exception cref="NetworkCommunicationException">No server is named or it cannot be reached.</exception>
        internal DeliveryPackageData[] GetDeliveryPackages(string applicationId, string[] currentPackageIds,
            out DateTime? lastServerCheck)
        {
            mLog.Method(MethodBase.GetCurrentMethod(), applicationId, currentPackageIds.Length);

            string server = Environment.GetEnvironmentVariable(SHARED_DOWNLOADS_SERVER_VARIABLE);
            if (string.IsNullOrEmpty(server))
                throw new NetworkCommunicationException("No shared downloads server is set (" + SHARED_DOWNLOADS_SERVER_VARIABLE + ").");

            ApplicationDescriptor application = ApplicationDescriptor.FromDatabase(applicationId);
            List<string> channels = new List<string>();
            channels.Add(Uri.EscapeDataString(application.ChannelIdFromServer));
            foreach (ComponentDescriptor component in application.Components)
                channels.Add(Uri.EscapeDataString(component.ChannelIdFromServer));

            Uri request = new Uri(new Uri(server.TrimEnd('/') + "/"), "shared?channels=" + string.Join(",", channels) +
                "&have=" + string.Join(",", Array.ConvertAll(currentPackageIds, Uri.EscapeDataString)));
            WebHeaderCollection headers;
            byte[] body = new HttpClientFactory().CreateHttpClient(NetworkUtilities.GetIntuitUpdaterUserAgentText())
                .DownloadData(request, "application/xml", out headers);

            string lastCheck = headers["X-Last-Server-Check"];
            lastServerCheck = null;
            if (false == string.IsNullOrEmpty(lastCheck))
                lastServerCheck = DateTime.Parse(lastCheck, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();

            using (MemoryStream stream = new MemoryStream(body))
                return (DeliveryPackageData[])new XmlSerializer(typeof(DeliveryPackageData[])).Deserialize(stream);
        }
    }
}
