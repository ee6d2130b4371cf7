namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.Content
{
    /// <summary>
    /// Marks content that is installed.
    /// </summary>
    internal interface IInstaller
    {
    }
}

// A namespace that UpdatePackage.cs imports and that holds no type.
namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.ComponentModel { }
