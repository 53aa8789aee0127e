/*
 * Builds the logger setup from "logger.config". Each logger element creates a BaseLogger from a
 * type or a registered provider name and fills its parameters. Each root element groups
 * earlier-defined loggers into a named set and registers a CompositeLogger for that set under the
 * root's name. Current caches one instance, and its second callback disposes every mapped logger.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace ValdaZa.Core.Framework.Logging
{
    /// <summary>
    /// LoggerConfig
    /// </summary>
    public class LoggerConfig : ConfigBase
    {
        public LoggerConfig(string strConfigPath)
        {
            Load(strConfigPath);

            HashSet<ILogger> roots = RootLoggers("LogManager");
            // After this call the "LogManager" root always exists; when it is empty and a debugger
            // is attached, a DebugLogger is added to it.
            if (roots.Count <= 0 && System.Diagnostics.Debugger.IsAttached)
            {
                roots.Add(new DebugLogger());
            }
        }

        /// <summary>
        /// LoggerMap
        /// </summary>
        public HashDictionary<ILogger> LoggerMap { get { return _loggerMap; } }

        public static LoggerConfig Current
        {
            get
            {
                return (LoggerConfig)GetConfig("logger.config", configPath => new LoggerConfig(configPath), (key, entry) =>
                {
                    ((LoggerConfig)entry.Value).LoggerMap.vForEach(kv => kv.Value.Dispose());
                });
            }
        }

        public IEnumerable<ILogger> EnabledLoggers(string rootName)
        {
           return _rootMap[rootName];
        }

        protected HashSet<ILogger> RootLoggers(string rootName)
        {
            return _rootMap.vGetOrAdd(rootName, k => new HashSet<ILogger>());
        }

        /// <summary>
        /// ReadNode
        /// </summary>
        /// <param name="node">Xml Node</param>
        protected override void ReadNode(XmlNode node)
        {
            if (node.LocalName == "logger")
            {
                ReadLogger(node);
            }
            else if (node.LocalName == "root")
            {
                ReadRoot(node);
            }
            else
            {
                base.ReadNode(node);
            }
        }

        /// <summary>
        /// ReadLogger
        /// </summary>
        /// <param name="node">XmlNode</param>
        /// <exception cref="ArgumentException"></exception>
        internal void ReadLogger(XmlNode node)
        {
            string name = node.Attributes["name"].Value;
            // An explicit "type" is stored in the global factory's Providers under this name;
            // without one, the name must already be registered, as "file" is by DefaultLogFactory.
            string refName = node.Attributes["ref-name"].vIfNotNull(attr => attr.Value, null);
            Type loggerType = node.Attributes["type"].vIfNotNull(attr => AssemblyTypeLoader.LoadType(attr.Value), null);
            if (loggerType != null)
            {
                LogManager.LogFactory.Providers[name] = loggerType;
            }

            BaseLogger loggerInstance = (BaseLogger)LogManager.LogFactory.Providers[name].vCreateInstance();
            if (loggerInstance == null)
            {
                throw new ArgumentException(ECUtil.FormatString("Cannot load a specify type for the logger '{0}'.", name));
            }

            // Stored under "ref-name" when given, else under "name"; param children fill
            // Parameters afterwards, which still works because ShouldLog reads "logLevel" at the
            // first write.
            LoggerMap.Add(refName.vSafe(name), loggerInstance);
            ReadNode(node, "param", loggerInstance.Parameters);
        }

        internal void ReadRoot(XmlNode node)
        {
            string rootLoggerName = node.Attributes["name"].vIfNotNull(attr => attr.Value, "LogManager");
            HashSet<ILogger> loggers = RootLoggers(rootLoggerName);
            foreach (XmlNode loggerNode in node.ChildNodes)
            {
                if (loggerNode.LocalName.Equals("logger-ref", StringComparison.OrdinalIgnoreCase))
                {
                    string name = loggerNode.Attributes["name"].Value;
                    // References resolve as they are read, so a logger must be defined before the
                    // root that names it.
                    loggers.Add(LoggerMap[name]);
                }
            }
            // The composite keeps only the root name and reads this set through EnabledLoggers on
            // each write.
            LoggerMap.Add(rootLoggerName, new CompositeLogger(rootLoggerName));
        }

        HashDictionary<HashSet<ILogger>> _rootMap = new HashDictionary<HashSet<ILogger>>();

        HashDictionary<ILogger> _loggerMap = new HashDictionary<ILogger>();
    }
}
