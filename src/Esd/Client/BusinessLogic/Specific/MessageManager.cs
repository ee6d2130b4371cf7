using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Specific.Net;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.Client.BusinessLogic.Specific
{
    /// <summary>
    /// Gets the packages that the message server has published for delivery targets, and keeps,
    /// per channel, the highest message Sequence already delivered (the message history) so that
    /// each request asks only for newer messages.
    /// </summary>
    internal class MessageManager
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Forgets what a channel has delivered, so that its next request gets all its messages.
        /// </summary>
        /// <param name="dataDirectory">The persistent store directory.</param>
        /// <param name="channelIdFromServer">The channel, e.g. "CTG/SampleApp/1.0".</param>
        internal void ClearMessages(string dataDirectory, string channelIdFromServer)
        {
            mLog.Method(MethodBase.GetCurrentMethod(), dataDirectory, channelIdFromServer);

            PersistenceHelper helper = new PersistenceHelper(dataDirectory);
            using (DbConnection connection = helper.OpenConnection())
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM MessageHistory WHERE ChannelId = @channelId;";
                PersistenceHelper.AddParameter(command, "@channelId", channelIdFromServer);
                helper.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Asks the message server, once for each target, for the packages of the target's channel
        /// in the phases it supports that are newer than the channel's history, and records the
        /// highest Sequence received for each channel.
        /// </summary>
        /// <param name="dataDirectory">The persistent store directory.</param>
        /// <param name="messageServer">The message server's absolute URI.</param>
        /// <param name="settings">The targets' channels and phases.</param>
        /// <returns>The new packages of all targets.</returns>
        /// <exception cref="NetworkCommunicationException">The server cannot be reached.</exception>
        /// <exception cref="HttpException">The server's answer cannot be used.</exception>
        internal DeliveryPackageData[] GetDeliveryPackagesFromServer(string dataDirectory, string messageServer,
            DeliveryTargetSettings[] settings)
        {
            mLog.Method(MethodBase.GetCurrentMethod(), dataDirectory, messageServer, settings.Length);

            PersistenceHelper helper = new PersistenceHelper(dataDirectory);
            HttpClientBase client = new HttpClientFactory().CreateHttpClient(NetworkUtilities.GetIntuitUpdaterUserAgentText());
            XmlSerializer serializer = new XmlSerializer(typeof(DeliveryPackageData[]));
            Uri server = new Uri(messageServer.TrimEnd('/') + "/");
            List<DeliveryPackageData> packages = new List<DeliveryPackageData>();

            foreach (DeliveryTargetSettings target in settings)
            {
                List<string> phases = new List<string>();
                if (target.AuthorPhaseSupported)
                    phases.Add("Author");
                if (target.LivePhaseSupported)
                    phases.Add("Live");
                if (target.TestPhaseSupported)
                    phases.Add("Test");
                if (target.VerifiedPhaseSupported)
                    phases.Add("Verified");
                if (0 == phases.Count)
                    continue;

                using (DbConnection connection = helper.OpenConnection())
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT LastSequence FROM MessageHistory WHERE ChannelId = @channelId;";
                    PersistenceHelper.AddParameter(command, "@channelId", target.ChannelIdFromServer);
                    object lastSequence = helper.ExecuteScalar(command);
                    int after = lastSequence == null ? -1 : Convert.ToInt32(lastSequence, CultureInfo.InvariantCulture);

                    Uri request = new Uri(server, string.Format(CultureInfo.InvariantCulture,
                        "messages?channel={0}&phases={1}&after={2}",
                        Uri.EscapeDataString(target.ChannelIdFromServer), string.Join(",", phases), after));
                    DeliveryPackageData[] received;
                    using (MemoryStream body = new MemoryStream(client.DownloadData(request, "application/xml")))
                        received = (DeliveryPackageData[])serializer.Deserialize(body);
                    mLog.Debug("Got " + received.Length + " messages for " + target.ChannelIdFromServer + " after " + after);

                    int highest = after;
                    foreach (DeliveryPackageData package in received)
                        highest = Math.Max(highest, package.Sequence);
                    packages.AddRange(received);

                    if (highest > after)
                    {
                        command.CommandText = "REPLACE INTO MessageHistory (ChannelId, LastSequence) VALUES (@channelId, @lastSequence);";
                        PersistenceHelper.AddParameter(command, "@lastSequence", highest);
                        helper.ExecuteNonQuery(command);
                    }
                }
            }

            return packages.ToArray();
        }
    }
}
