namespace Intuit.Jalrato.Esd.WinClient.Api.Content
{
    /// <summary>
    /// How an application reaches the internet.
    /// </summary>
    public enum InternetConnectionMethod
    {
        Automatic,
        Direct,
        Proxy
    }
}
