namespace Intuit.Jalrato.Esd.Core.Portable.Definitions
{
    /// <summary>
    /// One Windows Installer patch of a patch-set package.
    /// </summary>
    public class MicrosoftPatchData
    {
        /// <summary>
        /// The patch applicability XML (an MsiPatch element of
        /// http://www.microsoft.com/msi/patch_applicability.xsd).
        /// </summary>
        public string PatchXml { get; set; }

        /// <summary>
        /// The file name of the patch among the package's content files.
        /// </summary>
        public string PatchFileName { get; set; }
    }
}
