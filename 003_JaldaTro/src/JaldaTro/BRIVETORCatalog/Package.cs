/*
 * Data-contract record for one published package, read by Catalog mainly through componentsV2 for
 * version, file and update queries. productId links it to a product's id, releaseBranch filters
 * branch queries, and targetOS filters the OS overload. A packageType of "Shared" ignoring case
 * marks shared packages, and isInternal decides whether a component counts as external.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaldaTro.BRIVETORCatalog
{
    [DataContract]
    public class Package
    {
        [DataMember]
        public string author { get; set; }

        [DataMember]
        public string dateExpiry { get; set; }

        [DataMember]
        public string datePublished { get; set; }

        [DataMember]
        public string filename { get; set; }

        /// <summary>
        /// Unique id of the package.
        /// </summary>
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public bool isAutoUpdateEnabled { get; set; }

        [DataMember]
        public bool isAutoUpdateOptional { get; set; }

        [DataMember]
        public bool isInternal { get; set; }

        [DataMember]
        public bool isObsolete { get; set; }

        [DataMember]
        public string packageType { get; set; }

        [DataMember]
        public string productId { get; set; }

        [DataMember]
        public string publishTeam { get; set; }

        [DataMember]
        public string publishUser { get; set; }

        /// <summary>
        /// Compared with ==, so branch matching is case-sensitive.
        /// </summary>
        [DataMember]
        public string releaseBranch { get; set; }

        [DataMember]
        public string repositoryPath { get; set; }

        [DataMember]
        public string targetArch { get; set; }

        /// <summary>
        /// Compared with OSType member names exactly and case-sensitively.
        /// </summary>
        [DataMember]
        public string targetOS { get; set; }

        [DataMember]
        public string version { get; set; }

        [DataMember]
        public List<PackageComponent> components { get; set; }

        /// <summary>
        /// Most Catalog scans walk this without a null check, so a null here makes them throw, log
        /// and return their fallback value; GetAvailablePackages skips such packages, and
        /// ContainsLatestFields returns false.
        /// </summary>
        [DataMember]
        public List<PackageComponent> componentsV2 { get; set; }

        [DataMember]
        public string installSize { get; set; }

        [DataMember]
        public string packageSize { get; set; }
        /// <summary>
        /// Additional Infomation for the package as Json Format
        /// </summary>
        [DataMember]
        public string jsonMetadata { get; set; }
    }
}
