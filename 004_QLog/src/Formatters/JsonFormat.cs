using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using static System.Environment;

namespace QLog.Formatters
{
    public class JsonFormat : QLogFormatter
    {
        internal override string Extension { get { return "json"; } }

        // set by the header, so the first entry of a file is written without a leading comma
        bool first = true;

        internal override string Header()
        {
            // the comma goes before every entry but the first, so none follows the last item.
            first = true;
            return "[" + NewLine;
        }

        internal override string Footer()
        {
            // please note that calling filter n times will end up with n extra footers... only write it at the end!
            return NewLine + "]" + NewLine;
        }

        internal override string Format(QLogItem item)
        {
         var _ = base.Format(item);
            var fieldNames = Layout.FieldHeaders;
            var fields = Layout.RenderFields(item);

            // Pairs names with values by index, stopping at the shorter list.
            int len = Math.Min(fieldNames.Length, fields.Count);
            List<string> json = new List<string>();

            for (int i = 0; i < len; i++)
                json.Add("\"" + fieldNames[i] + "\": \"" + HttpUtility.JavaScriptStringEncode(fields[i]) + "\"");

            var separator = first ? "" : "," + NewLine;
            first = false;
            return separator + "{" + string.Join(", ", json) + " }";
        }
    }
}
