using Intuit.Jalrato.Esd.Stubs.Windows;

namespace Intuit.Jalrato.Esd.Core.Specific.Installation
{
    /// <summary>
    /// Reads what Windows Installer knows of an installed product.
    /// </summary>
    internal static class InstalledProductInfoRetriever
    {
        /// <summary>
        /// Gets the display name of the installed product whose product code is the application's
        /// identifier, or null when no such product is installed.
        /// </summary>
        public static string GetInstalledProductDisplayName(string applicationId)
        {
            return WindowsInstaller.GetProductName(applicationId);
        }
    }
}
