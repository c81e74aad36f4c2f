/*
 * Console output sinks. ConsoleSink writes formatted text through its formatter and writes binary
 * payloads as Base64 lines. ColorConsoleSink sets the console colors for each entry's level, uses
 * blue for headers and footers, and resets colors after the footer and when it is finalized. The
 * last color level is remembered, so repeated levels do not reset colors.
 */
using System;
using System.IO.Compression;
using QLog.Formatters;
using QLog.Layouts;

namespace QLog.Sinks
{
    public class ColorConsoleSink : ConsoleSink
    {
        public ColorConsoleSink(QLogFormat format = QLogFormat.Text, QLogLayout layout = null, bool async = false) : base(format, layout, async)
        {
        }

        /// <summary>
        /// The finalizer resets console colors, unless the last call already did.
        /// </summary>
        ~ColorConsoleSink() {
            SetColor(-99);
        }

        /// <summary>
        /// Starts at the reset code -99, so a reset before any output is skipped.
        /// </summary>
        int previousLevel = -99;
        internal override void WriteHeader(bool force = false)
        {
            SetColor(-1);
            base.WriteHeader(force);
        }
        internal override void WriteFooter(bool force = false)
        {
            SetColor(-2);
            base.WriteFooter(force);
            SetColor(-99);
        }
        internal override void Write(QLogItem item)
        {
            // Level values 10 to 70 map to fixed colors; any other value is shown in cyan.
            SetColor((byte)item.Level);
            base.Write(item);
        }

        void SetColor(int level) { 
            // Header (-1) and footer (-2) are both blue but count as different levels, so
            // switching between them sets the color again.
            if (level==previousLevel) return;
            previousLevel = level;

            var background = ConsoleColor.Black;
            var foreground = ConsoleColor.Gray;

            switch(level) {
                // Reset returns early, so no foreground or background color is assigned
                // afterwards.
                case -99: Console.ResetColor(); return;
                case -2:
                case -1: foreground = ConsoleColor.Blue; break;
                case 10: foreground = ConsoleColor.Gray; break;
                case 20: foreground = ConsoleColor.White; break;
                case 30: foreground = ConsoleColor.Green; break;
                case 40: foreground = ConsoleColor.Yellow; break;
                case 50: foreground = ConsoleColor.Red; break;
                case 60: foreground = ConsoleColor.Magenta; break;
                case 70: foreground = ConsoleColor.Yellow; background = ConsoleColor.DarkRed; break;

                default:foreground=ConsoleColor.Cyan;break;
            }

            Console.ForegroundColor = foreground;
            Console.BackgroundColor = background;

        }

    }
    public class ConsoleSink : QLogSink
    {
        public ConsoleSink(QLogFormat format = QLogFormat.Text, QLogLayout layout = null, bool async = false) : base(async)
        {
            Formatter = QLogFormatter.GetFormatter(format, layout);
        }

        internal override void Write(string line)
        {
            // A null line is written as a bare line break.
            Console.Write((line == null) ? Environment.NewLine : line);
        }
        internal override void Write(byte[] data)
        {
            // Null or empty data gives a null string, and concatenation then writes only a line
            // break; bytes 1, 2 and 3 are written as AQID.
            var line = (data == null || data.Length == 0) ? (string)null : Convert.ToBase64String(data);
            Write(line + Environment.NewLine);
        }

    }
}
