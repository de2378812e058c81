using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("Tests.InWrittenOrder", "ManagerSvc.Tests")]

namespace ManagerSvc.Tests
{
    /// <summary>
    /// ManagerSvc's Service1 started as its host starts it, in its output folder, against the
    /// server stand-in; more services are listed: one to delete, one listed but not installed, and
    /// two whose file servers are the test's.
    /// </summary>
    public class ManagerFixture : IDisposable
    {
        public readonly string Data = StandIns.CopyData("manager");
        /// <summary>
        /// Listens on 11359. Its file list names "/../outside.txt", and it answers every request
        /// that does not mention filelist with the bytes "outside".
        /// </summary>
        public readonly Listener Evil;
        /// <summary>
        /// Listens on 11358. Its file list carries a dir_name of 1 &lt;&lt; 20 = 1,048,576
        /// characters and names short.txt with file_size 100, but it sends only the 5 bytes "short"
        /// for the file.
        /// </summary>
        public readonly Listener Short;
        private readonly Process server;
        private readonly Service1 service = new Service1();

        public ManagerFixture()
        {
            // services.txt, the service folders and every relative path below resolve against this
            // directory.
            Environment.CurrentDirectory = StandIns.Base;
            // Removes service folders and logs left by an earlier run, so the update and delete
            // checks see only this run's work.
            foreach (string dir in new[] { "HelperSvc", "CPAIPCAsstSvc", "GoneSvc" }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
            foreach (string log in new[] { "Log", "Socket", "Error" }) File.Delete(LogFile(log));
            File.Delete("Setup.ini");
            // outside.txt is the file the Evil listener tries to place one level above Base, so it
            // must be absent before the run.
            File.Delete(Path.Combine(StandIns.Base, "..", "outside.txt"));
            File.Delete("short.txt");

            JArray svcs = JArray.Parse(File.ReadAllText(Path.Combine(Data, "svclist.json")));
            foreach (string name in new[] { "RENVEVIAOldSvc", "RENVEVIAEvilSvc", "RENVEVIAShortSvc", "RENVEVIAGoneSvc" })
            {
                // Each added service is a copy of the second listed entry, so svclist.json needs
                // at least two. Only Evil and Short are pointed at the test's listeners; Old and
                // Gone keep the copied port.
                JToken svc = svcs[1].DeepClone();
                svc["svc_name"] = name;
                if (name.Contains("Evil")) svc["server_port"] = 11359;
                if (name.Contains("Short")) svc["server_port"] = 11358;
                svcs.Add(svc);
            }
            File.WriteAllText(Path.Combine(Data, "svclist.json"), svcs.ToString());
            // Every listed service is installed and Stopped except RENVEVIAGoneSvc. That leaves
            // one service listed but not installed.
            File.WriteAllLines("services.txt", svcs.Select(svc => (string)svc["svc_name"]).Where(name => name != "RENVEVIAGoneSvc").Select(name => name + "\tStopped"));
            // These folders exist only so the delete test can see them removed.
            Directory.CreateDirectory("OldSvc");
            Directory.CreateDirectory("GoneSvc");

            string dir_info = JsonConvert.SerializeObject(new { dir_name = "evil", dir_path = "/", files = new[] { new { file_name = "outside.txt", file_size = 7, file_path = "/../outside.txt" } } });
            // The reply is chosen only by whether the raw request text contains "filelist".
            Evil = new Listener(11359, request => Encoding.UTF8.GetBytes(request.Contains("filelist") ? JsonConvert.SerializeObject(new { action = "filelist", result = dir_info }) : "outside"));
            // a file list larger than one read, naming a file that arrives cut short
            string short_info = JsonConvert.SerializeObject(new { dir_name = new string('x', 1 << 20), dir_path = "/", files = new[] { new { file_name = "short.txt", file_size = 100, file_path = "/short.txt" } } });
            Short = new Listener(11358, request => Encoding.UTF8.GetBytes(request.Contains("filelist") ? JsonConvert.SerializeObject(new { action = "filelist", result = short_info }) : "short"));
            server = StandIns.StartServer(Data);
            // OnStart gets an empty argument array, as when the host starts the service.
            StandIns.Call(service, "OnStart", new object[] { new string[0] });
        }

        /// <summary>
        /// Service1 writes base directory + "log\" + file + date; with no trailing separator on the
        /// base directory that is a file beside it.
        /// </summary>
        private static string LogFile(string file) => StandIns.Base + @"log\" + file + DateTime.Now.ToString("yyyyMMdd") + ".txt";

        public static string Log(string file) => StandIns.ReadShared(LogFile(file));

        /// <summary>
        /// Returns the second tab-separated field of the service's line, or null when no line names
        /// it, as after Uninstall removed it.
        /// </summary>
        public static string State(string svc) =>
            File.ReadAllLines("services.txt").Select(line => line.Split('\t')).Where(parts => parts[0] == svc).Select(parts => parts[1]).FirstOrDefault();

        public void Dispose()
        {
            // The service is stopped before the server and listeners it talks to go away.
            StandIns.Call(service, "OnStop");
            server.Kill();
            Evil.Dispose();
            Short.Dispose();
        }
    }

    public class ServiceTests : IClassFixture<ManagerFixture>
    {
        private readonly ManagerFixture fixture;

        public ServiceTests(ManagerFixture fixture) => this.fixture = fixture;

        /// <summary>
        /// Sends {"action":…, "result":service name} to the service's own port 11351. The tests
        /// expect the reply "1" when the command is accepted.
        /// </summary>
        private static string Command(string action, string svc) =>
            StandIns.Send(11351, JsonConvert.SerializeObject(new { action, result = svc }));

