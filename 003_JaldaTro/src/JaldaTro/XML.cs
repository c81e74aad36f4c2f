/*
 * Reads and writes objects as XML files with XmlSerializer, reporting failures through a bool
 * instead of exceptions.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace JaldaTro
{
    public class XML
    {
        /// <summary>
        /// A missing file or a failed deserialization returns false and leaves obj at its default.
        /// DTDs are prohibited and no resolver is set, so a document with a DOCTYPE fails to load
        /// and no external resource is fetched.
        /// </summary>
        public static bool LoadObject<T>(string filename, out T obj)
        {
            obj = default(T);
            if (!File.Exists(filename))
                return false;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (FileStream fileStream = File.OpenRead(filename))
                using (XmlReader reader = XmlReader.Create(fileStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    obj = (T)serializer.Deserialize(reader);
                }
            }
            catch { }

            return obj != null;
        }

        /// <summary>
        /// A null object returns false without touching the file. Missing parent directories are
        /// created, File.Create overwrites any existing file, and any exception returns false.
        /// </summary>
        public static bool SaveObject<T>(string filename, T obj)
        {
            if (obj == null)
                return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename)));
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (FileStream fileStream = File.Create(filename))
                {
                    serializer.Serialize(fileStream, obj);
                }
                return true;
            }
            catch { }

            return false;
        }
    }
}
