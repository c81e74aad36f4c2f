using System;
using System.Runtime.Serialization;

namespace JalreRio.Net
{
	/// <summary>
	/// One licensed feature of a product; also read from entitlement JSON.
	/// </summary>
	[DataContract]
	public class LicenseFeature
	{
		/// <summary>
		/// The catalog feature ID that LicenseCheck matches.
		/// </summary>
		[DataMember]
		internal string featureId { get; set; }

		[DataMember]
		public string name { get; internal set; }

		[DataMember]
		public string productId { get; internal set; }

		[DataMember]
		public DateTime startDateUTC { get; internal set; }

		[DataMember]
		public DateTime endDateUTC { get; internal set; }

		/// <summary>
		/// Licensed duration in days, counted from activation less the days already used.
		/// </summary>
		[DataMember]
		public int length { get; internal set; }
	}
}
