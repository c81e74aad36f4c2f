using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QLog.Formatters;
namespace QLog.Sinks
{
    /// <summary>
    /// File logging sink. Writes to Log files in <see cref="Constants.LogRootFolder"/>.
    /// By default logs roll based on date.
    /// 
    /// By default logging operates non-blocking by queuing log messages on a background
    /// thread that processes the queue and logs asynchronously. This can be disabled so
    /// writes happen synchronously on each write.
    /// 
    /// Log flushing happens on a timer interval (every 3 seconds) to reduce IO.
    /// Explicit flush calls force flushes even before the flush timer fires.
    /// </summary>
    public class FileSink : QLogSink
    {        
        /// <summary>
        /// Current log file name (without path) including the date segment
        /// and an optional counter:
        /// 
        /// YourApp.20240102.log
        /// YourApp.20240102.2.log
        /// </summary>
        private string logFileName;       

        /// <summary>
        /// For multiple rolling log files you can specify a maximum size threshold (in kb) for each
        /// log file. When multiple log files are written a .1, .2, .3 (counter) is appended
        /// to the log file. If this property is 0 only a single log file is written for each date.
        /// </summary>
        public Int32 SizeRotationKB { get; set; }

        /// <summary>
        /// Number of maximum allowed log files that are written. This
        /// property is used during log rollovers to clean up archived 
        /// log files
        /// </summary>
        public Int32 MaximumArchivedLogs { get; set; } = 100;

        /// <summary>
        /// Maximum age in days of log files before they are deleted
        /// </summary>
        public int MaximumArchivedDays { get; set; } = 30;


        public Boolean zipArchiveLogs {get; set;}


        /// <summary>
        /// Determines wether to append the log file on application start up
        /// or to always produce a new file per day with an incremental number.
        /// Append is the default behavior.
        /// </summary>
        public Boolean AppendExistingLog { get; set; } = true;

        /// <summary>
        /// Determines rolling log file behavior when logging across
        /// different days. Defaults to Daily log rollovers
        /// </summary>
        public DateRotationMode DateRotation { get; set; } = DateRotationMode.Daily;


        /// <summary>
        /// Each sink keeps its own timer, started by Init and released by Dispose.
        /// </summary>
        Timer flushTimer;         
        private const int BUFFERSIZE = 65536;        
        private FileStream logStream;
        /// <summary>
        /// Taken around the writes, flushes and close of logStream, so a flush from the timer or
        /// another thread never runs in the middle of a write or a close.
        /// </summary>
        private readonly object streamLock = new object();
        private bool isInitialized;
        private int writeCount = 0;
        /// <summary>
        /// Kept in local time, because Write compares it against the item timestamp converted to
        /// LocalDateTime.
        /// </summary>
        private DateTime nextRotation = DateTime.Now;
        private long currentFileSize;
        /// <summary>
        /// Keeps cleanup from running twice at once; a rotation that arrives during a cleanup pass
        /// does not start another one.
        /// </summary>
        private bool cleanupRunning = false;

        public string LogDir {get; set;}
        public string LogFilePrefix {get; set;}

        /// <summary>
        /// Simple quick access to the full log file name
        /// </summary>
        public string CurrentLogFile {
            get {
                // Before the first rotation logFileName is null, so this yields only the folder
                // path.
                return Path.Combine(logFolder, logFileName??"");
            }
        }

        private string logFolder {
            get {
                return Path.Combine(Constants.LogRootFolder, LogDir??"QLog");

            }
        }

        private bool isOpen {
            get {
                return logStream != null && logStream.CanWrite;
            }
        }

        public FileSink(QLogFormat format = QLogFormat.Text, Layouts.QLogLayout layout = null, 
            DateRotationMode dateRotation = DateRotationMode.Daily, 
            int sizeRotationKB = 0,
            bool zipArchives = false,
            bool async = true,            
            bool append = true,
            string logSubDir = null,
            string filePrefix = null) : base(async)
        {
            // Empty and null arguments both fall back to the process-level names; Init repeats the
            // fallback for values set to null afterwards.
            LogDir = string.IsNullOrEmpty(logSubDir) ? QLogManager.appName : logSubDir;

            LogFilePrefix = string.IsNullOrEmpty(filePrefix) ? QLogManager.processName : filePrefix;

            AppendExistingLog = append;
            
            DateRotation = dateRotation;
            SizeRotationKB = sizeRotationKB;

            Formatter = QLogFormatter.GetFormatter(format, layout);

            this.zipArchiveLogs = zipArchives;
        }
        private void Init() {
            LogDir = LogDir ?? QLogManager.appName ?? "QLog";

            LogFilePrefix = LogFilePrefix ?? QLogManager.processName;

            Directory.CreateDirectory(logFolder);

            // Flushes every 3 seconds on a thread-pool thread, so writes between ticks stay in the
            // 64 KB stream buffer unless Flush is called.
            flushTimer = new Timer ((o) => {
                FlushBuffer();
            }, null, 3000, 3000);

            // Must be set before Rotate, which returns at once while this flag is false.
            isInitialized = true;

            Rotate(AppendExistingLog);
            
        }

        
        /// <summary>
        /// Rotates the logs forcing a new log file to be written if log rotations are enabled
        /// </summary>
        /// <param name="append"></param>
        public void Rotate(bool append = false) {
            if(!isInitialized) {
                return;
            }

            var oldLog = CurrentLogFile;
            // True only when a file that did not exist before was opened. Appending to an existing
            // file leaves writeCount unchanged and compresses nothing.
            bool rotated = GetNextLogfile(append);

            // reset time rotation
            if (rotated) {
                writeCount = 0;

                // zip up old log file if needed
                if (zipArchiveLogs) {
                    // oldLog is captured before GetNextLogfile replaces logFileName, so the file
                    // being zipped is the previous one and never the one just opened.
                    Task.Run(() => {
                        CompressFile(oldLog);
                    });
                }
            }
            
            // WriteHeader does nothing once the header flag is set, so this writes only on the
            // first call or after Close has written a footer.
            WriteHeader();

            // remove old logs
            Task.Run(() => {
                CleanupOldLogs();
            });
        }

