using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ValdaZa.Core.Framework
{
    public interface IServicePool<T>
    {
        T GetPooledEntry(object invoker, AccessMode mode);
        void ReleaseEntry(T entry);
    }

    /// <summary>
    /// What the pool needs of an entry. Disposing an entry with no PoolManager closes it.
    /// </summary>
    public interface IServiceHAPoolEntry<T> : IDisposable
    {
        IServicePool<T> PoolManager { get; set; }
        long LastAccessAtTimestamp { get; set; }
        bool HadExceptions { get; set; }
        bool IsLifeTimeExpired();
    }

    /// <summary>
    /// Hands out idle, unexpired entries or new ones, at most maxPoolSize at once; a caller over
    /// the limit waits up to connectionTimeout seconds for a release.
    /// </summary>
    public abstract class ServicePoolBase<T> : Disposable, IServicePool<T>
        where T : class, IServiceHAPoolEntry<T>
    {
        private readonly object _syncRoot = new object();
        private readonly Stack<T> _idle = new Stack<T>();
        private readonly object _state;
        private readonly int _maxPoolSize;
        private readonly int _connectionTimeout;
        private readonly int _poolIdleTime;
        private int _count;
        private long _lastAccessAtTimestamp = Stopwatch.GetTimestamp();

        public string Name { get; private set; }

        protected ServicePoolBase(string name, object state, int maxPoolSize, int connectionTimeout, int poolIdleTime)
        {
            Name = name;
            _state = state;
            _maxPoolSize = maxPoolSize;
            _connectionTimeout = connectionTimeout;
            _poolIdleTime = poolIdleTime;
        }

        public abstract T CreateEntry(object invoker, object state);

        public T GetPooledEntry(object invoker, AccessMode mode)
        {
            var deadline = Stopwatch.StartNew();
            lock (_syncRoot)
            {
                _lastAccessAtTimestamp = Stopwatch.GetTimestamp();
                while (true)
                {
                    while (_idle.Count > 0)
                    {
                        T entry = _idle.Pop();
                        if (entry.IsLifeTimeExpired())
                        {
                            CloseEntry(entry);
                            continue;
                        }
                        entry.PoolManager = this;
                        return entry;
                    }
                    if (_count < _maxPoolSize)
                    {
                        _count++;
                        break;
                    }
                    int wait = _connectionTimeout * 1000 - (int)deadline.ElapsedMilliseconds;
                    if (wait <= 0 || !Monitor.Wait(_syncRoot, wait))
                        throw new TimeoutException("No pooled entry of '" + Name + "' was released within the connection timeout.");
                }
            }

            try
            {
                T entry = CreateEntry(invoker, _state);
                entry.PoolManager = this;
                return entry;
            }
            catch
            {
                lock (_syncRoot)
                {
                    _count--;
                    Monitor.Pulse(_syncRoot);
                }
                throw;
            }
        }

        /// <summary>
        /// An entry that had exceptions or expired is closed; any other goes back idle. Releasing
        /// an idle entry again does nothing (a client may dispose its driver twice).
        /// </summary>
        public void ReleaseEntry(T entry)
        {
            lock (_syncRoot)
            {
                if (_idle.Contains(entry))
                    return;
                _lastAccessAtTimestamp = Stopwatch.GetTimestamp();
                if (entry.HadExceptions || entry.IsLifeTimeExpired())
                    CloseEntry(entry);
                else
                    _idle.Push(entry);
                Monitor.Pulse(_syncRoot);
            }
        }

        /// <summary>
        /// True when no entry is in use and none was taken or released for poolIdleTime seconds.
        /// </summary>
        public bool IsIdleTimeExpired()
        {
            lock (_syncRoot)
            {
                return _idle.Count == _count &&
                    (Stopwatch.GetTimestamp() - _lastAccessAtTimestamp) / Stopwatch.Frequency >= _poolIdleTime;
            }
        }

        public void ReleaseAllEntry()
        {
            lock (_syncRoot)
            {
                while (_idle.Count > 0)
                    CloseEntry(_idle.Pop());
                Monitor.PulseAll(_syncRoot);
            }
        }

        private void CloseEntry(T entry)
        {
            _count--;
            entry.PoolManager = null;
            entry.SafeDispose();
        }

        protected override void Dispose(bool bManaged)
        {
            ReleaseAllEntry();
            base.Dispose(bManaged);
        }
    }
}
