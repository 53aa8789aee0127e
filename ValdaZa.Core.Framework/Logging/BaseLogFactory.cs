using System;
using System.Collections.Generic;

namespace ValdaZa.Core.Framework.Logging
{
    /// <summary>
    /// BaseLogFactory
    /// </summary>
    public abstract class BaseLogFactory<T> : ILogFactory
        where T : class ,ILogger,new()
    {
        /// <summary>
        /// Providers
        /// </summary>
        public IDictionary<string, Type> Providers { get; set; }
        /// <summary>
        /// Static per closed generic type, so every factory with the same T shares one singleton
        /// default logger.
        /// </summary>
        protected static ILogger DefaultLogger = Singleton<T>.Instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseLogFactory{T}"/> .
        /// </summary>
        protected BaseLogFactory()
        {
            // Provider names are matched case-insensitively.
            Providers = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// GetLogger
        /// </summary>
        /// <param name="type">Type</param>
        public virtual ILogger GetLogger(Type type)
        {
            // The base ignores the argument and always returns the default logger.
            return DefaultLogger;
        }

        /// <summary>
        /// GetLogger
        /// </summary>
        /// <param name="typeName">Type name</param>
        public virtual ILogger GetLogger(string typeName)
        {
            return DefaultLogger;
        }
    }
}
