/*
 * Entry point that gives one Service1 to the Service Control Manager; ServiceBase.Run blocks until
 * the service stops.
 */
using System.ServiceProcess;

namespace PCAsstSvc
{
    static class Program
    {
        /// <summary>
        /// 主要進入點。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
