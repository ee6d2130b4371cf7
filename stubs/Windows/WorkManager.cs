// Stands in for the Work Manager, the product's background download service: the client hands it
// a download, which it runs in the foreground while the client waits and, when the client cancels
// with demote-on-cancel, goes on with in the background. It is a stand-in because that service
// isn't here: it downloads in this process with the library's HTTP client, staging each file under
// <persistent store directory>/WorkManager/ and moving it into place once complete.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Intuit.Jalrato.Esd.Core.Specific.Net;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.Stubs.Windows
{
    /// <summary>
    /// Downloads files for the client, in the foreground or, once demoted, in the background.
    /// </summary>
    internal static class WorkManager
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Downloads a file while the caller waits.
        /// </summary>
        /// <param name="persistentStoreDirectory">The client's store directory, which holds the staging folder.</param>
        /// <param name="remote">The file's URI.</param>
        /// <param name="localFile">Where the file goes (replaced when it exists).</param>
        /// <param name="demoteOnCancel">True to go on downloading in the background after a cancel.</param>
        /// <param name="progress">Called with the bytes received and the total (-1 when unknown); false cancels.</param>
        /// <returns>True when the file is in place, false when canceled.</returns>
        internal static bool DownloadInForeground(string persistentStoreDirectory, Uri remote, string localFile, bool demoteOnCancel,
            Func<long, long, bool> progress)
        {
            string staging = Path.Combine(persistentStoreDirectory, "WorkManager", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(staging));
            HttpClientBase client = new HttpClientFactory().CreateHttpClient(NetworkUtilities.GetIntuitUpdaterUserAgentText());
            if (client.DownloadFile(remote, staging, progress))
            {
                MoveIntoPlace(staging, localFile);
                return true;
            }
            if (demoteOnCancel)
            {
                mLog.Info("Demoting the download of " + remote + " to the background");
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        client.DownloadFile(remote, staging, null);
                        MoveIntoPlace(staging, localFile);
                    }
                    catch (Exception ex)
                    {
                        mLog.Error("Background download of " + remote + " failed", ex);
                    }
                });
            }
            return false;
        }

        private static void MoveIntoPlace(string staging, string localFile)
        {
            File.Delete(localFile);
            File.Move(staging, localFile);
        }
    }
}
