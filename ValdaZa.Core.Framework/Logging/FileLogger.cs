using System;
using System.IO;

namespace ValdaZa.Core.Framework.Logging
{
    /// <summary>
    /// FileLogger
    /// </summary>
    public class FileLogger : BaseLogger
    {
        public FileLogger() { }

        public FileLogger(string filePath, string logLevel = LogEntry.ERROR)
        {
            Parameters["file"] = filePath;
            Parameters["logLevel"] = logLevel;
        }

        public FileLogger(HashDictionary<string> parameters) : base(parameters) { }

        /// <summary>
        /// Built once. A relative path is taken from the application base directory, placeholders
        /// are filled from LogManager.ExtendedProperties, and then the directory is created if missing.
        /// </summary>
        protected string LogFilePath
        {
            get
            {
                if (_filePath == null)
                {
                    string path = Parameters["file"].vAdjustPath(AppDomain.CurrentDomain.BaseDirectory).vResolve(LogManager.ExtendedProperties);
                    string directoryPath = Path.GetDirectoryName(path);
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }
                    _filePath = path;
                }
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }

        /// <summary>
        /// ProcessLog
        /// </summary>
        protected override void ProcessLog(ILogEntry logEntry)
        {
            WriteLogEntryWithHeader(EnsureWriter(), logEntry);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="bManaged">Whether being called by Dispose method explicitly or finalizer implicitly</param>
        protected override void Dispose(bool bManaged)
        {
            // Closes the file. The next write would reopen it in append mode.
            if (_fileWriter != null)
            {
                _fileWriter.Dispose(); _fileWriter= null;
            }
            base.Dispose(bManaged);
        }

        protected virtual TextWriter EnsureWriter()
        {
            if (_fileWriter == null)
            {
                // Opened once and kept open. Append mode keeps earlier content, and
                // FileShare.ReadWrite lets other processes read or write the file while it is
                // open.
                _fileWriter = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            }
            return _fileWriter;
        }
        protected string _filePath;
        protected StreamWriter _fileWriter;
    }
}
