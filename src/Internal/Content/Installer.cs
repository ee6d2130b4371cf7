/*
 * Base class for installable content: it downloads localized release notes and license files
 * before an install, runs the install through an IInstallProvider, and reports progress,
 * completion and activity records. DownloadPreInstallationFiles and DoInstall each register a
 * cancel callback with SetOnCancelAsync and clear it in a finally block, so a cancel request only
 * reaches the operation that is running. DoInstall times each uncanceled install and passes the
 * byte count and elapsed time to UpdateAverageInstallRate. The stored average it keeps then drives
 * CalculateTimeEstimate for later estimates. Pause requests are latched in a ManualResetEvent so
 * they still reach a provider attached later, and a RestartManagerSession opened when files are in
 * use lets RestartApplications bring those processes back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.Client.BusinessLogic.Specific;
using Intuit.Jalrato.Esd.Client.Common.Utilities; //Bug 393123
using Intuit.Jalrato.Esd.Client.DataAccess;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Portable.Exceptions;
using Intuit.Jalrato.Esd.Core.Specific.Installation;
using Intuit.Jalrato.Esd.Core.Specific.Utilities;

using Intuit.Jalrato.Esd.WinClient.Api.Configuration;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;
using Intuit.Jalrato.Esd.Core.Specific.RestartManager;
using Intuit.Jalrato.Map.Features.Reporter;

using IO = System.IO;



using Intuit.Jalrato.Esd.WinClient.Api.Content;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.Content
{
    /// <summary>
    /// <c cref="Install">Starts the actual app install.</c>
    /// should be implemented by any content that has to be installed
    /// </summary>
    public abstract class Installer : DeliveryPackage, IInstallerInfo, IInstaller
    {
        /// <summary>
        /// Fixed install rates for two domains, used by GetDomainSpecificBytesPerSecond only until
        /// a measured average exists. At 36,000 bytes/second a 1,800,000-byte package is estimated
        /// at 50 seconds.
        /// </summary>
        private const string CTGDomain = "CTG";
        private const int CTGInstallRateInBytesPerSec = 36 * 1000;
        private const string POSDomain = "POS";
        private const int POSInstallRateInBytesPerSec = 100 * 1000;

        #region Calculates
        /// <summary>
        /// Abstract estimate that each concrete installer supplies; null is allowed by the return
        /// type. It is separate from the protected CalculateTimeEstimate(double) helper below,
        /// which derived classes can call.
        /// </summary>
        public abstract TimeSpan? CalculateTimeEstimate();
        #endregion

        #region Installs
        /// <summary>
        /// Entry point each derived installer implements; the shared DoInstall routine below
        /// handles logging, cancel, pause, restart tracking and completion events for a given
        /// provider.
        /// </summary>
        public abstract void Install(bool userSolicited, IWin32Window ownerWindow, out bool userCanceled);

        #endregion

        #region Installer Properties

        /// <summary>
        /// Defaults to no elevation; derived installers override this when their provider needs
        /// administrator rights.
        /// </summary>
        public virtual bool IsAdministratorRequiredToInstall => false;

        #endregion

        #region DownloadPreInstallationFiles

        /// <summary>
        /// Called prior to installation to give client the opportunity to show progress while we download any files
        /// that should be downloaded prior to the installation.
        /// </summary>
        /// <param name="userSolicited">True if user solicited (i.e. user clicks Install Now), false otherwise (i.e. user clicks Auto Install).</param>
        /// <param name="internetIsAvailableHint">If available, hints the result of WorkManager.IsInternetAvailable for performance reasons.</param>
        /// <param name="userCanceled">True if the operation was canceled by the user or the client.</param>
        internal virtual void DownloadPreInstallationFiles(bool userSolicited, bool internetIsAvailableHint, out bool userCanceled)
        {
            // Settings are read before any download so IsMetricsSender is on hand for the activity
            // record in both catch blocks.
            var settings = ConfigurationManager.GetSettings(ApplicationId);
            var groups = new List<FileGroup>();
            // One FileGroup per locale for release notes and one per locale for license
            // agreements. The "N" and "E" keys must match the ones the ReleaseNotes getter passes
            // to GetLocalizedSubdirectory, or it will not find the downloaded files.
            foreach (LocalizedReleaseNotes note in InstallerInfo.ReleaseNotes)
            {
                string directory = GetLocalizedSubdirectory("N", note.Locale);
                groups.Add(new FileGroup(directory, note.FileContent));
            }
            foreach (LocalizedEndUserLicenseAgreement eula in InstallerInfo.EndUserLicenseAgreement)
            {
                string directory = GetLocalizedSubdirectory("E", eula.Locale);
                groups.Add(new FileGroup(directory, eula.FileContent));
            }
            var fileManager = new FileManager(ApplicationId, groups);
            // Forwards FileManager progress unchanged to
            // DownloadPreInstallationFilesProgressChanged, so listeners see the percentage and
            // remaining time from the file download itself.
            fileManager.DownloadProgressChanged += (sender, args) => OnDownloadPreInstallationFilesChangedEvent(args.ProgressPercentage, args.EstimatedTimeRemaining);
            // A false result is handled as a cancel that was already requested: the method reports
            // userCanceled without downloading anything or writing an activity record.
            if (!SetOnCancelAsync(fileManager.CancelAsync))
            {
                mLog.Info("Canceling download");
                userCanceled = true;
                return;
            }
            // Taken before the download starts so a failure record covers the full time spent,
            // including any fallback attempt inside the private overload.
            var startTime = DateTime.Now;
            try
            {
                DownloadPreInstallationFiles(fileManager, internetIsAvailableHint, out userCanceled);
            }
            catch (DownloadException ex)
            {
                // A DownloadException carries its own error code, byte count and remote and local
                // names, so the record is more detailed than the generic case below, which logs a
                // null code and zero bytes. Both cases rethrow after logging.
                DataAccessor.LogDownloadActivity(this, startTime, DateTime.Now, ex.ErrorCode, ex, ex.Message, ex.StackTrace, ex.BytesTransferred, ex.RemoteName, ex.LocalName, userSolicited, settings.IsMetricsSender);
                throw;
            }
            catch (Exception ex)
            {
                DataAccessor.LogDownloadActivity(this, startTime, DateTime.Now, null, ex, ex.Message, ex.StackTrace, 0, null, null, userSolicited, settings.IsMetricsSender);
                throw;
            }
            finally
            {
                // Runs on success, failure and cancel alike, so a later cancel request cannot
                // reach this finished FileManager.
                SetOnCancelAsync(null);
            }
        }

        /// <summary>
        /// Tries the HTTP client path first when the caller reports that internet access is
        /// available. If that path throws, or the hint is false, it downloads through the
        /// foreground content path into the persistent store directory instead. Only an exception
        /// from this second path reaches the caller.
        /// </summary>
        private void DownloadPreInstallationFiles(FileManager fileManager, bool internetIsAvailableHint, out bool userCanceled)
        {
            // Based on testing with real use cases, when we call DownloadFileGroupsUsingHttpClient,
            // it fails with https://support.microsoft.com/en-us/kb/2611142
            // 1) If not connected to the internet (ex. on a VPN) and
            // 2) Devices are slow

            // When we call DownloadContentInForeground if no internet, we get the correct
            // No Internet found Exception
            userCanceled = false;
            // Set only after the HTTP download returns normally. A cancel reported by that path
            // still counts as done, so the fallback is not run after a user cancel.
            bool downloaded = false;
            if (internetIsAvailableHint)
            {
                try
                {
                    // Always use HTTP, don't check to see if Work Manager is running.
                    fileManager.DownloadFileGroupsUsingHttpClient(out userCanceled);
                    downloaded = true;
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed on purpose, so control falls through
                    // to the second download path below.
                    mLog.Error("Error downloading using HttpClient", ex);
                    // This is a backup plan. If we failed to download using HTTP, try old fashioned approach.
                }
            }
            if (!downloaded)
            {
                try
                {
                    // If user wants other content, use old approach through Work Manager
                    var persistentStoreDirectory = ApplicationDescriptor.GetExistingPersistentStoreDirectory(ApplicationId);
                    // DetermineDemoteOnCancel is passed through to the foreground download, which
                    // decides how a cancel affects the queued content.
                    fileManager.DownloadContentInForeground(persistentStoreDirectory, DetermineDemoteOnCancel(), out userCanceled);
                }
                catch (Exception ex)
                {
                    mLog.Error( "Error downloading using DownloadContentInForeground", ex);
                    // Rethrown so the public overload can write the download activity record with
                    // the error details.
                    throw;
                }
            }
        }       

        internal event EventHandler<DownloadContentProgressChangedEventArgs> DownloadPreInstallationFilesProgressChanged;
        protected virtual void OnDownloadPreInstallationFilesChangedEvent(int progressPercentage, TimeSpan? estimatedTimeRemaining)
        {
            // Copying the delegate to a local before the null check means a handler removed on
            // another thread between the check and the call cannot cause a null reference.
            EventHandler<DownloadContentProgressChangedEventArgs> handler = DownloadPreInstallationFilesProgressChanged;
            if (handler != null)
            {
                handler(this, new DownloadContentProgressChangedEventArgs(progressPercentage, estimatedTimeRemaining));
            }
        }
        #endregion

        /// <summary>
        /// Determines whether the installed content requires a computer restart.
        /// </summary>
        /// <returns>
        /// The 'RequiresComputerRestart' value defined in the Installer Info document.
        /// </returns>
        public virtual RequiresComputerRestart DetermineRequiresComputerRestart
        {
            get
            {
                // By default this returns the restart value parsed from the Installer Info
                // document; it is virtual so a derived installer can report a different answer
                // after inspecting the machine.
                return RequiresComputerRestart;
            }
        }

        /// <summary>
        /// Command line to use for the registered application.
        /// </summary>
        public string InstallCommandLine
        {
            // Starts as an empty string (see the field below); only code in this assembly can
            // change it.
            get { return mInstallCommandLine; }
            internal set { mInstallCommandLine = value; }
        }

        /// <summary>
        /// Allows cancelation.
        /// </summary>
        public bool AllowCancelation
        {
            // Defaults to true through mAllowCancelation.
            get { return mAllowCancelation; }
            set { mAllowCancelation = value; }
        }

        #region Implements IInstallProgressChanged

        /// <summary>
        /// Returns the fixed rate for the CTG and POS domains and the stored average from the
        /// settings for any other domain. For an unknown domain on a machine that has never
        /// recorded an install, the result is whatever the settings accessor returns as its initial
        /// value.
        /// </summary>
        protected internal double GetDomainSpecificBytesPerSecond(string domain, SettingsDataAccessor accessor)
        {
            double bytesPerSecond = 0;
            switch (domain)
            {
                case CTGDomain:
                    bytesPerSecond = CTGInstallRateInBytesPerSec;
                    break;
                case POSDomain:
                    bytesPerSecond = POSInstallRateInBytesPerSec;
                    break;
                default:
                    bytesPerSecond = accessor.GetInstallRate_BytesPerSec(); 
                    break;
            }
            return bytesPerSecond;
        }

        /// <summary>
        /// Uses the domain rate only while the stored install count is zero; once at least one
        /// install has been measured, the stored average is used for every domain. The result is
        /// capped at 300 seconds: 360,000,000 bytes at 36,000 bytes/second gives 10,000 seconds,
        /// which is reported as 300. A zero rate yields infinity for a positive size, which also
        /// falls into the cap.
        /// </summary>
        protected internal TimeSpan CalculateTimeEstimate(double totalByteCount)
        {
            SettingsDataAccessor settings = new SettingsDataAccessor();
            double bytesPerSecond = 0;
            int installCount = settings.GetInstallCount(); 
            if (0 == installCount)
            {
                bytesPerSecond = GetDomainSpecificBytesPerSecond(Domain, settings);
            }
            else
            {
                bytesPerSecond = settings.GetInstallRate_BytesPerSec();
            }
            double expectedSeconds = totalByteCount / bytesPerSecond;
            if(expectedSeconds > 300 || expectedSeconds < 0)
            {
                expectedSeconds = 300;//limit the calculation to 5 min max as downloads are intended to be very short and small.
            }
            TimeSpan estTime = TimeSpan.FromSeconds(expectedSeconds);
            mLog.Debug("Estimating Install to take " + estTime.TotalSeconds + " seconds");
            return estTime;
        }

        /// <summary>
        /// Keeps a running mean of install speed over accepted samples. Samples under 100,000 bytes
        /// or under 10,000 bytes/second are skipped, as are zero sizes or durations. With 3 prior
        /// installs averaging 20,000 and a new sample of 40,000, the new rate is (20,000 × 3 +
        /// 40,000) / 4 = 25,000 and the count becomes 4. Any exception is logged and swallowed, so
        /// a settings failure never fails the install.
        /// </summary>
        protected static void UpdateAverageInstallRate(double totalByteCount, TimeSpan elapsedTime)
        {
            //catch exceptions so we don't fail the whole install for this task
            try
            {
                //validate
                if (elapsedTime.TotalSeconds > 0 && totalByteCount > 0)
                {
                    //we have recorded that random large downloads (downloads of multiple MB of content) return rather fast.  These messes up the average.  So, exclude them.
                    if (totalByteCount < 100000)
                    {
                        mLog.Debug("Skipping setting install rate as total bytes (" + totalByteCount + ") < 100,000");
                        return;
                    }
                    // Example: 2,000,000 bytes in 50 seconds is 40,000 bytes/second, which passes
                    // both thresholds.
                    var averageCurrentBytesPerSecond = totalByteCount / elapsedTime.TotalSeconds;
                    if (averageCurrentBytesPerSecond < 10000)
                    {
                        mLog.Debug("Skipping setting install rate as bytes/second (" + averageCurrentBytesPerSecond + ") < 10,000");
                        return;
                    }
                    var settings = new SettingsDataAccessor();
                    var currentInstallCount = settings.GetInstallCount();
                    if (currentInstallCount > 0)
                    {
                        // The stored rate is weighted by the stored count so each accepted sample
                        // has equal weight in the mean.
                        averageCurrentBytesPerSecond = ((settings.GetInstallRate_BytesPerSec() * currentInstallCount) +averageCurrentBytesPerSecond)/(currentInstallCount + 1);
                        currentInstallCount++;
                    }
                    else
                        currentInstallCount = 1;

                    //Store new rate 
                    mLog.Debug("Setting install rate to " + averageCurrentBytesPerSecond + " bytes/second");
                    // Rate and count are written as two separate calls; CalculateTimeEstimate
                    // reads both to decide whether the domain rate or this average applies.
                    settings.SetInstallRate_BytesPerSec(averageCurrentBytesPerSecond);
                    settings.SetInstallCount(currentInstallCount);
                }
            }
            catch (Exception ex)
            {
                mLog.Error("Failed to set average install rate", ex);
            }
        }
        #endregion

        #region Implements IInstaller
        /// <summary>
        /// Common instantiate for installation called from child class.
        /// </summary>
        /// <param name="provider">Which installation provider to use.</param>
        /// <param name="userSolicited">Indicates if the installation was user initiated.</param>
        /// <param name="userCanceled">True if the user cancelled the installation.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        internal void DoInstall(IInstallProvider provider, bool userSolicited, IWin32Window ownerWindow, out bool userCanceled)
        {
            // Starts as NotRequired and is raised to PossiblyRequired when files are found in use,
            // or to RequiredDefinitely when the provider reports a restart. The lambdas below
            // capture this local, so their changes show up in the log record and the completion
            // event.
            userCanceled = false;
            var requiredRestartType = RestartTypeInternal.NotRequired;
            var settings = ConfigurationManager.GetSettings(ApplicationId);
            var startTime = DateTime.Now;
            // FallbackMode is virtual and may change during the install. The value taken here is
            // compared with the value afterwards to compute the retryable flag on the completion
            // event.
            var isFallbackMode = FallbackMode;

            try
            {
                // A configured logging mode wins; otherwise verbose logging is switched on when
                // the last recorded install for this package failed.
                InstallLoggingMode verboseLogging = ShouldEnableVerboseLogging();

                if(verboseLogging != InstallLoggingMode.None)
                {
                    //enable verbose logging.
                    var verboseLogFile = GetVerboseLogFile();
                    provider.EnableInstallLogging(verboseLogging, verboseLogFile);
                }                

                // A null owner window becomes a zero handle, which is passed straight to the
                // provider.
                var ownerHandle = (ownerWindow == null) ? IntPtr.Zero : ownerWindow.Handle;

                // Pause handlers are attached before the cancel callback.
                // SetPauseAndResumeHandlers pauses the provider at once if a pause was requested
                // before this point.
                SetPauseAndResumeHandlers(provider.PauseAsync, provider.ResumeAsync);

                // An early cancel returns through the finally below, which clears the cancel
                // callback. It skips both the activity record and the InstallCompleted event,
                // because those are reached only after the try block completes or throws.
                if (!SetOnCancelAsync(provider.CancelAsync))
                {
                    mLog.Info("Canceling install");
                    userCanceled = true;
                    return;
                }
                // Provider progress is re-raised with a zero remaining time and cancelation marked
                // as allowed, whatever the AllowCancelation property holds.
                provider.ProgressChanged += (sender, args) =>
                    OnInstallProgressChangedEvent(args.ProgressPercentage, new TimeSpan(), args.Description, true, args.WaitingForInstallerService);
                provider.FilesInUseDetected += (sender, args) =>
                {
                    // Processes holding files are shut down through a Restart Manager session,
                    // which can only be created once per installer. A second detection logs an
                    // error inside ShutdownApplications but still marks the restart as possibly
                    // required.
                    ShutdownApplications(args.Processes);
                    requiredRestartType = RestartTypeInternal.PossiblyRequired;
                };
                try
                {
                    // Read before the install runs, so the rate sample uses the size that was
                    // going to be installed.
                    long totalInstalledBytes = this.InstallableContentSizeInBytes;
                    var sw = new Stopwatch();
                    sw.Start();
                    var requiresRestart = provider.Install(ownerHandle, out userCanceled);
                    sw.Stop();                    
                    // A canceled run installed only part of the content, so it stays out of the
                    // average, as does a thrown exception.
                    if (!userCanceled)
                    {
                        UpdateAverageInstallRate(totalInstalledBytes, sw.Elapsed);
                    }
                    if (requiresRestart)
                    {
                        requiredRestartType = RestartTypeInternal.RequiredDefinitely;
                    }
                }
                catch (InvalidSignatureException ex)
                {
                    mLog.Error("Failed to install due to Invalid Signature Exception", ex);
                    // The file that failed the signature check is removed before rethrowing; the
                    // outer catch then logs the activity and raises InstallCompleted with the
                    // error.
                    TryDelete(ex.FileName);
                    throw;
                }
                finally
                {
                    if (verboseLogging != InstallLoggingMode.None)
                    {
                        // Runs even when the install throws, so the provider's logging is turned
                        // off again after every attempt that turned it on.
                        provider.EnableInstallLogging(InstallLoggingMode.None, null);
                    }
                }

                // A successful run is logged with a zero error code; a canceled run gets no record
                // here.
                if (!userCanceled)
                {
                    // Log activity
                    DataAccessor.LogInstallActivity(
                        this, startTime, DateTime.Now, 0, null, null, null,
                        RestartTypeConverter.FromRestartTypeInternal(requiredRestartType), false, userSolicited,
                        FallbackMode, FallbackTrigger, settings.IsMetricsSender);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Log activity
                    int? errorCode = null;
                    // Exceptions that implement IReportErrorOverride provide their own error code;
                    // any other exception is logged with a null code.
                    var overrider = ex as IReportErrorOverride;
                    if (overrider != null)
                    {
                        errorCode = overrider.ErrorCode;
                    }
                    DataAccessor.LogInstallActivity(
                        this, startTime, DateTime.Now, errorCode, ex, ex.Message, ex.ToString(),
                        RestartTypeConverter.FromRestartTypeInternal(requiredRestartType), false, userSolicited, FallbackMode,
                        FallbackTrigger, settings.IsMetricsSender);
                }
                catch (Exception ex1)
                {
                    // A failure while logging is caught and logged separately, so the original
                    // install exception is the one rethrown below.
                    mLog.Error("Failed to log install activity", ex1);
                }
                // The retryable flag is true only when fallback mode was off at the start and is
                // on now, meaning this failure switched the package into fallback mode.
                OnInstallCompletedEvent(ex, userCanceled, RestartTypeConverter.FromRestartTypeInternal(requiredRestartType), !isFallbackMode && FallbackMode);
                throw;
            }
            finally
            {
                // Clears the cancel callback on every exit path, including the early cancel return
                // and any rethrow.
                SetOnCancelAsync(null);
            }
            // Reached only when the try block ends normally: after a successful install, or after
            // a cancel reported by the provider itself.
            OnInstallCompletedEvent(null, userCanceled, RestartTypeConverter.FromRestartTypeInternal(requiredRestartType), !isFallbackMode && FallbackMode);
        }

        public event EventHandler<Updates.Advanced.InstallProgressChangedEventArgs> ProgressChanged;
        protected virtual void OnInstallProgressChangedEvent(int progressPercentage, TimeSpan estimatedTimeRemaining, String currentTaskDescription, bool allowCancelation, bool waitingForInstallerService)
        {
            // Same local-copy pattern as the download progress event, so a handler removed
            // concurrently is not called on null.
            EventHandler<Updates.Advanced.InstallProgressChangedEventArgs> handler = ProgressChanged;
            if (handler != null)
            {
                var args = new Updates.Advanced.InstallProgressChangedEventArgs(
                    progressPercentage, estimatedTimeRemaining, currentTaskDescription, allowCancelation,
                    waitingForInstallerService);
                handler(this, args);
            }
        }

        public event EventHandler<InstallCompletedEventArgs> InstallCompleted;
        /// <summary>
        /// Raised once per DoInstall that gets past the early cancel check, either here with a null
        /// exception or from the catch block with the error.
        /// </summary>
        protected virtual void OnInstallCompletedEvent(Exception ex, bool canceled, RestartType requiredRestartType, bool retryable)
        {
            EventHandler<InstallCompletedEventArgs> handler = InstallCompleted;
            if (handler != null)
            {
                handler(this, new InstallCompletedEventArgs(ex, canceled, requiredRestartType, retryable));
            }

        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Shutdown apps that are in use by the installer. This method can only be called once for the lifetime of the object.
        /// </summary>
        /// <param name="processes">List of processes that are using files that need to be updated.</param>
        protected void ShutdownApplications(Collection<Process> processes)
        {
            try
            {
                // The check throws into the catch below, so a second call logs an error and
                // returns without touching the existing session.
                if (mRestartManagerSession != null)
                {
                    throw new InvalidOperationException("Method can only be called once.");
                }

                // The session is kept in a field so RestartApplications can later restart the same
                // processes that were shut down here.
                mRestartManagerSession = RestartManagerSession.CreateInstance();
                mRestartManagerSession.RegisterProcesses(processes);
                mRestartManagerSession.ShutdownProcesses();
            }
            catch (Exception ex)
            {
                mLog.Error(ex);
            }
        }

        /// <summary>
        /// If there is a RestartManagerSession, restart the processes that were shutdown.
        /// </summary>
        internal virtual bool RestartApplications()
        {
            // With no session, nothing was shut down, so there is nothing to restart and the
            // result counts as success.
            if(mRestartManagerSession == null)
            {
                return true;
            }
            try
            {
                // A restart failure is logged and reported as false rather than thrown.
                return mRestartManagerSession.RestartProcesses();
            }
            catch (Exception ex)
            {
                mLog.Error(ex);
                return false;
            }
            finally
            {
                // Runs after the return value is computed, so the session is ended on every path
                // that had a session. The field is not cleared, so ShutdownApplications still
                // rejects a new session afterwards.
                mRestartManagerSession.EndSession();
            }
        }

        /// <summary>
        /// Try to delete a file. Generally used when installing files from temp directory.
        /// </summary>
        /// <param name="fileName">URL of the file to delete.</param>
        internal static void TryDelete(String fileName)
        {
            try
            {
                // Errors such as a locked file are logged and not rethrown, so a cleanup failure
                // never replaces the caller's own exception.
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
                mLog.Error("Error deleting " + fileName, ex);
            }
        }

        protected InstallLoggingMode ShouldEnableVerboseLogging()
        {
            var settings = ConfigurationManager.GetSettings(ApplicationId);
            // Any configured mode other than None is returned as is, without looking at past
            // activity.
            if(settings.InstallLoggingMode != InstallLoggingMode.None)
            {
                return settings.InstallLoggingMode;
            }

            var activity = GetLatestActivity();
            if (activity == null)
            {
                return InstallLoggingMode.None;
            }
            // A latest activity with no result code, or a nonzero one, is treated as a failed
            // install, so the next attempt gets verbose logging. A missing history or a last
            // result of 0 leaves logging off.
            if (!activity.ResultCode.HasValue || activity.ResultCode != 0)
            {
                return InstallLoggingMode.Verbose;
            }
            return InstallLoggingMode.None;
        }

        protected InstallUpdateActivity GetLatestActivity()
        {
            // Picks the activity with the latest end time. On a tie the earlier entry in the list
            // is kept.
            List<Updates.Advanced.ActivityBase> activityList = DataAccessor.GetInstallActivitiesForPackage(this);
            if (0 == activityList.Count)
            {
                return null;
            }
            Updates.Advanced.ActivityBase result = activityList[0];
            for (Int32 index = 1; index < activityList.Count; index++)
            {
                Updates.Advanced.ActivityBase activity = activityList[index];
                if (activity.EndDateTime > result.EndDateTime)
                {
                    result = activity;
                }
            }
            // The "as" cast returns null when the latest activity is not an InstallUpdateActivity;
            // ShouldEnableVerboseLogging treats that the same as having no history.
            return result as InstallUpdateActivity;
        }

        internal string GetVerboseLogFile()
        {
            string verboseLogDirectory = ClientDirectoryUtilities.GetLogFileDirectory();
            
            //use the MSI sub dir for the verbose logs of installs so we can keep these log files separate.
            string logDir = Path.Combine(verboseLogDirectory, "MSI");
            // The invariant culture keeps the 14-digit timestamp, year through second, free of
            // locale-specific digits or calendars.
            string timestampFormat = "yyyyMMddHHmmss";
            var currentTime = DateTime.Now;
            string timestamp = currentTime.ToString(timestampFormat, CultureInfo.InvariantCulture);
            
            // For InternalName "App" at version 3.1 this gives "App_3.1_" followed by the
            // timestamp and ".wil". Two installs of the same package within one second would
            // produce the same name.
            string logFile = this.InternalName + "_" + this.MajorVersion + "." + this.MinorVersion + "_" + timestamp + ".wil";

            string verboseLogFile = Path.Combine(logDir, logFile); //The application name was left off because it seemed redundant.         
            var dirName = Path.GetDirectoryName(verboseLogFile);
            // The MSI subdirectory is created if needed, so the provider can write the log without
            // checking the path.
            DirectoryUtilities.CreateDirectoryIfMissing(dirName, true);            
            return verboseLogFile;
        }
        #endregion

        #region Protected Data

        /// <summary>
        /// Defaults: an empty command line and cancelation allowed, until derived code or a caller
        /// changes them.
        /// </summary>
        private string mInstallCommandLine = "";
        private bool mAllowCancelation = true;

        internal bool UseApplicableContentOnly
        {
            get { return mUseApplicableContentOnly; }
            set { mUseApplicableContentOnly = value; }
        }

        /// <summary>
        /// Stored only here; the flag is read and set through UseApplicableContentOnly.
        /// </summary>
        private bool mUseApplicableContentOnly = false;

        #endregion

        #region Pause & Resume

        /// <summary>
        /// Signaled means paused. Setting it when no provider is attached yet lets
        /// SetPauseAndResumeHandlers forward the pause later.
        /// </summary>
        private ManualResetEvent mPauseCurrentAction = new ManualResetEvent(false);
        /// <summary>
        /// Guards the event and both handler fields together, so attaching a provider cannot race
        /// with a pause or resume request.
        /// </summary>
        private object mPauseSyncRoot = new object();
        private GenericEventHandler OnPauseAsync;
        private GenericEventHandler OnResumeAsync;

        /// <summary>
        /// Requests that the current installation be paused.
        /// </summary>
        public void PauseAsync()
        {
            lock (mPauseSyncRoot)
            {
                // The pause is latched before the handler is called, so it takes effect whether or
                // not a provider is attached at this moment.
                mPauseCurrentAction.Set();
                if (OnPauseAsync != null)
                {
                    OnPauseAsync();
                }
            }
        }

        /// <summary>
        /// Requests that the current installation be resumed.
        /// </summary>
        public void ResumeAsync()
        {
            lock (mPauseSyncRoot)
            {
                // Clearing the latch means a provider attached later starts unpaused.
                mPauseCurrentAction.Reset();
                if (OnResumeAsync != null)
                {
                    OnResumeAsync();
                }
            }
        }

        /// <summary>
        /// Allows different Installer implementations to determine the current pause state (which may be beyond the control of this abstract Installer class).
        /// </summary>
        /// <param name="pauseHandler"></param>
        /// <param name="resumeHandler"></param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected void SetPauseAndResumeHandlers(GenericEventHandler pauseHandler, GenericEventHandler resumeHandler)
        {
            lock (mPauseSyncRoot)
            {
                OnPauseAsync = pauseHandler;
                OnResumeAsync = resumeHandler;
                // The zero timeout only checks the latch and never blocks; a pause requested
                // before the install started is passed straight to the new handler.
                if (mPauseCurrentAction.WaitOne(0, true))
                {
                    pauseHandler();
                }
            }
        }
        #endregion

        #region IInstallerInfo Members

        private InstallerInfoData mInstallerInfo;

        /// <summary>
        /// The Installer Info document for this installer.
        /// </summary>
        internal InstallerInfoData InstallerInfo
        {
            get { return mInstallerInfo; }
            set
            {
                // Checks that the document and its restart value, summary, license and
                // release-notes arrays are all present. The getters below read these members
                // without null checks.
                ParamValidator.CheckIsNotNull(value, "InstallerInfo");
                ParamValidator.CheckIsNotNullOrEmptyString(value.RequiresComputerRestart, "RequiresComputerRestart");
                ParamValidator.CheckIsNotNull(value.Summary, "Summary");
                ParamValidator.CheckIsNotNull(value.EndUserLicenseAgreement, "EndUserLicenseAgreement");
                ParamValidator.CheckIsNotNull(value.ReleaseNotes, "ReleaseNotes");

                mInstallerInfo = value;
                // The summary is copied into LocalizedSummary when the document is assigned, so
                // later reads of the summary do not go back to this document.
                LocalizedSummary = value.Summary;
            }
        }

        public bool HasEndUserLicenseAgreement
        {
            get
            {
                // True when at least one localized agreement exists; an empty array means no
                // agreement, not an error.
                return mInstallerInfo.EndUserLicenseAgreement.Length > 0;
            }
        }

        public Uri EndUserLicenseAgreement
        {
            get
            {
                try
                {
                    if (mInstallerInfo.EndUserLicenseAgreement.Length == 0)
                    {
                        return null;
                    }

                    // Returns null for an empty array; otherwise the lookup is done by
                    // GetEndUserLicenseAgreement. Non-BaseException errors are wrapped in
                    // GeneralException, so callers see only the library's own exception types. The
                    // same pattern is used by the members below.
                    return GetEndUserLicenseAgreement(mInstallerInfo.EndUserLicenseAgreement);
                }
                catch (Exception ex)
                {
                    mLog.Error(ex);
                    if (!(ex is BaseException))
                    {
                        throw new GeneralException(ex.Message, ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public void AcceptEndUserLicenseAgreement()
        {
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod());
                // Accepting records "not declined" against this package through the data accessor;
                // declining below stores true through the same call.
                DataAccessor.SetEndUserLicenseAgreementDeclined(this, false);
            }
            catch (Exception ex)
            {
                mLog.Error(ex);
                if (!(ex is BaseException))
                {
                    throw new GeneralException(ex.Message, ex);
                }
                else
                {
                    throw;
                }
            }
        }

        public void DeclineEndUserLicenseAgreement()
        {
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod());
                DataAccessor.SetEndUserLicenseAgreementDeclined(this, true);
            }
            catch (Exception ex)
            {
                mLog.Error(ex);
                if (!(ex is BaseException))
                {
                    throw new GeneralException(ex.Message, ex);
                }
                else
                {
                    throw;
                }
            }
        }

        public bool IsEndUserLicenseAgreementDeclined
        {
            get
            {
                try
                {
                    mLog.Method(MethodBase.GetCurrentMethod());
                    // The answer comes from the stored record that Accept and Decline write, not
                    // from the Installer Info document.
                    return DataAccessor.IsEndUserLicenseAgreementDeclined(this);
                }
                catch (Exception ex)
                {
                    mLog.Error(ex);
                    if (!(ex is BaseException))
                    {
                        throw new GeneralException(ex.Message, ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public bool HasReleaseNotes
        {
            get
            {
                try
                {
                    mLog.Method(MethodBase.GetCurrentMethod());
                    return mInstallerInfo.ReleaseNotes.Length > 0;
                }
                catch (Exception ex)
                {
                    mLog.Error(ex);
                    if (!(ex is BaseException))
                    {
                        throw new GeneralException(ex.Message, ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public Uri ReleaseNotes
        {
            get
            {
                try
                {
                    mLog.Method(MethodBase.GetCurrentMethod());
                    if (mInstallerInfo.ReleaseNotes.Length == 0)
                    {
                        return null;
                    }
                    LocalizedReleaseNotes releaseNotes = GetLocalizedReleaseNotes(mInstallerInfo.ReleaseNotes);
                    string directory = GetLocalizedSubdirectory("N", releaseNotes.Locale);
                    string path = Combine(directory, releaseNotes.MainFile);
                    // Returns null when the localized main file is not on disk yet, for example
                    // before DownloadPreInstallationFiles has fetched it into the "N"
                    // subdirectory.
                    return IO.File.Exists(path) ? GetReleaseNotesUri(path) : null;
                }
                catch (Exception ex)
                {
                    mLog.Error(ex);
                    if (!(ex is BaseException))
                    {
                        throw new GeneralException(ex.Message, ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// A .txt file (extension matched case-insensitively) whose only line is a well-formed
        /// absolute URI is treated as a link to that address. Any other file, or a failure while
        /// reading it, yields a URI for the local file path itself.
        /// </summary>
        private static Uri GetReleaseNotesUri(String releaseNotesPath)
        {
            try
            {
                if (String.Compare(IO.Path.GetExtension(releaseNotesPath), ".txt", true) == 0)
                {
                    String[] contents = IO.File.ReadAllLines(releaseNotesPath);
                    if (contents.Length == 1)
                    {
                        String url = contents[0].Trim();
                        if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                        {
                            Uri result = new Uri(url);
                            // A non-https address is only warned about and still returned, so
                            // callers may receive an http link.
                            if (result.Scheme != "https")
                            {
                                mLog.Warning("Release Notes URLs should only be 'https'. Found: '" + result + "'");
                            }
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.Error("Failed to parse the release notes main file.", ex);
            }
            return new Uri(releaseNotesPath);
        }

        public RequiresComputerRestart RequiresComputerRestart
        {
            get
            {
                try
                {
                    mLog.Method(MethodBase.GetCurrentMethod());
                    // Parsing ignores case, so "yes" and "Yes" map to the same member. A value
                    // that names no member makes Enum.Parse throw, which reaches the caller as a
                    // GeneralException.
                    return (RequiresComputerRestart)Enum.Parse(typeof(RequiresComputerRestart), mInstallerInfo.RequiresComputerRestart, true);
                }
                catch (Exception ex)
                {
                    mLog.Error(ex);
                    if (!(ex is BaseException))
                    {
                        throw new GeneralException(ex.Message, ex);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual TimeSpan EstimatedInstallTime
        {
            get
            {
                // The estimate goes through the size-based helper, so it is subject to the same
                // 300-second cap.
                return CalculateTimeEstimate(InstallableContentSizeInBytes);
            }
        }

        public virtual long InstallableContentSizeInBytes
        {
            get
            {
                // Defaults to the full content size; derived installers can override it, and
                // DoInstall uses this value for the install-rate sample.
                return this.ContentSizeInBytes;
            }
        }
        #endregion

        #region DataMembers

        /// <summary>
        /// Static, so all Installer instances and the static helpers share one logger.
        /// </summary>
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region FallbackInstallMode

        /// <summary>
        /// Gets a flag indicating whether or not the package is being installed in fallback mode.
        /// </summary>
        internal virtual bool FallbackMode => false;

        /// <summary>
        /// Gets the trigger that caused the package to fall back to a fallback installation mode.
        /// </summary>
        internal virtual int? FallbackTrigger => default(int?);

        #endregion

        #region RestartManager

        /// <summary>
        /// If an install operation fails with a file in use error, use this class to shutdown and restart applications.
        /// </summary>
        private RestartManagerSession mRestartManagerSession;

        #endregion
    }
}
