/*
 * Converts between JSON text and objects with DataContractJsonSerializer, using UTF-8 and a
 * DateTime format that defaults to "yyyy-MM-dd HH:mm:ss.f". Failures are logged and turned into
 * default(T) or null instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace JaldaTro
{
    public static class Json
    {
        /// <summary>
        /// A null string, malformed JSON or a type the serializer cannot handle all yield
        /// default(T), so a null or zero result can mean failure.
        /// </summary>
        public static T Deserialize<T>(string json, string dateFormat = "yyyy-MM-dd HH:mm:ss.f")
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings() { DateTimeFormat = new DateTimeFormat(dateFormat) });
                    return (T) serializer.ReadObject(stream);
                }
            }
            catch (Exception ex) { Logger.Log(ex); }
            return default(T);
        }

        /// <summary>
        /// DateTime values round-trip only when the same dateFormat is later passed to Deserialize;
        /// returns null on failure.
        /// </summary>
        public static string Serialize<T>(T obj, string dateFormat = "yyyy-MM-dd HH:mm:ss.f")
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings() { DateTimeFormat = new DateTimeFormat(dateFormat) });
                    serializer.WriteObject(stream, obj);
                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            catch (Exception ex) { Logger.Log(ex); }
            return null;
        }
    }
}
