// Stands in for Windows Installer (msi.dll): its record of the installed products and of the
// patches applied to each. It is a stand-in because Windows isn't available here: the record is
// one small XML file a product, <data directory>/WindowsInstaller/{PRODUCT-CODE}.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Intuit.Jalrato.Esd.Client.Common.Utilities;

namespace Intuit.Jalrato.Esd.Stubs.Windows
{
    /// <summary>
    /// Folder-backed record of installed products (code, name, files) and of the patches applied to
    /// them (code, install date, per-user). Codes are GUID strings, compared case-insensitively and
    /// with or without braces; a code that is not a GUID names no installed product.
    /// </summary>
    internal static class WindowsInstaller
    {
        private static readonly object mSyncRoot = new object();

        /// <summary>
        /// Records a product as installed, replacing any earlier record of it and of its patches.
        /// </summary>
        /// <param name="productCode">The product code, a GUID.</param>
        /// <param name="name">The product's display name.</param>
        /// <param name="files">The product's files; kept as full paths.</param>
        internal static void InstallProduct(string productCode, string name, string[] files)
        {
            var product = new XElement("Product",
                new XAttribute("Code", new Guid(productCode).ToString("B").ToUpperInvariant()),
                new XAttribute("Name", name),
                files.Select(file => new XElement("File", Path.GetFullPath(file))));
            lock (mSyncRoot)
            {
                string path = GetRecordPath(productCode);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                product.Save(path);
            }
        }

        /// <summary>
        /// Tells whether the product is installed.
        /// </summary>
        internal static bool IsProductInstalled(string productCode)
        {
            return Load(productCode) != null;
        }

        /// <summary>
        /// Gets the product's name, or null when it is not installed.
        /// </summary>
        internal static string GetProductName(string productCode)
        {
            return (string)Load(productCode)?.Attribute("Name");
        }

        /// <summary>
        /// Gets the full paths of the product's files (none when it is not installed).
        /// </summary>
        internal static string[] GetProductFiles(string productCode)
        {
            return Load(productCode)?.Elements("File").Select(file => file.Value).ToArray() ?? new string[0];
        }

        /// <summary>
        /// Gets the codes of the patches applied to the product, in the order they were applied.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="perUser">True for per-user patches only, false for per-machine ones only, null for all.</param>
        internal static List<string> GetAppliedPatches(string productCode, bool? perUser = null)
        {
            XElement product = Load(productCode);
            if (product == null)
            {
                return new List<string>();
            }
            return product.Elements("Patch")
                .Where(patch => perUser == null || (bool)patch.Attribute("PerUser") == perUser)
                .Select(patch => (string)patch.Attribute("Code"))
                .ToList();
        }

        /// <summary>
        /// Gets the local time at which the patch was applied to the product.
        /// </summary>
        /// <exception cref="ArgumentException">The patch is not applied to the product.</exception>
        internal static DateTime GetPatchInstallDate(string productCode, string patchCode)
        {
            XElement patch = FindPatch(Load(productCode), patchCode);
            if (patch == null)
            {
                throw new ArgumentException("Patch " + patchCode + " is not applied to product " + productCode);
            }
            return ((DateTime)patch.Attribute("InstallDate")).ToLocalTime();
        }

        /// <summary>
        /// Records a patch as applied to the product, now. A patch already applied stays as it was.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="patchCode">The patch code.</param>
        /// <param name="patchFile">The patch file (.msp); its name is recorded.</param>
        /// <param name="perUser">True for a per-user patch, false for a per-machine one.</param>
        /// <exception cref="ArgumentException">The product is not installed.</exception>
        internal static void ApplyPatch(string productCode, string patchCode, string patchFile, bool perUser = true)
        {
            lock (mSyncRoot)
            {
                XElement product = Load(productCode);
                if (product == null)
                {
                    throw new ArgumentException("Product " + productCode + " is not installed");
                }
                if (FindPatch(product, patchCode) != null)
                {
                    return;
                }
                product.Add(new XElement("Patch",
                    new XAttribute("Code", patchCode),
                    new XAttribute("InstallDate", DateTime.UtcNow),
                    new XAttribute("PerUser", perUser),
                    new XAttribute("File", Path.GetFileName(patchFile))));
                product.Save(GetRecordPath(productCode));
            }
        }

        private static XElement FindPatch(XElement product, string patchCode)
        {
            return product?.Elements("Patch").FirstOrDefault(
                patch => string.Equals((string)patch.Attribute("Code"), patchCode, StringComparison.OrdinalIgnoreCase));
        }

        private static XElement Load(string productCode)
        {
            string path = GetRecordPath(productCode);
            return path != null && File.Exists(path) ? XElement.Load(path) : null;
        }

        private static string GetRecordPath(string productCode)
        {
            Guid code;
            if (!Guid.TryParse(productCode, out code))
            {
                return null;
            }
            return Path.Combine(ClientDirectoryUtilities.GetDataDirectory(), "WindowsInstaller",
                code.ToString("B").ToUpperInvariant() + ".xml");
        }
    }
}
