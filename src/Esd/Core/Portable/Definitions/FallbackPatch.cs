namespace Intuit.Jalrato.Esd.Core.Portable.Definitions
{
    /// <summary>
    /// The patch that a patch-set package applies when its regular patches cannot be applied.
    /// </summary>
    public class FallbackPatch
    {
        /// <summary>
        /// The fallback patch.
        /// </summary>
        public MicrosoftPatchData MicrosoftPatchData { get; set; }
    }
}
