namespace Intuit.Jalrato.Esd.WinClient.Api.Configuration
{
    /// <summary>
    /// How much an application logs to the server.
    /// </summary>
    internal enum ServerLoggingMode
    {
        None
    }
}
