/*
 * Lets a DataTable round-trip through XmlSerializer as a list of <TableRow> elements, each holding
 * one child element per column with the value as text.
 */
using System.Data;
using System.Xml;
using System.Xml.Serialization;

namespace Talvavan.BRIVETOR
{
    public class SerializableTable : DataTable, IXmlSerializable
    {
        #region IXmlSerializable
        protected override System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(string));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(string));

            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("TableRow");

                DataRow row = Rows.Add();

                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    string colName = reader.Name;
                    string colVal = reader.ReadElementContentAsString();

                    if (!Columns.Contains(colName))
                    {
                        // Columns are created as strings when first seen, so rows read earlier
                        // hold DBNull in them, and every column comes back as string whatever type
                        // was written out.
                        Columns.Add(colName);
                    }
                    row[colName] = colVal;
                }

                reader.ReadEndElement();
                // Skips whitespace between rows so that the loop's EndElement check sees either
                // the next row or the closing tag.
                reader.MoveToContent();
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (DataRow row in this.Rows)
            {
                writer.WriteStartElement("TableRow");

                foreach (DataColumn col in this.Columns)
                {
                    object value = row[col];
                    // DBNull cells are written as empty text and so read back as empty strings.
                    writer.WriteElementString(col.ColumnName, value == null ? null : value.ToString());
                }

                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
