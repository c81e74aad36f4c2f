/*
 * Writes each item as a tab-indented Log element inside a QLogs root that Header opens and Footer
 * closes. The sanitized message is the element text, and the layout's fields become attributes
 * named by the field headers.
 */
using System;

namespace QLog.Formatters
{
    public class XmlFormat : QLogFormatter
    {
        internal override string Extension => "xml";
        internal override string Header() => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + "<QLogs>" + Environment.NewLine;

        internal override string Footer() => "</QLogs>" + Environment.NewLine;

        internal override string Format(QLogItem item)
        {
            string message = base.Format(item);
            var element = new System.Xml.Linq.XElement("Log", message);

            base.Format(item);
            var fieldHeaders = Layout.FieldHeaders;
            var columns = Layout.RenderFields(item);
            // Headers and rendered fields are paired by index only up to the shorter list. For
            // example, 3 headers and 2 fields give 2 attributes and no out-of-range index.
            int limit = Math.Min(fieldHeaders.Length, columns.Count);

            for (int i = 0; i < limit; i++)
            {
                element.SetAttributeValue(fieldHeaders[i], columns[i]);
            }

            return "\t" + element.ToString() + Environment.NewLine;
        }
    }
}
