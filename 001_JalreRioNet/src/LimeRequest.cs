/*
 * Request body serialised by data contract: the five id members are left out when null, while
 * computerKey and clientTimeUTC are always written.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace JalreRio.Net
{
	[DataContract]
	class LimeRequest
	{
		[DataMember(EmitDefaultValue = false)]
		public string userId { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string productId { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string licenseGroupId { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string licenseActivationId { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public List<string> licenseActivationIds { get; set; }

		[DataMember]
		public string computerKey { get; set; }

		[DataMember]
		public string clientTimeUTC { get; set; }

		/// <summary>
		/// Not serialised itself; the setter writes clientTimeUTC as year-month-day plus 24-hour
		/// time with one tenth-of-a-second digit.
		/// </summary>
		internal DateTime clientDateUTC
		{
			get { return LimeUtil.ParseDate(this.clientTimeUTC); }
			set { this.clientTimeUTC = value.ToString("yyyy-MM-dd HH:mm:ss.f"); }
		}
	}
}
