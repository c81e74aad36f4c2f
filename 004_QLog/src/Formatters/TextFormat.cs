/*
 * Renders each item as one line through its layout, after the base class has sanitized the
 * message. An item with no message, exception or data becomes a bare newline.
 */
using System;
using QLog.Layouts;

namespace QLog.Formatters
{
    public class TextFormat : QLogFormatter
    {
        internal override string Extension => "log";

        internal override string Format(QLogItem item)
        {
            base.Format(item);
            return (item.Message == null && item.Exception == null && item.Data == null)
                ? Environment.NewLine
                : Layout.Render(item) + Environment.NewLine;
        }
    }
}
