using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JalreRio.Net
{
	/// <summary>
	/// A licence as the server answered it; serverDateUTC is the server time of the last answer.
	/// </summary>
	[DataContract]
	public class LicenseInfo
	{
		[DataMember]
		public LicenseActivationKey activationKey { get; internal set; }

		[DataMember]
		public DateTime serverDateUTC { get; internal set; }

		[DataMember]
		public string status { get; internal set; }
	}

	/// <summary>
	/// The activation of a licence group for one user on one computer; status "A" is active.
	/// </summary>
	[DataContract]
	public class LicenseActivationKey
	{
		[DataMember]
		public List<LicenseFeature> features { get; internal set; }

		[DataMember]
		public string licenseGroupId { get; internal set; }

		[DataMember]
		public string licenseActivationId { get; internal set; }

		[DataMember]
		public string userId { get; internal set; }

		[DataMember]
		public string status { get; internal set; }

		[DataMember]
		public DateTime activatedDateUTC { get; internal set; }

		[DataMember]
		public int daysUsed { get; internal set; }

		/// <summary>
		/// The computer the server activated the licence for.
		/// </summary>
		[DataMember]
		internal string computerKey { get; set; }
	}
}
