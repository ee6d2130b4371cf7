using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Intuit.Jalrato.Esd.Client.DataAccess.Portable;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.Core.Portable.Exceptions;
using Intuit.Jalrato.Esd.Core.Specific.Installation;
using Intuit.Jalrato.Esd.WinClient.Api.Exceptions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Logging;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// An update made of Windows Installer patches (its .msp content files), applied to the
    /// installed product that they target.
    /// </summary>
    internal class MicrosoftPatchSetUpdatePackage : UpdatePackage
    {
        private static ApiLogger mLog = ApiLogger.GetInstance(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Creates the package of a delivered patch set.
        /// </summary>
        internal MicrosoftPatchSetUpdatePackage(DeliveryPackageData data, string applicationId)
        {
            Initialize(data, applicationId);
            UpdateInfo = data.UpdateInfo;
            InstallerInfo = data.InstallerInfo;
            MicrosoftPatchMetaInfoList = (data.MicrosoftPatches ?? new MicrosoftPatchData[0])
                .Select(patch => new MsiPatchMetaInfo(patch.PatchXml, patch.PatchFileName, GetContentFile(patch.PatchFileName).Size))
                .ToList();
            FallbackPatch = data.FallbackPatch ?? new FallbackPatch();
        }

        /// <summary>
        /// The patch applied when the regular ones cannot be; its MicrosoftPatchData is null when
        /// the package has none.
        /// </summary>
        internal FallbackPatch FallbackPatch { get; }

        /// <summary>
        /// The patches, in the order they are applied.
        /// </summary>
        internal List<MsiPatchMetaInfo> MicrosoftPatchMetaInfoList { get; }

        public override TimeSpan? CalculateTimeEstimate()
        {
            return CalculateTimeEstimate(InstallableContentSizeInBytes);
        }

        /// <summary>
        /// Applies the downloaded patches to the installed product that they target (else to the
        /// application's own product code, which then is reported as not installed).
        /// </summary>
        public override void Install(bool userSolicited, IWin32Window ownerWindow, out bool userCanceled)
        {
            try
            {
                mLog.Method(MethodBase.GetCurrentMethod(), userSolicited);

                List<MsiPatchMetaInfo> patches = MicrosoftPatchMetaInfoList;
                string productCode = patches.SelectMany(patch => patch.TargetProductCodes).FirstOrDefault(MsiHelper.IsProductInstalled)
                    ?? ApplicationId;
                MsiPatchSetInstallProvider provider = new MsiPatchSetInstallProvider(productCode, patches,
                    patches.Select(patch => Combine(GetContentDirectory(), patch.PatchFileName)).ToList(),
                    patches.Select(patch => GetContentFile(patch.PatchFileName).Sha256).ToList(),
                    RequiresComputerRestart == RequiresComputerRestart.Yes);
                DoInstall(provider, userSolicited, ownerWindow, out userCanceled);
            }
            catch (Exception ex)
            {
                mLog.Error(ex);

                if (ex is InvalidSignatureException)
                {
                    // DoInstall deleted the patch file, so the content must be downloaded again.
                    DataAccessor.SetDownloadPhase(this, DeliveryPackageDownloadPhase.NotDownloaded);
                }
                if (!(ex is BaseException))
                    throw new GeneralException(ex.Message, ex);

                throw;
            }
        }

        private ContentFileData GetContentFile(string fileName)
        {
            return Data.ContentFiles.First(file => file.Url.Substring(file.Url.LastIndexOf('/') + 1) == fileName);
        }
    }
}
