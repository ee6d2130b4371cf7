using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Intuit.Jalrato.Esd.Client.BusinessLogic.Specific;
using Intuit.Jalrato.Esd.Core.Portable.Exceptions;
using Intuit.Jalrato.Esd.Stubs.Windows;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;
using Intuit.Jalrato.Map.Features.Reporter;

namespace Intuit.Jalrato.Esd.Core.Specific.Installation
{
    /// <summary>
    /// Applies a set of Windows Installer patches (.msp files) to one installed product.
    /// </summary>
    internal class MsiPatchSetInstallProvider : IInstallProvider
    {
        /// <summary>
        /// Windows Installer's error for a patch whose target product is not installed
        /// (ERROR_PATCH_TARGET_NOT_FOUND).
        /// </summary>
        internal const int ErrorPatchTargetNotFound = 1642;

        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string mProductCode;
        private readonly IList<MsiPatchMetaInfo> mPatches;
        private readonly IList<string> mPatchFilePaths;
        private readonly IList<string> mExpectedSha256Hex;
        private readonly bool mRebootRequired;
        private readonly ManualResetEvent mResumed = new ManualResetEvent(true);
        private readonly ManualResetEvent mCanceled = new ManualResetEvent(false);
        private string mLogFile;

        /// <summary>
        /// Initializes a provider for the patches, given as three lists of the same length.
        /// </summary>
        /// <param name="productCode">The product code of the product to patch.</param>
        /// <param name="patches">The patches, in the order to apply them.</param>
        /// <param name="patchFilePaths">The local patch files.</param>
        /// <param name="expectedSha256Hex">The SHA-256 hash of each patch file, in hexadecimal.</param>
        /// <param name="rebootRequired">True when the computer must be restarted after the install.</param>
        public MsiPatchSetInstallProvider(string productCode, IList<MsiPatchMetaInfo> patches, IList<string> patchFilePaths,
            IList<string> expectedSha256Hex, bool rebootRequired)
        {
            if (patchFilePaths.Count != patches.Count || expectedSha256Hex.Count != patches.Count)
            {
                throw new ArgumentException("Each patch needs one file and one hash");
            }
            mProductCode = productCode;
            mPatches = patches;
            mPatchFilePaths = patchFilePaths;
            mExpectedSha256Hex = expectedSha256Hex;
            mRebootRequired = rebootRequired;
        }

        /// <inheritdoc/>
        public event EventHandler<InstallProviderProgressChangedEventArgs> ProgressChanged;

        /// <inheritdoc/>
        public event EventHandler<FilesInUseDetectedEventArgs> FilesInUseDetected;

        /// <inheritdoc/>
        public void EnableInstallLogging(InstallLoggingMode mode, string logFile)
        {
            mLogFile = mode == InstallLoggingMode.None ? null : logFile;
        }

        /// <inheritdoc/>
        public void PauseAsync()
        {
            mResumed.Reset();
        }

        /// <inheritdoc/>
        public void ResumeAsync()
        {
            mResumed.Set();
        }

        /// <inheritdoc/>
        public void CancelAsync()
        {
            mCanceled.Set();
        }

        /// <summary>
        /// Checks the product and every patch file, reports the processes that hold the product's
        /// files open, then applies the patches one by one, waiting while paused and stopping
        /// before the next patch when canceled.
        /// </summary>
        /// <exception cref="MsiInstallException">The product is not installed, or a patch does not target it (1642).</exception>
        /// <exception cref="InvalidSignatureException">A patch file does not have its expected hash.</exception>
        public bool Install(IntPtr ownerHandle, out bool userCanceled)
        {
            userCanceled = false;
            WriteLog("Installing " + mPatches.Count + " patch(es) to product " + mProductCode);
            if (!WindowsInstaller.IsProductInstalled(mProductCode))
            {
                throw new MsiInstallException(ErrorPatchTargetNotFound, "Product " + mProductCode + " is not installed");
            }
            for (int i = 0; i < mPatches.Count; i++)
            {
                if (!mPatches[i].TargetProductCodes.Contains(mProductCode, StringComparer.OrdinalIgnoreCase))
                {
                    throw new MsiInstallException(ErrorPatchTargetNotFound, "Patch " + mPatches[i].PatchCode + " does not target product " + mProductCode);
                }
                VerifySha256(mPatchFilePaths[i], mExpectedSha256Hex[i]);
            }

            Collection<Process> processes = ProcessRestartManager.GetProcessesUsingFiles(WindowsInstaller.GetProductFiles(mProductCode));
            if (processes.Count > 0)
            {
                WriteLog("Files in use by process(es) " + string.Join(", ", processes.Select(p => p.Id)));
                FilesInUseDetected?.Invoke(this, new FilesInUseDetectedEventArgs(processes));
            }

            for (int i = 0; i < mPatches.Count; i++)
            {
                WaitHandle.WaitAny(new WaitHandle[] { mResumed, mCanceled });
                if (mCanceled.WaitOne(0))
                {
                    WriteLog("Canceled before patch " + mPatches[i].PatchCode);
                    userCanceled = true;
                    return false;
                }
                ProgressChanged?.Invoke(this, new InstallProviderProgressChangedEventArgs(i * 100 / mPatches.Count, "Installing " + mPatches[i].PatchFileName, false));
                WriteLog("Applying patch " + mPatches[i].PatchCode + " from " + mPatchFilePaths[i]);
                WindowsInstaller.ApplyPatch(mProductCode, mPatches[i].PatchCode, mPatchFilePaths[i]);
            }
            ProgressChanged?.Invoke(this, new InstallProviderProgressChangedEventArgs(100, "Installed", false));
            WriteLog("Installed; computer restart required: " + mRebootRequired);
            return mRebootRequired;
        }

        private static void VerifySha256(string file, string expectedHex)
        {
            string hex = FileManager.GetSha256(file);
            if (!string.Equals(hex, expectedHex, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidSignatureException("The SHA-256 hash of " + file + " is " + hex + ", not " + expectedHex, file);
            }
        }

        private void WriteLog(string line)
        {
            mLog.Debug(line);
            if (mLogFile != null)
            {
                File.AppendAllText(mLogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// A Windows Installer failure, with its error code.
    /// </summary>
    internal class MsiInstallException : Exception, IReportErrorOverride
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public MsiInstallException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// The Windows Installer error code.
        /// </summary>
        public int? ErrorCode { get; }
    }
}
