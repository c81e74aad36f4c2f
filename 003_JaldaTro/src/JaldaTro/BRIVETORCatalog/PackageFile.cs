/*
 * One file of a package component; Catalog.IsFilePresent compares only the first file's filename,
 * exactly.
 */
using System.Runtime.Serialization;

namespace JaldaTro.BRIVETORCatalog
{
    [DataContract]
    public class PackageFile
    {
        [DataMember]
        public uint filesize { get; set; }

        [DataMember]
        public string tokenId { get; set; }

        [DataMember]
        public string filename { get; set; }
    }
}
