/*
 * Static hub of the library. On first use it caches host and process facts, creates the router,
 * loads any configuration file found on disk, starts a periodic reload timer and hooks process
 * exit. Loggers are cached by name in a locked dictionary. The file and console shortcuts add a
 * rule to the current configuration unless it is persistent. Each configuration change goes
 * through ApplyConfiguration, which swaps the active configuration, hands its rules to the router,
 * closes sinks no longer used and raises OnConfigurationChanged. At exit, logging is switched off,
 * sinks get up to two seconds each to flush, and flushed sinks are disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.IO;
using QLog.Sinks;
using QLog.Layouts;

namespace QLog
{
    public class QLogManager
    {

        /// <summary>
        /// Raised at the end of every ApplyConfiguration, with the new configuration, possibly
        /// null, as sender.
        /// </summary>
        public static System.EventHandler OnConfigurationChanged;

        /// <summary>
        /// Read by the router before each entry; ApplyConfiguration sets it from QLogEnabled, or to
        /// false for a null configuration, and exit sets it to false.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// When false, each timer tick returns before searching for a configuration file.
        /// </summary>
        public static bool AutoReloadConfig { get; set; } = true;

        private static QLogConfig _configuration;
        public static QLogConfig Configuration { 
            get {
                // The first read with nothing applied installs a default QLogConfig through the
                // non-forced path, so the getter never returns null unless a null configuration
                // was applied later.
                if (_configuration==null)
                {
                    ApplyConfiguration(new QLogConfig());
                }
                return _configuration; 
            }
            set {
                ApplyConfiguration(value);
            }
        }

        private static Timer configReloadTimer;

        internal static QLogRouter Router { get; set; }

        /// <summary>
        /// One QLogger per name; every access is made under lock(Loggers).
        /// </summary>
        static Dictionary<string, QLogger> Loggers = new Dictionary<string, QLogger>();

        static Dictionary<QLogLevel, string> CustomLogLevels = new Dictionary<QLogLevel, string>();

        internal static string hostname;
        internal static string username;
        internal static int processID;
        internal static string processName;
        internal static string appName;
        internal static string appVersion;
        internal static long startTime;

        internal static bool disposed;

        static QLogManager()
        {
            hostname = Environment.MachineName;
            username = Environment.UserName;
            processID = Process.GetCurrentProcess().Id;
            processName = Process.GetCurrentProcess().ProcessName;
            // The entry assembly can be null, so the name falls back to the process name and the
            // version to 0.0.0.0.
            appName = Assembly.GetEntryAssembly()?.GetName().Name ?? processName;
            appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";
            startTime = Process.GetCurrentProcess().StartTime.Ticks;

            disposed = false;

            // The router must exist before ConfigReload runs, because ApplyConfiguration only
            // passes rules to a non-null router; otherwise the first file's rules would never be
            // routed.
            Router = new QLogRouter();
            ConfigReload(null);
            // The first tick comes one interval after start-up and then repeats at that interval;
            // callbacks run on thread-pool threads.
            configReloadTimer = new Timer(ConfigReload, null, Constants.ConfigReloadInterval, Constants.ConfigReloadInterval);

            AppDomain.CurrentDomain.ProcessExit += ApplicationExit;
        }


        internal static void ApplicationExit(object sender, EventArgs args)
        {
            // Cleared before the disposed check, so routing stops even on a repeated call; the
            // flag makes the teardown run only once.
            Enabled = false;

            if (disposed) return;
            disposed = true;

            try
            {
                configReloadTimer.Dispose();
                // No finalizer runs at exit, so the sinks are closed here to write their footers;
                // a sink that did not flush in time is left, so that exit does not wait on it.
                if (FlushAll(2000))
                    Sinks(_configuration).ToList().ForEach(s => s.Dispose());
                lock (Loggers)
                {
                    // Cached loggers are dropped; a later GetLogger call would create new
                    // instances.
                    Loggers.Clear();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Frame 0 is getClass itself, so frame 2 is the caller of the method that called it, e.g.
        /// user code → GetClassLogger → getClass yields the user code's class.
        /// </summary>
        internal static string getClass(int frame = 2)
        {
            var trace = new StackTrace(true);
            var method = trace.GetFrame(frame).GetMethod();
            return method.DeclaringType.FullName;
        }

        public static QLogger GetFileLogger(string name = null, string subdir = null, string prefix = null, 
            QLogFormat format = QLogFormat.Text, QLogLayout layout = null, 
            bool append = true, DateRotationMode dateRotation = DateRotationMode.Daily, int sizeRotationKB = 0, bool zipArchives = false)
        {
            if (string.IsNullOrEmpty(name)) name = getClass();

            var logger = GetLogger(name);

            // Works on the active configuration object itself, or on a new one when none is set;
            // the property is not read, so no default is applied first.
            var config = _configuration ?? new QLogConfig();

            // A persistent configuration is left untouched, and the named logger is returned
            // without a file sink.
            if (config.Persistent) return logger;

            var fileSink = new FileSink(format, layout, dateRotation, sizeRotationKB, zipArchives, true, append, subdir, prefix);
            var rule = new QLogRule(name, fileSink);
            config.AddRule(rule, true);

            // When config is already the active object, no sinks are disposed, because the
            // replaced configuration and the new one are the same object.
            ApplyConfiguration(config);

            return logger;
        }

        public static QLogger GetConsoleLogger(string name = null,
            QLogFormat format = QLogFormat.Text, QLogLayout layout = null, bool color = true)
        {
            if (string.IsNullOrEmpty(name)) name = getClass();

            var logger = GetLogger(name);

            var config = _configuration ?? new QLogConfig();

            // As in GetFileLogger, a persistent configuration gets no console rule.
            if (config.Persistent) return logger;

            var consoleSink = color ? new ColorConsoleSink(format, layout) : new ConsoleSink(format, layout);
            var rule = new QLogRule(name, consoleSink);
            config.AddRule(rule, true);

            ApplyConfiguration(config);

            return logger;
        }

        public static QLogger GetLogger(string name = null, bool createIfNotExists = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = getClass();
            }

            QLogger logger = null;
            lock (Loggers)
            {
                // The non-short-circuit & still performs the lookup; when the name is missing and
                // createIfNotExists is false, null is returned.
                if (!Loggers.TryGetValue(name, out logger) & createIfNotExists)
                {
                    logger = new QLogger(name);
                    Loggers[name] = logger;
                }
            }
            return logger;
        }

        public static QLogger GetClassLogger(bool createIfNotExists = true)
        {
            return GetLogger(getClass(), createIfNotExists);
        }

        /// <summary>
        /// Results are combined with AND, so one sink that times out makes the result false. A sink
        /// named by several rules is flushed once per rule, and each call gets the full timeout, so
        /// the total wait can exceed timeoutMs. With no configuration or no rules the result is
        /// true.
        /// </summary>
        public static bool FlushAll(int timeoutMs = -1)
        {
            bool flushed = true;
            var rules = _configuration?.Rules;
            if (rules!=null)
            {
                foreach(var rule in rules)
                {
                    if (rule.TargetSinks != null)
                    {
                        foreach (var sink in rule.TargetSinks)
                        {
                            flushed &= sink.Flush(timeoutMs);
                        }
                    }
                }
            }
            return flushed;
        }

        public static void RegisterLogLevel(byte value, string name)
        {
            RegisterLogLevel((QLogLevel)value, name);
        }
        public static void RegisterLogLevel(QLogLevel value, string name)
        {
            // Blank names are ignored; registering a level again replaces its name.
            if (!string.IsNullOrWhiteSpace(name)) CustomLogLevels[value] = name;
        }

        internal static string LogLevelName(QLogLevel value)
        {
            if (CustomLogLevels.TryGetValue(value, out string customName)) return customName;

            // Without a custom name, the enum name is used, or the number as text for a value the
            // enum does not define.
            return value.ToString();
        }

        internal static void ConfigReload(object status)
        {
            if (!AutoReloadConfig) return;
            try
            {
                var config = SearchConfigFile();
                // Forced, so a file found on disk replaces even a persistent configuration; the
                // catch keeps a bad file from throwing on the timer thread.
                if (config!=null) ApplyConfiguration(config,true);
            }
            catch
            {
            }
        }

        internal static void ApplyConfiguration(QLogConfig config, bool force)
        {
            // & binds tighter than &&, so only a non-forced call that meets an existing persistent
            // configuration is ignored.
            if (!force & _configuration!=null && Configuration.Persistent) return;

            var previous = _configuration;
            _configuration = config;

            // A null configuration disables logging as well as clearing the router's rules.
            Enabled = config == null ? false : config.QLogEnabled;

            Router?.UpdateConfig(config);

            // Sinks that only the replaced configuration used are closed, so that their queued
            // entries and footers reach the files.
            if (previous != null && previous != config)
                Sinks(previous).Except(Sinks(config)).ToList().ForEach(s => s.Dispose());

            OnConfigurationChanged?.Invoke(config, EventArgs.Empty);
        }

        static IEnumerable<QLogSink> Sinks(QLogConfig config)
        {
            // Distinct sinks over every rule that has sinks; an empty sequence for a null
            // configuration or null rules.
            return config?.Rules?.Where(r => r.TargetSinks != null).SelectMany(r => r.TargetSinks).Distinct() ?? Enumerable.Empty<QLogSink>();
        }

        public static void ApplyConfiguration(QLogConfig config)
        {
            ApplyConfiguration(config, false);
        }

        public static QLogConfig LoadConfigXml(string xml, bool apply = true)
        {
            var config = QLogConfigParser.LoadConfigXML(xml);
            // Forced apply; the parsed configuration is returned even when it is not applied, or
            // null when parsing yields null.
            if (apply & config!=null) ApplyConfiguration(config,true);
            return config;
        }

        public static QLogConfig LoadConfigFile(string path, bool apply = true)
        {
            var config = QLogConfigParser.LoadConfigFile(path);
            if (apply & config != null) ApplyConfiguration(config,true);
            return config;
        }

        /// <summary>
        /// Tries nine names in the application folder and then in Constants.ConfigFolder, e.g. for
        /// App.exe first App.qlog, then App.config. The first existing file that parses is
        /// returned. When that file is the active configuration's own file with an unchanged write
        /// time, the result is null and the search ends, so each timer tick skips reloading. A file
        /// that parses to null is passed over in favour of the next name.
        /// </summary>
        internal static QLogConfig SearchConfigFile()
        {

            var appFile = Assembly.GetEntryAssembly().Location;          
            var appName = Path.GetFileNameWithoutExtension(appFile);

            string[] folders = { Path.GetDirectoryName(appFile), Constants.ConfigFolder };
            string[] filenames = { appName + ".qlog", appName + ".config", appName + ".xml", 
                appName + ".exe.qlog", appName + ".exe.config", appName + ".exe.xml", 
                "qlog.qlog", "qlog.config", "qlog.xml" };

            foreach(var folder in folders)
            {
                foreach(var filename in filenames)
                {
                    var fullname = Path.Combine(folder, filename);
                    var fileInfo = new FileInfo(fullname);
                    if (fileInfo.Exists)
                    {

                        // Check if config already has same config file
                        if (_configuration!=null 
                            && fullname == _configuration.ConfigurationFile
                            && fileInfo.LastWriteTime == _configuration.configTimestamp
                           ) return null;

                        var config = QLogConfigParser.LoadConfigFile(fullname);
                        if (config != null) return config;
                    }
                }
            }

            return null;
        }
    }
}
