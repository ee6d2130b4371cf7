namespace Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced
{
    /// <summary>
    /// The installer facts of an update.
    /// </summary>
    internal interface IInstallerInfo
    {
        RequiresComputerRestart RequiresComputerRestart { get; }
    }

    /// <summary>
    /// Whether installing an update requires the computer to restart.
    /// </summary>
    public enum RequiresComputerRestart
    {
        Yes,
        No,
        Maybe
    }
}
