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

        internal override string Header()
        {
            // one way or another we have to handle the end case of the last entry... whether that comes from header or footer
            // we need to not write the comma after the last item.
            return "[" + NewLine;
        }

        internal override string Footer()
        {
            // please note that calling filter n times will end up with n extra footers... only write it at the end!
            return "]" + NewLine;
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

            return "{" + string.Join(", ", json) + " }," + NewLine;
        }
    }
}