        /// <summary>
        /// Goes through the process of generating a new log name when a new log
        /// file is needed. Called to auto-generate a log file name and when 
        /// size or date rotations are enforced.
        /// 
        /// This method opens the new log file and records its name in
        /// logFileName. Returns true if a new file was created.
        /// </summary>
        /// <param name="append"></param>        
        private bool GetNextLogfile(bool append)
        {
            string dateSegment = "";
            var now = DateTime.Now;

            switch(DateRotation) {
                case DateRotationMode.Single:
                    // Single mode puts a timestamp down to the second in the name and never
                    // rotates by date; Write skips the date check for it.
                    dateSegment =  now.ToString(".yyyyMMdd-HHmmss");
                    nextRotation = DateTime.MaxValue;
                    break;
                case DateRotationMode.Hourly:
                    dateSegment = now.ToString(".yyyyMMdd-HH");
                    nextRotation = now.AddHours(1);
                    // Truncates to the start of the next hour, e.g. 14:37 gives 15:00.
                    nextRotation = new DateTime(nextRotation.Year,nextRotation.Month,nextRotation.Day,nextRotation.Hour,0,0);
                    break;
                case DateRotationMode.Daily:
                    dateSegment = now.ToString(".yyyyMMdd");
                    nextRotation = now.AddDays(1).Date;
                    break;
                case DateRotationMode.Monthly:
                    dateSegment = now.ToString(".yyyy-MM");
                    nextRotation = now.AddMonths(1);
                    // First day of the next month at midnight, e.g. Jan 31 gives Feb 1.
                    nextRotation = new DateTime(nextRotation.Year,nextRotation.Month,1);
                    break;
            }

            string extension = Formatter?.Extension ?? "log";
            
            try {
                // try unnumbered file first (1)
                string logName = LogFilePrefix + dateSegment + "." + extension;
                string path = Path.Combine(logFolder,logName);
                // Without size rotation the file is just prefix+date+ext. If that open fails, the
                // numbered search below runs as a fallback.
                if (SizeRotationKB <= 0)  {
                    // plain date based rotation
                    var newFile = !File.Exists(path);
                    if (OpenFile(path,append)) {
                        logFileName = logName;
                        return newFile;
                    }
                }

                int counter = 0;
                string pattern = LogFilePrefix  + dateSegment + ".*." + extension;
                // Natural sort puts .10. after .9., so the highest counter is picked, not the
                // highest string.
                var lastFileName = Directory.GetFiles(logFolder, pattern, System.IO.SearchOption.TopDirectoryOnly)
                                            .ToList()
                                            .OrderByNatural(f => f, StringComparer.CurrentCultureIgnoreCase)
                                            .Reverse()
                                            .FirstOrDefault();
                if ( lastFileName != null) {
                    // check out last filename
                    Match m = Regex.Match(lastFileName,@"\.(\d+)\." + extension,RegexOptions.IgnoreCase);
                    if (m.Success) {
                        counter = int.Parse(m.Groups[1].Value);
                    }
                }
                    

                // if we don't append only create the next valid file
                // otherwise if there is a valid file use it (0)
                // 
                if (!append || counter == 0) {
                    counter++;
                }
                
                // Tries three consecutive numbers, because CreateNew fails when the file already
                // exists. If all three fail, false is returned and no file is open.
                for(int i = counter; i < counter + 3; i++) {
                    logName = string.Format("{0}{1}.{2}.{3}", LogFilePrefix, dateSegment, i, extension);
                    path = Path.Combine(logFolder,logName);
                    var newFile = !File.Exists(path);
                    if (OpenFile(path,append))  {
                        logFileName = logName;
                        return newFile;
                    }
                }
                
            } catch (Exception ex) {
                QLogLog.Log(ex, "Failed to rotate logfile!");
            }

            return false;
        }        
        
