using Intuit.Jalrato.Esd.Core.Portable.Definitions;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal
{
    /// <summary>
    /// Helpers of the client.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// Gets the unique ID of a package: "VersionIndependentId_Major.Minor".
        /// </summary>
        internal static string GetUniqueId(DeliveryPackageData package)
        {
            return package.GetUniqueId();
        }
    }
}
