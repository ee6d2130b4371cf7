using Intuit.Jalrato.Esd.Core.Specific.Installation;

namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// The install of an update, by this client or, for a Windows Installer patch applied by other
    /// means, found on the machine (then <see cref="MicrosoftPatchInfo"/> is set and
    /// <see cref="UpdateActivity.UpdatePackage"/> is null).
    /// </summary>
    public class InstallUpdateActivity : UpdateActivity
    {
        public string ApplicationId { get; set; }

        public bool FallbackMode { get; internal set; }

        /// <summary>
        /// The restart that the install needed.
        /// </summary>
        public RestartType RestartType { get; internal set; }

        public MicrosoftPatchInfo MicrosoftPatchInfo { get; private set; }

        internal void SetMicrosoftPatchInfo(MicrosoftPatchInfo microsoftPatchInfo)
        {
            MicrosoftPatchInfo = microsoftPatchInfo;
        }
    }
}
