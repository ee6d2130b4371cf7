using System;
using Intuit.Jalrato.Esd.Stubs.Windows;

namespace Intuit.Jalrato.Esd.Core.Specific.Installation
{
    /// <summary>
    /// What Windows Installer knows of a patch applied to a product.
    /// </summary>
    public class MicrosoftPatchInfo
    {
        /// <summary>
        /// Reads the patch's facts from Windows Installer.
        /// </summary>
        /// <param name="applicationId">The product code of the patched product.</param>
        /// <param name="patchCode">The patch code.</param>
        /// <exception cref="ArgumentException">The patch is not applied to the product.</exception>
        internal MicrosoftPatchInfo(string applicationId, string patchCode)
        {
            InstallDate = WindowsInstaller.GetPatchInstallDate(applicationId, patchCode);
        }

        /// <summary>
        /// When the patch was applied (local time).
        /// </summary>
        public DateTime InstallDate { get; }
    }
}
