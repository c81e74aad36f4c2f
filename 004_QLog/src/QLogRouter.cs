/*
 * Routes each entry through the active rule list in order. UpdateConfig takes the rules from a
 * configuration, and Log checks the global switches, numbers the entry, and offers it to each
 * enabled rule that has sinks, ends routing, or drops.
 */
using System.Collections.Generic;
using System.Threading;

namespace QLog
{
    internal class QLogRouter
    {
        List<QLogRule> Rules { get; set; }

        internal void UpdateConfig(QLogConfig config)
        {
            // Keeps a reference to the configuration's own list, so a null configuration leaves no
            // rules and Log then ignores every entry.
            Rules = config == null ? null : config.Rules;
        }

        int itemCounter = 0;
        internal void Log(QLogItem item)
        {

            // Entries are ignored while logging is disabled, after exit teardown, or before any
            // rules arrive.
            if (!QLogManager.Enabled | QLogManager.disposed | Rules == null) return;

            item.Sequence = Interlocked.Increment(ref itemCounter);

            foreach (var rule in Rules)
            {
                if (!rule.Enabled) continue;
                // A rule with no sinks that neither drops nor ends routing cannot change the
                // outcome, so it is not evaluated.
                if (rule.hasSinks | rule.LastRule | rule.Action == FilterAction.Drop)
                {
                    bool pass = rule.LoggerMatch(item);

                    // A matching Drop rule discards the entry, as a sink's Drop filter does.
                    if (rule.Action == FilterAction.Drop & pass) return;

                    if (rule.hasSinks && pass)
                    {
                        foreach (var sink in rule.TargetSinks)
                        {
                            sink.Log(item);
                        }
                    }

                    // pass = false is the same as NoMatch. False stops logging processing.
                    if (rule.LastRule & pass) return;
                }
            }
        }

    }
}
