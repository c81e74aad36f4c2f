using System;
using System.Collections.Generic;

namespace QLog
{
    /// <summary>
    /// The rules the router applies, and where they came from when they were read from a file.
    /// </summary>
    public class QLogConfig
    {
        public bool QLogEnabled { get; set; } = true;

        /// <summary>
        /// A persistent configuration is not changed by GetFileLogger/GetConsoleLogger and is
        /// replaced only by a file reload or an explicit Load call.
        /// </summary>
        public bool Persistent { get; set; }

        public List<QLogRule> Rules { get; set; } = new List<QLogRule>();

        /// <summary>
        /// The file this configuration was read from, and its write time when it was read.
        /// </summary>
        public string ConfigurationFile { get; set; }
        internal DateTime configTimestamp;

        /// <summary>
        /// Adds the rule in a new list, so a router still walking the old list is not disturbed;
        /// insertFirst puts it ahead of the rules already there, e.g. ahead of a last rule.
        /// </summary>
        public void AddRule(QLogRule rule, bool insertFirst = false)
        {
            var rules = new List<QLogRule>(Rules ?? new List<QLogRule>());
            rules.Insert(insertFirst ? 0 : rules.Count, rule);
            Rules = rules;
        }
    }
}
