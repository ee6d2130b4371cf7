namespace Intuit.Jalrato.Esd.Core.Specific.Installation
{
    /// <summary>
    /// Whether installs write a verbose log.
    /// </summary>
    public enum InstallLoggingMode
    {
        None,
        Verbose
    }
}
