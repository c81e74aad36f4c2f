/*
 * Data-contract record for one catalog component. Catalog finds it by exact id, or by name or id
 * ignoring case, and uses its name as the key for version options.
 */
using System.Runtime.Serialization;

namespace JaldaTro.BRIVETORCatalog
{
    [DataContract]

    public class Component
    {

        /// <summary>
        /// Catalog compares this with "Core" case-sensitively to choose a product's core component;
        /// a null value ends that search with null.
        /// </summary>
        [DataMember]
        public string componentType { get; set; }

        [DataMember]
        public string createdUTC { get; set; }

        [DataMember]
        public string creator { get; set; }

        [DataMember]
        public string description { get; set; }

        [DataMember]
        public string displayName { get; set; }

        /// <summary>
        /// This is unique UUID associated to the component
        /// </summary>
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public bool isObsolete { get; set; }

        [DataMember]
        public bool isThirdParty { get; set; }

        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string subtitle { get; set; }

        [DataMember]
        public string downloadURL { get; set; }
    }
}
