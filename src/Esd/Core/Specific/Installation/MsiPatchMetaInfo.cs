using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Intuit.Jalrato.Esd.Core.Specific.Installation
{
    /// <summary>
    /// A Windows Installer patch's facts, read from its patch applicability XML
    /// (&lt;MsiPatch PatchGUID="…"&gt;&lt;TargetProduct&gt;&lt;TargetProductCode&gt;…).
    /// </summary>
    public class MsiPatchMetaInfo
    {
        /// <summary>
        /// Parses the patch applicability XML.
        /// </summary>
        /// <param name="patchXml">The patch applicability XML.</param>
        /// <param name="patchFileName">The patch file's name.</param>
        /// <param name="sizeInBytes">The patch file's size.</param>
        internal MsiPatchMetaInfo(string patchXml, string patchFileName, long sizeInBytes)
        {
            XElement patch = XElement.Parse(patchXml);
            PatchCode = (string)patch.Attribute("PatchGUID");
            TargetProductCodes = patch.Descendants(patch.Name.Namespace + "TargetProductCode").Select(code => code.Value.Trim()).ToList();
            PatchFileName = patchFileName;
            SizeInBytes = sizeInBytes;
        }

        /// <summary>
        /// The patch code (PatchGUID).
        /// </summary>
        public string PatchCode { get; }

        /// <summary>
        /// The product codes of the products that the patch applies to.
        /// </summary>
        public List<string> TargetProductCodes { get; }

        /// <summary>
        /// The patch file's name.
        /// </summary>
        public string PatchFileName { get; }

        /// <summary>
        /// The patch file's size.
        /// </summary>
        public long SizeInBytes { get; }
    }
}
