/*
 * Tests the registry-backed Registry and Software classes on Mono's registry, MonitorStats, NVMe
 * failure reporting, and Management's WMI readers fed from a JSON machine file. RegistryTests
 * removes the PCAsst key and its own uninstall keys both before and after each test. The disk test
 * edits a copy of wmi.json and points WMI_DATA_FILE at it, then clears the variable and deletes
 * the copy in finally, even when an assert fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataClass;
using Newtonsoft.Json.Linq;
using Xunit;
using WinRegistry = Microsoft.Win32.Registry;

namespace PCAsstSvc.Tests
{
    /// <summary>
    /// Registry and Software through Mono's registry; each test removes what it wrote.
    /// </summary>
    public class RegistryTests : IDisposable
    {
        private const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The random suffix keeps these keys apart from real software and from leftovers of other
        /// runs. xUnit builds a new instance per test, so each test gets its own name.
        /// </summary>
        private readonly string test_app = "TestApp-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Running the cleanup first removes whatever an interrupted run left. DeleteSubKeyTree
        /// with false does not throw for a missing key.
        /// </summary>
        public RegistryTests() => Dispose();

        public void Dispose()
        {
            foreach (string key in new[] { @"SOFTWARE\PCAsst", uninstall + test_app, uninstall + test_app + "-noname", uninstall32 + test_app })
                WinRegistry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        [Fact]
        public void GuidIsMadeOnceAndKeptAndClearRemovesOnlyTheRegistration()
        {
            // The first call creates and stores the GUID, so a separate Registry instance must
            // return the same value.
            string guid = new Registry().GetGUID();
            Assert.True(Guid.TryParse(guid, out _));
            Assert.Equal(guid, new Registry().GetGUID());

            Registry registry = new Registry();
            registry.RegData(guid, "Dealer", "02-1234", "C01", "0042", "Amy", "Ian");
            Assert.Equal("Amy", registry.GetEndUser());
            Assert.Equal("Ian", registry.GetUserName());

            // Clear drops the stored end user and user name but keeps the GUID, as the asserts
            // below require.
            registry.Clear();
            Assert.Null(registry.GetEndUser());
            Assert.Null(registry.GetUserName());
            Assert.Equal(guid, registry.GetGUID());
        }

        [Fact]
        public void LastDateIsZeroUntilStoredThenReadBack()
        {
            Registry registry = new Registry();
            // 0 means no date is stored; the constructor's removal of SOFTWARE\PCAsst guarantees
            // that here.
            Assert.Equal(0, registry.GetLastDate());

            DateTime date = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Local);
            registry.SetLastDate(date);
            Assert.Equal(date.Ticks, registry.GetLastDate());

            // With null, SetLastDate stores the current time, so the stored ticks must lie between
            // the readings taken just before and just after the call.
            long before = DateTime.Now.Ticks;
            registry.SetLastDate(null);
            Assert.InRange(registry.GetLastDate(), before, DateTime.Now.Ticks);
        }

        [Fact]
        public void SoftwareListsUninstallKeysWithADisplayName()
        {
            using (var key = WinRegistry.LocalMachine.CreateSubKey(uninstall + test_app))
            {
                key.SetValue("DisplayName", "Test App");
                key.SetValue("Publisher", "Tester");
                key.SetValue("InstallDate", "20261201");
                key.SetValue("DisplayVersion", "1.2.3");
                key.SetValue("SystemComponent", 1);
            }
            // This key has no DisplayName, so GetSoftware must leave it out.
            using (var key = WinRegistry.LocalMachine.CreateSubKey(uninstall + test_app + "-noname")) key.SetValue("Publisher", "Tester");
            // The WOW6432Node key checks that the 32-bit uninstall list is read as well and listed
            // after the 64-bit entry.
            using (var key = WinRegistry.LocalMachine.CreateSubKey(uninstall32 + test_app)) key.SetValue("DisplayName", "Test App 32");

            // Filtering on the random prefix ignores the machine's real software.
            List<SWInfo> list = new Software().GetSoftware().Where(sw => sw.soft_id.StartsWith(test_app, StringComparison.OrdinalIgnoreCase)).ToList();

            Assert.Equal(new[] { "Test App", "Test App 32" }, list.Select(sw => sw.display_name));
            SWInfo app = list[0];
            // Mono's registry keeps key names in lower case.
            Assert.Equal(test_app, app.soft_id, ignoreCase: true);
            // SystemComponent was written as the integer 1 and comes back as the string "1".
            Assert.Equal(new[] { "Tester", "20261201", "1.2.3", "1" }, new[] { app.publisher, app.install_date, app.display_version, app.system_component });
        }
    }

    public class DiskTests
    {
        [Fact]
        public void MonitorStatsKeepTheLowestAndHighestReading()
        {
            MonitorStats stats = new MonitorStats();
            stats.initial();
            stats.val(40);
            stats.val(55);
            stats.val(45);
            // After initial, the readings 40, 55 and 45 give low 40 (the minimum), high 55 (the
            // maximum) and count 3, one per val call.
            Assert.Equal(new[] { 40f, 55f, 3 }, new[] { stats.low, stats.high, stats.count });
        }

        [Fact]
        public void NVMeQueryFailureGivesNullAndIsReported()
        {
            NVMe nvme = new NVMe();
            List<string> messages = new List<string>();
            nvme.EventHandler += (sender, e) => messages.Add(e.Message);

            // The query on PhysicalDrive0 fails here. The failure is raised through EventHandler
            // with the exception banner, and the method returns null instead of throwing.
            Assert.Null(nvme.NVmeQuery(@"\\.\PhysicalDrive0"));
            Assert.Contains("========== Exception Start ==========", messages);
        }

        [Fact]
        public void HDDInfoStatusAndSmartRawValuesAndFixedDrives()
        {
            // the SMART row belongs to the second drive; C: reports no Access value
            JObject machine = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.json")));
            // The second drive's "Pred Fail" status must come out as "Bad", while the first stays
            // "OK".
            machine["classes"]["Win32_DiskDrive"][1]["Status"] = "Pred Fail";
            // The SMART row is matched to a drive by its PNPDeviceID plus "_0", so it now belongs
            // to the second drive. The first drive has no SMART row and reads 0 for every
            // attribute.
            machine["classes"]["MSStorageDriver_FailurePredictData"][0]["InstanceName"] = machine["classes"]["Win32_DiskDrive"][1]["PNPDeviceID"] + "_0";
            // C: must still be listed as a fixed drive though it has no Access value.
            machine["classes"]["Win32_LogicalDisk"][0]["Access"] = null;
            string file = Path.GetTempFileName();
            File.WriteAllText(file, machine.ToString());
            Environment.SetEnvironmentVariable("WMI_DATA_FILE", file);
            try
            {
                List<HDDInfo> hdds = new Management().ATAPISmart();

                Assert.Equal(new[] { "OK", "Bad" }, hdds.Select(hdd => hdd.Status));
                Assert.Equal(new[] { 0, 7 }, hdds.Select(hdd => hdd.Count));
                // GetSmartRawData takes an attribute id: 9 gives 5123 on the SMART drive, while id
                // 3 there and any id on the first drive give 0.
                Assert.Equal(5123, hdds[1].GetSmartRawData(9));
                Assert.Equal(0, hdds[1].GetSmartRawData(3));
                Assert.Equal(0, hdds[0].GetSmartRawData(9));

                Assert.Equal(new[] { "C:", "D:" }, new Management().LogicalDisk().Select(disk => disk.DeviceID));
            }
            finally
            {
                // Clearing the variable keeps later tests in this process off the edited machine
                // file.
                Environment.SetEnvironmentVariable("WMI_DATA_FILE", null);
                File.Delete(file);
            }
        }
    }
}