        [Fact]
        public void StartLogsAndStartsTheServerListedServices()
        {
            // Both services must reach Running through OnStart alone, since services.txt starts
            // every line as Stopped.
            StandIns.WaitFor(() => ManagerFixture.State("CPAIPCAsstSvc") == "Running" && ManagerFixture.State("RENVEVIAHelperSvc") == "Running", 30);

            StandIns.WaitFor(() => ManagerFixture.Log("Log").Contains("svc_control_and_action"), 10);
            string log = ManagerFixture.Log("Log");
            // Matches a tab-separated log row that reports the Log thread as Run, with padding of
            // any width between columns.
            Assert.Matches(@"Log\s+\tThread\s+\t\s+\t\s+\tRun", log);
            Assert.Matches(@"Timer\s+\tThread\s+\t\s+\t\s+\tRun", log);
            Assert.Contains("\"action\":\"svclist\"", ManagerFixture.Log("Socket"));
        }

        [Fact]
        public void ThePortIsForThisMachineOnlyAndATakenPortIsNotFatal()
        {
            // Takes the first IPv4 address that is not loopback. On a host with none, the outside
            // check is skipped.
            IPAddress outside = NetworkInterface.GetAllNetworkInterfaces().SelectMany(nic => nic.GetIPProperties().UnicastAddresses).Select(unicast => unicast.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address));
            if (outside != null)
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    Assert.Throws<SocketException>(() => socket.Connect(outside, 11351));

            // a second instance finds the port taken: it logs that and returns
            StandIns.Call(new Service1(), "LocalSocket");
        }

        [Fact]
        public void AServerThatCannotBeFoundGivesNoServiceList()
        {
            Service1 service = new Service1();
            // The .invalid domain never resolves, so fetching the list has to fail.
            StandIns.SetOwn(service, "server_url", "http://unknown.invalid");
            Assert.False((bool)StandIns.Call(service, "server_get_svc_list"));
        }

        [Fact]
        public void UpdateWritesTheReleaseFilesAndRestartsTheService()
        {
            Assert.Equal("1", Command("update", "RENVEVIAHelperSvc"));

            // Install naming the service marks the update as under way, and the service must then
            // be stopped.
            StandIns.WaitFor(() => Lib.Setup.Svc.Install == "RENVEVIAHelperSvc", 20);
            Assert.Equal("Stopped", ManagerFixture.State("RENVEVIAHelperSvc"));
            StandIns.WaitFor(() => ManagerFixture.Log("Log").Contains("RENVEVIAHelperSvc:Update"), 90);

            string release = Path.Combine(fixture.Data, "release");
            string[] files = Directory.GetFiles(release, "*", SearchOption.AllDirectories);
            // The release folder holds three files, and each must match byte for byte the file at
            // the same relative path under Base.
            Assert.Equal(3, files.Length);
            foreach (string file in files)
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(StandIns.Base + file.Substring(release.Length)));
            Assert.Equal("Running", ManagerFixture.State("RENVEVIAHelperSvc"));
            // Install is cleared once the update has finished.
            Assert.Equal("", Lib.Setup.Svc.Install);
        }

        [Fact]
        public void UpdateRefusesAFileOutsideTheBaseDirectory()
        {
            Assert.Equal("1", Command("update", "RENVEVIAEvilSvc"));

            StandIns.WaitFor(() => ManagerFixture.Log("Error").Contains("Path outside base directory: /../outside.txt"), 90);
            // The refused path still led to a file request, so the refusal happened when the file
            // was written, not when the list was read.
            Assert.Contains(fixture.Evil.Received, request => request.Contains("\"action\":\"file\""));
            // Waits 3000 ms for any late write before checking that nothing was written outside.
            Thread.Sleep(3000);
            Assert.False(File.Exists(Path.Combine(StandIns.Base, "..", "outside.txt")));
            // a file that could not be written leaves the update undone
            Assert.Equal("Stopped", ManagerFixture.State("RENVEVIAEvilSvc"));
            Assert.DoesNotContain("RENVEVIAEvilSvc:Update", ManagerFixture.Log("Log"));
        }

        [Fact]
        public void AFileCutShortIsNotWrittenAndLeavesTheUpdateUndone()
        {
            Assert.Equal("1", Command("update", "RENVEVIAShortSvc"));

            // A file request reaching Short shows that its oversized file list was read in full
            // across several reads.
            StandIns.WaitFor(() => fixture.Short.Received.Any(request => request.Contains("\"action\":\"file\"")), 90);
            Thread.Sleep(3000);
            // Only 5 of the 100 announced bytes arrived, so short.txt must not exist.
            Assert.False(File.Exists("short.txt"));
            Assert.Equal("Stopped", ManagerFixture.State("RENVEVIAShortSvc"));
        }

        [Fact]
        public void DeleteUninstallsTheServiceAndRemovesItsFolder()
        {
            Assert.Equal("1", Command("delete", "RENVEVIAOldSvc"));
            Assert.Equal("1", Command("delete", "RENVEVIAGoneSvc"));

            // A null state means the service's line was removed from services.txt.
            StandIns.WaitFor(() => ManagerFixture.State("RENVEVIAOldSvc") == null && !Directory.Exists("OldSvc"), 30);
            // listed but not installed: nothing to stop, its folder still goes
            StandIns.WaitFor(() => !Directory.Exists("GoneSvc"), 30);
            // Deleting other services leaves CPAIPCAsstSvc running.
            Assert.Equal("Running", ManagerFixture.State("CPAIPCAsstSvc"));
        }
    }
}
