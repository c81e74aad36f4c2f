/*
 * Converts objects to and from JSON with DataContractJsonSerializer, writing and reading every
 * DateTime member in DateFormat as UTC, and converts dates to and from Unix seconds. ToJson and
 * FromJson each build a new serializer for their type, so calls share no state. Lime uses them for
 * licence messages and for the time salt of its signatures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace JalreRio.Net
{
	internal static class LimeUtil
	{
		/// <summary>
		/// Keeps one decimal of a second, so a date written as JSON loses precision. For example,
		/// 12:30:45.678 is written as 12:30:45.6.
		/// </summary>
		internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.f";
		static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Reads a UTC date written with DateFormat; anything else gives DateTime.MinValue.
		/// </summary>
		internal static DateTime ParseDate(string date)
		{
			DateTime result;
			if (DateTime.TryParseExact(date, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
				return result;
			return DateTime.MinValue;
		}

		internal static DateTime FromUnixTime(uint seconds)
		{
			return Epoch.AddSeconds(seconds);
		}

		/// <summary>
		/// Dates before 1970 give 0.
		/// </summary>
		internal static uint ToUnixTime(DateTime date)
		{
			double seconds = (date.ToUniversalTime() - Epoch).TotalSeconds;
			// The cast drops the fraction. For example, 1.9 seconds after the epoch gives 1.
			return seconds <= 0 ? 0 : (uint)seconds;
		}

		static DataContractJsonSerializer Serializer<T>()
		{
			DateTimeFormat format = new DateTimeFormat(DateFormat, CultureInfo.InvariantCulture);
			format.DateTimeStyles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
			return new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings() { DateTimeFormat = format });
		}

		internal static string ToJson<T>(T obj)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				Serializer<T>().WriteObject(stream, obj);
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		/// <summary>
		/// Throws on malformed input.
		/// </summary>
		internal static T FromJson<T>(string json)
		{
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
			{
				return (T)Serializer<T>().ReadObject(stream);
			}
		}
	}
}
