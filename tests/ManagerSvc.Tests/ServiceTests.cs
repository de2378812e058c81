using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("Tests.ByName", "ManagerSvc.Tests")]

namespace ManagerSvc.Tests
{
    /// <summary>
    /// ManagerSvc's Service1 started as its host starts it, in its output folder, against the
    /// server stand-in; two more services are listed: one to delete and one whose file server is
    /// the test's.
    /// </summary>
    public class ManagerFixture : IDisposable
    {
        public readonly string Data = StandIns.CopyData("manager");
        public readonly Listener Evil;
        private readonly Process server;
        private readonly Service1 service = new Service1();

        public ManagerFixture()
        {
            Environment.CurrentDirectory = StandIns.Base;
            foreach (string dir in new[] { "HelperSvc", "CPAIPCAsstSvc" }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
            foreach (string log in new[] { "Log", "Socket", "Error" }) File.Delete(LogFile(log));
            File.Delete("Setup.ini");
            File.Delete(Path.Combine(StandIns.Base, "..", "outside.txt"));

            JArray svcs = JArray.Parse(File.ReadAllText(Path.Combine(Data, "svclist.json")));
            foreach (string name in new[] { "RENVEVIAOldSvc", "RENVEVIAEvilSvc" })
            {
                JToken svc = svcs[1].DeepClone();
                svc["svc_name"] = name;
                if (name.Contains("Evil")) svc["server_port"] = 11359;
                svcs.Add(svc);
            }
            File.WriteAllText(Path.Combine(Data, "svclist.json"), svcs.ToString());
            File.WriteAllLines("services.txt", svcs.Select(svc => svc["svc_name"] + "\tStopped"));
            Directory.CreateDirectory("OldSvc");

            string dir_info = JsonConvert.SerializeObject(new { dir_name = "evil", dir_path = "/", files = new[] { new { file_name = "outside.txt", file_size = 7, file_path = "/../outside.txt" } } });
            Evil = new Listener(11359, request => Encoding.UTF8.GetBytes(request.Contains("filelist") ? JsonConvert.SerializeObject(new { action = "filelist", result = dir_info }) : "outside"));
            server = StandIns.StartServer(Data);
            StandIns.Call(service, "OnStart", new object[] { new string[0] });
        }

        /// <summary>
        /// Service1 writes base directory + "log\" + file + date; with no trailing separator on the
        /// base directory that is a file beside it.
        /// </summary>
        private static string LogFile(string file) => StandIns.Base + @"log\" + file + DateTime.Now.ToString("yyyyMMdd") + ".txt";

        public static string Log(string file) => StandIns.ReadShared(LogFile(file));

        public static string State(string svc) =>
            File.ReadAllLines("services.txt").Select(line => line.Split('\t')).Where(parts => parts[0] == svc).Select(parts => parts[1]).FirstOrDefault();

        public void Dispose()
        {
            StandIns.Call(service, "OnStop");
            server.Kill();
            Evil.Dispose();
        }
    }

    public class ServiceTests : IClassFixture<ManagerFixture>
    {
        private readonly ManagerFixture fixture;

        public ServiceTests(ManagerFixture fixture) => this.fixture = fixture;

        private static string Command(string action, string svc) =>
            StandIns.Send(11351, JsonConvert.SerializeObject(new { action, result = svc }));

        [Fact]
        public void M1_StartLogsAndStartsTheServerListedServices()
        {
            StandIns.WaitFor(() => ManagerFixture.State("CPAIPCAsstSvc") == "Running" && ManagerFixture.State("RENVEVIAHelperSvc") == "Running", 30);

            StandIns.WaitFor(() => ManagerFixture.Log("Log").Contains("svc_control_and_action"), 10);
            string log = ManagerFixture.Log("Log");
            Assert.Matches(@"Log\s+\tThread\s+\t\s+\t\s+\tRun", log);
            Assert.Matches(@"Timer\s+\tThread\s+\t\s+\t\s+\tRun", log);
            Assert.Contains("\"action\":\"svclist\"", ManagerFixture.Log("Socket"));
        }

        [Fact]
        public void M3a_UpdateWritesTheReleaseFilesAndRestartsTheService()
        {
            Assert.Equal("1", Command("update", "RENVEVIAHelperSvc"));

            StandIns.WaitFor(() => Lib.Setup.Svc.Install == "RENVEVIAHelperSvc", 20);
            Assert.Equal("Stopped", ManagerFixture.State("RENVEVIAHelperSvc"));
            StandIns.WaitFor(() => ManagerFixture.Log("Log").Contains("RENVEVIAHelperSvc:Update"), 90);

            string release = Path.Combine(fixture.Data, "release");
            string[] files = Directory.GetFiles(release, "*", SearchOption.AllDirectories);
            Assert.Equal(3, files.Length);
            foreach (string file in files)
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(StandIns.Base + file.Substring(release.Length)));
            Assert.Equal("Running", ManagerFixture.State("RENVEVIAHelperSvc"));
            Assert.Equal("", Lib.Setup.Svc.Install);
        }

        [Fact]
        public void M3b_UpdateRefusesAFileOutsideTheBaseDirectory()
        {
            Assert.Equal("1", Command("update", "RENVEVIAEvilSvc"));

            StandIns.WaitFor(() => ManagerFixture.Log("Log").Contains("RENVEVIAEvilSvc:Update"), 90);
            Assert.Contains(fixture.Evil.Received, request => request.Contains("\"action\":\"file\""));
            Assert.False(File.Exists(Path.Combine(StandIns.Base, "..", "outside.txt")));
            Assert.Contains("Path outside base directory: /../outside.txt", ManagerFixture.Log("Error"));
        }

        [Fact]
        public void M4_DeleteUninstallsTheServiceAndRemovesItsFolder()
        {
            Assert.Equal("1", Command("delete", "RENVEVIAOldSvc"));

            StandIns.WaitFor(() => ManagerFixture.State("RENVEVIAOldSvc") == null && !Directory.Exists("OldSvc"), 30);
            Assert.Equal("Running", ManagerFixture.State("CPAIPCAsstSvc"));
        }
    }
}
