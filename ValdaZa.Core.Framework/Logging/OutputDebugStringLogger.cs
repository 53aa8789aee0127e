/*
 * Sends each entry's text, exception section included, to the Windows debugger output through the
 * kernel32 OutputDebugString function.
 */
using System.Runtime.InteropServices;

namespace ValdaZa.Core.Framework.Logging
{
    public class OutputDebugStringLogger : BaseLogger
    {
        [DllImportAttribute("kernel32.dll", EntryPoint = "OutputDebugString", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        protected override void ProcessLog(ILogEntry logEntry)
        {
            OutputDebugString(logEntry.ToString());
        }
    }
}
