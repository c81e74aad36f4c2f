/*
 * Data-contract message pairing a type string with a LimePayload, serialized type first.
 */
using System.Runtime.Serialization;

namespace JalreRio.Net
{
	[DataContract]
	public class LimeMessage
	{
		[DataMember(Order = 1)]
		public string messageType { get; set; }

		[DataMember(Order = 2)]
		public LimePayload messagePayload { get; set; }
	}
}
