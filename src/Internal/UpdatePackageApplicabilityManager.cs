using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Intuit.Jalrato.Esd.Core.Specific.Installation;
using Intuit.Jalrato.Esd.WinClient.Api.Updates.Advanced;

namespace Intuit.Jalrato.Esd.WinClient.Api.Internal
{
    /// <summary>
    /// Decides which updates still apply to the machine, and in which order they install.
    /// </summary>
    internal static class UpdatePackageApplicabilityManager
    {
        /// <summary>
        /// Tells whether an update still applies: for a patch set, a product that its patches
        /// target is installed and not all of its patches are applied to it yet.
        /// </summary>
        internal static bool IsUpdatePackageApplicable(UpdatePackage package)
        {
            MicrosoftPatchSetUpdatePackage patchSet = package as MicrosoftPatchSetUpdatePackage;
            if (patchSet == null)
                return true;

            foreach (string productCode in patchSet.MicrosoftPatchMetaInfoList.SelectMany(patch => patch.TargetProductCodes).Distinct())
            {
                if (false == MsiHelper.IsProductInstalled(productCode))
                    continue;

                List<string> applied = MsiHelper.GetProductPatches(productCode, false);
                applied.AddRange(MsiHelper.GetProductPatches(productCode, true));
                if (patchSet.MicrosoftPatchMetaInfoList.Any(patch => false == applied.Contains(patch.PatchCode, StringComparer.OrdinalIgnoreCase)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the updates that still apply, in the order they install: their publication order.
        /// </summary>
        internal static Collection<UpdatePackage> DetermineUpdatePackageSequence(ReadOnlyCollection<UpdatePackage> packages)
        {
            return new Collection<UpdatePackage>(packages.Where(IsUpdatePackageApplicable).OrderBy(package => package.Data.Sequence).ToList());
        }
    }
}
