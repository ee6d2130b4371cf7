using System.Collections.Generic;
using Intuit.Jalrato.Esd.Stubs.Windows;

namespace Intuit.Jalrato.Esd.Core.Specific.Installation
{
    /// <summary>
    /// Queries Windows Installer about installed products.
    /// </summary>
    internal static class MsiHelper
    {
        /// <summary>
        /// Tells whether the product (a product code) is installed.
        /// </summary>
        public static bool IsProductInstalled(string productCode)
        {
            return WindowsInstaller.IsProductInstalled(productCode);
        }

        /// <summary>
        /// Gets the codes of the patches applied to the product.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="machine">True for per-machine patches, false for per-user ones.</param>
        public static List<string> GetProductPatches(string productCode, bool machine)
        {
            return WindowsInstaller.GetAppliedPatches(productCode, !machine);
        }
    }
}
