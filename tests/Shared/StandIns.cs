using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>
    /// Runs a class's tests in the order they are written, each going on from the service's state
    /// that the one before left (each test assembly names it in its TestCaseOrderer attribute).
    /// </summary>
    public class InWrittenOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(test => ((IReflectionMethodInfo)test.TestMethod.Method).MethodInfo.MetadataToken);
    }

    /// <summary>
    /// Runs the server stand-in (stubs/Server) on a copy of its data folder, and talks to the ports.
    /// </summary>
    public static class StandIns
    {
        public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        public static string CopyData(string name)
        {
            string target = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Path.Combine(Base, "data"), "*", SearchOption.AllDirectories))
            {
                string copy = target + file.Substring(Path.Combine(Base, "data").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        /// <summary>
        /// Calls the service's OnStart or OnStop as its host does, or a member of its own as its
        /// threads do.
        /// </summary>
        public static object Call(ServiceBase service, string name, params object[] args) =>
            service.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);

        public static void SetOwn(object service, string name, object value) =>
            service.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, value);

        public static Process StartServer(string data)
        {
            Process server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Base, "Server.exe")}\" \"{data}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server.StandardOutput.ReadLine();
            WaitFor(() => server.StandardOutput.ReadLine().Contains("11360"), 20);
            return server;
        }

        public static string Send(int port, string json)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.ReceiveTimeout = 30000;
                socket.Connect(IPAddress.Loopback, port);
                socket.Send(Encoding.UTF8.GetBytes(json));
                MemoryStream reply = new MemoryStream();
                byte[] buffer = new byte[65536];
                for (int count; (count = socket.Receive(buffer)) > 0;) reply.Write(buffer, 0, count);
                return Encoding.UTF8.GetString(reply.ToArray());
            }
        }

        /// <summary>
        /// A file's text while its writer still holds it open.
        /// </summary>
        public static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public static void WaitFor(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, $"not done within {seconds} s");
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Stands where a peer of the service listens: keeps each request and answers it.
    /// </summary>
    public class Listener : IDisposable
    {
        private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        public readonly List<string> Requests = new List<string>();

        public Listener(int port, Func<string, byte[]> answer = null)
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            socket.Listen(10);
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (Socket client = socket.Accept())
                        {
                            byte[] buffer = new byte[1 << 20];
                            string request = Encoding.UTF8.GetString(buffer, 0, client.Receive(buffer));
                            lock (Requests) Requests.Add(request);
                            client.Send(answer?.Invoke(request) ?? Encoding.UTF8.GetBytes("1"));
                            client.Shutdown(SocketShutdown.Both);
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public string[] Received { get { lock (Requests) return Requests.ToArray(); } }

        public void Dispose() => socket.Close();
    }
}
