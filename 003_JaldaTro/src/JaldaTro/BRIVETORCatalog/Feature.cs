/*
 * Data-contract record for a product feature. Catalog treats a feature whose name contains "Core"
 * as its product's core feature and resolves its component ids against the catalog's components.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaldaTro.BRIVETORCatalog
{
    [DataContract]
    public class Feature
    {

        [DataMember]
        public string createdUTC { get; set; }

        [DataMember]
        public string creator { get; set; }

        [DataMember]
        public string description { get; set; }

        [DataMember]
        public string featureType { get; set; }

        /// <summary>
        /// ID/Fingerprint of the feature
        /// </summary>
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public bool isInternal { get; set; }

        [DataMember]
        public bool isLicenseOnly { get; set; }

        [DataMember]
        public bool isObsolete { get; set; }

        /// <summary>
        /// The "Core" test is a case-sensitive substring match; two matching features in one
        /// product make the core lookups return null.
        /// </summary>
        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string productId { get; set; }

        [DataMember]
        public string subtitle { get; set; }

        [DataMember]
        public string type { get; set; }

        [DataMember]
        public string logo { get; set; }

        [DataMember]
        public string modifiedUTC { get; set; }
        [DataMember]
        public string GUID { get; set; }



        /// <summary>
        /// Holds component ids, not names. GetCoreComponentIDFromProduct tries them in this order
        /// and returns the first Core one.
        /// </summary>
        [DataMember]
        public List<string> components { get; set; }

    }
}
