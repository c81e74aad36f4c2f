using System;
using System.Diagnostics;
using System.Threading;

namespace QLog
{
    /// <summary>
    /// A named producer of log entries: each call builds a QLogItem and hands it to the router,
    /// which applies the rules of the active configuration.
    /// </summary>
    public class QLogger
    {
        readonly string name;

        int logSequence = 0;

        public QLogger(string name)
        {
            this.name = name;
        }

        public void Log(string message, params object[] args)
        {
            Log(QLogLevel.INFO, message, args);
        }

        public void LogDebug(string message, params object[] args)
        {
            Log(QLogLevel.DEBUG, message, args);
        }

        public void LogInfo(string message, params object[] args)
        {
            Log(QLogLevel.INFO, message, args);
        }

        public void LogWarn(string message, params object[] args)
        {
            Log(QLogLevel.WARN, message, args);
        }

        public void LogError(string message, params object[] args)
        {
            Log(QLogLevel.ERROR, message, args);
        }

        public void LogFatal(string message, params object[] args)
        {
            Log(QLogLevel.FATAL, message, args);
        }

        public void Log(Exception ex, string message = null, params object[] args)
        {
            if (!QLogManager.Enabled) return;
            Send(new QLogItem(ex, Format(message, args), args));
        }

        void Log(QLogLevel level, string message, object[] args)
        {
            if (!QLogManager.Enabled) return;
            Send(new QLogItem(level, Format(message, args), args));
        }

        // The message is a format string only when arguments are given
        static string Format(string message, object[] args)
        {
            return message == null || args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        /// <summary>
        /// Fills the fields that describe the logger, the process and the calling code. The caller
        /// is the first frame outside this library.
        /// </summary>
        void Send(QLogItem item)
        {
            item.Logger = this;
            item.LoggerName = name;
            item.LogSequence = Interlocked.Increment(ref logSequence);
            item.Hostname = QLogManager.hostname;
            item.Username = QLogManager.username;
            item.Application = QLogManager.appName;
            item.AppVersion = QLogManager.appVersion;
            item.ProcessName = QLogManager.processName;

            foreach (var frame in new StackTrace(1, true).GetFrames())
            {
                var method = frame.GetMethod();
                var type = method?.DeclaringType;
                if (type == null || type.Assembly == typeof(QLogger).Assembly) continue;
                item.CallerMethod = method.Name;
                item.CallerFile = frame.GetFileName();
                item.CallerLine = frame.GetFileLineNumber();
                item.Class = type.Name;
                item.Namespace = type.Namespace;
                break;
            }

            QLogManager.Router.Log(item);
        }
    }
}
