using System;
using System.Collections.Generic;

namespace QLog.Formatters
{

    public class CsvFormat : QLogFormatter
    {
        internal override string Extension { get { return "csv"; } }

        internal override string Header()
        {
            // caller should create one of these for each stream, since it has no knowledge of the stream
            // writing it on start is quite easy (and cheap) for little or no value, so we basically ignore it
            return string.Join(",", Layout.FieldHeaders) + Environment.NewLine;
        }

        internal override string Format(QLogItem item)
        {
            // The base call is kept for its side effects; its text is not used, and each row is
            // built from the field values.
            var _ = base.Format(item);
            var fields = Layout.RenderFields(item);
            List<string> quotedFields = new List<string>();

            foreach (var field in fields)
                quotedFields.Add("\"" + (field ?? "").Replace("\"", "\"\"") + "\"");

            return string.Join(",", quotedFields) + Environment.NewLine;
        }
    }
}
