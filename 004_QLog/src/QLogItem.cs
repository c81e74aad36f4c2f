/*
 * Holds one log entry: level, message, format arguments, an optional exception or binary payload,
 * and context about the host, process, thread and call site. The constructors chain inward. The
 * exception and data forms set their own level, then pass to the message constructor, which first
 * runs the parameterless one that stamps the thread, process ID and time. Setters are internal, so
 * only the library fills an entry; deriving from EventArgs lets the entry be passed to event
 * handlers.
 */
using System;
using System.IO;
using System.Threading;

namespace QLog
{
    public class QLogItem : EventArgs
    {
        internal QLogger Logger;

        /// <summary>
        /// Set by QLogRouter.Log from an interlocked counter, so values are unique across threads
        /// and only entries that reach routing are numbered.
        /// </summary>
        public int Sequence { get; internal set; }
        public int LogSequence { get; internal set; }

        public DateTimeOffset Timestamp { get; internal set; }
        public QLogLevel Level { get; internal set; }
        public string Message { get; internal set; }
        public Exception Exception { get; internal set; }
        public object[] Args { get; internal set; }
        public byte[] Data { get; internal set; }
        public ushort DataType { get; internal set; }

        public string Hostname { get; internal set; }
        public string Username { get; internal set; }
        public string Application { get; internal set; }
        public string AppVersion { get; internal set; }
        public string LoggerName { get; internal set; }

        public string Class { get; internal set; }
        public string Namespace { get; internal set; }
        public string ProcessName { get; internal set; }
        public int PID { get; internal set; }
        public int ThreadID { get; internal set; }
        public string ThreadName { get; internal set; }

        public string CallerMethod { get; internal set; }
        public string CallerFile { get; internal set; }
        /// <summary>
        /// Derived on every read, e.g. a CallerFile of src/App/Main.cs gives Main.cs; null when no
        /// caller file was given.
        /// </summary>
        public string CallerFileName => CallerFile == null ? null : Path.GetFileName(CallerFile);
        public int CallerLine { get; internal set; }

        internal QLogItem()
        {
            // Captured when the entry is built, so it names the thread that logged, not any thread
            // a sink later writes on.
            ThreadID = Thread.CurrentThread.ManagedThreadId;
            ThreadName = Thread.CurrentThread.Name;
            PID = QLogManager.processID;
            Timestamp = DateTimeOffset.Now;
            // Default only; the chained constructors overwrite it with the caller's or the known
            // level.
            Level = QLogLevel.INFO;
        }

        internal QLogItem(QLogLevel level, string message, object[] args, string method = null, string sourceFile = null, int sourceLine = 0)
            : this()
        {
            Level = level;
            Message = message;
            Args = args;
            CallerMethod = method;
            CallerFile = sourceFile;
            CallerLine = sourceLine;
        }
        internal QLogItem(Exception exception, string message, object[] args, string method = null, string sourceFile = null, int sourceLine = 0) 
            : this((QLogLevel)Constants.KnownLevels.Exception, message, args, method, sourceFile, sourceLine)
        {
            Exception = exception;
        }

        internal QLogItem(byte[] data, ushort dataType, string message, object[] args, string method = null, string sourceFile = null, int sourceLine = 0)
            : this((QLogLevel)Constants.KnownLevels.Data, message, args, method, sourceFile, sourceLine)
        {
            // The payload is copied and cut to 64 KiB, e.g. a 100000-byte array keeps its first
            // 65536 bytes, so later changes to the caller's array do not reach the entry.
            int maxCopyLen = 65536;
            int len = data.Length < maxCopyLen ? data.Length : maxCopyLen;
            Data = new byte[len];
            Array.Copy(data, Data, len);
            DataType = dataType;
        }
    }

}
