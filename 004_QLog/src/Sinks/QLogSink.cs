using System;
using System.Collections.Generic;
using QLog.Formatters;


namespace QLog.Sinks
{
    public abstract class QLogSink : EventArgs, IDisposable
    {
        /// <summary>
        /// A synchronous queue that is used to queue up log entries for
        /// asynchronous logging. Allows queuing items and using a background
        /// thread to write the log items out to the log.
        /// </summary>
        private AsyncQueue<QLogItem> ItemQueue;


        /// <summary>
        /// Name of the Log Sink - usually the name of the sink
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Determines whether this sink is enabled and actually logging
        /// </summary>
        public bool Enabled { get; set; } = true;
        

        /// <summary>
        /// Determines whether this sink logs asynchronously
        /// </summary>
        public bool AsyncEnabled
        {
            get { return _async; }
            // Setting this flushes queued items when async is turned off.
            set { setAsync(value, true); }
        }
        private bool _async;

        /// <summary>
        /// A Formatter to use to format log entries. Ignored
        /// if the sink is does not support Formatters.
        /// </summary>
        public QLogFormatter Formatter { get; set; } = new TextFormat();


        public List<QLogRule> Filters { get; set; }

        internal virtual void Write(QLogItem item) {
            if (Formatter != null) {
                // Binary formatters go through the byte[] overload and skip UTF-8 string encoding.
                if (Formatter.isBinary)
                    Write(Formatter.FormatBinary(item));
                else
                    Write(Formatter.Format(item));
            }               
            else
                Write(item.Message);

        }        
        internal abstract void Write(string line);
        internal abstract void Write(byte[] data);

        bool HeaderWritten;
        internal virtual void WriteHeader(bool force = false) {
            if (!force && HeaderWritten)
                return;
            
            // A forced rewrite closes the previous header with a footer first, so header and
            // footer stay paired.
            if (HeaderWritten)
                WriteFooter();

            HeaderWritten = true;

            if (Formatter != null && Formatter.isBinary) {
                var data = Formatter.HeaderBinary();
                if (data != null)
                    Write(data);
            } else {            
                var header = Formatter?.Header();
                if (header != null)
                    Write(header);
            }
        }
        
        internal virtual void WriteFooter(bool force = false) {
            // A footer is written only after a header, unless forced, so Close before any write
            // emits nothing.
            if (!force && !HeaderWritten)
                return;

            if (Formatter != null && Formatter.isBinary) {
                var data = Formatter.FooterBinary();
                if (data != null)
                    Write(data);
            } else {    
                var footer = Formatter?.Footer();
                if (footer != null)
                    Write(footer);
            }            

            HeaderWritten = false;
        }
        internal virtual void FlushBuffer()
        {
        }
        internal virtual void Close() {
            WriteFooter();
            FlushBuffer();
        }

        internal QLogSink(bool async = true) {
            setAsync(async);            
        }
        ~QLogSink() {
            // The finalizer passes false: the queue and the stream may be finalized already, so
            // it leaves them alone.
            Dispose(false);
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);                        
        }
        protected bool disposed;  
        protected virtual void Dispose(bool disposing) {            
            if (disposed)
                return;
            
            // Set before teardown so a repeated Dispose returns at once. FileSink cleanup also
            // checks this flag to stop deleting.
            disposed = true;

            Enabled = false;

            // Only dispose of resources if we're truly
            // disposed by the developer (not the GC or
            // finalizer).
            if (disposing) {
                // Turning async off flushes and stops the queue, so pending items are written
                // before Close writes the footer.
                setAsync(false);
                Close();                
            }
        }

        private void setAsync(bool enableAsync, bool flush = true) {
            // No change means nothing to do. This also means the queue is never created or stopped
            // twice.
            if (enableAsync == _async)
                return;
            
            if (enableAsync) {                
                ItemQueue = new AsyncQueue<QLogItem>(ProcessItem);
                _async = true;
            }
            else {
                _async = false;                
                // force flush and stop the queue
                ItemQueue.Stop(flush);
                ItemQueue = null;
            }
        }
        internal bool Flush(int timeoutMs = -1)  {            
            try {

                bool result = true;
                if (ItemQueue != null) {
                    // A timeout returns false, but the stream is still flushed.
                    result = ItemQueue.Flush(timeoutMs);                    
                }

                FlushBuffer();

                return result;

            } catch  {
                return false;
            }
        }

        

        internal void Log(QLogItem item) {
            if (!Enabled)
                return;

            // While async is on, the queue field is assigned, so the null check applies only
            // around the switch.
            if (_async)
                ItemQueue?.Enqueue(item);
            else
                ProcessItem(item);                        
        }
        private void ProcessItem(QLogItem item) {            
            try {
                // run through filters if present
                if (Filters != null && Filters.Count > 0) {
                    foreach(var filter in Filters) {
                        var result = filter.Evaluate(item);
                        // Rules are checked in order: the first Drop discards the item, the first
                        // Pass accepts it without looking at later rules, and other results fall
                        // through.
                        if (result == FilterResult.Drop) {                            
                            return;
                        }
                        else if(result == FilterResult.Pass)
                            break;
                    }
                }

                // write header if not done yet
                if (!HeaderWritten)
                    WriteHeader();

                Write(item);
                return;
            } catch(Exception ex) {
                // Exceptions are logged and swallowed, so one bad item does not stop the queue
                // thread.
                QLogLog.Log(ex, "Exception processing logItem");
            }
        }           
   }


}
