using System;
using Intuit.Jalrato.Esd.Client.Common.Utilities;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;
using Intuit.Jalrato.Esd.WinClient.Api.Internal.Content;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal.DataConversion
{
    /// <summary>
    /// Turns delivered package data into packages.
    /// </summary>
    internal static class DataConverter
    {
        private const string MicrosoftPatchSetPackageType = "MicrosoftPatchSet";

        /// <summary>
        /// Builds the package of the data's type, delivered to the application.
        /// </summary>
        /// <exception cref="ArgumentException">The data's package type is not known.</exception>
        internal static DeliveryPackage Convert(DeliveryPackageData package, string applicationId)
        {
            ParamValidator.CheckIsNotNull(package, "package");
            if (package.PackageType != MicrosoftPatchSetPackageType)
            {
                throw new ArgumentException("Package " + package.GetUniqueId() + " has the unknown type '" + package.PackageType + "'");
            }
            return new MicrosoftPatchSetUpdatePackage(package, applicationId);
        }
    }
}
