/*
 * Both loggers pass entries through the usual level and filter checks and then discard them, since
 * ProcessLog does nothing.
 */
namespace ValdaZa.Core.Framework.Logging
{
    public class DebugLogger : BaseLogger
    {
        protected override void ProcessLog(ILogEntry logEntry)
        {
        }
    }

    public class NullDebugLogger : BaseLogger
    {
        protected override void ProcessLog(ILogEntry logEntry)
        {
        }
    }
}
