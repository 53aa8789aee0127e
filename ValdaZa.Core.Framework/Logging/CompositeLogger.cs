/*
 * Fans one entry out to a group of loggers: either a list given at construction or, by default,
 * the set configured under a root name in LoggerConfig.Current.
 */
using System.Collections.Generic;

namespace ValdaZa.Core.Framework.Logging
{
    /// <summary>
    /// This class provides a wrapper for writing logs to multiple loggers.
    /// </summary>
    public class CompositeLogger : BaseLogger
    {
        /// <summary>
        /// Loggers
        /// </summary>
        public IEnumerable<ILogger> Loggers
        {
            get
            {
                if (_loggers != null)
                {
                    return _loggers;
                }
                // Read on every use, so the loggers follow whichever configuration Current returns
                // at that moment.
                return LoggerConfig.Current.EnabledLoggers(_rootName);
            }

            set
            {
                _loggers = value;
            }
        }

        /// <summary>
        /// CompositeLogger
        /// </summary>
        public CompositeLogger() : this("LogManager") { }

        public CompositeLogger(string rootName)
        {
            _rootName = rootName;
        }

        public CompositeLogger(params ILogger[] loggers) : this((IEnumerable<ILogger>)loggers) { }
        public CompositeLogger(IEnumerable<ILogger> loggers)
        {
            Loggers = loggers;
        }

        /// <summary>
        /// ProcessLog
        /// </summary>
        protected override void ProcessLog(ILogEntry logEntry)
        {
            // Each child repeats its own level check and the global filter, so an entry is written
            // only where both the composite's range and the child's range admit it.
            Loggers.vForEach(lw => lw.Write(logEntry, logEntry.LogType));
        }
        private IEnumerable<ILogger> _loggers;
        private string _rootName;
    }
}
