namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.Content
{
    /// <summary>
    /// Marks content that is installed.
    /// </summary>
    internal interface IInstaller
    {
    }
}
