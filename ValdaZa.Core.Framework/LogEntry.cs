/*
 * Holds one log record: title, message, level, time stamp, an optional exception and lazily
 * looked-up process details, plus a pooled StringBuilder that collects the text a logger writes.
 * The builder is seeded from Title and Message the first time MessageBuilder is read. The
 * AddMessage overloads then append lines or banner-framed sections to it. ToString returns its
 * contents with the exception section added for that call only, and Dispose hands the builder back
 * to StringBuilderPool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace ValdaZa.Core.Framework
{
    public class LogEntry : Disposable, ILogEntry
    {
        public LogEntry()
        {
            // The time is local and fixed when the entry is created, not when it is written;
            // callers can overwrite it through the setter before logging.
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Only the message builder needs releasing; it goes back to the shared pool.
        /// </summary>
        protected override void Dispose(bool bManaged)
        {
            StringBuilderPool.Release(ref _messages);
        }

        /// <summary>
        /// AppDomainName
        /// </summary>
        public string AppDomainName
        {
            get
            {
                // Looked up once and cached; if the lookup throws, "Unknown" is cached instead, so
                // a failure is not retried on later reads.
                if (_appDomainName == null)
                {
                    try
                    {
                        _appDomainName = AppDomain.CurrentDomain.FriendlyName;
                    }
                    catch
                    {
                        _appDomainName = "Unknown";
                    }
                }
                return _appDomainName;
            }
        }

        /// <summary>
        /// MachineName
        /// </summary>
        public string MachineName
        {
            get
            {
                // Same cache-once scheme as AppDomainName, with "Unknown" on failure.
                if (_machineName == null)
                {
                    try
                    {
                        _machineName = Environment.MachineName;
                    }
                    catch
                    {
                        _machineName = "Unknown";
                    }
                }
                return _machineName;
            }
        }

        /// <summary>
        /// ProcessId
        /// </summary>
        public string ProcessId
        {
            get
            {
                // The id is cached as text, or as "Unknown" if the native call throws.
                if (_processId == null)
                {
                    try
                    {
                        _processId = NativeMethods.GetCurrentProcessId().ToString();
                    }
                    catch
                    {
                        _processId = "Unknown";
                    }
                }
                return _processId;
            }
        }

        /// <summary>
        /// ProcessName
        /// </summary>
        public string ProcessName
        {
            get
            {
                if (_processName == null)
                {
                    // A pooled builder serves as the buffer for the native call, and its current
                    // Capacity is passed as the size limit for the text written into it.
                    StringBuilder messages = StringBuilderPool.Take();
                    try
                    {
                        NativeMethods.GetModuleFileName(NativeMethods.GetModuleHandle(null), messages, messages.Capacity);
                        _processName = messages.ToString();
                    }
                    catch
                    {
                        _processName = "Unknown";
                    }
                    finally
                    {
                        // Returned to the pool in every case, including when the native call
                        // throws.
                        StringBuilderPool.Release(ref messages);
                    }
                }
                return _processName;
            }
        }

        /// <summary>
        /// ExtendedProperties
        /// </summary>
        public HashDictionary<object> ExtendedProperties
        {
            get
            {
                // Created on first read, and again after null is assigned, so the getter never
                // returns null.
                if (_extendedProperties == null)
                {
                    _extendedProperties = new HashDictionary<object>();
                }
                return _extendedProperties;
            }

            set
            {
                _extendedProperties = value;
            }
        }

        /// <summary>
        /// Title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Category
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// TimeStamp
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Exception
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// LogType
        /// </summary>
        public LogType LogType { get; set; }

        /// <summary>
        /// LogTypePrefix
        /// </summary>
        public string LogTypePrefix
        {
            get
            {
                // Trace, Debug and any value not listed fall to the default and get "DEBUG: ".
                switch (LogType)
                {
                    case LogType.Fatal:
                        return "FATAL: ";

                    case LogType.Error:
                        return "ERROR: ";

                    case LogType.Information:
                        return "INFO: ";

                    case LogType.Warning:
                        return "WARN: ";

                    default:
                        return "DEBUG: ";
                }
            }
        }

        /// <summary>
        /// MessageBuilder
        /// </summary>
        public StringBuilder MessageBuilder
        {
            get
            {
                // Seeded only on first access, so later changes to Title or Message do not reach
                // the builder. With Title "Save failed " and Message "disk full" it starts as
                // "Save failed: disk full"; with only Message set it starts as the end-trimmed
                // message; with neither it starts empty.
                if (_messages == null)
                {
                    _messages = StringBuilderPool.Take();
                    if (!Title.vIsEmpty())
                    {
                        _messages.Append(Title.TrimEnd());
                        if (!Message.vIsEmpty())
                        {
                            _messages.Append(": " + Message.TrimEnd());
                        }
                    }
                    else if (!Message.vIsEmpty())
                    {
                        _messages.Append(Message.TrimEnd());
                    }
                }
                return _messages;
            }
        }

        /// <summary>
        /// AddMessage
        /// </summary>
        /// <param name="message">Message</param>
        public void AddMessage(string message)
        {
            // Every overload appends through MessageBuilder, so the first call also seeds the
            // builder from Title and Message before its own text is added.
            MessageBuilder.AppendLine(message);
        }

        /// <summary>
        /// AddMessage
        /// </summary>
        /// <param name="format">Format</param>
        /// <param name="args">Args</param>
        public void AddMessage(string format, params object[] args)
        {
            MessageBuilder.AppendLine(format.vFormat(args));
        }

        /// <summary>
        /// AddMessage
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="message">Message</param>
        public void AddMessage(string title, string message)
        {
            // Opens a banner-framed section: a blank line, a row of asterisks, the title, another
            // row, the body and a closing blank line; a null body becomes an empty line.
            MessageBuilder.AppendLine();
            MessageBuilder.AppendLine("**************************************************");
            MessageBuilder.AppendLine(title);
            MessageBuilder.AppendLine("**************************************************");
            MessageBuilder.AppendLine(message ?? string.Empty);
            MessageBuilder.AppendLine();
        }

        /// <summary>
        /// AddMessage
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="messages">Messages</param>
        public void AddMessage(string title, NameValueCollection messages)
        {
            MessageBuilder.AppendLine();
            MessageBuilder.AppendLine("**************************************************");
            MessageBuilder.AppendLine(title);
            MessageBuilder.AppendLine("**************************************************");
            // For a key with several values, the NameValueCollection indexer gives them joined by
            // commas on one line; these lines end in \r\n whatever the platform newline is.
            foreach (string key in messages.AllKeys)
            {
                MessageBuilder.AppendFormat("{0}: {1}\r\n", key, messages[key]);
            }
            MessageBuilder.AppendLine();
        }

        /// <summary>
        /// AddMessage
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="messages">Messages</param>
        public void AddMessage(string title, IDictionary messages)
        {
            MessageBuilder.AppendLine();
            MessageBuilder.AppendLine("**************************************************");
            MessageBuilder.AppendLine(title);
            MessageBuilder.AppendLine("**************************************************");
            // Entries come out in the dictionary's own enumeration order, and a null value is
            // formatted as empty text.
            foreach (DictionaryEntry kv in messages)
            {
                MessageBuilder.AppendFormat("{0}: {1}\r\n", kv.Key, kv.Value);
            }
            MessageBuilder.AppendLine();
        }

        /// <summary>
        /// AddMessage
        /// </summary>
        /// <param name="title">Title</param>
        /// <param name="messages">Messages</param>
        public void AddMessage(string title, IEnumerable<KeyValuePair<string, string>> messages)
        {
            MessageBuilder.AppendLine();
            MessageBuilder.AppendLine("**************************************************");
            MessageBuilder.AppendLine(title);
            MessageBuilder.AppendLine("**************************************************");
            foreach (KeyValuePair<string, string> kv in messages)
            {
                MessageBuilder.AppendFormat("{0}: {1}\r\n", kv.Key, kv.Value);
            }
            MessageBuilder.AppendLine();
        }

        /// <summary>
        /// ToString
        /// </summary>
        public override string ToString()
        {
            // When an exception is attached, its details are appended as a titled section after
            // the text collected so far, for this call only, so each logger shows it once.
            int length = MessageBuilder.Length;
            if (Exception != null)
            {
                AddMessage("ThrowException Information", Exception.vToString());
            }
            string text = MessageBuilder.ToString();
            // Cutting the builder back to the saved length drops the section just added: if it
            // held 40 characters before, it holds 40 again, so a second ToString does not repeat
            // the exception.
            MessageBuilder.Length = length;
            return text;
        }

        /// <summary>
        /// Level names as they must appear in the "logLevel" and "maxLogLevel" logger parameters;
        /// BaseLogger.ShouldLog matches them exactly and case-sensitively, and any other text
        /// selects the widest bound.
        /// </summary>
        public const string TRACE = "TRACE";
        public const string DEBUG = "DEBUG";
        public const string ERROR = "ERROR";
        public const string FATAL = "FATAL";
        public const string INFO = "INFO";
        public const string WARN = "WARN";

        HashDictionary<object> _extendedProperties;
        /// <summary>
        /// Null until MessageBuilder first runs; held by this entry until Dispose returns it to the
        /// pool.
        /// </summary>
        StringBuilder _messages;

        /// <summary>
        /// Each of these is null until its property is first read and then holds the value or
        /// "Unknown".
        /// </summary>
        string _appDomainName;
        string _machineName;
        string _processId;
        string _processName;
    }
}
