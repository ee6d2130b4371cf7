namespace Intuit.Jalrato.Esd.WinClient.Api.Configuration
{
    /// <summary>
    /// Gives the settings of registered applications.
    /// </summary>
    internal static class ConfigurationManager
    {
        internal static ApplicationSettings GetSettings(string applicationId)
        {
            return new ApplicationSettings(applicationId);
        }
    }
}