       private bool OpenFile(string path, bool append) {
            // always close open file
            if (isOpen)
                Close();

            try {
                // Append creates the file if missing. CreateNew throws if it exists, and that
                // exception is caught below to signal the caller to try the next name.
                logStream = new FileStream(path, append ? FileMode.Append : FileMode.CreateNew, System.IO.FileAccess.Write, FileShare.Read, BUFFERSIZE);                
                if (isOpen) {
                    QLogLog.Log("Opened " + Path.GetFileName(path));
                    // Seeds the size from the existing length so size rotation counts bytes
                    // already in an appended file.
                    currentFileSize = logStream.Length;
                    return true;
                } else
                    logStream.Close();
            } catch {                
            }

            return false;
        }


        internal override void Write(QLogItem item)
        {

            if (!isInitialized)
                Init();

            // check for Datebased rollovers
            if(DateRotation != DateRotationMode.Single && DateRotation != DateRotationMode.None) {                
                // Strictly greater than, so an entry stamped exactly at the boundary stays in the
                // current file.
                if (item.Timestamp.LocalDateTime > nextRotation)
                    Rotate();
            }   

            // check for size rotated file
            if (SizeRotationKB > 0 && (currentFileSize >> 10) >= SizeRotationKB) {
                Rotate();
            }         
           
            base.Write(item);
        }

        internal override void Write(string line)
        {     
            if (line == null)
                line = Environment.NewLine;       

            Write(Encoding.UTF8.GetBytes(line));
        }      

        internal override void Write(byte[] data)
        {
            if (data == null || data.Length < 1)
                return;
            
            if (!isInitialized)
                Init();

            lock (streamLock) {
                // no log open
                if (!isOpen)
                    return;

                logStream.Write(data,0,data.Length);
                currentFileSize += data.Length;
                writeCount++;
            }
        }

        internal override void FlushBuffer()
        {
            try {
                lock (streamLock) {
                    if (!isOpen) {
                        return;
                    }

                    logStream.Flush(true);
                }
            } catch{ }
        }

        protected override void Dispose(bool disposing) {
            // Released here, not in Close, which a rotation calls too.
            if (disposing)
                flushTimer?.Dispose();
            base.Dispose(disposing);
        }

        internal override void Close() {
            try {
                lock (streamLock) {
                    QLogLog.Log("Closed " + logFileName);
                    // base.Close writes the footer and flushes while logStream is still open; closing
                    // the stream first would lose the footer.
                    base.Close();
                    logStream.Close();
                    logStream = null;
                }
            } catch { }
        }

        private void CleanupOldLogs() {
            if (cleanupRunning)
                return;

            cleanupRunning = true;
            
            try {
                var now = DateTime.Now;
                
                // get the list of files, ordered old to new
                List<FileInfo> delete = new List<FileInfo >();

                var dir = new DirectoryInfo(logFolder); 
                var files = dir.GetFiles(LogFilePrefix + "*.*",SearchOption.TopDirectoryOnly);

                // 1. get the amount of files that exceeds Max files and add them to delete
                if (MaximumArchivedLogs > 0 && files.Length -1 > MaximumArchivedLogs) {
                    delete = files
                        .OrderByDescending( f=> f.LastWriteTime)
                        .Skip(MaximumArchivedLogs + 1) // include current logFile
                        .ToList();
                }

                // 2. get the amounts of files that are too old and add them
                if (MaximumArchivedDays > 0) {
                    delete.AddRange(
                        files.Where( f => f.LastWriteTime.AddDays(MaximumArchivedDays) < now)
                        .ToList());
                }
                
                // remove duplicates
                delete = delete.Distinct().ToList();

                foreach(var file in delete) {
                    // cleanup may take a while if there are a lot of files
                    // kill the background task if the Sink is closed
                    if (disposed)
                        return;

                    try {
                        // The active file is never deleted, even when it is older than the age
                        // limit.
                        if (file.Name == logFileName)  {
                            continue;
                        }
                        QLogLog.Log("Cleanup: deleting " + file.FullName);
                        File.Delete(file.FullName);
                    }
                    catch {}                    
                }
            }
            catch(Exception ex) {
                QLogLog.Log(ex, null);
            }

            cleanupRunning = false;        
        }        


        private void CompressFile(string path)
        {
            try {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return;
                
                QLogLog.Log("Compressing: " + path);

                // ZipArchiveMode.Create fails if the .zip already exists; that exception is logged
                // and the source file is kept.
                using (var zip = ZipFile.Open($"{path}.zip",ZipArchiveMode.Create)) {                    
                    var e = zip.CreateEntryFromFile(path,Path.GetFileName(path));
                    if (e != null)
                        File.Delete(path);
                }
                
            } catch(Exception ex) {
                QLogLog.Log(ex, null);
            }
            
        }
    }  
  
}
