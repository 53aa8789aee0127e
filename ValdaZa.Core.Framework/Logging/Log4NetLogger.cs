/*
 * Adapts BaseLogger to log4net. Each instance wraps one log4net logger obtained by type or by
 * name, takes its lowest enabled level from log4net's flags, and forwards each entry at the
 * matching log4net level. The entry object itself is passed, so log4net's renderer decides its
 * text.
 */
using log4net;
using System;

namespace ValdaZa.Core.Framework.Logging
{
    public class Log4NetLogger : BaseLogger
    {
        /// <summary>
        /// With no argument, the wrapped log4net logger is the one for LogManager's type.
        /// </summary>
        public Log4NetLogger()
            : this(typeof(LogManager))
        {
        }

        public Log4NetLogger(string typeName)
        {
            _log4Logger = log4net.LogManager.GetLogger(typeName);
        }

        public Log4NetLogger(Type type)
        {
            _log4Logger = log4net.LogManager.GetLogger(type);
        }

        protected override bool ShouldLog(LogType logType)
        {
            // The lowest level log4net has enabled is read once from its flags and cached, so a
            // later log4net reconfiguration does not change it for this instance. Trace goes to
            // log4net's Debug.
            if (_minLogLevel == -1)
            {
                if (_log4Logger.IsDebugEnabled)
                {
                    _minLogLevel = (int)LogType.Trace;
                }
                else if (_log4Logger.IsInfoEnabled)
                {
                    _minLogLevel = (int)LogType.Information;
                }
                else if (_log4Logger.IsWarnEnabled)
                {
                    _minLogLevel = (int)LogType.Warning;
                }
                else if (_log4Logger.IsErrorEnabled)
                {
                    _minLogLevel = (int)LogType.Error;
                }
                else
                {
                    _minLogLevel = (int)LogType.Fatal;
                }
            }
            // Unlike the base check, there is no upper bound: any level at or above the cached
            // minimum passes.
            return _minLogLevel <= (int)logType;
        }

        protected override void ProcessLog(ILogEntry logEntry)
        {
            switch (logEntry.LogType)
            {
                case LogType.Fatal:
                    _log4Logger.Fatal(logEntry);
                    break;

                case LogType.Error:
                    _log4Logger.Error(logEntry);
                    break;

                case LogType.Warning:
                    _log4Logger.Warn(logEntry);
                    break;

                case LogType.Information:
                    _log4Logger.Info(logEntry);
                    break;

                // Trace, Debug and any other level go to log4net's Debug.
                default:
                    _log4Logger.Debug(logEntry);
                    break;
            }
        }

        readonly ILog _log4Logger;
    }
}
