/*
 * Registers the Service class as the process's only Windows service and hands control to the
 * service control manager.
 */
using System.ServiceProcess;

namespace Zalrovo
{
    static class Program
    {
        /// <summary>
        ///  应用程序的主入口点。
        /// </summary>
        static void Main()
        {
                ServiceBase[] ServicesToRun = new ServiceBase[] { new Service() };
                ServiceBase.Run(ServicesToRun);
        }
    }
}
