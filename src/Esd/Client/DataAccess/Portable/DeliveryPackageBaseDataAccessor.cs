using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Intuit.Jalrato.Esd.Core.Portable.Definitions;

namespace Intuit.Jalrato.Esd.Client.DataAccess.Portable
{
    /// <summary>
    /// Reads the delivery packages kept in a persistent store; each is stored as the XML of its
    /// <see cref="DeliveryPackageData"/>.
    /// </summary>
    internal class DeliveryPackageBaseDataAccessor : DeliveryTargetBaseDataAccessor
    {
        private static readonly XmlSerializer mSerializer = new XmlSerializer(typeof(DeliveryPackageData));

        internal DeliveryPackageBaseDataAccessor(string directory)
            : base(directory)
        {
        }

        /// <summary>
        /// Gets the stored packages.
        /// </summary>
        /// <param name="filter">null: every stored package (the only filter there is).</param>
        internal DeliveryPackageData[] GetDeliveryPackages(object filter)
        {
            return ToPackages(mPersistenceHelper.ExecuteNonTransactedReader(
                "SELECT Data FROM DeliveryPackage ORDER BY Sequence;"));
        }

        /// <summary>
        /// Turns rows whose first column is a package's XML into packages.
        /// </summary>
        protected static DeliveryPackageData[] ToPackages(List<object[]> rows)
        {
            DeliveryPackageData[] packages = new DeliveryPackageData[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                packages[i] = FromXml((string)rows[i][0]);
            }

            return packages;
        }

        protected static DeliveryPackageData FromXml(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (DeliveryPackageData)mSerializer.Deserialize(reader);
            }
        }

        protected static string ToXml(DeliveryPackageData package)
        {
            using (StringWriter writer = new StringWriter())
            {
                mSerializer.Serialize(writer, package);
                return writer.ToString();
            }
        }
    }
}
