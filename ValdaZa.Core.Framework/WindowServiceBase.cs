using System.ServiceProcess;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Base of the framework's servers that run as Windows services.
    /// </summary>
    public class WindowServiceBase : ServiceBase
    {
        public WindowServiceBase()
        {
        }

        public WindowServiceBase(string serviceName)
        {
            ServiceName = serviceName;
        }
    }
}
