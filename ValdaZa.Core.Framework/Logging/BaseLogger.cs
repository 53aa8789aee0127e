using System;
using System.IO;

namespace ValdaZa.Core.Framework.Logging
{
    /// <summary>
    /// This class provides a base for Log-Providers.
    /// </summary>
    public abstract class BaseLogger : Disposable, ILogger
    {
        protected BaseLogger() : this(null) { }
        protected BaseLogger(HashDictionary<string> parameters)
        {
            Parameters = parameters ?? new HashDictionary<string>();
        }

        /// <summary>
        /// Parameters
        /// </summary>
        public HashDictionary<string> Parameters { get; internal set; }

        /// <summary>
        /// Trace
        /// </summary>
        /// <param name="message">Message to log</param>
        public void Trace(object message)
        {
            // The Trace, Debug and Info helpers each build an entry and go through Write, so they
            // all share its filtering.
            Write(message, LogType.Trace);
        }

        /// <summary>
        /// Trace
        /// </summary>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public void Trace(string format, params object[] args)
        {
            Write(format.vFormat(args), LogType.Trace);
        }

        /// <summary>
        /// Debug
        /// </summary>
        /// <param name="message">Message to log</param>
        public void Debug(object message)
        {
            Write(message, LogType.Debug);
        }

        /// <summary>
        /// Debug
        /// </summary>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public void Debug(string format, params object[] args)
        {
            Write(format.vFormat(args), LogType.Debug);
        }

        /// <summary>
        /// Debug
        /// </summary>
        /// <param name="exception">Exception to log</param>
        public void Debug(Exception exception)
        {
            Debug(exception, exception.Message);
        }

        /// <summary>
        /// Debug
        /// </summary>
        /// <param name="exception">Exception to log</param>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public void Debug(Exception exception, string format, params object[] args)
        {
            // Title holds the formatted text, and the entry keeps both the exception and its
            // string form.
            LogEntry log = new LogEntry
            {
                Title = format.vFormat(args),
                Message = exception.vToString(),
                Exception = exception
            };
            Write(log, LogType.Debug);
        }

        /// <summary>
        /// Info
        /// </summary>
        /// <param name="message">Message to log</param>
        public void Info(object message)
        {
            Write(message, LogType.Information);
        }

        /// <summary>
        /// Info
        /// </summary>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public void Info(string format, params object[] args)
        {
            Write(format.vFormat(args), LogType.Information);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="message">Message to log</param>
        /// <param name="logType"></param>
        public void Write(object message, LogType logType = LogType.Error)
        {
            // The message's text becomes the entry title.
            LogEntry log = new LogEntry
            {
                Title = message.ToString()
            };
            Write(log, logType);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="exception">Exception to log</param>
        public void Write(Exception exception)
        {
            Write(exception, exception.Message);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="exception">Exception to log</param>
        /// <param name="format">Format of message to log</param>
        /// <param name="args">Arguments for message format</param>
        public void Write(Exception exception, string format, params object[] args)
        {
            LogEntry log = new LogEntry
            {
                Title = format.vFormat(args),
                Message = exception.vToString(),
                Exception = exception
            };
            // Exception entries are always written as Error.
            Write(log, LogType.Error);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="log">LogEntry to log</param>
        public void Write(ILogEntry log, LogType logType = LogType.Error)
        {
            // The level range is checked first, then the global filter. LogType is set before
            // both, so the filter sees the level the entry is written at. Exceptions from
            // filtering or writing are swallowed, so this method does not throw from them.
            try
            {
                log.LogType = logType;
                if (ShouldLog(logType) && LogManager.LogFilter(log))
                {
                    ProcessLog(log);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// LogEntry to writer
        /// </summary>
        /// <param name="logEntry">LogEntry</param>
        protected abstract void ProcessLog(ILogEntry logEntry);

        /// <summary>
        /// Calls through the interface go back through Write, so the level checks and the global
        /// filter still apply.
        /// </summary>
        void ILogger.ProcessLog(ILogEntry logEntry)
        {
            Write(logEntry, logEntry.LogType);
        }

        /// <summary>
        /// Writing 
        /// </summary>
        /// <param name="logType"></param>
        protected virtual bool ShouldLog(LogType logType)
        {
            // Both bounds are read from Parameters once and cached, so changing "logLevel" or
            // "maxLogLevel" after the first write has no effect. A missing value, or one that
            // matches no constant, gives Trace as the lower bound.
            if (_minLogLevel == -1)
            {
                switch (Parameters["logLevel"])
                {
                    case LogEntry.FATAL:
                        _minLogLevel = (int)LogType.Fatal;
                        break;
                    case LogEntry.ERROR:
                        _minLogLevel = (int)LogType.Error;
                        break;
                    case LogEntry.WARN:
                        _minLogLevel = (int)LogType.Warning;
                        break;
                    case LogEntry.INFO:
                        _minLogLevel = (int)LogType.Information;
                        break;
                    case LogEntry.DEBUG:
                        _minLogLevel = (int)LogType.Debug;
                        break;
                    default:
                        _minLogLevel = (int)LogType.Trace;
                        break;
                }
            }
            if (_maxLogLevel == -1)
            {
                // A missing or unknown value gives Fatal as the upper bound. "FATAL" is not listed
                // and lands there too.
                switch (Parameters["maxLogLevel"])
                {
                    case LogEntry.ERROR:
                        _maxLogLevel = (int)LogType.Error;
                        break;
                    case LogEntry.WARN:
                        _maxLogLevel = (int)LogType.Warning;
                        break;
                    case LogEntry.INFO:
                        _maxLogLevel = (int)LogType.Information;
                        break;
                    case LogEntry.DEBUG:
                        _maxLogLevel = (int)LogType.Debug;
                        break;
                    case LogEntry.TRACE:
                        _maxLogLevel = (int)LogType.Trace;
                        break;
                    default:
                        _maxLogLevel = (int)LogType.Fatal;
                        break;
                }
            }
            // Both bounds are inclusive. For example, logLevel "WARN" with maxLogLevel "ERROR"
            // passes entries whose LogType value lies from Warning to Error.
            return _minLogLevel <= (int)logType && (_maxLogLevel >= (int)logType);
        }

        /// <summary>
        /// WriteLogEntryWithHeader
        /// </summary>
        protected virtual void WriteLogEntryWithHeader(TextWriter writer, ILogEntry logEntry)
        {
            // Locks the writer so entries from loggers sharing it are not interleaved, and flushes
            // after each entry so it reaches the target at once.
            lock (writer)
            {
                // The header is built from the sortable "s" timestamp (yyyy-MM-ddTHH:mm:ss) and
                // the level prefix, and the entry text follows on the same line.
                writer.Write(logEntry.TimeStamp.ToString("s").vBuildString(": ", logEntry.LogTypePrefix));
                writer.WriteLine(logEntry != null ? logEntry.ToString() : string.Empty);
                writer.Flush();
            }
        }

        /// <summary>
        /// WriteLogEntry
        /// </summary>
        protected virtual void WriteLogEntry(TextWriter writer, ILogEntry logEntry)
        {
            lock (writer)
            {
                writer.WriteLine(logEntry != null ? logEntry.ToString() : string.Empty);
                writer.Flush();
            }
        }

        protected object _syncRoot = new object();
        /// <summary>
        /// -1 means the bound has not yet been computed.
        /// </summary>
        protected int _minLogLevel = -1;
        protected int _maxLogLevel = -1;
    }
}
