using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Xml;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// The program's settings (app.config appSettings) and its trace and error log.
    /// </summary>
    public static class AppConfig
    {
        public static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static NameValueCollection Settings { get { return ConfigurationManager.AppSettings; } }

        public static string GetValue(string name)
        {
            return Settings[name];
        }

        public static T GetValue<T>(string name, T defaultValue = default(T))
        {
            return Settings[name].vConvert(defaultValue);
        }

        public static void Trace(string message)
        {
            LogManager.Trace((object)message);
        }

        public static void Log(string message, Exception exception)
        {
            if (exception == null)
                LogManager.Write((object)message);
            else
                LogManager.Write(exception, message);
        }
    }

    /// <summary>
    /// An XML configuration file; subclasses read its elements in ReadNode.
    /// </summary>
    public abstract class ConfigBase
    {
        private class CachedConfig
        {
            public ConfigBase Config;
            public DateTime WriteTime;
            public long Length;
        }

        private static readonly ConcurrentDictionary<string, CachedConfig> _configs = new ConcurrentDictionary<string, CachedConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One config per file beside AppConfig.BaseDir. When the file has changed since it was
        /// read, the old config goes to onRemoved and a new one is built.
        /// </summary>
        public static ConfigBase GetConfig(string fileName, Func<string, ConfigBase> create, Action<string, KeyValuePair<string, ConfigBase>> onRemoved)
        {
            string path = Path.Combine(AppConfig.BaseDir, fileName);
            var info = new FileInfo(path);
            DateTime writeTime = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            long length = info.Exists ? info.Length : -1;

            lock (_configs)
            {
                CachedConfig cached;
                if (_configs.TryGetValue(path, out cached))
                {
                    if (cached.WriteTime == writeTime && cached.Length == length)
                        return cached.Config;

                    _configs.TryRemove(path, out cached);
                    if (onRemoved != null)
                        onRemoved(path, new KeyValuePair<string, ConfigBase>(path, cached.Config));
                }

                cached = new CachedConfig { Config = create(path), WriteTime = writeTime, Length = length };
                _configs[path] = cached;
                return cached.Config;
            }
        }

        /// <summary>
        /// Hands each element under the document element to ReadNode; a missing file reads as empty.
        /// </summary>
        public void Load(string path)
        {
            if (!File.Exists(path))
                return;

            var document = new XmlDocument();
            document.Load(path);
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                    ReadNode(node);
            }
        }

        protected virtual void ReadNode(XmlNode node)
        {
        }

        /// <summary>
        /// Copies the name and value attributes of each child element named elementName.
        /// </summary>
        protected void ReadNode(XmlNode node, string elementName, HashDictionary<string> values)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.LocalName == elementName && child.Attributes["name"] != null)
                    values[child.Attributes["name"].Value] = child.Attributes["value"].vIfNotNull(attr => attr.Value, null);
            }
        }
    }
}
