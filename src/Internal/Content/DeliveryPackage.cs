using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Intuit.Jalrato.Esd.Client.BusinessLogic.Specific;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Portable.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.DataAccess;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.Content
{
    /// <summary>
    /// A package delivered to a registered application or to one of its components: its identity
    /// and facts, the download of its content into the data directory, and the cancel of its
    /// current operation. Its files live under &lt;data directory&gt;/Downloads/&lt;UniqueId&gt;/.
    /// </summary>
    public abstract class DeliveryPackage
    {
        #region DataMembers

        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private DeliveryPackageData mData;
        private string mApplicationId;
        private DeliveryTarget mDeliveryTarget;
        private DeliveryPackageDataAccessor mDataAccessor;
        private object mCancelSyncRoot = new object();
        private bool mCancelRequested;
        private GenericEventHandler mOnCancelAsync;

        #endregion

        /// <summary>
        /// Sets the package's data and the application it was delivered to.
        /// </summary>
        internal void Initialize(DeliveryPackageData data, string applicationId)
        {
            ParamValidator.CheckIsNotNull(data, "data");
            ParamValidator.CheckIsNotNullOrEmptyString(applicationId, "applicationId");

            mData = data;
            mApplicationId = applicationId;
        }

        #region Properties

        internal DeliveryPackageData Data => mData;

        public string ApplicationId => mApplicationId;

        /// <summary>
        /// The id of this version of the package: "VersionIndependentId_Major.Minor".
        /// </summary>
        public string UniqueId => mData.GetUniqueId();

        public string GetUniqueId()
        {
            return UniqueId;
        }

        public string VersionIndependentId => mData.VersionIndependentId;

        public string DisplayTitle => mData.DisplayTitle;

        public string Domain => mData.Domain;

        public string InternalName => mData.InternalName;

        public int MajorVersion => mData.MajorVersion;

        public int MinorVersion => mData.MinorVersion;

        public long ContentSizeInBytes => mData.ContentSizeInBytes;

        public string LocalizedSummary { get; internal set; }

        /// <summary>
        /// How far the package's content has been downloaded, as the store records it.
        /// </summary>
        internal DeliveryPackageDownloadPhase DownloadPhase => DataAccessor.GetDownloadPhase(this);

        /// <summary>
        /// The registered application, or component of it, whose channel on the message server is
        /// the package's; null when none is.
        /// </summary>
        public DeliveryTarget DeliveryTarget
        {
            get
            {
                try
                {
                    mLog.Method(MethodBase.GetCurrentMethod());

                    if (mDeliveryTarget == null)
                    {
                        ApplicationDescriptor application = ApplicationDescriptor.FromDatabase(mApplicationId);
                        mDeliveryTarget = application.ChannelIdFromServer == mData.ChannelId
                            ? application
                            : (DeliveryTarget)application.Components.FirstOrDefault(c => c.ChannelIdFromServer == mData.ChannelId);
                    }
                    return mDeliveryTarget;
                }
                catch (Exception ex)
                {
                    mLog.Error(ex);

                    if (!(ex is BaseException))
                        throw new GeneralException(ex.Message, ex);

                    throw;
                }
            }
        }

        /// <summary>
        /// The accessor of the store that holds the package.
        /// </summary>
        internal DeliveryPackageDataAccessor DataAccessor
        {
            get
            {
                if (mDataAccessor == null)
                {
                    mDataAccessor = new DeliveryPackageDataAccessor(ApplicationDescriptor.GetExistingPersistentStoreDirectory(mApplicationId));
                }
                return mDataAccessor;
            }
        }

        #endregion

        #region Download

        internal event EventHandler<DeliveryPackageDownloadProgressChangedEventArgs> DownloadProgressChanged;

        /// <summary>
        /// Raised when <see cref="Download"/> ends, before it returns: with the error of a failed
        /// download, or canceled.
        /// </summary>
        internal event EventHandler<DeliveryPackageDownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>
        /// Downloads the package's content files from the message server into its download
        /// directory, checking each file's size and SHA-256 hash, and records the completed download
        /// in the store. A failure is logged as a download activity; the outcome is reported through
        /// <see cref="DownloadCompleted"/>.
        /// </summary>
        /// <param name="completed">True when every file was downloaded.</param>
        internal void Download(out bool completed)
        {
            mLog.Method(MethodBase.GetCurrentMethod(), UniqueId);

            completed = false;
            // Stays true when a cancel was requested before the download could start.
            bool canceled = true;
            Exception error = null;
            DateTime startTime = DateTime.Now;
            try
            {
                FileManager fileManager = new FileManager(mApplicationId,
                    new List<FileGroup> { new FileGroup(GetContentDirectory(), mData.ContentFiles) });
                fileManager.DownloadProgressChanged += (sender, args) => DownloadProgressChanged?.Invoke(this,
                    new DeliveryPackageDownloadProgressChangedEventArgs(args.ProgressPercentage, args.EstimatedTimeRemaining));
                try
                {
                    if (SetOnCancelAsync(fileManager.CancelAsync))
                    {
                        fileManager.DownloadFileGroupsUsingHttpClient(out canceled);
                    }
                }
                finally
                {
                    // Ends the cancel request too, so it stops this download alone.
                    SetOnCancelAsync(null);
                }
                if (!canceled)
                {
                    DataAccessor.SetDownloadPhase(this, DeliveryPackageDownloadPhase.DownloadCompleted);
                    completed = true;
                }
            }
            catch (Exception ex)
            {
                mLog.Error("Failed to download " + UniqueId, ex);
                error = ex;
                canceled = false;
                try
                {
                    // Only a download is started through UpdateManagerModel.DownloadUpdatesAsync,
                    // the host's call.
                    DownloadException downloadException = ex as DownloadException;
                    DataAccessor.LogDownloadActivity(this, startTime, DateTime.Now, downloadException?.ErrorCode, ex, ex.Message, ex.StackTrace,
                        downloadException == null ? 0 : downloadException.BytesTransferred, downloadException?.RemoteName, downloadException?.LocalName,
                        true, ConfigurationManager.GetSettings(mApplicationId).IsMetricsSender);
                }
                catch (Exception logError)
                {
                    mLog.Error("Failed to log download activity", logError);
                }
            }
            DownloadCompleted?.Invoke(this, new DeliveryPackageDownloadCompletedEventArgs(error, canceled));
        }

        /// <summary>
        /// Tells whether a canceled download of the package's pre-installation files goes on in the
        /// background: it does once the package's content is downloaded, as the update is then
        /// offered again.
        /// </summary>
        internal bool DetermineDemoteOnCancel()
        {
            return DownloadPhase == DeliveryPackageDownloadPhase.DownloadCompleted;
        }

        #endregion

        #region Cancel

        /// <summary>
        /// Requests that the package's current operation (download or install) stop; a request made
        /// before an operation starts stops it from starting.
        /// </summary>
        public void CancelAsync()
        {
            lock (mCancelSyncRoot)
            {
                mCancelRequested = true;
                if (mOnCancelAsync != null)
                {
                    mOnCancelAsync();
                }
            }
        }

        /// <summary>
        /// Sets the hook that <see cref="CancelAsync"/> forwards to; null clears it and ends the
        /// cancel request, as the operation that the request reached is over.
        /// </summary>
        /// <returns>False, and nothing is set, when a cancel was already requested.</returns>
        internal bool SetOnCancelAsync(GenericEventHandler handler)
        {
            lock (mCancelSyncRoot)
            {
                if (handler != null && mCancelRequested)
                {
                    return false;
                }
                mOnCancelAsync = handler;
                if (handler == null)
                {
                    mCancelRequested = false;
                }
                return true;
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// The directory that the package's content files are downloaded into.
        /// </summary>
        internal string GetContentDirectory()
        {
            return Path.Combine(ClientDirectoryUtilities.GetDataDirectory(), "Downloads", UniqueId);
        }

        /// <summary>
        /// The directory of the package's files of one kind ("N" release notes, "E" licence texts)
        /// for one locale.
        /// </summary>
        internal string GetLocalizedSubdirectory(string subdirectory, string locale)
        {
            return Path.Combine(GetContentDirectory(), subdirectory, locale);
        }

        internal string Combine(string directory, string fileName)
        {
            return Path.Combine(directory, fileName);
        }

        /// <summary>
        /// Gets the local licence text of the user's locale (its first file), or null while it has
        /// not been downloaded.
        /// </summary>
        internal Uri GetEndUserLicenseAgreement(LocalizedEndUserLicenseAgreement[] agreements)
        {
            LocalizedEndUserLicenseAgreement agreement = SelectLocale(agreements, a => a.Locale);
            FileGroup group = new FileGroup(GetLocalizedSubdirectory("E", agreement.Locale), agreement.FileContent);
            string path = group.Files.Length == 0 ? null : group.GetLocalPath(group.Files[0]);
            return path != null && File.Exists(path) ? new Uri(path) : null;
        }

        /// <summary>
        /// Gets the release notes of the user's locale.
        /// </summary>
        internal LocalizedReleaseNotes GetLocalizedReleaseNotes(LocalizedReleaseNotes[] releaseNotes)
        {
            return SelectLocale(releaseNotes, n => n.Locale);
        }

        /// <summary>
        /// Picks the item of the current UI culture, else of en-US, else the first.
        /// </summary>
        private static T SelectLocale<T>(T[] items, Func<T, string> locale) where T : class
        {
            return items.FirstOrDefault(i => string.Equals(locale(i), CultureInfo.CurrentUICulture.Name, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault(i => string.Equals(locale(i), "en-US", StringComparison.OrdinalIgnoreCase))
                ?? items[0];
        }

        #endregion
    }

    /// <summary>
    /// A handler without arguments: a cancel, pause or resume hook.
    /// </summary>
    public delegate void GenericEventHandler();

    /// <summary>
    /// Progress of a package's download, with an estimate of the time left.
    /// </summary>
    internal class DeliveryPackageDownloadProgressChangedEventArgs : DownloadContentProgressChangedEventArgs
    {
        internal DeliveryPackageDownloadProgressChangedEventArgs(int progressPercentage, TimeSpan? estimatedTimeRemaining)
            : base(progressPercentage, estimatedTimeRemaining)
        {
        }
    }

    /// <summary>
    /// The end of a package's download: its error, or canceled.
    /// </summary>
    internal class DeliveryPackageDownloadCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DeliveryPackageDownloadCompletedEventArgs(Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
        }
    }
}
