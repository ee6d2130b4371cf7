using System.Globalization;

namespace Intuit.Jalrato.Esd.Core.Portable.Definitions
{
    /// <summary>
    /// A delivery package as the message server publishes it and the store keeps it.
    /// </summary>
    public class DeliveryPackageData
    {
        /// <summary>
        /// The channel of the delivery target the package is for, e.g. "CTG/SampleApp/1.0".
        /// </summary>
        public string ChannelId { get; set; }

        /// <summary>
        /// The message's number within its channel, increasing in publication order.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// The kind of package: "MicrosoftPatchSet".
        /// </summary>
        public string PackageType { get; set; }

        /// <summary>
        /// The publishing domain, e.g. "CTG".
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// The package's internal name.
        /// </summary>
        public string InternalName { get; set; }

        /// <summary>
        /// The id shared by all versions of the package.
        /// </summary>
        public string VersionIndependentId { get; set; }

        /// <summary>
        /// The title shown to the user.
        /// </summary>
        public string DisplayTitle { get; set; }

        /// <summary>
        /// The package's major version.
        /// </summary>
        public int MajorVersion { get; set; }

        /// <summary>
        /// The package's minor version.
        /// </summary>
        public int MinorVersion { get; set; }

        /// <summary>
        /// The publishing phase: "Author", "Live", "Test" or "Verified".
        /// </summary>
        public string PublishingPhase { get; set; }

        /// <summary>
        /// The sum of the content files' sizes.
        /// </summary>
        public long ContentSizeInBytes { get; set; }

        /// <summary>
        /// The package's content files.
        /// </summary>
        public ContentFileData[] ContentFiles { get; set; }

        /// <summary>
        /// The update facts.
        /// </summary>
        public UpdateInfoData UpdateInfo { get; set; }

        /// <summary>
        /// The installer facts.
        /// </summary>
        public InstallerInfoData InstallerInfo { get; set; }

        /// <summary>
        /// The Windows Installer patches of a patch-set package.
        /// </summary>
        public MicrosoftPatchData[] MicrosoftPatches { get; set; }

        /// <summary>
        /// The fallback patch, or null.
        /// </summary>
        public FallbackPatch FallbackPatch { get; set; }

        /// <summary>
        /// Gets the id of this version of the package: "VersionIndependentId_Major.Minor".
        /// </summary>
        /// <returns>The unique id.</returns>
        public string GetUniqueId()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}.{2}",
                VersionIndependentId, MajorVersion, MinorVersion);
        }
    }
}
