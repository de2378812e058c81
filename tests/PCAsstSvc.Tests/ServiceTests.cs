/*
 * Runs PCAsstSvc's Service1 end to end against a test server process, a JSON WMI machine file and
 * loopback listeners. It checks what the service uploads, pushes to the client and ManagerSvc, and
 * answers on its own port. All tests share the one service started by the fixture. The assembly
 * therefore turns off parallel runs and orders cases as written: ClientCommands registers again
 * after StatsReachTheServerOnceRegistered has registered, and the last test stops the service.
 * Results are read from the server's received.log, from the listeners' captured requests and from
 * Service1's private fields via reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using DataClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("Tests.InWrittenOrder", "PCAsstSvc.Tests")]

namespace PCAsstSvc.Tests
{
    /// <summary>
    /// PCAsstSvc's Service1 started as its host starts it, with the WMI stand-in's machine and a
    /// nearly full F: on the partition before C: (in Machine, read again at each query), the
    /// server stand-in, and the test's listeners where the client (11362) and ManagerSvc (11351)
    /// sit. Before the start, the System event log gets three entries after the stored last date,
    /// and the monitoring server is set to ask this PC for a delete and an update, to serve CPU
    /// alarms of 0 and a disk alarm time of 0, and to list more equipment than one read holds.
    /// </summary>
    public class PCAsstFixture : IDisposable
    {
        /// <summary>
        /// A per-run copy of the data folder. The test server reads its answers from it and writes
        /// received.log into it, and the constructor edits its JSON before the server starts.
        /// </summary>
        public readonly string Data = StandIns.CopyData("monitor");
        /// <summary>
        /// Captures what the service pushes to the client port, such as viewinfo and close.
        /// </summary>
        public readonly Listener View = new Listener(11362);
        /// <summary>
        /// Captures the delete and update commands the service's timer sends to ManagerSvc.
        /// </summary>
        public readonly Listener Manager = new Listener(11351);
        /// <summary>
        /// Field initializers run before the constructor body, so the event entries written there
        /// are newer than Start, and newer still than the stored last date of Start minus one
        /// minute.
        /// </summary>
        public readonly DateTime Start = DateTime.Now;
        /// <summary>
        /// Measures only the OnStart call, so the first test can require that the start returns
        /// within a second.
        /// </summary>
        public readonly TimeSpan StartTook;
        /// <summary>
        /// Kept in a field so ServiceTests can rewrite the machine while the service runs.
        /// </summary>
        public readonly string Machine = Path.GetTempFileName();
        public readonly string Guid;
        public readonly Service1 Service = new Service1();
        private readonly Process server;
        /// <summary>
        /// Stops OnStop from running twice, since StopTellsTheClientToClose calls Stop and Dispose
        /// calls it again.
        /// </summary>
        private bool stopped;

        public PCAsstFixture()
        {
            string events = Path.Combine(StandIns.Base, "eventlog");
            // Clearing the store left by earlier runs leaves exactly the three entries written
            // below.
            if (Directory.Exists(events)) Directory.Delete(events, true);
            // Points Mono's event log at a local folder under the test directory.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + events);
            // Three entries of different sources and ids.
            // StartUploadsBootAndLogonEventsSinceTheLastDate expects two uploaded events, with
            // action ids 1 and 3.
            foreach (var entry in new[] { ("Microsoft-Windows-Kernel-General", 12), ("Microsoft-Windows-Winlogon", 7001), ("Service Control Manager", 12) })
            {
                EventLog.CreateEventSource(entry.Item1, "System");
                EventLog.WriteEntry(entry.Item1, "test", EventLogEntryType.Information, entry.Item2);
            }

            Registry registry = new Registry();
            // Removes any old registration so the service starts unregistered, which keeps monitor
            // uploads away until StatsReachTheServerOnceRegistered registers.
            registry.Clear();
            registry.SetLastDate(Start.AddMinutes(-1));
            // The GUID is read after Clear, which keeps it, and is used as the key of this PC's
            // entry in monitor.json.
            Guid = registry.GetGUID();

            // The served version and this GUID's status entry make the timer send ManagerSvc the
            // delete and update commands that TimerAsksManagerSvcToDeleteAndUpdate checks.
            File.WriteAllText(Path.Combine(Data, "monitor.json"), new JObject { ["version"] = "v9.9.9", ["statuses"] = new JObject { [Guid] = 2 } }.ToString());
            JArray alarms = JArray.Parse(File.ReadAllText(Path.Combine(Data, "alarm.json")));
            // Every field of device 2's alarm except device_id becomes 0, so any CPU reading
            // crosses it and the view's CPU load shows the alarm text.
            foreach (JProperty value in alarms.Children<JObject>().First(alarm => (int)alarm["device_id"] == 2).Properties().Where(p => p.Name != "device_id"))
                value.Value = 0;
            // Device 4's alarm_time of 0 lets the low F: be recorded in monitor_statss from the
            // first pass.
            alarms.Children<JObject>().First(alarm => (int)alarm["device_id"] == 4)["alarm_time"] = 0;
            File.WriteAllText(Path.Combine(Data, "alarm.json"), alarms.ToString());
            // 5000 entries with 100-character names make several hundred kilobytes of JSON, far
            // more than the 65536-byte buffer used for one receive. The eqpt reply must therefore
            // arrive whole across many reads.
            File.WriteAllText(Path.Combine(Data, "eqpt.json"), new JArray(Enumerable.Range(1, 5000).Select(id => new JObject { ["eqpt_id"] = id, ["eqpt_name"] = "Desktop " + new string('x', 100) })).ToString());

            JObject machine = JObject.Parse(File.ReadAllText(Path.Combine(StandIns.Base, "wmi.json")));
            JToken full = machine["classes"]["Win32_LogicalDisk"][0].DeepClone();
            full["DeviceID"] = "F:";
            // 1 << 29 is 536,870,912, about 512 MiB free, which makes the cloned F: nearly full.
            full["FreeSpace"][1] = 1 << 29;
            ((JArray)machine["classes"]["Win32_LogicalDisk"]).Add(full);
            ((JArray)machine["associations"]).Add(JObject.Parse("{ 'assoc': 'Win32_LogicalDiskToPartition', 'antecedent': ['Win32_DiskPartition', 'Disk #0, Partition #0'], 'dependent': ['Win32_LogicalDisk', 'F:'] }"));
            // With the added association, F: sits on Disk #0, Partition #0, ahead of C:, so each
            // pass meets F: before C:.
            File.WriteAllText(Machine, machine.ToString());
            Environment.SetEnvironmentVariable("WMI_DATA_FILE", Machine);

            // Started before OnStart so the start's uploads find the server listening.
            server = StandIns.StartServer(Data);
            Stopwatch start = Stopwatch.StartNew();
            // OnStart is protected, so it is called through reflection with an empty argument
            // array, as a host would pass.
            StandIns.Call(Service, "OnStart", new object[] { new string[0] });
            StartTook = start.Elapsed;
        }

        /// <summary>
        /// Reads a private instance field of the running Service1 by name; a wrong name or type
        /// throws.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(Service1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Service);

        /// <summary>
        /// The server stand-in's received-log: action, pc_id and the result JSON of each upload.
        /// </summary>
        public string[][] Received(string action) =>
            StandIns.ReadShared(Path.Combine(Data, "received.log")).Split('\n').Select(line => line.TrimEnd('\r').Split('\t')).Where(line => line[0] == action).ToArray();

        /// <summary>
        /// Waits up to 30 s for the first log line with this action, then returns its third column,
        /// the uploaded JSON.
        /// </summary>
        public string WaitReceived(string action)
        {
            StandIns.WaitFor(() => Received(action).Length > 0, 30);
            return Received(action)[0][2];
        }

        public void Stop()
        {
            if (!stopped) StandIns.Call(Service, "OnStop");
            stopped = true;
        }

        public void Dispose()
        {
            Stop();
            // The server is a separate process, so it must be killed or it outlives the test run.
            server.Kill();
            View.Dispose();
            Manager.Dispose();
            Environment.SetEnvironmentVariable("WMI_DATA_FILE", null);
            File.Delete(Machine);
        }
    }

    public class ServiceTests : IClassFixture<PCAsstFixture>
    {
        private readonly PCAsstFixture fixture;

        public ServiceTests(PCAsstFixture fixture) => this.fixture = fixture;

        /// <summary>
        /// Talks to the service's own port 11361. The payload is serialized twice because
        /// TransferInfo.result carries a JSON string.
        /// </summary>
        private static TransferInfo Command(string action, object obj = null) =>
            JsonConvert.DeserializeObject<TransferInfo>(StandIns.Send(11361, JsonConvert.SerializeObject(new TransferInfo { action = action, result = obj == null ? null : JsonConvert.SerializeObject(obj) })));

        /// <summary>
        /// Asks the test server on 11360 directly, so a registration can be checked independently
        /// of the service's replies.
        /// </summary>
        private static RegInfo ServerReg(string action, RegInfo reg) =>
            JsonConvert.DeserializeObject<RegInfo>(JsonConvert.DeserializeObject<TransferInfo>(StandIns.Send(11360, JsonConvert.SerializeObject(new TransferInfo { action = action, result = JsonConvert.SerializeObject(reg) }))).result);

        [Fact]
        public void StartUploadsTheInventoryAndTakesTheServedAlarms()
        {
            // the host's start call returns at once; the start's server calls run beside it
            Assert.InRange(fixture.StartTook.TotalSeconds, 0, 1);
            // WaitReceived blocks until the background start uploads arrive; the values come from
            // the fixture's wmi.json.
            Assert.Equal("3136", JObject.Parse(fixture.WaitReceived("baseboard"))["Product"]);
            Assert.Equal(new[] { "S3Z9NB0K123456A", "WD-WCC6Y1234567" }, JArray.Parse(fixture.WaitReceived("physicaldisk")).Select(disk => (string)disk["SerialNumber"]));
            Assert.Equal(2, JArray.Parse(fixture.WaitReceived("smart")).Count);
            Assert.Contains(JArray.Parse(fixture.WaitReceived("networkinterfacecontroller")), nic => (string)nic["MAC"] != null);
            Assert.IsType<JArray>(JToken.Parse(fixture.WaitReceived("software")));
            foreach (string action in new[] { "processor", "logicaldisk", "physicalmemory", "videocontroller", "operatingsystem", "computerproduct", "bios" })
                fixture.WaitReceived(action);

            // The alarms dictionary, keyed by device_id, must match the edited alarm.json entry
            // for entry.
            var alarms = fixture.Field<Dictionary<int, AlarmInfo>>("alarms");
            JArray served = JArray.Parse(File.ReadAllText(Path.Combine(fixture.Data, "alarm.json")));
            Assert.Equal(served.Count, alarms.Count);
            foreach (JObject alarm in served)
                Assert.True(JToken.DeepEquals(alarm, JObject.FromObject(alarms[(int)alarm["device_id"]])));
        }

        [Fact]
        public void StartUploadsBootAndLogonEventsSinceTheLastDate()
        {
            JArray events = JArray.Parse(fixture.WaitReceived("eventlog"));
            // Of the three written entries, two arrive, and their action ids sorted are 1 and 3.
            Assert.Equal(new[] { 1, 3 }, events.Select(e => (int)e["action_id"]).OrderBy(id => id));
            // The last date moves to at least Start only after the server has taken the events.
            StandIns.WaitFor(() => new Registry().GetLastDate() >= fixture.Start.Ticks, 10);

            // entries the server did not get are read again next time: the last date stays
            Registry registry = new Registry();
            // A separate Service1 with the last date reset and an unreachable server URL runs the
            // event-log pass once; since nothing is sent, the date must stay as set.
            registry.SetLastDate(fixture.Start.AddMinutes(-1));
            Service1 unsent = new Service1();
            StandIns.SetOwn(unsent, "registry", registry);
            StandIns.SetOwn(unsent, "eventlog", new Eventlog());
            StandIns.SetOwn(unsent, "server_url", "http://unknown.invalid");
            StandIns.Call(unsent, "Thread_EventLog");
            Assert.Equal(fixture.Start.AddMinutes(-1).Ticks, registry.GetLastDate());
        }

        [Fact]
        public void TimerAsksManagerSvcToDeleteAndUpdate()
        {
            // The two commands arrive in this order, each naming the service in its result.
            StandIns.WaitFor(() => fixture.Manager.Received.Length >= 2, 30);
            var commands = fixture.Manager.Received.Select(JsonConvert.DeserializeObject<TransferInfo>).ToArray();
            Assert.Equal(new[] { "delete", "update" }, commands.Select(command => command.action));
            Assert.All(commands, command => Assert.Equal("CPAIPCAsstSvc", command.result));
        }

        [Fact]
        public void MonitorPushesTheViewAndQueuesStats()
        {
            StandIns.WaitFor(() => fixture.View.Received.Length > 0, 30);
            TransferInfo push = JsonConvert.DeserializeObject<TransferInfo>(fixture.View.Received[0]);
            Assert.Equal("viewinfo", push.action);
            ViewInfo view = JsonConvert.DeserializeObject<ViewInfo>(push.result);

            Assert.Equal("Microsoft Windows 10 Pro", view.os);
            // The view's IPs must list the uploaded NICs' IPs in the same order.
            Assert.Equal(JArray.Parse(fixture.WaitReceived("networkinterfacecontroller")).Select(nic => (string)nic["IP"]), view.ips.Select(ip => ip.text));
            Assert.Contains("C:槽 可用空間199GB (總容量465GB)", view.hdds.SelectMany(hdd => hdd.space).Select(space => space.text));
            // Health texts follow drive order; at this point the fixture's machine has no SMART
            // row for the second drive.
            Assert.Equal(new[] { "正常", "不支援" }, view.hdds.Select(hdd => hdd.health?.text));
            Assert.StartsWith("過高(", view.cpu_load.text);
            Assert.NotNull(view.ram_load);
            // Stats are queued even while unregistered; StatsReachTheServerOnceRegistered checks
            // they are only uploaded after registering.
            Assert.NotEmpty(fixture.Field<List<MonitorStats>>("monitor_statss"));

            // F: is low from the first pass on and C:, read after it, does not reset its count
            Assert.Contains(fixture.Field<List<MonitorStats>>("monitor_statss").ToArray(), stats => stats.device_id == 4 && stats.monitor_type == 1);

            // the first disk now fails its health check; the second has SMART data and is healthy
            JObject machine = JObject.Parse(File.ReadAllText(fixture.Machine));
            JToken classes = machine["classes"];
            // Rewriting the file changes what the next pass reads, so a later push must show the
            // first drive failing and the second healthy.
            classes["Win32_DiskDrive"][0]["Status"] = "Pred Fail";
            JToken smart = classes["MSStorageDriver_FailurePredictData"][0].DeepClone();
            smart["InstanceName"] = classes["Win32_DiskDrive"][1]["PNPDeviceID"] + "_0";
            ((JArray)classes["MSStorageDriver_FailurePredictData"]).Add(smart);
            File.WriteAllText(fixture.Machine, machine.ToString());
            StandIns.WaitFor(() => JsonConvert.DeserializeObject<ViewInfo>(JsonConvert.DeserializeObject<TransferInfo>(fixture.View.Received.Last()).result)
                .hdds.Select(hdd => hdd.health?.text).SequenceEqual(new[] { "發生異常", "正常" }), 30);
        }

        [Fact]
        public void StatsReachTheServerOnceRegistered()
        {
            // No monitor upload before registration.
            Assert.Empty(fixture.Received("monitor"));

            RegInfo reg = JsonConvert.DeserializeObject<RegInfo>(Command("register", new RegInfo { guid = fixture.Guid, company_number = "C01", pc_number = "0050" }).result);
            Assert.NotNull(reg.pc_id);

            StandIns.WaitFor(() => fixture.Received("monitor").Length > 0, 30);
            // Every monitor upload after registering carries the new pc_id, and an error upload
            // with that pc_id follows.
            Assert.All(fixture.Received("monitor"), line => Assert.Equal(reg.pc_id, (string)JObject.Parse(line[2])["pc_id"]));
            StandIns.WaitFor(() => fixture.Received("error").Any(line => (string)JObject.Parse(line[2])["pc_id"] == reg.pc_id), 30);
        }

        [Fact]
        public void ClientCommands()
        {
            PCAsstInfo initial = JsonConvert.DeserializeObject<PCAsstInfo>(Command("initial").result);
            // initial reports the GUID and the service's own version, not the v9.9.9 served in
            // monitor.json.
            Assert.Equal(fixture.Guid, initial.serial_number);
            Assert.Equal("v2.1.8", initial.version);

            // The whole large equipment list must pass through the service intact.
            Assert.True(JToken.DeepEquals(JArray.Parse(File.ReadAllText(Path.Combine(fixture.Data, "eqpt.json"))), JArray.Parse(Command("eqpt").result)));

            RegInfo mine = new RegInfo { guid = fixture.Guid, company_number = "C02", pc_number = "0001", user_name = "Amy", installer_name = "Ian" };
            RegInfo reg = JsonConvert.DeserializeObject<RegInfo>(Command("register", mine).result);
            Assert.Equal(1, reg.result);
            // The server holds the same pc_id for this GUID, and the registry keeps the given user
            // and installer.
            Assert.Equal(reg.pc_id, ServerReg("reginfo", mine).pc_id);
            Assert.Equal("Amy", new Registry().GetEndUser());
            Assert.Equal("Ian", new Registry().GetUserName());

            // Another PC takes C02/0002, so a plain register for that number fails with a message
            // naming C020002.
            Assert.Equal(1, ServerReg("register", new RegInfo { guid = "other-pc", company_number = "C02", pc_number = "0002" }).result);
            mine.pc_number = "0002";
            reg = JsonConvert.DeserializeObject<RegInfo>(Command("register", mine).result);
            Assert.Equal(0, reg.result);
            Assert.Contains("C020002", reg.message);
            // owreg overwrites the conflicting registration: this PC gets C02/0002 and the other
            // PC no longer has a pc_id.
            reg = JsonConvert.DeserializeObject<RegInfo>(Command("owreg", mine).result);
            Assert.Equal(1, reg.result);
            Assert.Equal(reg.pc_id, ServerReg("reginfo", mine).pc_id);
            Assert.Null(ServerReg("reginfo", new RegInfo { guid = "other-pc" }).pc_id);

            // Unregistering clears the pc_id on the server and the end user in the registry.
            reg = JsonConvert.DeserializeObject<RegInfo>(Command("unregister", reg).result);
            Assert.Null(reg.pc_id);
            Assert.Null(ServerReg("reginfo", mine).pc_id);
            Assert.Null(new Registry().GetEndUser());

            // a second instance finds the port taken: it logs that and returns
            StandIns.Call(new Service1(), "LocalSocket");
        }

        [Fact]
        public void StopTellsTheClientToClose()
        {
            // OnStop's last push to the client must be the close action.
            fixture.Stop();
            Assert.Equal("close", JsonConvert.DeserializeObject<TransferInfo>(fixture.View.Received.Last()).action);
        }
    }
}
