using System;
using System.Collections.Generic;

namespace QLog
{
    public enum DateRotationMode
    {
        None,
        Single,
        Hourly,
        Daily,
        Monthly
    }

    public enum FilterAction
    {
        Pass,
        Drop,
    }

    internal enum FilterResult
    {
        NoMatch,
        Pass,
        Drop,
    }

    /// <summary>
    /// Stored in one byte, so only bit positions 0 to 7 are usable.
    /// </summary>
    [Flags]
    internal enum QLogBinFlags : byte
    {
        None = 0,
        SourcePresent = 1 << 0,
        TracePresent = 1 << 1,
        DataPresent = 1 << 2 ,
        Truncated = 1 << 7   // Max Length reached. Warning flag.
    }

    /// <summary>
    /// The level of detail to include in the logs
    /// </summary>
    public enum QLogDetailLevel
    {
        /// <summary>
        /// Timestamp, Message
        /// </summary>
        Minimal,

        /// <summary>
        /// Timestamp, LogLevel, Message
        /// </summary>
        Default,

        /// <summary>
        /// Timestamp, LogLevel, CallingFileName, FileLine, Message
        /// </summary>
        Trace,

        /// <summary>
        /// Timestamp, LogLevel, CallingFileName, FileLine, Message, Data
        /// </summary>
        Verbose,

        Custom,

        /// <summary>
        /// Not listed in the layout presets, so it takes the Default layout, fields and time format
        /// </summary>
        Compact
    }

    public enum QLogEvent
    {
        BeginFileRotation,
        AfterFileRotation,
        LoggerException,
        LogItemException
    }

    public enum QLogFormat
    {
        Text,
        Json,
        Csv,
        Xml,
        Binary,
        // Not listed in GetFormatter, so it falls back to plain text
        Compact
    }

    /// <summary>
    /// Values step by 10, so a Range mode compare with min works on the raw byte order.
    /// </summary>
    public enum QLogLevel : byte
    {
        DATA = 10,
        DEBUG = 20,
        INFO = 30,
        WARN = 40,
        ERROR = 50,
        EXCEPTION = 60,
        FATAL = 70
    }

    /// <summary>
    /// Selects how the min, max and list settings are applied to an entry's level.
    /// </summary>
    public enum QLogLevelMode : byte
    {
        // Accepts just those specified in min, ignores max.
        Single,
        // Accepts all logs >= min
        Range,
        // Accepts  only those specified in the list.
        List,
        // Accepts all logs
        Any
    }

    internal enum SinkType
    {
        Null,
        File,
        Console,
        ColorConsole
    }
}
