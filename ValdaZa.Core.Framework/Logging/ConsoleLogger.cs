/*
 * Writes each entry's text to standard output, or to standard error when the "target" parameter is
 * "Console.Error" in any letter case.
 */
using System;

namespace ValdaZa.Core.Framework.Logging
{
    /// <summary>
    /// ConsoleLogger
    /// </summary>
    public class ConsoleLogger : BaseLogger
    {
        public ConsoleLogger() { }
        /// <summary>
        /// Without a logLevel argument, the minimum level is Error.
        /// </summary>
        public ConsoleLogger(string target, string logLevel = LogEntry.ERROR)
        {
            Parameters["target"] = target;
            Parameters["logLevel"] = logLevel;
        }
        public ConsoleLogger(HashDictionary<string> parameters) : base(parameters) { }

        /// <summary>
        /// ProcessLog
        /// </summary>
        protected override void ProcessLog(ILogEntry logEntry)
        {
            if ("Console.Error".Equals(Parameters["target"], StringComparison.OrdinalIgnoreCase))
            {
                // WriteLine uses the entry's ToString, so an attached exception section is
                // included.
                Console.Error.WriteLine(logEntry);
            }
            else
            {
                Console.WriteLine(logEntry);
            }
        }
    }
}
