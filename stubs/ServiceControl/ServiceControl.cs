// Plain stand-in for the Windows service control manager, compiled into ManagerSvc when it is not
// built on Windows (Mono's ServiceController and ServiceInstaller only throw NotImplementedException).
// The installed services and their states live in services.txt in the working directory, one
// "name<TAB>state" line each. Start and Stop change the state, Uninstall removes the line; no
// process is started or stopped.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace ManagerSvc
{
    class ServiceController
    {
        private static readonly object locker = new object();
        private static string StateFile => Path.GetFullPath("services.txt");

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get => Read().TryGetValue(ServiceName, out ServiceControllerStatus status) ? status : ServiceControllerStatus.Stopped;
        }

        public static ServiceController[] GetServices() =>
            Read().Keys.Select(name => new ServiceController { ServiceName = name }).ToArray();

        public void Start() => Write(ServiceName, ServiceControllerStatus.Running);

        public void Stop() => Write(ServiceName, ServiceControllerStatus.Stopped);

        private static Dictionary<string, ServiceControllerStatus> Read()
        {
            lock (locker)
            {
                var states = new Dictionary<string, ServiceControllerStatus>();
                if (!File.Exists(StateFile)) return states;
                foreach (string line in File.ReadAllLines(StateFile))
                {
                    string[] parts = line.Split('\t');
                    if (parts[0].Length > 0)
                        states[parts[0]] = parts.Length > 1 && parts[1] == "Running" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                }
                return states;
            }
        }

        /// <summary>
        /// Sets name's state, or removes its line when status is null.
        /// </summary>
        internal static void Write(string name, ServiceControllerStatus? status)
        {
            lock (locker)
            {
                var states = Read();
                if (!states.ContainsKey(name)) return;
                if (status.HasValue) states[name] = status.Value; else states.Remove(name);
                File.WriteAllLines(StateFile, states.Select(state => state.Key + "\t" + state.Value));
            }
        }
    }

    class ServiceInstaller
    {
        public string ServiceName { get; set; }

        public void Uninstall(IDictionary savedState) => ServiceController.Write(ServiceName, null);
    }
}
