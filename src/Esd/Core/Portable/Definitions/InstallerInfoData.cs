namespace Intuit.Jalrato.Esd.Core.Portable.Definitions
{
    /// <summary>
    /// The installer facts of a delivery package: restart need, summary, licence and release notes.
    /// </summary>
    public class InstallerInfoData
    {
        /// <summary>
        /// A RequiresComputerRestart name: "Yes", "No" or "Maybe".
        /// </summary>
        public string RequiresComputerRestart { get; set; }

        /// <summary>
        /// A short description of the update.
        /// </summary>
        public string Summary { get; set; }

        /// <summary>
        /// The licence texts, one per locale; empty or null when the update has no licence.
        /// </summary>
        public LocalizedEndUserLicenseAgreement[] EndUserLicenseAgreement { get; set; }

        /// <summary>
        /// The release notes, one per locale.
        /// </summary>
        public LocalizedReleaseNotes[] ReleaseNotes { get; set; }
    }
}
