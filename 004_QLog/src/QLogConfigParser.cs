using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using QLog.Layouts;
using QLog.Sinks;

namespace QLog
{
    /// <summary>
    /// Reads a configuration from XML. The qlog element (the root, or any element below it) holds
    /// rules; each rule holds its sinks, and each sink its filters:
    ///
    ///   &lt;qlog enabled="true" persistent="false"&gt;
    ///     &lt;rule logger="App.*" minLevel="WARN" maxLevel="FATAL" message="" source="" trace="" last="false"&gt;
    ///       &lt;file name="main" dir="/var/log/app" prefix="app" format="Text" rotation="Daily" sizeKB="0" zip="false" append="true"
    ///             detail="Default" fields="datetime,level,message" layout="{$datetime} {$message}" dateFormat="" timeFormat=""&gt;
    ///         &lt;filter message="password" action="Drop"/&gt;
    ///       &lt;/file&gt;
    ///       &lt;console color="true"/&gt;
    ///     &lt;/rule&gt;
    ///   &lt;/qlog&gt;
    ///
    /// A rule takes level (one level), minLevel/maxLevel (a range), levels (a list) or none (any
    /// level). A sink with the name of an earlier sink is that same sink. Attribute values are the
    /// names of the enums and properties they set, matched without regard to case.
    /// </summary>
    internal static class QLogConfigParser
    {
        /// <summary>
        /// Null when the text is not XML, holds no qlog element, or has a bad value.
        /// </summary>
        internal static QLogConfig LoadConfigXML(string xml)
        {
            try
            {
                var root = XDocument.Parse(xml).Root;
                var qlog = root.Name.LocalName == "qlog" ? root : root.Descendants("qlog").FirstOrDefault();
                if (qlog == null) return null;

                var config = new QLogConfig
                {
                    QLogEnabled = Get(qlog, "enabled", true),
                    Persistent = Get(qlog, "persistent", false),
                };
                var sinks = new Dictionary<string, QLogSink>(StringComparer.OrdinalIgnoreCase);
                foreach (var element in qlog.Elements("rule"))
                {
                    var targets = element.Elements().Select(e => GetSink(e, sinks)).ToList();
                    config.Rules.Add(GetRule(element, targets));
                }
                return config;
            }
            catch (Exception ex)
            {
                QLogLog.Log(ex, "Bad QLog configuration");
                return null;
            }
        }

        internal static QLogConfig LoadConfigFile(string path)
        {
            var timestamp = new FileInfo(path).LastWriteTime;
            var config = LoadConfigXML(File.ReadAllText(path));
            if (config != null)
            {
                config.ConfigurationFile = path;
                config.configTimestamp = timestamp;
            }
            return config;
        }

        static QLogRule GetRule(XElement element, List<QLogSink> sinks)
        {
            var rule = new QLogRule(Get(element, "logger", "*"), sinks, Get<string>(element, "message", null),
                Get<string>(element, "source", null), Get<string>(element, "trace", null),
                Get(element, "action", FilterAction.Pass), Get(element, "last", false), Get(element, "enabled", true));

            if (element.Attribute("level") != null)
            {
                rule.LogLevelMode = QLogLevelMode.Single;
                rule.LogLevel = Get(element, "level", QLogLevel.INFO);
            }
            else if (element.Attribute("levels") != null)
            {
                rule.LogLevelMode = QLogLevelMode.List;
                rule.LogLevelList = Get(element, "levels", "").Split(',').Select(l => Parse<QLogLevel>(l.Trim())).ToList();
            }
            else if (element.Attribute("minLevel") != null || element.Attribute("maxLevel") != null)
            {
                rule.LogLevelMode = QLogLevelMode.Range;
                rule.MinLogLevel = Get(element, "minLevel", QLogLevel.DATA);
                rule.MaxLogLevel = Get(element, "maxLevel", QLogLevel.FATAL);
            }
            return rule;
        }

        static QLogSink GetSink(XElement element, Dictionary<string, QLogSink> sinks)
        {
            var name = Get<string>(element, "name", null);
            if (name != null && sinks.TryGetValue(name, out QLogSink named)) return named;

            var format = Get(element, "format", QLogFormat.Text);
            var layout = GetLayout(element);
            QLogSink sink;
            switch (element.Name.LocalName)
            {
                case "file":
                    sink = new FileSink(format, layout, Get(element, "rotation", DateRotationMode.Daily), Get(element, "sizeKB", 0),
                        Get(element, "zip", false), Get(element, "async", true), Get(element, "append", true),
                        Get<string>(element, "dir", null), Get<string>(element, "prefix", null));
                    break;
                case "console":
                    sink = Get(element, "color", false) ? new ColorConsoleSink(format, layout) : new ConsoleSink(format, layout);
                    break;
                case "null":
                    sink = new NullSink();
                    break;
                default:
                    throw new FormatException("Unknown sink <" + element.Name + ">");
            }
            sink.Name = name;
            var filters = element.Elements("filter").Select(f => GetRule(f, null)).ToList();
            if (filters.Count > 0) sink.Filters = filters;
            if (name != null) sinks[name] = sink;
            return sink;
        }

        // detail, fields or layout, in that order; null leaves the format's default layout
        static QLogLayout GetLayout(XElement element)
        {
            var dateFormat = Get<string>(element, "dateFormat", null);
            var timeFormat = Get<string>(element, "timeFormat", null);
            if (element.Attribute("detail") != null)
                return new QLogLayout(Get(element, "detail", QLogDetailLevel.Default), dateFormat, timeFormat);
            if (element.Attribute("fields") != null)
                return new QLogLayout(QLogLayout.ParseFields(Get(element, "fields", "").Replace(" ", "")), dateFormat, timeFormat);
            if (element.Attribute("layout") != null)
                return new QLogLayout(Get(element, "layout", ""), dateFormat, timeFormat);
            return null;
        }

        static T Get<T>(XElement element, string name, T defaultValue)
        {
            var value = element.Attribute(name)?.Value;
            return value == null ? defaultValue : Parse<T>(value);
        }

        static T Parse<T>(string value)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), value, true);
            return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
