using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace QLog.Layouts
{
    /// <summary>
    /// One parsed token of a layout expression; a layout is a list of these, rendered in order and
    /// concatenated.
    /// </summary>
    internal class LayoutRenderer
    {
        private const int ZoneDefault = 0;
        private const int ZoneUtc = 1;
        private const int ZoneLocal = 2;

        /// <summary>
        /// len1 and len2 are the numeric forms of arg1 and arg2, used as counts or widths by
        /// opcodes such as pad, tab and wrap.
        /// </summary>
        private LayoutOpcode opcode;
        private int len1, len2;
        private string param1, param2, param3;               // string or nested layout (if param1Render is non-null)
        private List<LayoutRenderer> param1Render, param2Render, param3Render;      // for fully tokenized nested params

        internal LayoutRenderer(LayoutOpcode op,
                                string arg1 = null, string arg2 = null, string arg3 = null,
                                List<LayoutRenderer> arg1exp = null, List<LayoutRenderer> arg2exp = null, List<LayoutRenderer> arg3exp = null)
        {
            this.opcode = op;
            this.param1 = arg1;
            this.param2 = arg2;
            this.param3 = arg3;
            this.param1Render = arg1exp;
            this.param2Render = arg2exp;
            this.param3Render = arg3exp;

            // A non-numeric or null argument leaves the length at 0, which every opcode below
            // treats as "no padding" or "no limit".
            int.TryParse(arg1, out len1);
            int.TryParse(arg2, out len2);
        }

        // This constructor exists solely to wrap un-tokenized string content into a equivalent
        // LayoutOpcode.text compatible with the other overloads.
        internal LayoutRenderer(string text) : this(LayoutOpcode.text, text) { }

        // Take the supplied list of LayoutRenderer tokens, and render them, along with an item
        // to an output string.
        internal static string Render(QLogLayout layout, List<LayoutRenderer> renderers, QLogItem item)
        {
            // Plain string concatenation; each token is small, and an empty renderer list yields
            // "".
            string output = "";
            foreach (LayoutRenderer rend in renderers)
                output += rend.Render(layout, item);
            return output;
        }


        // This is split out from Render() because there are several nested parameters which must
        // be rendered separately, and this allows the rendering to be selectively applied to each one.
        private string Render(QLogLayout layout, QLogItem item)
        {
            // Each parameter is either literal text or a nested token list rendered against the
            // same item; a null result becomes "" so the string operators below never see null.
            string text = (param1Render == null ? param1 : Render(layout, param1Render, item)) ?? "";
            string text2 = (param2Render == null ? param2 : Render(layout, param2Render, item)) ?? "";
            string text3 = (param3Render == null ? param3 : Render(layout, param3Render, item)) ?? "";

            switch (opcode)     // switch based on the layout opcode (samples will be shown for {0})
            {
                // literal text (no token syntax)
                case LayoutOpcode.text:
                    return text;

                // printables
                case LayoutOpcode.newline:      // {newline 0x or {nl 0x}
                    // Counts of 0 or 1 (including an unparsed count) emit a single newline;
                    // {newline 3} emits three.
                    if (len1 > 1)
                        return new StringBuilder().Insert(0, Environment.NewLine, len1).ToString();
                    else
                        return Environment.NewLine;

                case LayoutOpcode.tab:          // {tab 0x}, {tab}
                    if (len1 > 1)
                        return new string('\t', len1);
                    else
                        return "\t";

                // string operators
                case LayoutOpcode.upper:        // {upper {0}}
                    return text.ToUpper();
                case LayoutOpcode.lower:        // {lower {0}}
                    return text.ToLower();
                case LayoutOpcode.trim:         // {trim {0}}
                    return text.Trim();
                case LayoutOpcode.ltrim:        // {ltrim {0}}
                    return text.TrimStart();
                case LayoutOpcode.rtrim:        // {rtrim {0}}
                    return text.TrimEnd();

                // string formatting
                case LayoutOpcode.pad:          // {pad 123 {0}}
                    // pad, truncate, wrap and indent take their width from param1 and their text
                    // from param2; param1 is both the raw number and text, so text is ignored
                    // here.
                    return pad(len1, text2);
                case LayoutOpcode.vconcat:      // {vconcat 123 {field1} {field2} }
                    return verticalConcat(len1, text2, text3);
                case LayoutOpcode.truncate:     // {truncate 123 {0}}
                    // A width of 0 or less disables truncation; e.g. {truncate 5 abcdefg} gives
                    // "abcde".
                    if (len1 > 0 && text2.Length > len1)
                        return text2.Substring(0, len1);
                    else
                        return text2;
                case LayoutOpcode.wrap:         // {wrap 123 {0}}
                    if (len1 > 0)
                        return wrap(len1, text2);
                    else
                        return text2;
                case LayoutOpcode.indent:       // {indent 4 {0}}
                    return indent(len1, text2);
                case LayoutOpcode.tabindent:    // {tabindent 1 {0}}
                    return indent(len1, text2, '\t');
                case LayoutOpcode.replace:      // {replace {0} {0} {can be blank to remove}}
                    // text2 is a regular expression, not a literal, and matches
                    // case-insensitively; an empty pattern returns the text unchanged rather than
                    // matching everywhere.
                    if (text2 != "")
                        return Regex.Replace(text, text2, text3, RegexOptions.IgnoreCase);
                    else
                        return text;
                case LayoutOpcode.replaceeol:   // {replaceeol {0} {replaces \r and \n with supplied token}}
                    return Constants.regexNewLine.Replace(text, text2);

                // conditionals - will use alternative replacement when condition is met
                case LayoutOpcode.ifblank:
                    // Non-blank text selects text3 and blank text selects text2, so the second
                    // argument is the fallback for a blank value.
                    if (!string.IsNullOrWhiteSpace(text))
                        return text3;
                    else
                        return text2;
                case LayoutOpcode.iflevel:
                    // Level names are compared case-insensitively; a match selects text2, anything
                    // else text3.
                    if (text.ToLower() != QLogManager.LogLevelName(item.Level).ToLower())
                        return text3;
                    else
                        return text2;
                case LayoutOpcode.iftrace:
                    // Here the choice is between the first and second arguments: text when the
                    // condition holds, text2 otherwise.
                    if (string.IsNullOrEmpty(item.CallerFile))
                        return text2;
                    else
                        return text;
                case LayoutOpcode.ifdata:
                    if (item.Data == null)
                        return text2;
                    else
                        return text;
                case LayoutOpcode.ifexception:
                    if (item.Exception == null)
                        return text2;
                    else
                        return text;

                // qlog item element rendering functions (these all will be {pad 123 ...}-able by the user)
                case LayoutOpcode.date:
                    // Every item field below goes through pad, so a leading width such as {date
                    // 20} pads right and a negative one pads left.
                    return pad(len1, formatTimestamp(item.Timestamp, layout.DateFormat));
                case LayoutOpcode.dateutc:
                    return pad(len1, formatTimestamp(item.Timestamp, layout.DateFormat, ZoneUtc));
                case LayoutOpcode.datelocal:
                    return pad(len1, formatTimestamp(item.Timestamp, layout.DateFormat, ZoneLocal));
                case LayoutOpcode.datetime:
                    return pad(len1, formatTimestamp(item.Timestamp, layout.DateTimeFormat));
                case LayoutOpcode.datetimeutc:
                    return pad(len1, formatTimestamp(item.Timestamp, layout.DateTimeFormat, ZoneUtc));
                case LayoutOpcode.datetimelocal:
                    return pad(len1, formatTimestamp(item.Timestamp, layout.DateTimeFormat, ZoneLocal));
                case LayoutOpcode.time:
                    return pad(len1, formatTimestamp(item.Timestamp, layout.TimeFormat));
                case LayoutOpcode.timeutc:
                    return pad(len1, formatTimestamp(item.Timestamp, layout.TimeFormat, ZoneUtc));
                case LayoutOpcode.timelocal:
                    return pad(len1, formatTimestamp(item.Timestamp, layout.TimeFormat, ZoneLocal));
                case LayoutOpcode.epoch:
                    return pad(len1, formatEpoch(item.Timestamp));
                case LayoutOpcode.uptime:
                    // uptime renders the time since system boot, runtime the time since the process started.
                    return pad(len1, formatUptime(item.Timestamp));
                case LayoutOpcode.runtime:
                    return pad(len1, formatRuntime(item.Timestamp));
                case LayoutOpcode.timezone:
                    return pad(len1, formatTimestamp(item.Timestamp, "zzz"));
                case LayoutOpcode.exception:
                    // With no exception these yield null, which pad turns into "".
                    return pad(len1, item.Exception?.ToString());
                case LayoutOpcode.exceptionmessage:
                    return pad(len1, item.Exception?.Message.ToString());
                case LayoutOpcode.exceptionname:
                    return pad(len1, item.Exception?.GetType().ToString());
                case LayoutOpcode.exceptionstack:
                    return pad(len1, item.Exception?.StackTrace);
                case LayoutOpcode.datatype:
                    return pad(len1, item.DataType.ToString());
                case LayoutOpcode.datalen:
                    return pad(len1, $"{item.Data?.Length ?? 0}");
                case LayoutOpcode.data:
                    return pad(len1, dumpData(item));
                case LayoutOpcode.sequence:
                    return pad(len1, item.Sequence.ToString());
                case LayoutOpcode.logsequence:
                    return pad(len1, item.LogSequence.ToString());
                case LayoutOpcode.level:
                    return pad(len1, QLogManager.LogLevelName(item.Level));
                case LayoutOpcode.message:
                    return pad(len1, item.Message);
                case LayoutOpcode.logger:
                    return pad(len1, item.LoggerName);
                case LayoutOpcode.Class:
                    return pad(len1, item.Class);
                case LayoutOpcode.Namespace:
                    return pad(len1, item.Namespace);
                case LayoutOpcode.appname:
                    return pad(len1, item.Application);
                case LayoutOpcode.appver:
                    return pad(len1, item.AppVersion);
                case LayoutOpcode.procname:
                    return pad(len1, item.ProcessName);
                case LayoutOpcode.pid:
                case LayoutOpcode.procid:
                    return pad(len1, item.PID.ToString());
                case LayoutOpcode.tid:
                case LayoutOpcode.threadid:
                    return pad(len1, item.ThreadID.ToString());
                case LayoutOpcode.threadname:
                    return pad(len1, item.ThreadName);
                case LayoutOpcode.hostname:
                    return pad(len1, item.Hostname);
                case LayoutOpcode.username:
                    return pad(len1, item.Username);
                case LayoutOpcode.combined:
                    return pad(len1, combinedMessage(item, item.Message));
                case LayoutOpcode.callerfile:
                    return pad(len1, item.CallerFileName);
                case LayoutOpcode.callerpath:
                    return pad(len1, item.CallerFile);
                case LayoutOpcode.callerline:
                    return pad(len1, item.CallerLine.ToString());
                case LayoutOpcode.callermethod:
                    return pad(len1, item.CallerMethod);
                case LayoutOpcode.trace:
                    return pad(len1, $"{item.CallerMethod}() @ {item.CallerFileName}:{item.CallerLine}");

                default:
                    // Unknown opcodes render a visible marker instead of throwing, so a bad layout
                    // still produces output.
                    return $"[invalid layout '{opcode}']";
            }
        }

        // This variant of the renderer is used specifically for the Csv and Json formats,
        // which produce a string for each field (rather than the complete rendered string,
        // with  punctuation, spacing, etc.) - the caller will need to use the field names
        // from the Layout as headers/labels for each of the values.

        internal static List<string> Render(QLogLayout layout, List<LayoutField> fields, QLogItem item)
        {
            // Returns one string per field, in the same order as the layout's Fields, so callers
            // can pair them with FieldHeaders by index.
            List<string> output = new List<string>();
            foreach (LayoutField part in fields)
            {
                switch (part)   // switch based on the layout field
                {
                    case LayoutField.date:
                        output.Add(formatTimestamp(item.Timestamp, layout.DateFormat));
                        break;

                    case LayoutField.dateutc:
                        output.Add(formatTimestamp(item.Timestamp, layout.DateFormat, ZoneUtc));
                        break;

                    case LayoutField.datelocal:
                        output.Add(formatTimestamp(item.Timestamp, layout.DateFormat, ZoneLocal));
                        break;

                    case LayoutField.datetime:
                        output.Add(formatTimestamp(item.Timestamp, layout.DateTimeFormat));
                        break;

                    case LayoutField.datetimeutc:
                        output.Add(formatTimestamp(item.Timestamp, layout.DateTimeFormat, ZoneUtc));
                        break;

                    case LayoutField.datetimelocal:
                        output.Add(formatTimestamp(item.Timestamp, layout.DateTimeFormat, ZoneLocal));
                        break;

                    case LayoutField.time:
                        output.Add(formatTimestamp(item.Timestamp, layout.TimeFormat));
                        break;

                    case LayoutField.timeutc:
                        output.Add(formatTimestamp(item.Timestamp, layout.TimeFormat, ZoneUtc));
                        break;

                    case LayoutField.timelocal:
                        output.Add(formatTimestamp(item.Timestamp, layout.TimeFormat, ZoneLocal));
                        break;
                    case LayoutField.epoch:
                        output.Add(formatEpoch(item.Timestamp));
                        break;
                    case LayoutField.uptime:
                        output.Add(formatUptime(item.Timestamp));
                        break;
                    case LayoutField.runtime:
                        output.Add(formatRuntime(item.Timestamp));
                        break;
                    case LayoutField.timezone:
                        output.Add(formatTimestamp(item.Timestamp, "zzz"));
                        break;
                    case LayoutField.exception:
                        // Exception fields may add null entries; the CSV and JSON writers must
                        // handle null values.
                        output.Add(item.Exception?.ToString());
                        break;
                    case LayoutField.exceptionmessage:
                        output.Add(item.Exception?.Message.ToString());
                        break;
                    case LayoutField.exceptionname:
                        output.Add(item.Exception?.GetType().ToString());
                        break;
                    case LayoutField.exceptionstack:
                        output.Add(item.Exception?.StackTrace);
                        break;
                    case LayoutField.datatype:
                        output.Add(item.DataType.ToString());
                        break;
                    case LayoutField.datalen:
                        output.Add($"{item.Data?.Length ?? 0}");
                        break;
                    case LayoutField.data:
                        output.Add(dumpData(item));
                        break;
                    case LayoutField.sequence:
                        output.Add(item.Sequence.ToString());
                        break;
                    case LayoutField.logsequence:
                        output.Add(item.LogSequence.ToString());
                        break;
                    case LayoutField.level:
                        output.Add(QLogManager.LogLevelName(item.Level));
                        break;
                    case LayoutField.message:
                        output.Add(item.Message);
                        break;
                    case LayoutField.logger:
                        output.Add(item.LoggerName);
                        break;
                    case LayoutField.Class:
                        output.Add(item.Class);
                        break;
                    case LayoutField.Namespace:
                        output.Add(item.Namespace);
                        break;
                    case LayoutField.appname:
                        output.Add(item.Application);
                        break;
                    case LayoutField.appver:
                        output.Add(item.AppVersion);
                        break;
                    case LayoutField.procname:
                        output.Add(item.ProcessName);
                        break;
                    case LayoutField.pid:
                    case LayoutField.procid:
                        output.Add(item.PID.ToString());
                        break;
                    case LayoutField.tid:
                    case LayoutField.threadid:
                        output.Add(item.ThreadID.ToString());
                        break;
                    case LayoutField.threadname:
                        output.Add(item.ThreadName);
                        break;
                    case LayoutField.hostname:
                        output.Add(item.Hostname);
                        break;
                    case LayoutField.username:
                        output.Add(item.Username);
                        break;
                    case LayoutField.combined:
                        output.Add(combinedMessage(item, item.Message));
                        break;
                    case LayoutField.callerfile:
                        output.Add(item.CallerFileName);
                        break;
                    case LayoutField.callerpath:
                        output.Add(item.CallerFile);
                        break;
                    case LayoutField.callerline:
                        output.Add(item.CallerLine.ToString());
                        break;
                    case LayoutField.callermethod:
                        output.Add(item.CallerMethod);
                        break;
                    case LayoutField.trace:
                        output.Add($"{item.CallerMethod}() @ {item.CallerFileName}:{item.CallerLine}");
                        break;

                    default:
                        // An unmatched field still adds an empty entry, keeping the list aligned
                        // with the headers.
                        output.Add(string.Empty);
                        break;
                }
            }

            return output;
        }


        // This is the verbose "display" version of Message, intended to combine the Message (if present)
        // with Exception text and a description of the Data (if present) into one composite string result.
        private static string combinedMessage(QLogItem item, string msg)
        {
            StringBuilder sb = new StringBuilder();
            if (msg != null)
                sb.AppendLine(msg);
            if (item.Exception != null)
                sb.AppendLine(item.Exception.ToString());
            if (item.Data != null)
                sb.Append(dumpData(item));
            // TrimEnd drops the trailing newline AppendLine leaves, and also any trailing
            // whitespace from the message itself.
            return sb.ToString().TrimEnd();
        }

        // This is used by a few layout renderers and CSV format - a simple string of the data.
        private static string dumpData(QLogItem item)
        {
            return $"BinaryData: {item.Data?.Length ?? 0} bytes, Type {item.DataType}";
        }



        // A split/wrap function intended to truncate a string log item at a specific length.
        // This code must gracefully handle messages with internal newlines, and split each
        // out to a seperate line, then be agnostic about splitting in the middle of a word.
        // It's weird, but works nicely with the {wrap} token to support console windows of any size.
        private static string wrap(int len, string text)
        {
            // Widths of 20 or less are ignored, and text no longer than the width is returned
            // unsplit; embedded newlines then stay as they are.
            if (len <= 20 || len > text.Length)
                return text;

            StringBuilder sb = new StringBuilder();
            string[] lines = Constants.regexNewLineSplit.Split(text);
            foreach (string line in lines)
            {
                // Long lines are cut every len characters with no regard for words; e.g. a 50-char
                // line at width 21 becomes 21, 21 and 8 chars.
                if (line.Length <= len)
                    sb.AppendLine(line);
                else
                    for (int pos = 0; pos < line.Length; pos += len)
                        sb.AppendLine(line.Substring(pos, Math.Min(len, line.Length - pos)));
            }
            return sb.ToString().TrimEnd();
        }

        // This function adds (or removes) trailing or leading spaces from the text, if the len is positive
        // (or negative), respectively, if the absolute value of the length exceeds the length of the text itself
        private static string pad(int len, string text)
        {
            text = text ?? "";

            if (len == 0)
                return text;
            // Positive widths are capped at 1000 to bound allocation; negative widths are not
            // capped.
            if (len > 1000)
                len = 1000;
            // PadRight and PadLeft never shorten text, so a width below the text length leaves it
            // unchanged.
            if (len > 0)
                return text.PadRight(len);
            return text.PadLeft(-len);
        }


        // This function adds (or removes) spaces to the leading edge of mutli-line text (that has embedded newlines)
        // An indent of (len) spaces, will add len leading spaces to every line, if len is negative the spaces are removed.
        private static string indent(int len, string text, char c = ' ')
        {
            if (len == 0 || string.IsNullOrEmpty(text))
                return text;
            if (len > 1000)
                len = 1000;
            // Tab indents are further capped at 125 characters.
            if (len > 125 && c == '\t')
                len = 125;

            string indent = new string(c, Math.Abs(len));
            // The replacement keeps the matched line break ($1) and appends the indent after it;
            // for a negative len up to that many indent characters are removed at the start of
            // every line instead.
            if (len > 0)
                text = Constants.regexNewLine.Replace(text, "$1" + indent);     // inserts the right number of spaces after each newline
            else
                text = Regex.Replace(text, @"(^|\r\n|\n|\r)" + Regex.Escape(c.ToString()) + "{1," + -len + "}", "$1");

            if (len > 0)
                text = indent + text;   // and a leading indent for the first line (why have a fence if you don't sit on it?)

            return text;
        }

        /// This function takes two pieces of multi-line text, and "pads them out" by, (len) on the left, and combines them into a single string.
        private static string verticalConcat(int len, string text1, string text2)
        {
            try
            {
                // split the strings into lines, shorter string is padded with extra empty entries
                string[] lines1 = Constants.regexNewLineSplit.Split(text1);
                string[] lines2 = Constants.regexNewLineSplit.Split(text2);
                StringBuilder sb = new StringBuilder(4096);

                // add the first line segment, padded appropriately
                int lines = Math.Max(lines1.Length, lines2.Length);
                for (int pos = 0; pos < lines; pos++)
                {
                    string line1 = pos < lines1.Length ? lines1[pos] : "";      // left segment
                    string line2 = pos < lines2.Length ? lines2[pos] : "";      // right segment
                    // A negative len right-aligns the left column, a positive len left-aligns it,
                    // and 0 separates the columns with one space; a left line longer than |len| is
                    // not cut, so the columns can shift.
                    if (len < 0)
                        line1 = line1.PadLeft(-len);
                    else if (len > 0)
                        line1 = line1.PadRight(len);
                    else
                        line1 += " ";

                    sb.Append(line1);
                    sb.Append(line2);
                    // No newline follows the last line, so the result can be embedded mid-line.
                    if (pos < lines - 1)
                        sb.Append(Environment.NewLine);
                }
                return sb.ToString();
            }
            catch (Exception ex) { QLogLog.Log(ex); }   // should never happen due to regex
            // Fallback joins the texts on one line with at least one character of padding.
            if (len <= 0)
                len = 1;
            return (text1 ?? "").PadRight(len) + text2;
        }


        // these are used by several date/time-related tokens.
        private static string formatTimestamp(DateTimeOffset dto, string format, int zone = ZoneDefault)
        {
            // Default keeps the timestamp's own offset; UTC and local convert it first.
            switch (zone)
            {
                case ZoneUtc:
                    return dto.UtcDateTime.ToString(format);
                case ZoneLocal:
                    return dto.LocalDateTime.ToString(format);
                default:
                    return dto.ToString(format);
            }
        }

        private static string formatEpoch(DateTimeOffset dto)
        {
            // can't use formatTimestamp because we don't want to use tz offset or a date format string, just a double, xx.mmm
            var epoch = dto.UtcDateTime - Constants.Epoch;
            var seconds = epoch.TotalSeconds;
            // Seconds since Constants.Epoch with three decimals, e.g. 1.5 s past epoch gives
            // "1.500"; F3 follows the current culture's decimal separator.
            return seconds.ToString("F3");
        }

        private static string formatUptime(DateTimeOffset dto)
        {
            // Boot time is now minus TickCount milliseconds; TickCount is a 32-bit millisecond
            // counter, so this estimate is only as good as that counter.
            long bootTicks = (DateTime.Now.Ticks - Environment.TickCount * TimeSpan.TicksPerMillisecond);      // system boot time (approx)
            //  the fraction separator can be inconsistent depending on locale, force .xxx always
            var timestamp = new TimeSpan(dto.Ticks - bootTicks).ToString("G");

            // TimeSpan is kind of weird (but useful) it includes high resolution fractional seconds, but
            // with lower precession (7 digits) which can include a 24 hour day field 2:12:24:1300000, so
            // we need to trim off the last 4 decimal places then replace the separator with a fixed .xxx
            return timestamp.Substring(0, timestamp.Length-4).Replace(',','.');
        }

        private static string formatRuntime(DateTimeOffset dto)
        {
            var timestamp = new TimeSpan(dto.Ticks - QLogManager.startTime).ToString("G");

            return timestamp;
        }
    }
}
