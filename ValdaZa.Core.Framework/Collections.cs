using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// A dictionary with string keys whose indexer gives default(T) for a missing key.
    /// </summary>
    public class HashDictionary<T> : Dictionary<string, T>
    {
        public HashDictionary() { }
        public HashDictionary(IEqualityComparer<string> comparer) : base(comparer) { }

        public new T this[string key]
        {
            get
            {
                T value;
                return key != null && TryGetValue(key, out value) ? value : default(T);
            }
            set { base[key] = value; }
        }
    }

    public class HashDictionary : HashDictionary<object>
    {
    }

    /// <summary>
    /// Several values under one key, also reachable in insertion order by index.
    /// </summary>
    public class HashMultiMap<T>
    {
        private readonly List<KeyValuePair<string, T>> _items = new List<KeyValuePair<string, T>>();

        public int Count { get { return _items.Count; } }

        public T this[int index] { get { return _items[index].Value; } }

        public void Add(string key, T value)
        {
            _items.Add(new KeyValuePair<string, T>(key, value));
        }
    }

    public static class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance { get { return _instance.Value; } }
    }

    /// <summary>
    /// Instances registered by type; a program registers its services at its start.
    /// </summary>
    public static class DependencyManager
    {
        private static readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

        public static void Register<T>(T instance)
        {
            _instances[typeof(T)] = instance;
        }

        public static T GetInstance<T>(Func<T> fallback)
        {
            object instance;
            return _instances.TryGetValue(typeof(T), out instance) ? (T)instance : fallback();
        }
    }

    public static class AssemblyTypeLoader
    {
        /// <summary>
        /// Loads "Namespace.Type, Assembly" or a type name found in any loaded assembly.
        /// </summary>
        public static Type LoadType(string typeName)
        {
            Type type = Type.GetType(typeName, false, true);
            if (type != null)
                return type;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, false, true);
                if (type != null)
                    return type;
            }
            return null;
        }
    }
}
