/*
 * Routes all logging through one static QLogger. A default logger named "BRIVETOR" is created when
 * the class is first used, and Init swaps in a file logger, optionally also requesting a console
 * logger under the same name. Every Log* method forwards its message and format arguments to
 * whichever logger is current.
 */
using System;
using QLog;

namespace Talvavan.BRIVETOR
{
    public class Logger
    {
        internal static QLogger logger = QLogManager.GetLogger("BRIVETOR", true);

        public static void Log(string message, params object[] args)
        {
            logger.Log(message, args);
        }

        public static void LogInfo(string message, params object[] args)
        {
            logger.LogInfo(message, args);
        }

        public static void LogError(string message, params object[] args)
        {
            logger.LogError(message, args);
        }

        public static void LogWarning(string message, params object[] args)
        {
            logger.LogWarn(message, args);
        }

        public static void LogDebug(string message, params object[] args)
        {
            logger.LogDebug(message, args);
        }

        public static void LogFatal(string message, params object[] args)
        {
            logger.LogFatal(message, args);
        }

        public static void Log(Exception ex, string message = null, params object[] args)
        {
            logger.Log(ex, message, args);
        }

        public static void LogException(Exception ex)
        {
            // A call with only an exception binds here rather than to the overload below, because
            // C# prefers a candidate that needs no default arguments.
            logger.Log(ex, null);
        }

        public static void LogException(Exception ex, string message = null, params object[] args)
        {
            logger.Log(ex, message, args);
        }

        public static bool Flush()
        {
            // Returns whatever QLogManager.FlushAll reports for the loggers it manages.
            return QLogManager.FlushAll();
        }

        public static void Init(string loggerName, string path = null, string prefix = null,  bool append = false, bool console = false)
        {
           // Replaces the static logger; calls made before Init went to the default "BRIVETOR" logger.
           logger = QLogManager.GetFileLogger(loggerName, path, prefix, QLogFormat.Compact, null, append);
            if (console)
            {
                var layout = new QLog.Layouts.QLogLayout(QLogDetailLevel.Compact);
                // The console logger this returns is not stored here.
                QLogManager.GetConsoleLogger(loggerName, layout: layout);
            }
        }
    }
}
