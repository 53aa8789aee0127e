using System;
using System.Threading;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Base of every disposable class of the framework: Dispose() runs Dispose(true) once.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        /// <summary>
        /// 1 once disposed; a subclass may set it back to 0 to be used again.
        /// </summary>
        protected int IsDisposed;

        public virtual void Dispose()
        {
            if (Interlocked.Exchange(ref IsDisposed, 1) == 0)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool bManaged)
        {
        }
    }
}
