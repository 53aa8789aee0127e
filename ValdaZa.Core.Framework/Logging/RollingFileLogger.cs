using System;
using System.IO;
using System.Linq;

namespace ValdaZa.Core.Framework.Logging
{
    /// <summary>
    /// RollingFileLogger
    /// </summary>
    public class RollingFileLogger : FileLogger
    {
        public RollingFileLogger() { }

        public RollingFileLogger(string filePath, string datePattern, string maxFileSize, int maxRollingBackups = 7, string logLevel = LogEntry.ERROR)
        {
            Parameters["file"] = filePath;
            Parameters["datePattern"] = datePattern;
            Parameters["maxFileSize"] = maxFileSize;
            Parameters["maxRollingBackups"] = maxRollingBackups.ToString();
            Parameters["logLevel"] = logLevel;
        }

        public RollingFileLogger(HashDictionary<string> parameters) : base(parameters) { }

        /// <summary>
        /// EnsureWriter
        /// </summary>
        protected override TextWriter EnsureWriter()
        {
            // Runs before every write. Settings are read on the first call only, with the date
            // pattern defaulting to "yyyyMMdd" and the backup limit to 7.
            DateTime now = DateTime.Now;
            string rollFilePath = null;
            if (_initedWriter == false)
            {
                _datePattern = Parameters["datePattern"].vSafe("yyyyMMdd");
                _maximumFileSize = Parameters["maxFileSize"].vToNumber<long>(0, 10);
                _maxRollingBackups = Parameters["maxRollingBackups"].vSafe(7);
                _lastWriteTime = now;
                _initedWriter = true;
            }
            // A positive maximum size means size-based rolling, and the date then only names the
            // backup. Otherwise the file rolls when the formatted date changes: with "yyyyMMdd", a
            // write at 23:59 followed by one at 00:01 the next day gives different strings and
            // rolls, and the backup is named by the day of its entries, the last write's.
            if (_maximumFileSize > 0)
            {
                if (LogFilePath.vGetFileSize() >= _maximumFileSize)
                {
                    rollFilePath = LogFilePath + "." + now.ToString(_datePattern);
                }
            }
            else if (_lastWriteTime.ToString(_datePattern) != now.ToString(_datePattern))
            {
                rollFilePath = LogFilePath + "." + _lastWriteTime.ToString(_datePattern);
            }

            if (!string.IsNullOrEmpty(rollFilePath))
            {
                // Backups are files named like the log without its extension plus ".*", excluding
                // the log itself.
                var extensionFiles = Directory.GetFiles(Path.GetDirectoryName(LogFilePath), Path.GetFileNameWithoutExtension(LogFilePath) + ".*").Where(x => string.Compare(Path.GetFileName(x), Path.GetFileName(LogFilePath), true) != 0);
                int extensionFilesCount = extensionFiles.vCount();
                if (extensionFilesCount >= _maxRollingBackups)
                {
                    // Deletes the oldest backups by last write time, so the count stays at the
                    // limit once the new backup is added. With 7 existing and a limit of 7, one is
                    // deleted.
                    extensionFiles.OrderBy(s => File.GetLastWriteTime(s)).Take(extensionFilesCount + 1 - _maxRollingBackups).vForEach(x => x.vDeleteFile());
                }
                // The writer must be closed before the file can be moved.
                if (_fileWriter != null)
                {
                    _fileWriter.Dispose();
                    _fileWriter = null;
                }
                LogFilePath.vMoveFile(rollFilePath.vIndexPath(), true);
            }
            _lastWriteTime = now;

            // Opens a fresh file when the old one has been moved away.
            return base.EnsureWriter();
        }

        DateTime _lastWriteTime;
        string _datePattern;
        long _maximumFileSize;
        int _maxRollingBackups;
        bool _initedWriter = false;
    }
}
