/*
 * Holds one parsed layout together with a field list and date and time formats, which the three
 * constructors fill from a detail level, an explicit field list or a layout expression. Render
 * turns an item into a single string by running the LayoutRenderer tokens that LayoutParser built
 * from Layout. RenderFields instead yields one string per entry of Fields, and FieldHeaders
 * supplies labels in the same order for the CSV and JSON formatters. Because the headers are
 * derived from Fields, every constructor must assign Fields before it calls GetFieldHeaders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QLog.Layouts;

namespace QLog.Layouts
{
    public class QLogLayout
    {
        /// <summary>
        /// Render checks this flag; if parsing leaves RenderLayout null, it falls back to a fixed
        /// emergency line instead of rendering the tokens.
        /// </summary>
        public bool isValid => RenderLayout != null;

        public string Layout { get; private set; }
        public QLogDetailLevel DetailLevel { get; private set; }

        public string DateFormat { get; private set; }
        public string TimeFormat { get; private set; }
        /// <summary>
        /// The date and time formats are joined with a space, so "yyyy-MM-dd" and "HH:mm:ss" give
        /// "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        internal string DateTimeFormat { get { return DateFormat + " " + TimeFormat; } }

        /// <summary>
        /// Index-aligned with Fields; JsonFormat pairs names and values by position, and CsvFormat
        /// writes them as its header row.
        /// </summary>
        internal string[] FieldHeaders { get; private set; }
        public List<LayoutField> Fields { get; internal set; } = new List<LayoutField>();
        internal List<LayoutRenderer> RenderLayout = new List<LayoutRenderer>();

        public QLogLayout(QLogDetailLevel detailLevel, string dateFormat = null, string timeFormat = null)
        {
            DetailLevel = detailLevel;
            Layout = GetLayout(detailLevel);
            Fields = GetFields(detailLevel);
            // This must follow the assignment of Fields on the line above, because the headers are
            // read from it.
            FieldHeaders = GetFieldHeaders().ToArray();
            // A null format, or one that throws when formatting, falls back to the default format
            // for the given level.
            DateFormat = isValidDateFormat(dateFormat) ? dateFormat : GetDateFormat(detailLevel);
            TimeFormat = isValidDateFormat(timeFormat) ? timeFormat : GetTimeFormat(detailLevel);
            RenderLayout = LayoutParser.Parse(Layout);
        }

        public QLogLayout(List<LayoutField> fields, string dateFormat = null, string timeFormat = null)
        {
            // A null or empty list falls back to the Default detail level's fields.
            Fields = fields == null || fields.Count == 0 ? GetFields(QLogDetailLevel.Default) : fields;
            FieldHeaders = GetFieldHeaders().ToArray();
            // Each field becomes a "{$name}" token, separated by spaces, so [level, message] gives
            // "{$level} {$message}".
            Layout = string.Join(" ", Fields.Select(f => "{$" + f.ToString() + "}"));
            DetailLevel = QLogDetailLevel.Custom;
            DateFormat = isValidDateFormat(dateFormat) ? dateFormat : GetDateFormat(QLogDetailLevel.Default);
            TimeFormat = isValidDateFormat(timeFormat) ? timeFormat : GetTimeFormat(QLogDetailLevel.Default);
            RenderLayout = LayoutParser.Parse(Layout);
        }

        public QLogLayout(string expression, string dateFormat = null, string timeFormat = null)
        {
            Layout = expression;
            // Fields stays at the Default set here, so CSV and JSON output ignores the custom
            // expression.
            Fields = GetFields(QLogDetailLevel.Default);
            FieldHeaders = GetFieldHeaders().ToArray();
            DetailLevel = QLogDetailLevel.Custom;
            DateFormat = isValidDateFormat(dateFormat) ? dateFormat : GetDateFormat(QLogDetailLevel.Default);
            TimeFormat = isValidDateFormat(timeFormat) ? timeFormat : GetTimeFormat(QLogDetailLevel.Default);
            RenderLayout = LayoutParser.Parse(Layout);
        }

        internal static List<LayoutField> ParseFields(string fieldList)
        {
            List<LayoutField> fields = new List<LayoutField>();
            // The list is split on commas and matched case-insensitively; names that do not parse
            // are skipped, and null input gives an empty list.
            string[] specified = fieldList?.Split(',');
            if (specified == null)
                return fields;

            foreach (string fieldStr in specified)
                if (Enum.TryParse(fieldStr, true, out LayoutField field))
                    fields.Add(field);

            return fields;
        }

        private bool isValidDateFormat(string format)
        {
            // A format is accepted when formatting the current time does not throw; null, or any
            // exception, yields false.
            try { if (format != null) return DateTime.Now.ToString(format) != null; } catch { }
            return false;
        }


        internal string Render(QLogItem item)
        {
            // The fallback still shows the timestamp, the level padded to 8 characters and the
            // message.
            if (!isValid)
                return "[QLOG:BadLayout!]  " + item.Timestamp.LocalDateTime.ToString("o") + "  " + QLogManager.LogLevelName(item.Level).PadLeft(8) + "  " + item.Message;

            return LayoutRenderer.Render(this, RenderLayout, item);
        }

        internal List<string> RenderFields(QLogItem item)
        {
            return LayoutRenderer.Render(this, Fields, item);
        }

        private List<string> GetFieldHeaders()
        {
            List<string> headers = new List<string>();
            if (Fields == null)
                return headers;

            foreach (var field in Fields)
                if (field == LayoutField.combined)
                    headers.Add("message");
                else
                    headers.Add(field.ToString().ToLower());

            return headers;
        }

        internal string GetLayout(QLogDetailLevel level)
        {
            switch (level)
            {
                case QLogDetailLevel.Minimal: return Constants.LayoutMinimal;
                case QLogDetailLevel.Trace: return Constants.LayoutTrace;
                case QLogDetailLevel.Verbose: return Constants.LayoutVerbose;
            }
            // Default, Custom and any other unlisted level share the default layout.
            return Constants.LayoutDefault;
        }

        internal List<LayoutField> GetFields(QLogDetailLevel level)
        {
            switch (level)
            {
                case QLogDetailLevel.Minimal:
                    return new List<LayoutField> { LayoutField.time, LayoutField.level, LayoutField.combined };
                case QLogDetailLevel.Trace:
                    return new List<LayoutField> { LayoutField.datetime, LayoutField.level, LayoutField.combined, LayoutField.callermethod, LayoutField.callerfile, LayoutField.callerline };
                case QLogDetailLevel.Verbose:
                    return new List<LayoutField> { LayoutField.datetime, LayoutField.hostname, LayoutField.logger, LayoutField.logsequence, LayoutField.pid, LayoutField.tid, LayoutField.level, LayoutField.combined, LayoutField.callermethod, LayoutField.callerfile, LayoutField.callerline };
            }
            // This is the field set used for Default, and also by the list and expression
            // constructors.
            return new List<LayoutField> { LayoutField.datetime, LayoutField.level, LayoutField.combined, LayoutField.logger, LayoutField.trace };
        }

        internal string GetDateFormat(QLogDetailLevel level)
        {
            return Constants.DateLayoutDefault; // all have the same date format
        }

        internal string GetTimeFormat(QLogDetailLevel level)
        {
            switch (level)
            {
                case QLogDetailLevel.Minimal: return Constants.TimeLayoutMinimal;
                case QLogDetailLevel.Trace: return Constants.TimeLayoutVerbose;
                case QLogDetailLevel.Verbose: return Constants.TimeLayoutVerbose;
            }
            // Minimal uses its own time format, Trace and Verbose share the verbose one, and every
            // other level gets the default.
            return Constants.TimeLayoutDefault;
        }
    }
}
