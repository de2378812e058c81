/*
 * Hosts Service1 under the Windows service control manager. RunInteractive instead drives the same
 * services from a console: it calls their protected OnStart and OnStop through reflection and
 * waits for a key press in between.
 */
using System;
using System.ServiceProcess;

namespace ManagerSvc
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

        static void RunInteractive(ServiceBase[] servicesToRun)
        {
            // OnStart is protected, so it is looked up as a non-public instance method on
            // ServiceBase. Invoke still dispatches virtually, so the Service1 override is what
            // runs.
            System.Reflection.MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Starting {0}...", service.ServiceName);
                // Passes an empty argument array as the start parameters.
                onStartMethod.Invoke(service, new object[] { new string[] { } });
                Console.Write("Started");
            }

            Console.WriteLine("Press any key to stop the services");
            Console.ReadKey();

            System.Reflection.MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            foreach (ServiceBase service in servicesToRun)
            {
                Console.Write("Stopping {0}...", service.ServiceName);
                onStopMethod.Invoke(service, null);
                Console.WriteLine("Stopped");
            }
        }
    }
}
