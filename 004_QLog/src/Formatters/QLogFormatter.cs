/*
 * Defines the base formatter that turns a QLogItem into text or bytes, and a factory that picks a
 * concrete formatter from a QLogFormat. Text formatters override Format and optionally Header and
 * Footer. Binary formatters override the Binary methods, which return null by default.
 * GetFormatter builds the subclass and then assigns the layout through the Layout setter, which
 * only accepts non-null, valid layouts.
 */
using System;
using QLog.Layouts;

namespace QLog.Formatters
{
    public abstract class QLogFormatter
    {
        /// <summary>
        /// The field starts with the Default preset, and the setter only ever replaces it with a
        /// non-null value, so Layout is never null.
        /// </summary>
        private QLogLayout _layout = new QLogLayout(QLogDetailLevel.Default);

        public virtual bool ReplaceControlCharacters { get; set; } = true;

        internal virtual string Extension => "log";

        internal virtual bool isBinary => false;
        public QLogLayout Layout
        {
            get => _layout;
            set
            {
                // A null or invalid layout is ignored without error, and the previous layout stays
                // in use.
                if (value != null && value.isValid)
                {
                    _layout = value;
                }
            }
        }

        internal virtual string Header() => null;

        internal virtual string Footer() => null;

        /// <summary>
        /// The message is sanitized in place on the item, so subclasses that call this first see
        /// the cleaned Message. The base result is only that message, with no layout applied.
        /// </summary>
        internal virtual string Format(QLogItem item)
        {
            if (ReplaceControlCharacters)
            {
                item.Message = FixControlCharacters(item.Message);
            }
            return item.Message;
        }

        internal virtual byte[] HeaderBinary() => null;

        internal virtual byte[] FooterBinary() => null;

        internal virtual byte[] FormatBinary(QLogItem item) => null;

        /// <summary>
        /// Null input returns null. Otherwise every match of the shared control-character pattern
        /// is replaced, by default with U+FFFD.
        /// </summary>
        internal string FixControlCharacters(string line, string replacement = "\uFFFD")
        {
            return line == null
                ? null
                : Constants.regexControlChars.Replace(line, replacement);
        }

        internal static QLogFormatter GetFormatter(QLogFormat format, QLogDetailLevel detailLevel = QLogDetailLevel.Default)
        {
            QLogFormatter formatter = null;
            switch (format)
            {
                case QLogFormat.Text:
                    formatter = new TextFormat();
                    break;
                case QLogFormat.Csv:
                    formatter = new CsvFormat();
                    break;
                case QLogFormat.Xml:
                    formatter = new XmlFormat();
                    break;
                case QLogFormat.Json:
                    formatter = new JsonFormat();
                    break;
                case QLogFormat.Binary:
                    formatter = new BinaryFormat();
                    break;
                // Compact, and any other unlisted value, falls back to plain text.
                default:
                    formatter = new TextFormat();
                    break;
            }
            formatter.Layout = new QLogLayout(detailLevel);

            return formatter;
        }

        /// <summary>
        /// The formatter is built with the Default preset first, so a null or invalid layout leaves
        /// that preset in place.
        /// </summary>
        internal static QLogFormatter GetFormatter(QLogFormat format, QLogLayout layout)
        {
            QLogFormatter formatter = GetFormatter(format, QLogDetailLevel.Default);
            if (layout != null)
            {
                formatter.Layout = layout;
            }
            return formatter;
        }
    }
}
