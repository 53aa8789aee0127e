using System;
using System.Collections.Generic;

namespace ValdaZa.Core.Framework
{
    public interface ILogEntry
    {
        LogType LogType { get; set; }
        DateTime TimeStamp { get; set; }
        string LogTypePrefix { get; }
    }

}

namespace ValdaZa.Core.Framework.Logging
{
    public interface ILogger : IDisposable
    {
        void Trace(object message);
        void Trace(string format, params object[] args);
        void Debug(object message);
        void Debug(string format, params object[] args);
        void Debug(Exception exception, string format, params object[] args);
        void Write(object message, LogType logType = LogType.Error);
        void Write(ILogEntry log, LogType logType = LogType.Error);
        void Write(Exception exception, string format, params object[] args);
        void ProcessLog(ILogEntry logEntry);
    }

    public interface ILogFactory
    {
        IDictionary<string, Type> Providers { get; set; }
        ILogger GetLogger(Type type);
        ILogger GetLogger(string typeName);
    }
}
