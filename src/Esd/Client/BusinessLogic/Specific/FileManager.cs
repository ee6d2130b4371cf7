using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Portable.Exceptions;
using Intuit.Jalrato.Esd.Core.Specific.Net;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.Client.BusinessLogic.Specific
{
    /// <summary>
    /// Downloads groups of files from an application's message server (the files' URLs are
    /// relative to it) into their local directories, checking each file's size and SHA-256 hash,
    /// with progress, an estimate of the time left, and cancel.
    /// </summary>
    internal class FileManager
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string mApplicationId;
        private readonly List<FileGroup> mGroups;
        private volatile bool mCanceled;
        private int mLastPercentage = -1;

        internal FileManager(string applicationId, List<FileGroup> groups)
        {
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");
            ParamValidator.CheckIsNotNull(groups, "groups");

            mApplicationId = applicationId;
            mGroups = groups;
        }

        internal event EventHandler<DownloadContentProgressChangedEventArgs> DownloadProgressChanged;

        /// <summary>
        /// Requests that the download stop after the block being received.
        /// </summary>
        internal void CancelAsync()
        {
            mCanceled = true;
        }

        /// <summary>
        /// Downloads the files with the library's HTTP client.
        /// </summary>
        /// <exception cref="DownloadException">A file could not be downloaded or is not the one expected.</exception>
        internal void DownloadFileGroupsUsingHttpClient(out bool userCanceled)
        {
            HttpClientBase client = new HttpClientFactory().CreateHttpClient(NetworkUtilities.GetIntuitUpdaterUserAgentText());
            userCanceled = !Download(client.DownloadFile);
        }

        /// <summary>
        /// Hands the files to the Work Manager, which downloads them while the caller waits; with
        /// <paramref name="demoteOnCancel"/> a canceled file goes on downloading in the background.
        /// </summary>
        /// <exception cref="DownloadException">A file could not be downloaded or is not the one expected.</exception>
        internal void DownloadContentInForeground(string persistentStoreDirectory, bool demoteOnCancel, out bool userCanceled)
        {
            userCanceled = !Download((remote, local, progress) =>
                WorkManager.DownloadInForeground(persistentStoreDirectory, remote, local, demoteOnCancel, progress));
        }

        /// <summary>
        /// Fetches each file in turn and checks it.
        /// </summary>
        /// <param name="fetch">Gets a remote file into a local one, reporting the bytes received;
        /// false when canceled.</param>
        /// <returns>False when canceled.</returns>
        private bool Download(Func<Uri, string, Func<long, long, bool>, bool> fetch)
        {
            string messageServer = ConfigurationManager.GetSettings(mApplicationId).MessageServer;
            ParamValidator.CheckIsNotNullOrEmptyString(messageServer, "MessageServer");
            Uri server = new Uri(messageServer.TrimEnd('/') + "/");
            long total = mGroups.Sum(group => group.Files.Sum(file => file.Size));
            long done = 0;
            Stopwatch watch = Stopwatch.StartNew();
            foreach (FileGroup group in mGroups)
            {
                Directory.CreateDirectory(group.LocalDirectory);
                foreach (ContentFileData file in group.Files)
                {
                    Uri remote = new Uri(server, file.Url);
                    string local = group.GetLocalPath(file);
                    long received = 0;
                    bool completed;
                    try
                    {
                        completed = !mCanceled && fetch(remote, local, (bytes, length) =>
                        {
                            received = bytes;
                            ReportProgress(done + bytes, total, watch.Elapsed);
                            return !mCanceled;
                        });
                    }
                    catch (Exception ex)
                    {
                        throw new DownloadException("Failed to download " + remote + ": " + ex.Message, ex,
                            (int?)(ex as HttpException)?.StatusCode, received, remote.ToString(), local);
                    }
                    if (!completed)
                    {
                        mLog.Info("Download canceled at " + remote);
                        return false;
                    }
                    Verify(file, remote, local);
                    done += file.Size;
                }
            }
            return true;
        }

        private void ReportProgress(long done, long total, TimeSpan elapsed)
        {
            int percentage = ProgressUtilities.CalculatePercentage(done, total);
            if (percentage == mLastPercentage)
            {
                return;
            }
            mLastPercentage = percentage;
            // The time left at the rate so far.
            TimeSpan remaining = TimeSpan.FromTicks((long)(elapsed.Ticks * (double)(total - done) / done));
            DownloadProgressChanged?.Invoke(this, new DownloadContentProgressChangedEventArgs(percentage, remaining));
        }

        /// <summary>
        /// Deletes a downloaded file that does not have its expected size and hash.
        /// </summary>
        private static void Verify(ContentFileData file, Uri remote, string local)
        {
            long size = new FileInfo(local).Length;
            string hash = GetSha256(local);
            if (size != file.Size || !string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(local);
                throw new DownloadException(string.Format("{0} gave {1} bytes with SHA-256 {2}; {3} bytes with {4} were expected.",
                    remote, size, hash, file.Size, file.Sha256), null, null, size, remote.ToString(), local);
            }
        }

        /// <summary>
        /// Gets a file's SHA-256 hash in hex.
        /// </summary>
        internal static string GetSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }
    }

    /// <summary>
    /// Progress of a download, with an estimate of the time left (null when there is none).
    /// </summary>
    internal class DownloadContentProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal DownloadContentProgressChangedEventArgs(int progressPercentage, TimeSpan? estimatedTimeRemaining)
            : base(progressPercentage, null)
        {
            EstimatedTimeRemaining = estimatedTimeRemaining;
        }

        internal TimeSpan? EstimatedTimeRemaining { get; }
    }
}
