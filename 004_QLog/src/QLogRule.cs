/*
 * Decides whether a log entry matches by logger name, level and three substring filters, and
 * either sends matches to its sinks or drops them. The name may be exact, empty, "*", or a pattern
 * with * wildcards, and it is compiled to a regex when set. Level checks follow LogLevelMode: no
 * check for Any, plus Single, an inclusive Range, or a List. Eight constructors cover a single
 * sink or a list of sinks; each level variant runs the basic one and then sets its level fields
 * and mode.
 */
using QLog.Sinks;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QLog
{
    public class QLogRule
    {
        string _loggerName;
        Regex _loggerRegex;
        public FilterAction Action { get; set; }
        public string MessageFilter { get; set; }
        public string SourceFilter { get; set; }
        public string TraceFilter { get; set; }
        public List<QLogSink> TargetSinks { get; set; }
        /// <summary>
        /// The setter stores the name and rebuilds the wildcard regex in one step.
        /// </summary>
        public string LoggerName { get { return _loggerName; } set { setLoggerRegex(value); } }
        public bool LastRule { get; set; }

        /// <summary>
        /// True only for a non-null, non-empty sink list; the router uses it to decide whether a
        /// rule can deliver.
        /// </summary>
        internal bool hasSinks { get { return (TargetSinks != null && TargetSinks.Count > 0); } }

        #region Log Level

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// These defaults describe an inclusive INFO to EXCEPTION range, but every constructor
        /// replaces the mode, and the basic ones set Any.
        /// </summary>
        public QLogLevelMode LogLevelMode { get; set; } = QLogLevelMode.Range;
        public QLogLevel LogLevel { get; set; } = QLogLevel.INFO;
        public QLogLevel MinLogLevel { get; set; } = QLogLevel.INFO;
        public QLogLevel MaxLogLevel { get; set; } = QLogLevel.EXCEPTION;
        public List<QLogLevel> LogLevelList { get; set; } = new List<QLogLevel>();
        #endregion


        #region CONSTRUCTORS : single sink 

        public QLogRule(string loggerName, QLogSink sink, string messageFilter = null, string sourceFilter = null, string traceFilter = null, FilterAction action = FilterAction.Pass, bool lastRule = false, bool enabled = true)
        {
            LoggerName = loggerName;
            LastRule = lastRule;
            // A null sink leaves no sink list, so the rule can only drop entries or end routing.
            TargetSinks = sink == null ? null : new List<QLogSink>() { sink };
            LogLevelMode = QLogLevelMode.Any;
            Enabled = enabled;
            Action = action;
            MessageFilter = messageFilter;
            SourceFilter = sourceFilter;
            TraceFilter = traceFilter;
        }
        public QLogRule(string loggerName, QLogLevel level, QLogSink sink, string messageFilter = null, string sourceFilter = null, string traceFilter = null, FilterAction action = FilterAction.Pass, bool lastRule = false, bool enabled = true)
            : this(loggerName, sink, messageFilter, sourceFilter, traceFilter, action, lastRule, enabled)
        {
            LogLevel = level;
            LogLevelMode = QLogLevelMode.Single;
        }
        public QLogRule(string loggerName, QLogLevel minLevel, QLogLevel maxLevel, QLogSink sink, string messageFilter = null, string sourceFilter = null, string traceFilter = null, FilterAction action = FilterAction.Pass, bool lastRule = false, bool enabled = true)
            : this(loggerName, sink, messageFilter, sourceFilter, traceFilter, action, lastRule, enabled)
        {
            MinLogLevel = minLevel;
            MaxLogLevel = maxLevel;
            LogLevelMode = QLogLevelMode.Range;
        }
        public QLogRule(string loggerName, List<QLogLevel> logLevels, QLogSink sink, string messageFilter = null, string sourceFilter = null, string traceFilter = null, FilterAction action = FilterAction.Pass, bool lastRule = false, bool enabled = true)
            : this(loggerName, sink, messageFilter, sourceFilter, traceFilter, action, lastRule, enabled)
        {
            // The caller's list is kept by reference, so later changes to it change what matches.
            LogLevelList = logLevels;
            LogLevelMode = QLogLevelMode.List;
        }
        #endregion

        #region CONSTRUCTORS : Multiple sinks

        public QLogRule(string loggerName, List<QLogSink> sinks, string messageFilter = null, string sourceFilter = null, string traceFilter = null, FilterAction action = FilterAction.Pass, bool lastRule = false, bool enabled = true)
        {
            LoggerName = loggerName;
            LastRule = lastRule;
            // An empty list is stored as null; a non-empty list is kept by reference, not copied.
            TargetSinks = sinks == null || sinks.Count == 0 ? null : sinks;
            LogLevelMode = QLogLevelMode.Any;
            Enabled = enabled;
            Action = action;
            MessageFilter = messageFilter;
            SourceFilter = sourceFilter;
            TraceFilter = traceFilter;
        }
        public QLogRule(string loggerName, QLogLevel level, List<QLogSink> sinks, string messageFilter = null, string sourceFilter = null, string traceFilter = null, FilterAction action = FilterAction.Pass, bool lastRule = false, bool enabled = true)
            : this(loggerName, sinks, messageFilter, sourceFilter, traceFilter, action, lastRule, enabled)
        {
            LogLevel = level;
            LogLevelMode = QLogLevelMode.Single;
        }
        public QLogRule(string loggerName, QLogLevel minLevel, QLogLevel maxLevel, List<QLogSink> sinks, string messageFilter = null, string sourceFilter = null, string traceFilter = null, FilterAction action = FilterAction.Pass, bool lastRule = false, bool enabled = true)
            : this(loggerName, sinks, messageFilter, sourceFilter, traceFilter, action, lastRule, enabled)
        {
            MinLogLevel = minLevel;
            MaxLogLevel = maxLevel;
            LogLevelMode = QLogLevelMode.Range;
        }
        public QLogRule(string loggerName, List<QLogLevel> logLevels, List<QLogSink> sinks, string messageFilter = null, string sourceFilter = null, string traceFilter = null, FilterAction action = FilterAction.Pass, bool lastRule = false, bool enabled = true)
            : this(loggerName, sinks, messageFilter, sourceFilter, traceFilter, action, lastRule, enabled)
        {
            LogLevelList = logLevels;
            LogLevelMode = QLogLevelMode.List;
        }
        #endregion

        void setLoggerRegex(string name)
        {
            _loggerName = name;
            // e.g. "App.*" is escaped to App\.\* and then becomes ^App\..*$, which matches App.Db
            // in any case. Empty names, "*" and names without * get no regex and use the string
            // comparison in LoggerMatch.
            _loggerRegex  = (name == "*" || string.IsNullOrEmpty(name) || !name.Contains("*")) ? null 
                : new Regex("^" + Regex.Escape(name).Replace(@"\*", ".*") + "$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        internal bool LoggerMatch(QLogItem item)
        {
            if (!Enabled) return false;

            // A wildcard pattern that does not match falls through to the exact comparison below.
            if (_loggerRegex != null && _loggerRegex.IsMatch(item.LoggerName)) return FilterMatch(item);

            // An empty name or "*" matches every logger; any other name is compared with the
            // entry's name, ignoring case.
            return (
                (string.IsNullOrEmpty(_loggerName) || _loggerName == "*" || _loggerName.Equals(item.LoggerName, StringComparison.InvariantCultureIgnoreCase))
                && FilterMatch(item));
        }

        /// <summary>
        /// Action Pass gives Pass for a match; any other action gives Drop, and a non-match gives
        /// NoMatch.
        /// </summary>
        internal FilterResult Evaluate(QLogItem item)
        {
            if (FilterMatch(item))
                return Action == FilterAction.Pass ? FilterResult.Pass : FilterResult.Drop;

            return FilterResult.NoMatch;
        }

        private bool FilterMatch(QLogItem item)
        {
            if (!Enabled) return false;

            // The Any mode has no case, so it skips the level check.
            switch (LogLevelMode) {
                case QLogLevelMode.List:
                    if (!LogLevelList.Contains(item.Level)) return false;
                    break;
                case QLogLevelMode.Range:
                    // Both bounds are inclusive, e.g. with INFO to EXCEPTION the INFO and
                    // EXCEPTION entries both pass.
                    if (item.Level < MinLogLevel || item.Level > MaxLogLevel) return false;
                    break;
                case QLogLevelMode.Single:
                    if (item.Level != LogLevel) return false;
                    break;
            }

            // An entry with a null message passes the message filter. The source filter searches
            // the text host|user|app|logger|pid|thread, e.g. h1|u1|Web|Db|42| when the thread has
            // no name, so the filter "web|db" matches across the separator regardless of case. The
            // trace filter searches file|line|method|namespace in the same way.
            if (
                (item.Message != null && !string.IsNullOrEmpty(MessageFilter) && item.Message.IndexOf(MessageFilter, StringComparison.InvariantCultureIgnoreCase) < 0)
               || (!string.IsNullOrEmpty(SourceFilter)
                    && string.Format("{0}|{1}|{2}|{3}|{4}|{5}", item.Hostname, item.Username, item.Application, item.LoggerName, item.PID, item.ThreadName)
                     .IndexOf(SourceFilter, StringComparison.InvariantCultureIgnoreCase) < 0)
               || (!string.IsNullOrEmpty(TraceFilter)
                    && string.Format("{0}|{1}|{2}|{3}", item.CallerFile, item.CallerLine, item.CallerMethod, item.Namespace)
                     .IndexOf(TraceFilter, StringComparison.InvariantCultureIgnoreCase) < 0)
            ) return false;

            return true;
        }
    }
}
