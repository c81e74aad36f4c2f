using System;
using System.IO;
using System.Text.RegularExpressions;

namespace QLog
{
    /// <summary>
    /// Fixed values of the library: level numbers, preset layouts and formats, the shared regexes,
    /// and the folders used for log files and configuration files.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The numbers of the built-in levels, the same as the QLogLevel values.
        /// </summary>
        internal static class KnownLevels
        {
            internal const byte Data = 10;
            internal const byte Exception = 60;
        }

        // Preset layouts of the detail levels, {$token,width}: a negative width pads on the left
        internal const string LayoutMinimal = "{$time}  {$level,-9}  {$combined}";
        internal const string LayoutDefault = "{$datetime}  {$level,-9}  {$combined}";
        internal const string LayoutTrace = "{$datetime}  {$level,-9}  {$callerfile}:{$callerline}  {$combined}";
        internal const string LayoutVerbose = "{$datetime}  {$hostname}  {$logger}  #{$logsequence}  {$pid}/{$tid}  {$level,-9}  {$callermethod}() @ {$callerfile}:{$callerline}  {$combined}";

        internal const string DateLayoutDefault = "yyyy-MM-dd";
        internal const string TimeLayoutMinimal = "HH:mm:ss";
        internal const string TimeLayoutDefault = "HH:mm:ss.fff";
        internal const string TimeLayoutVerbose = "HH:mm:ss.ffffff zzz";

        // Captures the line break itself, so a replacement can keep it as $1
        internal static readonly Regex regexNewLine = new Regex(@"(\r\n|\n|\r)", RegexOptions.Compiled);
        internal static readonly Regex regexNewLineSplit = new Regex(@"\r\n|\n|\r", RegexOptions.Compiled);
        // Control characters other than tab, line feed and carriage return
        internal static readonly Regex regexControlChars = new Regex(@"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", RegexOptions.Compiled);

        internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Base folder of FileSink; a sink's subfolder, when it is an absolute path, replaces it.
        /// </summary>
        internal static string LogRootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QLog");

        /// <summary>
        /// Searched for a configuration file after the application folder.
        /// </summary>
        internal static string ConfigFolder = LogRootFolder;

        /// <summary>
        /// Milliseconds between two searches for a new or changed configuration file.
        /// </summary>
        internal const int ConfigReloadInterval = 5000;
    }
}
