namespace Intuit.Jalrato.Esd.Core.Specific.Installation
{
    /// <summary>
    /// The restart that an install needs, as the install provider reports it.
    /// </summary>
    internal enum RestartTypeInternal
    {
        /// <summary>No restart is needed.</summary>
        NotRequired,

        /// <summary>Applications that were shut down during the install may need a restart.</summary>
        PossiblyRequired,

        /// <summary>The computer must be restarted.</summary>
        RequiredDefinitely
    }
}
