using System;
using ValdaZa.Core.Framework.Logging;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// LogManager
    /// </summary>
    public class LogManager
    {
        /// <summary>
        /// LogFactory
        /// </summary>
        public static ILogFactory LogFactory
        {
            // Created lazily with double-checked locking, using GetDefaultLogFactory as the
            // default. Assigning a factory later does not replace a CurrentLogger already obtained
            // from the old one.
            get
            {
                if (_logFactory == null)
                {
                    lock (_syncRoot)
                    {
                        if (_logFactory == null)
                        {
                            _logFactory = GetDefaultLogFactory();
                        }
                    }
                }
                return _logFactory;
            }
            set
            {
                lock (_syncRoot)
                {
                    _logFactory = value;
                }
            }
        }

        /// <summary>
        /// LogFilter
        /// </summary>
        public static Func<ILogEntry, bool> LogFilter
        {
            // Global filter that every BaseLogger applies after its own level check. The default
            // accepts every entry; returning false drops the entry for that logger.
            get
            {
                if (_logFilter == null)
                {
                    lock (_syncRoot)
                    {
                        if (_logFilter == null)
                        {
                            _logFilter = x => true;
                        }
                    }
                }
                return _logFilter;
            }
            set
            {
                lock (_syncRoot)
                {
                    _logFilter = value;
                }
            }
        }

        /// <summary>
        /// CurrentLogger
        /// </summary>
        public static ILogger CurrentLogger
        {
            // Resolved once from the factory under this type. With DefaultLogFactory that is the
            // "LogManager" entry of the logger map, which ReadRoot fills with the default root
            // composite.
            get
            {
                if (_logger == null)
                {
                    lock (_syncRoot)
                    {
                        if (_logger == null)
                        {
                            _logger = GetLogger(typeof(LogManager));
                        }
                    }
                }
                return _logger;
            }
            set
            {
                lock (_syncRoot)
                {
                    _logger = value;
                }
            }
        }

        /// <summary>
        /// ExtendedProperties
        /// </summary>
        public static HashDictionary<object> ExtendedProperties
        {
            // Shared values used to fill placeholders in file logger paths. Each FileLogger reads
            // them only when it first builds its path, so set them before the first write.
            get
            {
                if (_extendedProperties == null)
                {
                    lock (_syncRoot)
                    {
                        if (_extendedProperties == null)
                        {
                            _extendedProperties = new HashDictionary<object>();
                        }
                    }
                }
                return _extendedProperties;
            }
            set
            {
                lock (_syncRoot)
                {
                    _extendedProperties = value;
                }
            }
        }

        /// <summary>
        /// Trace
        /// </summary>
        /// <param name="message">Message to log</param>
        public static void Trace(object message)
        {
            // The static helpers forward to CurrentLogger, so they use whatever factory was in
            // place when it was first resolved.
            CurrentLogger.Trace(message);
        }

        /// <summary>
        /// TraceFormat
        /// </summary>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public static void Trace(string format, params object[] args)
        {
            CurrentLogger.Trace(format, args);
        }

        /// <summary>
        /// Debug
        /// </summary>
        /// <param name="message">Message to log</param>
        public static void Debug(object message)
        {
            CurrentLogger.Debug(message);
        }

        /// <summary>
        /// DebugFormat
        /// </summary>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public static void Debug(string format, params object[] args)
        {
            CurrentLogger.Debug(format, args);
        }

        /// <summary>
        /// Debug
        /// </summary>
        /// <param name="exception">Exception to log</param>
        public static void Debug(Exception exception)
        {
            CurrentLogger.Debug(exception, null);
        }

        /// <summary>
        /// Debug
        /// </summary>
        /// <param name="exception">exception to log</param>
        /// <param name="format">format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public static void Debug(Exception exception, string format, params object[] args)
        {
            CurrentLogger.Debug(exception, format, args);
        }

        /// <summary>
        /// Info
        /// </summary>
        /// <param name="message">Message to log</param>
        public static void Info(object message)
        {
            // Info goes through Write with Information, not through an Info method on the logger.
            CurrentLogger.Write(message, LogType.Information);
        }

        /// <summary>
        /// InfoFormat
        /// </summary>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public static void Info(string format, params object[] args)
        {
            // Formatting happens here, before the level check, so the cost is paid even when the
            // entry is filtered out.
            CurrentLogger.Write(format.vFormat(args), LogType.Information);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="log">LogEntry to log</param>
        /// <param name="logType"></param>
        public static void Write(ILogEntry log, LogType logType = LogType.Error)
        {
            // Without an explicit type, entries are written as Error.
            CurrentLogger.Write(log, logType);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="logType"></param>
        public static void Write(object message, LogType logType = LogType.Error)
        {
            CurrentLogger.Write(message, logType);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="exception">Exception to log</param>
        public static void Write(Exception exception)
        {
            CurrentLogger.Write(exception, null);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="exception">Exception to log</param>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public static void Write(Exception exception, string format, params object[] args)
        {
            CurrentLogger.Write(exception, format, args);
        }

        /// <summary>
        /// GetLogger
        /// </summary>
        /// <param name="type">Type</param>
        public static ILogger GetLogger(Type type)
        {
            return LogFactory.GetLogger(type);
        }

        /// <summary>
        /// GetLogger
        /// </summary>
        /// <param name="type">Type</param>
        /// <param name="fnFallback">Function to fall back to if not found log-provider</param>
        public static ILogger GetLogger(Type type, Func<ILogger> fnFallback)
        {
            // A NullDebugLogger counts as "no provider" because it discards everything, so the
            // fallback runs in that case too.
            ILogger logger = LogFactory.GetLogger(type);
            if (logger == null || logger is NullDebugLogger)
            {
                logger = fnFallback.Invoke();
            }
            return logger;
        }

        /// <summary>
        /// GetLogger
        /// </summary>
        /// <param name="typeName">Type name</param>
        public static ILogger GetLogger(string typeName)
        {
            return LogFactory.GetLogger(typeName);
        }

        /// <summary>
        /// GetLogger
        /// </summary>
        /// <param name="typeName">Type name</param>
        /// <param name="fnFallback">Function to fall back to if not found log-provider</param>
        public static ILogger GetLogger(string typeName, Func<ILogger> fnFallback)
        {
            ILogger logger = LogFactory.GetLogger(typeName);
            if (logger == null || logger is NullDebugLogger)
            {
                logger = fnFallback.Invoke();
            }
            return logger;
        }

        /// <summary>
        /// GetDefaultLogFactory
        /// </summary>
        public static ILogFactory GetDefaultLogFactory()
        {
            // A factory registered with DependencyManager wins. Otherwise an attached debugger or
            // an interactive session gets a DebugLogFactory, and a non-interactive process such as
            // a Windows service gets a NullLogFactory. Both give loggers that discard entries.
            return DependencyManager.GetInstance<ILogFactory>(() =>
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    return new DebugLogFactory();
                }
                if (Environment.UserInteractive)
                {
                    return new DebugLogFactory() ;
                }
                return new NullLogFactory();
            });

        }

        static ILogFactory _logFactory;
        static ILogger _logger;
        static object _syncRoot = new object();
        static Func<ILogEntry, bool> _logFilter;
        static HashDictionary<object> _extendedProperties;
    }
}
