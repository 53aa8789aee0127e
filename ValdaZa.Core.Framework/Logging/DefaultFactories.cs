/*
 * Supplies the log factories LogManager can use. The log4net factory resets and reconfigures
 * log4net once when constructed, then creates a new log4net-backed logger on each call. The debug
 * and null factories always return their one shared logger. DefaultLogFactory looks loggers up by
 * name in the configured LoggerMap and falls back to the shared NullDebugLogger, which
 * LogManager's fallback overloads treat as not found.
 */
using System;
using System.IO;

namespace ValdaZa.Core.Framework.Logging
{
    public class Log4NetFactory : BaseLogFactory<Log4NetLogger>
    {
        public Log4NetFactory()
            : this("log4net.config")
        {
        }

        public Log4NetFactory(string log4NetConfigurationFile)
        {
            var repos = log4net.LogManager.GetRepository();
            if (repos != null)
            {
                repos.Shutdown();
            }

            // When no such file exists, log4net uses its parameterless configuration; only a file
            // found here is watched for changes.
            if (File.Exists(log4NetConfigurationFile))
            {
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(log4NetConfigurationFile));
            }
            else
            {
                log4net.Config.XmlConfigurator.Configure();
            }
        }

        public override ILogger GetLogger(Type type)
        {
            return new Log4NetLogger(type);
        }

        public override ILogger GetLogger(string typeName)
        {
            return new Log4NetLogger(typeName);
        }
    }

    public class DebugLogFactory : BaseLogFactory<DebugLogger>
    {
    }

    public class NullLogFactory : BaseLogFactory<NullDebugLogger>
    {
    }

    /// <summary>
    /// DefaultLogFactory
    /// </summary>
    public class DefaultLogFactory : BaseLogFactory<NullDebugLogger>
    {
        public DefaultLogFactory()
        {
            // These names let a configured logger element omit its type; Providers compares names
            // ignoring case.
            Providers.Add("console", typeof(ConsoleLogger));
            Providers.Add("file", typeof(FileLogger));
            Providers.Add("rolling", typeof(RollingFileLogger));
            Providers.Add("outputdebug", typeof(OutputDebugStringLogger));
        }

        public override ILogger GetLogger(Type type)
        {
            // Only the type's short name is used, so same-named types in different namespaces get
            // the same logger.
            return GetLoggerInternal(type.Name);
        }

        public override ILogger GetLogger(string loggerName)
        {
            return GetLoggerInternal(loggerName);
        }

        /// <summary>
        /// GetLoggerInternal
        /// </summary>
        /// <param name="loggerName">Logger name</param>
        /// <returns>ILogger</returns>
        private ILogger GetLoggerInternal(string loggerName)
        {
            ILogger logger = LoggerConfig.Current.LoggerMap[loggerName];
            if (logger != null)
            {
                return logger;
            }
            return DefaultLogger;
        }
    }
}
