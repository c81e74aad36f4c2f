/*
 * Data-contract record of string key and iv plus two optional signatures, which are omitted from
 * serialized output when null.
 */
using System.Runtime.Serialization;

namespace JalreRio.Net
{
	[DataContract]
	class LimeHeader
	{
		[DataMember]
		public string key { get; set; }

		[DataMember]
		public string iv { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string signature { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string signature2 { get; set; }
	}
}
