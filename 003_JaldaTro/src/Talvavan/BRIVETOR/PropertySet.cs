/*
 * Stores string properties that serialize to XML as <properties> with one child element per key,
 * where the element name is the key and its text is the value.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Talvavan.BRIVETOR
{
    [XmlRoot("properties")]
    public class PropertySet : Dictionary<string, string>, IXmlSerializable
    {
        #region Accessors
        /// <summary>
        /// Declared with new, so it hides the base indexer only when the object is used as a
        /// PropertySet; through a Dictionary reference, a missing key still throws.
        /// </summary>
        public new string this[string key]
        {
            get
            {
                if (!ContainsKey(key))
                {
                    return null;
                }
                return base[key];
            }
            set
            {
                base[key] = value;
            }
        }

        public bool Exists(string name)
        {
            return ContainsKey(name);
        }

        public string ItemValue(string name)
        {
            return !ContainsKey(name) ? null : this[name];
        }
        #endregion

        #region IXmlSerializable
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                string name = reader.Name;
                string val = reader.ReadElementContentAsString();

                // Add throws on a repeated element name or on a key that is already present.
                Add(name, val);
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (string key in this.Keys)
            {
                // Null values are left out, so those keys are absent after a round trip; every key
                // must also be a valid XML element name.
                if (this[key] != null)
                {
                    writer.WriteStartElement(key);
                    writer.WriteString(this[key]);
                    writer.WriteEndElement();
                }
            }
        }
        #endregion
    }
}
