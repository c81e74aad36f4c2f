/*
 * Data-contract payload of two strings, serialized data first, then header.
 */
using System.Runtime.Serialization;

namespace JalreRio.Net
{
	[DataContract]
	public class LimePayload
	{		
		[DataMember(Order = 1)]
		public string data { get; set; }

		[DataMember(Order = 2)]
		public string header { get; set; }
		
	}
}
