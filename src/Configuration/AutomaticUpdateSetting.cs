namespace Intuit.Jalrato.Esd.WinClient.Api.Configuration
{
    /// <summary>
    /// How an application gets its updates.
    /// </summary>
    public enum AutomaticUpdateSetting
    {
        Unknown,
        Disabled,
        AskUserToCheck,
        AutoCheck,
        AutoInstall
    }
}
