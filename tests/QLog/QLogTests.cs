/*
 * Exercises the QLog library through QLogManager's static entry points. Each test builds loggers
 * with GetFileLogger or GetConsoleLogger, or by loading an XML configuration, then writes entries.
 * It then loads an empty configuration so the sinks close, and reads and matches the files in its
 * own temp folder. The active configuration belongs to the whole process. So the constructor and
 * Dispose both reset it to `<qlog/>`, and no test sees rules or sinks left by another. File names
 * are matched with regular expressions, which allow for the eight-digit date stamp GetFileLogger's
 * defaults add and for the plain names of sinks with rotation='None'.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using QLog;
using QLog.Formatters;
using QLog.Layouts;
using QLog.Sinks;
using Xunit;

namespace Tests.QLog
{
    /// <summary>
    /// The QLog jobs, run through QLogManager as a caller uses it. Every file goes to a temp folder
    /// that is deleted afterwards.
    /// </summary>
    public class QLogTests : IDisposable
    {
        /// <summary>
        /// Every sink in these tests writes here, so a test can list and read exactly the files it
        /// produced.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("qlog").FullName;

        /// <summary>
        /// Starts each test with no rules, so entries cannot reach sinks configured by an earlier
        /// test.
        /// </summary>
        public QLogTests() { QLogManager.LoadConfigXml("<qlog/>"); }

        /// <summary>
        /// The sinks are closed before the folder is deleted, so no file is still being written
        /// while it is removed.
        /// </summary>
        public void Dispose()
        {
            Close();
            Directory.Delete(dir, true);
        }

        // A new configuration closes the sinks of the one it replaces, which completes their files
        static void Close() => QLogManager.LoadConfigXml("<qlog/>");

        /// <summary>
        /// Sorted so a test can compare the complete set of file names it expects.
        /// </summary>
        string[] Names() => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        /// <summary>
        /// Single throws unless exactly one file matches, so each pattern must pick out one file,
        /// and a stray second match fails the test.
        /// </summary>
        string Read(string nameRegex) => File.ReadAllText(Directory.GetFiles(dir).Single(f => Regex.IsMatch(Path.GetFileName(f), nameRegex)));

        /// <summary>
        /// Builds one file sink with rotation and async writing off, named after the sink, so its
        /// file is the name plus ".log". The layout gives lines such as "race INFO entry 0", which
        /// the routing tests compare exactly. The doubled braces escape the interpolated string.
        /// </summary>
        string Sink(string name, string attributes = "") =>
            $"<file name='{name}' prefix='{name}' dir='{dir}' rotation='None' async='false' layout='{{$logger}} {{$level}} {{$message}}' {attributes}/>";

        [Fact]
        public void LoggerLogsEachLevelWithArgsAndExceptions()
        {
            var log = QLogManager.GetFileLogger("job1", dir, "job1");
            // The expected lines below show the level padded to five characters, as in " INFO" and
            // " WARN", then two spaces and the message with its arguments filled in.
            log.LogDebug("d {0}", 1); log.LogInfo("i"); log.LogWarn("w {0}{1}", "a", 2); log.LogError("e"); log.LogFatal("f");
            // With no arguments the "{0}" stays in the text, and the entry is written at INFO.
            log.Log("plain {0}");
            // This entry shows EXCEPTION in place of a level, and the exception's type and message
            // follow on the next line.
            log.Log(new InvalidOperationException("boom"), "x {0}", 3);
            for (int i = 0; i < 200; i++) log.LogInfo("bulk");

            // The file is read without closing the sink, so FlushAll must already have written
            // every entry, including all 200 bulk lines.
            Assert.True(QLogManager.FlushAll());
            var text = Read(@"^job1\.\d{8}\.log$");
            foreach (var line in new[] { "DEBUG  d 1", " INFO  i", " WARN  w a2", "ERROR  e", "FATAL  f", " INFO  plain {0}", "EXCEPTION  x 3" + Environment.NewLine + "System.InvalidOperationException: boom" })
                Assert.Contains(line, text);
            Assert.Equal(200, Regex.Matches(text, "bulk").Count);
        }

        [Fact]
        public void FlushWhileWritingKeepsEveryEntry()
        {
            // The logger is taken before its rule exists, so it must pick up a configuration
            // loaded later.
            var log = QLogManager.GetLogger("race");
            QLogManager.LoadConfigXml($"<qlog><rule logger='race'>{Sink("race")}</rule></qlog>");
            var done = false;
            // Flushes about once a millisecond while the main thread writes. The Volatile read and
            // write make the stop flag visible across threads.
            var flusher = new Thread(() => { while (!Volatile.Read(ref done)) { QLogManager.FlushAll(); Thread.Sleep(1); } });
            flusher.Start();
            for (int i = 0; i < 5000; i++) log.LogInfo("entry " + i);
            Volatile.Write(ref done, true);
            flusher.Join();
            Close();
            var lines = Read("^race").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // Ordered equality shows that no entry was lost, repeated or reordered by the
            // concurrent flushes.
            Assert.Equal(Enumerable.Range(0, 5000).Select(i => "race INFO entry " + i), lines);
        }

        [Fact]
        public void ConsoleAndColorConsoleWriteEntries()
        {
            var output = new StringWriter();
            var stdout = Console.Out;
            // Console output is captured and put back in the finally block, even if logging
            // throws.
            Console.SetOut(output);
            try
            {
                QLogManager.GetConsoleLogger("plain", color: false).LogWarn("to console");
                QLogManager.GetConsoleLogger("color", layout: new QLogLayout(QLogDetailLevel.Minimal)).LogError("in colour");
            }
            finally { Console.SetOut(stdout); }
            // The default layout shows the date and milliseconds. The Minimal layout below shows
            // only the time to the second, and `(^|\n)` anchors it at a line start.
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}  +WARN  to console\r?\n", output.ToString());
            Assert.Matches(@"(^|\n)\d\d:\d\d:\d\d  +ERROR  in colour\r?\n", output.ToString());
        }

        [Theory]
        [InlineData(DateRotationMode.None, "")]
        [InlineData(DateRotationMode.Single, @"\.\d{8}-\d{6}")]
        [InlineData(DateRotationMode.Hourly, @"\.\d{8}-\d\d")]
        [InlineData(DateRotationMode.Daily, @"\.\d{8}")]
        [InlineData(DateRotationMode.Monthly, @"\.\d{4}-\d\d")]
        public void DateRotationNamesOneFileForTheEntriesOfOnePeriod(DateRotationMode mode, string date)
        {
            var log = QLogManager.GetFileLogger("rot", dir, "rot", dateRotation: mode);
            for (int i = 0; i < 3; i++) log.LogInfo("entry " + i);
            // Closing completes the file before the names and lines are counted.
            Close();
            // All three entries fall in one period, so one file holds them. For Daily that is
            // "rot." plus eight digits plus ".log", and for None just "rot.log".
            Assert.Matches("^rot" + date + @"\.log$", Assert.Single(Names()));
            Assert.Equal(3, Read("rot").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public void SizeRotationNumbersTheFilesAndZipsTheOldOnes()
        {
            var log = QLogManager.GetFileLogger("size", dir, "size", sizeRotationKB: 1, zipArchives: true);
            // At 8 lines a file, 30 lines fill files 1 to 3 and leave 30 − 24 = 6 in file 4, as
            // checked below.
            for (int i = 0; i < 30; i++) log.LogInfo(new string('x', 100));   // 136 bytes a line, 8 a file
            Close();
            // The zipping can finish after Close, so the test waits up to 5 s until only one .log
            // file remains.
            SpinWait.SpinUntil(() => Names().Count(n => n.EndsWith(".log")) == 1, 5000);
            // The prefix and date are stripped so only the numbering and extensions are compared.
            Assert.Equal(new[] { "1.log.zip", "2.log.zip", "3.log.zip", "4.log" }, Names().Select(n => Regex.Replace(n, @"^size\.\d{8}\.", "")));
            Assert.Equal(6, Read(@"\.4\.log$").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public void SizeRotationAppendsToTheHighestNumberInNaturalOrder()
        {
            var date = DateTime.Now.ToString("yyyyMMdd");
            // An ordinal string sort puts "9" after "10". The entry landing in file 10 shows the
            // numbers are compared as numbers.
            File.WriteAllText(Path.Combine(dir, $"nat.{date}.9.log"), "");
            File.WriteAllText(Path.Combine(dir, $"nat.{date}.10.log"), "");
            QLogManager.GetFileLogger("nat", dir, "nat", sizeRotationKB: 1).LogInfo("next");
            Close();
            Assert.Contains("next", Read(@"\.10\.log$"));
        }

        [Fact]
        public void AppendReusesTheFileAndNoAppendStartsANumberedOne()
        {
            // Each logger is closed before the next one starts, so every run meets the file the
            // previous one left.
            QLogManager.GetFileLogger("app", dir, "app").LogInfo("first"); Close();
            QLogManager.GetFileLogger("app", dir, "app", append: true).LogInfo("second"); Close();
            QLogManager.GetFileLogger("app", dir, "app", append: false).LogInfo("third"); Close();
            // append:true adds "second" after "first" in the same file, while append:false leaves
            // it and starts file .1 holding only "third".
            Assert.Matches(@"first\r?\n.*second\r?\n$", Read(@"^app\.\d{8}\.log$"));
            Assert.Matches(@"^[^\n]*third\r?\n$", Read(@"^app\.\d{8}\.1\.log$"));
        }

        [Theory]
        [InlineData(QLogFormat.Text, "log")]
        [InlineData(QLogFormat.Compact, "log")]
        [InlineData(QLogFormat.Csv, "csv")]
        [InlineData(QLogFormat.Json, "json")]
        [InlineData(QLogFormat.Xml, "xml")]
        [InlineData(QLogFormat.Binary, "qlog")]
        public void EachFormatWritesAWholeFile(QLogFormat format, string extension)
        {
            // The message holds characters each format has to escape or quote: angle brackets, an
            // ampersand and double quotes.
            const string message = "hi <&> \"q\"";
            QLogManager.GetFileLogger("fmt", dir, "fmt", format).LogWarn(message);
            Close();
            var text = Read(@"^fmt\.\d{8}\." + extension + "$");
            switch (format)
            {
                case QLogFormat.Csv:
                    // A header line comes first, then every field in quotes, with the inner quotes
                    // doubled. The trace column holds the calling method and the file and line.
                    Assert.Matches(@"^datetime,level,message,logger,trace\r?\n""[-\d :.]+"",""WARN"",""hi <&> """"q"""""",""fmt"",""EachFormatWritesAWholeFile\(\) @ QLogTests\.cs:\d+""\r?\n$", text);
                    break;
                case QLogFormat.Json:
                    // Parsing the whole text as a JSON array shows the file was completed on
                    // close.
                    var entry = JsonDocument.Parse(text).RootElement[0];
                    Assert.Equal(message, entry.GetProperty("message").GetString());
                    Assert.Equal("WARN", entry.GetProperty("level").GetString());
                    break;
                case QLogFormat.Xml:
                    // XDocument.Parse needs the closing root tag, so this also checks the file was
                    // completed.
                    var log = XDocument.Parse(text).Root.Element("Log");
                    Assert.Equal(message, log.Value);
                    Assert.Equal("WARN", log.Attribute("level").Value);
                    break;
                case QLogFormat.Binary:
                    var bytes = File.ReadAllBytes(Path.Combine(dir, Names().Single()));
                    // The test reads the file as a 4-byte "QLOG" magic, a header up to offset 128,
                    // and the first record there. The record starts with a UInt16 length, and its
                    // level sits at byte 3.
                    Assert.Equal("QLOG", Encoding.ASCII.GetString(bytes, 0, 4));
                    Assert.Equal((byte)QLogLevel.WARN, bytes[128 + 3]);
                    Assert.Contains(message, Encoding.UTF8.GetString(bytes, 128, BitConverter.ToUInt16(bytes, 128)));
                    // A 32-byte trailer at the end starts with "GOLQ". At 24 bytes from the end it
                    // holds an Int64 equal to 128 plus the record length, the offset just past the
                    // single record. For a 60-byte record that is 188.
                    Assert.Equal("GOLQ", Encoding.ASCII.GetString(bytes, bytes.Length - 32, 4));
                    Assert.Equal(128 + BitConverter.ToUInt16(bytes, 128), BitConverter.ToInt64(bytes, bytes.Length - 24));
                    break;
                default:
                    // Text and Compact are expected to give the same line here.
                    Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}  +WARN  hi <&> ""q""\r?\n$", text);
                    break;
            }
        }

        [Fact]
        public void BinarySourceFieldsTakeALoggerWithoutName()
        {
            // Built directly instead of from XML. With rotation None the file is plain "src.qlog".
            var sink = new FileSink(QLogFormat.Binary, dateRotation: DateRotationMode.None, async: false, logSubDir: dir, filePrefix: "src");
            ((BinaryFormat)sink.Formatter).IncludeSource = true;
            QLogManager.ApplyConfiguration(new QLogConfig { Rules = { new QLogRule("*", sink) } });
            // A logger with a null name must still be written when source fields are included.
            new QLogger(null).LogWarn("unnamed");
            Close();
            Assert.Contains("unnamed", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, "src.qlog"))));
        }

        [Fact]
        public void LayoutsRenderDetailLevelsFieldListsAndExpressions()
        {
            // Each logger writes one WARN "msg" to its own file, named after the logger.
            void Log(string name, QLogFormat format, QLogLayout layout) => QLogManager.GetFileLogger(name, dir, name, format, layout).LogWarn("msg");
            Log("minimal", QLogFormat.Text, new QLogLayout(QLogDetailLevel.Minimal));
            Log("trace", QLogFormat.Text, new QLogLayout(QLogDetailLevel.Trace));
            Log("verbose", QLogFormat.Text, new QLogLayout(QLogDetailLevel.Verbose));
            Log("fields", QLogFormat.Csv, new QLogLayout(new List<LayoutField> { LayoutField.level, LayoutField.logger, LayoutField.message }));
            // $upper turns the nested logger name into upper case, and $iflevel picks "careful"
            // because the level is WARN. The result is "[EXPR] careful: msg".
            Log("expr", QLogFormat.Text, new QLogLayout("[{$upper,{$logger}}] {$iflevel,WARN,careful,fine}: {$message}"));
            Close();
            Assert.Matches(@"^\d\d:\d\d:\d\d  +WARN  msg\r?\n$", Read("^minimal"));
            // Trace adds the caller's file and line. Verbose adds the machine name, the logger
            // name, "#1" and the process id followed by a slash.
            Assert.Matches(@"  +WARN  QLogTests\.cs:\d+  msg\r?\n$", Read("^trace"));
            Assert.Contains($"  {Environment.MachineName}  verbose  #1  {Environment.ProcessId}/", Read("^verbose"));
            // A field list in CSV writes a header from the field names, in list order.
            Assert.Matches(@"^level,logger,message\r?\n""WARN"",""fields"",""msg""\r?\n$", Read("^fields"));
            Assert.Matches(@"^\[EXPR\] careful: msg\r?\n$", Read("^expr"));
        }

        [Fact]
        public void RuntimeIsTheTimeSinceStartAndANegativeIndentOutdents()
        {
            QLogManager.GetFileLogger("run", dir, "run", layout: new QLogLayout("{$runtime}")).LogWarn("msg");
            QLogManager.GetFileLogger("runfield", dir, "runfield", QLogFormat.Csv, new QLogLayout(new List<LayoutField> { LayoutField.runtime })).LogWarn("msg");
            // Measured after the writes, so the check allows 2 s either way.
            var runtime = DateTime.Now - Process.GetCurrentProcess().StartTime;
            // Indent -2 removes up to two leading spaces from each line: " a" → "a", "    b" → "
            // b", " c" → "c".
            QLogManager.GetFileLogger("outdent", dir, "outdent", layout: new QLogLayout("{$indent,-2,{$message}}")).LogWarn(" a\n    b\n c");
            Close();
            foreach (var text in new[] { Read(@"^run\."), Read("^runfield").Split('\n')[1] })
                Assert.InRange(TimeSpan.Parse(text.Trim().Trim('"')), runtime - TimeSpan.FromSeconds(2), runtime + TimeSpan.FromSeconds(2));
            Assert.Equal("a\n  b\nc" + Environment.NewLine, Read("^outdent"));
        }

        [Fact]
        public void RulesRouteByLoggerLevelAndFiltersAndStopAtALastRule()
        {
            QLogManager.LoadConfigXml($@"<qlog>
                <rule logger='R.Mute' last='true'/>
                <rule logger='R.App.*'>{Sink("wild")}</rule>
                <rule logger='R.Exact' last='true'>{Sink("exact")}</rule>
                <rule logger='R.*' message='hush' action='Drop'>{Sink("dropped")}</rule>
                <rule logger='R.*' level='WARN'>{Sink("single")}</rule>
                <rule logger='R.*' minLevel='WARN' maxLevel='ERROR'>{Sink("range")}</rule>
                <rule logger='R.*' levels='DEBUG, FATAL'>{Sink("list")}</rule>
                <rule logger='R.*' message='keep'>{Sink("message")}</rule>
                <rule logger='R.*' source='src.log'>{Sink("source")}</rule>
                <rule logger='R.*' trace='Other'>{Sink("trace")}</rule>
                <rule logger='r.*'><file name='all' prefix='all' dir='{dir}' rotation='None' async='false' layout='{{$logger}} {{$level}} {{$message}}'>
                    <filter message='vip' action='Pass'/><filter message='secret' action='Drop'/></file></rule>
            </qlog>");
            // Goes to wild and to all. The 'r.*' rule matches despite its lower case, so logger
            // matching ignores case. INFO passes none of the level rules.
            QLogManager.GetLogger("R.App.One").LogInfo("a1");
            // Goes to wild despite the case, and as a WARN also to single and range.
            QLogManager.GetLogger("R.app.two").LogWarn("a2");
            // 'R.App.*' needs the dot, so "R.Apple" reaches only the all file.
            QLogManager.GetLogger("R.Apple").LogInfo("x");
            // The exact rule is last, so this DEBUG entry reaches neither the list rule nor all.
            QLogManager.GetLogger("R.Exact").LogDebug("e1");
            // The mute rule has no sinks and is last, so the entry is written nowhere.
            QLogManager.GetLogger("R.Mute").LogFatal("m");
            // ERROR falls inside range. This logger's entry is the only one that reaches the
            // source rule's file.
            QLogManager.GetLogger("R.Src.Log").LogError("s1");
            // Dropped by the hush rule for every later rule as well. Neither range nor all gets
            // it, and no dropped.log is created.
            QLogManager.GetLogger("R.Quiet").LogError("hush");
            // FATAL is in the list and the message contains "keep", but FATAL is above range's
            // maxLevel.
            QLogManager.GetLogger("R.Other").LogFatal("keep it");
            QLogManager.GetLogger("R.Any").LogInfo("secret");
            // The Pass filter comes first, so "vip secret" is written although it also matches the
            // Drop filter. Plain "secret" above is dropped.
            QLogManager.GetLogger("R.Any").LogInfo("vip secret");
            // Logged from a local function named Other, so trace='Other' matches the calling
            // method: only t1 reaches the trace file, and R.Other's entry does not.
            void Other() => QLogManager.GetLogger("R.T").LogInfo("t1");
            Other();
            Close();

            var expected = new Dictionary<string, string[]>
            {
                ["wild"] = new[] { "R.App.One INFO a1", "R.app.two WARN a2" },
                ["exact"] = new[] { "R.Exact DEBUG e1" },
                ["single"] = new[] { "R.app.two WARN a2" },
                ["range"] = new[] { "R.app.two WARN a2", "R.Src.Log ERROR s1" },
                ["list"] = new[] { "R.Other FATAL keep it" },
                ["message"] = new[] { "R.Other FATAL keep it" },
                ["source"] = new[] { "R.Src.Log ERROR s1" },
                ["trace"] = new[] { "R.T INFO t1" },
                ["all"] = new[] { "R.App.One INFO a1", "R.app.two WARN a2", "R.Apple INFO x", "R.Src.Log ERROR s1", "R.Other FATAL keep it", "R.Any INFO vip secret", "R.T INFO t1" },
            };
            // The file set must match exactly, so a sink that received nothing leaves no file.
            Assert.Equal(expected.Keys.Select(k => k + ".log").OrderBy(n => n), Names());
            foreach (var sink in expected)
                Assert.Equal(string.Join(Environment.NewLine, sink.Value) + Environment.NewLine, Read("^" + sink.Key));
        }

        [Fact]
        public void ConfigFileIsLoadedAndReloadedWhenItChanges()
        {
            var path = Path.Combine(dir, "qlog.xml");
            void Write(string level, int seconds)
            {
                // The write time is set ahead by the given seconds so the rewrite counts as a
                // newer file, even when both writes fall within the same timestamp.
                File.WriteAllText(path, $"<qlog><rule logger='conf' minLevel='{level}'>{Sink("conf")}</rule></qlog>");
                File.SetLastWriteTime(path, DateTime.Now.AddSeconds(seconds));
            }
            // The config folder is pointed at the temp folder and restored in finally, with the
            // file removed.
            var folder = Constants.ConfigFolder;
            Constants.ConfigFolder = dir;
            try
            {
                Write("ERROR", 0);
                Assert.True(SpinWait.SpinUntil(() => QLogManager.Configuration.ConfigurationFile == path, 15000));
                var log = QLogManager.GetLogger("conf");
                // With minLevel ERROR, only e1 is written.
                log.LogWarn("w1"); log.LogError("e1");

                Write("WARN", 5);
                // Once the rule shows WARN, the reloaded configuration is active and w2 passes.
                Assert.True(SpinWait.SpinUntil(() => QLogManager.Configuration.Rules.Single().MinLogLevel == QLogLevel.WARN, 15000));
                log.LogWarn("w2");
            }
            finally
            {
                Constants.ConfigFolder = folder;
                File.Delete(path);
            }
            Close();
            Assert.Equal(new[] { "conf ERROR e1", "conf WARN w2" }, Read("^conf").Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void BadConfigurationIsRefusedAndTheActiveOneStays()
        {
            // LoadConfigXml returns the loaded configuration, or null when it is refused, as the
            // next four calls assert.
            var active = QLogManager.LoadConfigXml($"<qlog><rule>{Sink("kept")}</rule></qlog>");
            // The refused inputs are an unknown level, an unknown sink element, text that is not
            // XML, and the wrong root element.
            Assert.Null(QLogManager.LoadConfigXml("<qlog><rule level='LOUD'/></qlog>"));
            Assert.Null(QLogManager.LoadConfigXml("<qlog><rule><mail/></rule></qlog>"));
            Assert.Null(QLogManager.LoadConfigXml("not xml"));
            Assert.Null(QLogManager.LoadConfigXml("<configuration/>"));
            // The same instance is still active after all four refusals.
            Assert.Same(active, QLogManager.Configuration);
        }

        [Fact]
        public void PersistentConfigurationKeepsItsRulesAndDisabledOneWritesNothing()
        {
            var persistent = QLogManager.LoadConfigXml($"<qlog persistent='true' enabled='false'><rule>{Sink("off")}</rule></qlog>");
            // The disabled configuration writes neither "off" nor "p", as the empty folder below
            // shows.
            QLogManager.GetFileLogger("p", dir, "p").LogInfo("dropped");
            // A plain configuration does not replace a persistent one.
            QLogManager.ApplyConfiguration(new QLogConfig());
            Assert.Same(persistent, QLogManager.Configuration);
            Assert.Single(persistent.Rules);
            Close();
            Assert.Empty(Names());
        }
    }
}
