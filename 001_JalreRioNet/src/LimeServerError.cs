/*
 * Data-contract shape for an error with numeric code and id plus message and details text.
 */
using System.Runtime.Serialization;
namespace JalreRio.Net
{
	[DataContract]
	public class LimeServerError
	{
		[DataMember]
		public int errorCode { get; set; }

		[DataMember]
		public int errorId { get; set; }

		[DataMember]
		public string errorMessage { get; set; }
		
		[DataMember]
		public string errorDetails { get; set; }
	}
}
