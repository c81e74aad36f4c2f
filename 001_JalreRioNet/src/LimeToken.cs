/*
 * Serialisable token naming a product, a feature and an optional activation. It is stamped with
 * the current UTC time when constructed and counts as expired 24 hours after that stamp.
 */
using System;
using System.Runtime.Serialization;

namespace JalreRio.Net
{
	[DataContract]
	public class LimeToken
	{
		[DataMember]
		public string productId { get; internal set; }

		[DataMember]
		public string featureId { get; internal set; }

		/// <summary>
		/// Serialised although it is internal; timestampUTC reads and writes it through the
		/// LimeUtil conversions.
		/// </summary>
		[DataMember]
		internal uint timestamp { get; set; }

		[DataMember]
		public string activationId { get; internal set; }

		public DateTime timestampUTC
		{
			get { return LimeUtil.FromUnixTime(this.timestamp); }
			set { timestamp = LimeUtil.ToUnixTime(value); }
		}

		public DateTime expiryUTC
		{
			get { return this.timestampUTC.AddHours(24); }
		}

		public bool isExpired
		{
			// Checked against the clock on every read, so a stored token becomes expired without
			// being changed.
			get { return expiryUTC < DateTime.UtcNow; }
		}

		internal LimeToken()
		{
			this.timestampUTC = DateTime.UtcNow;
		}

		internal LimeToken(string product, string feature) : this()
		{
			this.productId = product;
			this.featureId = feature;
		}

		internal LimeToken(string product, string feature, string activationID) : this(product, feature)
		{
			this.activationId = activationID;
		}
	}
}
