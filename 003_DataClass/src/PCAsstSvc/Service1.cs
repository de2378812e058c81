/*
 * Runs as a Windows service that inventories the machine, checks CPU, memory, disk and graphics
 * readings against alarm limits, and exchanges JSON messages over TCP with a remote server, a
 * local view process and another local service. Startup runs on its own thread. It starts the log
 * writer and a loopback command listener, loads registration and alarm limits from the server, and
 * uploads inventory. It then starts the worker loops, which share the IsClose flag and the reg,
 * view, pc, alarms and stats queue fields. Every message is a serialized TransferInfo whose result
 * field holds a nested JSON string. Diagnostics go through Trace into a queue that Thread_Log
 * writes to daily files.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Management;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using Newtonsoft.Json;

using DataClass;

namespace PCAsstSvc
{
    /// <summary>
    /// The startup thread, the worker threads and the service callbacks all share the fields below,
    /// and only the log queue is guarded by a lock.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// TCP port of the remote server; server_socket resolves the address again from server_url
        /// on every call.
        /// </summary>
        private const int server_port = 11360;
        /// <summary>
        /// Loopback port where LocalSocket listens for JSON commands that LocalHandle answers.
        /// </summary>
        private const int host_port = 11361;
        /// <summary>
        /// Loopback port of the view process; view_socket sends reginfo, viewinfo and close
        /// messages here.
        /// </summary>
        private const int view_port = 11362;
        /// <summary>
        /// Loopback port of another local service that svc_socket sends update and delete requests
        /// to.
        /// </summary>
        private const int msv_port = 11351;

        /// <summary>
        /// Set from the application base directory at startup. Thread_Log appends "Log\" to it
        /// directly, so it must end in a path separator, and it must be set before Thread_Log
        /// starts.
        /// </summary>
        private string base_directory;
        /// <summary>
        /// Stop flag set by OnStop and polled by every worker loop. Thread_Log exits only once the
        /// queue is also empty, so entries traced during shutdown still reach disk.
        /// </summary>
        private bool IsClose = false;

        private Socket host_socket = null;
        private Encoding encoding = Encoding.UTF8;

        private SessionChangeReason session_change_reason = SessionChangeReason.SessionLogoff;

        /// <summary>
        /// Pending log entries. Trace appends under a lock on this list, and Thread_Log removes
        /// from the front under the same lock.
        /// </summary>
        private List<LogInfo> _logs = new List<LogInfo>();

        /// <summary>
        /// Only the host part is used; url_to_ip turns it into an IPv4 address before each server
        /// call.
        /// </summary>
        private string server_url = "http://ai.bravolix.example";
        /// <summary>
        /// Local version. It is sent in reg at startup and in the initial reply, and Thread_Timer
        /// compares it with reg.version from the server to decide whether to request an update.
        /// </summary>
        private string version = "v2.1.8";

        /// <summary>
        /// Current registration. Server replies and the register, unregister and owreg commands
        /// replace it as a whole object, and server_socket stamps its pc_id on every outgoing
        /// message.
        /// </summary>
        private RegInfo reg = new RegInfo();
        /// <summary>
        /// Inventory sent with the pcinfo action. Startup fills its disk, memory and OS fields, and
        /// pc_id is set only by a local registration command.
        /// </summary>
        private PCInfo pc = new PCInfo();

        /// <summary>
        /// Display state pushed to the view process. Startup fills the fixed parts, and Monitor
        /// rewrites the load, temperature, free space and health labels.
        /// </summary>
        private ViewInfo view = new ViewInfo();

        /// <summary>
        /// Alarm limits keyed by the int value of DeviceEnum. Monitor looks up an entry for every
        /// monitored device, so each key in monitors needs a matching key here.
        /// </summary>
        private Dictionary<int, AlarmInfo> alarms = new Dictionary<int, AlarmInfo>();
        /// <summary>
        /// One tracker per device. Thread_Monitor counts ticks in each tracker's monitor_time, and
        /// Monitor keeps that device's load, temperature and health stats inside it.
        /// </summary>
        private Dictionary<int, MonitorInfo> monitors = new Dictionary<int, MonitorInfo>();
        /// <summary>
        /// Stats that Monitor queues when a counter reaches its threshold; Thread_Stats drains and
        /// uploads them every second.
        /// </summary>
        private List<MonitorStats> monitor_statss = new List<MonitorStats>();
        /// <summary>
        /// Stats that Monitor queues when a counter sits at zero and its flag is unset.
        /// Thread_Stats uploads these with the error action before the regular stats.
        /// </summary>
        private List<MonitorStats> monitor_error = new List<MonitorStats>();

        /// <summary>
        /// Hardware and system helpers created in Thread_Start. Each raises EventHandler with a
        /// message that the matching handler below forwards to Trace.
        /// </summary>
        private ProcessHelper    processhelper = null;
        private Registry         registry = null;
        private Management       management = null;
        private Hardware         hardware = null;
        private Software         software = null;
        private Eventlog         eventlog = null;
        private NIController     nicontroller = null;
        private NVMe             nvme = null;

        /// <summary>
        /// 設計工具所需的變數。
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        public Service1()
        {
            InitializeComponent();
            // The session flag has to be set before the service starts, so that the service
            // control manager delivers logon, logoff and remote session events to OnSessionChange.
            this.CanHandleSessionChangeEvent = true;
        }

        // the start talks to the server many times, so it runs beside the host's start call
        protected override void OnStart(string[] args) => new Thread(new ThreadStart(Thread_Start)).Start();

        /// <summary>
        /// Performs the whole startup sequence. Later steps depend on earlier ones: log thread,
        /// listener, helpers, registration, alarms, inventory, worker threads, view fields, and the
        /// monitor thread last. Any exception ends the rest of the sequence.
        /// </summary>
        private void Thread_Start()
        {
            try
            {
                Trace(new LogInfo { Module = "System", Category = "OnStart" });

                // This must run before Thread_Log starts, because that thread reads base_directory
                // once to build its folder path.
                base_directory = AppDomain.CurrentDomain.BaseDirectory;

                //Server
                new Thread(new ThreadStart(Thread_Log)).Start();
                // The short pause lets the new thread begin before the next step; each start below
                // uses the same 100 ms gap.
                Thread.Sleep(100);

                // The listener starts early so local clients get answers while the slower server
                // calls below are still running.
                new Thread(new ThreadStart(LocalSocket)).Start();
                Thread.Sleep(100);


                // Each handler is attached right after the helper is created, so messages raised
                // during later calls reach the log.
                processhelper = new ProcessHelper();
                processhelper.EventHandler += Process_EventHandler;

                registry = new Registry();
                registry.EventHandler += Registry_EventHandler;

                management = new Management();
                management.EventHandler += Management_EventHandler;

                hardware = new Hardware();
                hardware.EventHandler += Hardware_EventHandler;

                software = new Software();
                software.EventHandler += Software_EventHandler;

                eventlog = new Eventlog();
                eventlog.EventHandler += Eventlog_EventHandler;

                nicontroller = new NIController();
                nicontroller.EventHandler += NIController_EventHandler;


                nvme = new NVMe();
                nvme.EventHandler += NVMe_EventHandler;


                // The registry GUID and the local version form the request. On success
                // server_get_reginfo replaces reg with the server's reply; on failure reg keeps
                // just these two values.
                reg.guid = registry.GetGUID();
                reg.version = this.version;

                server_get_reginfo(ref reg);

                //alarm
                List<AlarmInfo> server_alarms = server_download_alarms(reg);
                // Server limits overwrite entries by device_id. The defaults below are added only
                // when the dictionary is still empty, so a partial server list is not filled in.
                if (server_alarms != null) { foreach (AlarmInfo alarm in server_alarms) alarms[alarm.device_id] = alarm; }
                if (alarms.Count == 0)
                {
                    // Default limits. A device is re-checked after 600 monitor ticks. For CPU and
                    // VGA, a load or temperature of 90 or more is over the limit, and a counter of
                    // 10 queues a stat. For RAM and DISK, the load value 1 is compared with free
                    // gigabytes. DISK temperature starts counting at 60.
                    alarms.Add((int)DeviceEnum.CPU, new AlarmInfo { alarm_time = 600, alarm_load_value = 90, alarm_load_threshold = 10, alarm_temp_value = 90, alarm_temp_threshold = 10 });
                    alarms.Add((int)DeviceEnum.RAM, new AlarmInfo { alarm_time = 600, alarm_load_value = 1, alarm_load_threshold = 10, alarm_temp_value = 0, alarm_temp_threshold = 0 });
                    alarms.Add((int)DeviceEnum.DISK, new AlarmInfo { alarm_time = 600, alarm_load_value = 1, alarm_load_threshold = 1, alarm_temp_value = 60, alarm_temp_threshold = 10 });
                    alarms.Add((int)DeviceEnum.VGA, new AlarmInfo { alarm_time = 600, alarm_load_value = 90, alarm_load_threshold = 10, alarm_temp_value = 90, alarm_temp_threshold = 10 });
                }
                //monitor
                monitors.Add((int)DeviceEnum.CPU, new MonitorInfo { device_id = (int)DeviceEnum.CPU });
                monitors.Add((int)DeviceEnum.RAM, new MonitorInfo { device_id = (int)DeviceEnum.RAM });
                monitors.Add((int)DeviceEnum.DISK, new MonitorInfo { device_id = (int)DeviceEnum.DISK });
                monitors.Add((int)DeviceEnum.VGA, new MonitorInfo { device_id = (int)DeviceEnum.VGA });

                //Host
                List<PhysicalDiskInfo> physicaldisk_list = management.PhysicalDisk();
                Thread.Sleep(100);

                // Each inventory item goes to the server as its own message named by the action
                // string, 100 ms apart. A failed send only returns null, so startup carries on.
                server_socket("baseboard", management.BaseBoard());
                Thread.Sleep(100);

                server_socket("processor", management.Processor());
                Thread.Sleep(100);

                server_socket("physicaldisk", management.PhysicalDisk());
                Thread.Sleep(100);

                List<LogicalDiskInfo> logicaldisk_list = management.LogicalDisk();
                Thread.Sleep(100);
                server_socket("logicaldisk", logicaldisk_list);
                Thread.Sleep(100);

                server_socket("smart", management.ATAPISmart());
                Thread.Sleep(100);

                // The memory list is kept for pc.rams, which Monitor indexes by position when it
                // turns a RAM load into free gigabytes.
                List<PhysicalMemoryInfo> physicalmemory_list = management.PhysicalMemory();
                Thread.Sleep(100);
                server_socket("physicalmemory", physicalmemory_list);
                Thread.Sleep(100);

                server_socket("videocontroller", management.VideoController());
                Thread.Sleep(100);

                // The OS result is kept for pc.oper_system and for view.os below.
                OperatingSystemInfo operatingsystem = management.OperatingSystem();
                Thread.Sleep(100);
                server_socket("operatingsystem", operatingsystem);
                Thread.Sleep(100);

                server_socket("computerproduct", management.ComputerProduct());
                Thread.Sleep(100);

                server_socket("bios", management.BIOS());
                Thread.Sleep(100);

                // The adapter list is kept so that view.ips can list each adapter's IP.
                List<NICInfo> networkinterfacecontroller = nicontroller.NetworkInterfaceController();
                Thread.Sleep(100);
                server_socket("networkinterfacecontroller", networkinterfacecontroller);
                Thread.Sleep(100);

                server_socket("software", software.GetSoftware());
                Thread.Sleep(100);

                // pc gets only the lists gathered above; its pc_id stays unset until a
                // registration command assigns one.
                pc.phy_disklist = physicaldisk_list;
                pc.rams = physicalmemory_list;
                pc.oper_system = operatingsystem;

                // The event-log thread uploads once and ends. The timer, stats and PC info threads
                // loop until IsClose.
                new Thread(new ThreadStart(Thread_EventLog)).Start();
                Thread.Sleep(100);

                new Thread(new ThreadStart(Thread_Timer)).Start();
                Thread.Sleep(100);

                new Thread(new ThreadStart(Thread_Stats)).Start();
                Thread.Sleep(100);

                new Thread(new ThreadStart(Thread_Timer2)).Start();
                Thread.Sleep(100);

                // View fields come from reg; the installer and user fall back to registry values
                // when reg has no name for them.
                view.os = pc.oper_system.Caption;
                view.version = version;
                view.number = reg.company_number + reg.pc_number;
                view.installer = reg.installer_name ?? registry.GetUserName();
                view.user = reg.user_name ?? registry.GetEndUser();
                // Dealer name and service phone are fixed strings here and are not taken from reg.
                view.dealer_name = "創勁資訊";
                view.dealer_service_tel = "02-1234-5678";

                // Every adapter IP is shown in black.
                foreach (NICInfo nic in networkinterfacecontroller)
                    view.ips.Add(new TextInfo { text = nic.IP, color = "#000000" });
                // Disks are inserted at the front, so view.hdds holds them in reverse order of
                // physicaldisk_list. Each keeps its parsed DeviceId as index: "0" gives index 0
                // and label number 1, and an unparsable id gives 0.
                foreach (PhysicalDiskInfo phy_disk in physicaldisk_list)
                {
                    // TryParse leaves index at 0 on failure, so the label and NVMe path below
                    // still get a number.
                    int index; int.TryParse(phy_disk.DeviceId, out index);
                    view.hdds.Insert(0, new HDD { index = index, name = new TextInfo { text = string.Format("硬碟{0}", index + 1), color = "#000000" } });
                }

                // Monitoring starts last because Monitor reads view.hdds and pc.rams, which are
                // filled above.
                new Thread(new ThreadStart(Thread_Monitor)).Start();
                Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                // Threads already started keep running; the error goes to the Error file.
                Trace(new LogInfo { File = "Error", Category = "OnStart", Message = ex.Message ?? "" });
            }
        }

        protected override void OnStop()
        {
            Trace(new LogInfo { Module = "System", Category = "OnStop" });

            // The view is told to close before IsClose is set, while the socket helpers still
            // behave as normal.
            view_close();
            IsClose = true;
            // Closing the listener makes the pending Accept throw. LocalSocket catches that, then
            // sees IsClose and leaves its loop.
            host_socket?.Close();
            host_socket?.Dispose();
        }

        #region e
        /// <summary>
        /// Every helper message is logged under that helper's category and goes to the default Log
        /// file, because File is left null.
        /// </summary>
        private void Process_EventHandler(Object sender, EventInfo e) => Trace(new LogInfo { Category = "Process", Message = e.Message ?? "" });
        private void Registry_EventHandler(Object sender, EventInfo e) => Trace(new LogInfo { Category = "Registry", Message = e.Message ?? "" });
        private void Management_EventHandler(Object sender, EventInfo e) => Trace(new LogInfo { Category = "Management", Message = e.Message ?? "" });
        private void Hardware_EventHandler(Object sender, EventInfo e) => Trace(new LogInfo { Category = "Hardware", Message = e.Message ?? "" });
        private void Software_EventHandler(Object sender, EventInfo e) => Trace(new LogInfo { Category = "Software", Message = e.Message ?? "" });
        private void Eventlog_EventHandler(Object sender, EventInfo e) => Trace(new LogInfo { Category = "Eventlog", Message = e.Message ?? "" });
        private void NIController_EventHandler(Object sender, EventInfo e) => Trace(new LogInfo { Category = "NIController", Message = e.Message ?? "" });
        private void NVMe_EventHandler(Object sender, EventInfo e) => Trace(new LogInfo { Category = "NVMe", Message = e.Message ?? "" });
        #endregion

        /// <summary>
        /// Queues one log entry. It writes the message to the console, stamps the time of day and
        /// appends the entry under the list lock. Every exception is swallowed, so a logging
        /// failure never reaches the caller.
        /// </summary>
        private void Trace(LogInfo _info)
        {
            try
            {
                Console.WriteLine(_info.Message);
                // The stamp holds only the time of day, taken when the entry is queued. The date
                // comes from the file name that Thread_Log picks when it writes the entry.
                _info.Timestamp = DateTime.Now.ToString("HH:mm:ss.ffffff");
                lock (_logs) _logs.Add(_info);
            }
            catch { }
        }

        /// <summary>
        /// Sole consumer of the log queue. It keeps one open writer per File value for the current
        /// day, rolls all writers over when the day changes, and exits only after IsClose is set
        /// and the queue is empty.
        /// </summary>
        private void Thread_Log()
        {
            Trace(new LogInfo { Module = "Thread", Category = "Log", Message = "==> Thread Log" });

            // day and yyyyMMdd identify the current day's file set; they change only in the
            // rollover branch below.
            int day = DateTime.Now.Day;
            string yyyyMMdd = DateTime.Now.ToString("yyyyMMdd");
            // Open writers, one per File value such as Log, Error, Socket or Monitor. They stay
            // open across entries until rollover or exit.
            List<LogFile> log_list = new List<LogFile>();
            string log_dir = base_directory + @"Log\";

            while (true)
            {
                try
                {
                    // With nothing queued and no stop requested, the loop polls every 500 ms
                    // instead of spinning.
                    if (!IsClose && _logs.Count == 0)
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    // Day rollover: every writer is closed before the dates change, so the next
                    // entry for each File opens a new dated file. The current entry is still
                    // written after this branch.
                    if (day != DateTime.Now.Day)
                    {
                        //初始化每日條件值
                        //關閉所有的下游串流，目前只有開啟 File 而已
                        foreach (LogFile logfile in log_list) { logfile.Clear(); }
                        log_list.Clear();
                        //重新設定 Flag
                        day = DateTime.Now.Day;
                        yyyyMMdd = DateTime.Now.ToString("yyyyMMdd");

                        //刪除 1個月前的檔案
                        DateTime LastMonth = DateTime.Now.AddMonths(-1);
                        // Deletes files in the log folder created more than a month ago. This runs
                        // once per rollover, not on every write.
                        string[] files = Directory.GetFiles(log_dir);
                        foreach (var file in files)
                        {
                            FileInfo info = new FileInfo(file);
                            if (info.CreationTime < LastMonth)
                            {
                                info.Delete();
                            }
                        }
                    }
                    else if (IsClose && _logs.Count == 0)
                    {
                        //關閉所有的下游串流，目前只有開啟 File 而已
                        foreach (LogFile logfile in log_list) { logfile.Clear(); }
                        log_list.Clear();
                        break;
                    }

                    LogInfo log;
                    // The count check above guarantees an entry is present. Only this thread
                    // removes entries, apart from the clear in the catch below.
                    lock (_logs) { log = _logs[0]; _logs.RemoveAt(0); }
                    if (log == null) continue;

                    // An entry without File goes to the Log file; missing fields become empty
                    // columns.
                    string log_file = (log.File == null) ? "Log" : log.File;
                    string timestamp = (log.Timestamp == null) ? DateTime.Now.ToString("HH:mm:ss.ffffff") : log.Timestamp;
                    string module = (log.Module == null) ? "" : log.Module;
                    string category = (log.Category == null) ? "" : log.Category;
                    string option = (log.Option == null) ? "" : log.Option;
                    string message = (log.Message == null) ? "" : log.Message;

                    //在清單內找尋開啟的 File，如執行緒爆掉也會讓開過的檔案遺失，這邊是讓它能持續開啟同一個檔案
                    bool found = false;
                    // i starts at the writer count, so when no writer matches, the new writer
                    // appended below lands at index i. For example, with two writers open and no
                    // match, i stays 2 and the new writer becomes log_list[2].
                    int i = (log_list == null) ? 0 : log_list.Count;
                    for (int index = 0; index < i; index++)
                    {
                        if (log_list[index].File == log_file) { i = index; found = true; break; }
                    }

                    //組合庫路徑
                    string log_path = log_dir + log_file + yyyyMMdd + ".txt";
                    // The folder is created here, so the first write of a fresh install succeeds.
                    if (!Directory.Exists(log_dir)) { Directory.CreateDirectory(log_dir); }

                    //繪製 LOG
                    StringBuilder sb = new StringBuilder();

                    //在清單 LogFile 中找不到串流
                    if (!found)
                    {
                        //初始化 Head
                        if (!File.Exists(log_path))
                        {
                            // A header row is written only when the file is new. When the file
                            // already exists the builder stays empty, so a blank line is appended
                            // before the new entries.
                            sb.Append("#Timestamp".PadRight(20)); sb.Append('\t');
                            sb.Append("#Module".PadRight(20)); sb.Append('\t');
                            sb.Append("#Category".PadRight(20)); sb.Append('\t');
                            sb.Append("#Option".PadRight(20)); sb.Append('\t');
                            sb.Append("#Message");
                        }
                        //建立 Stream
                        StreamWriter stream = File.AppendText(log_path);
                        stream.WriteLine(sb.ToString()); sb.Clear();
                        log_list.Add(new LogFile { File = log_file, StreamWriter = stream });
                    }

                    //繪製訊息 sb.Append(string.Format("{0,-20}", 值));
                    sb.Append(timestamp.PadRight(20)); sb.Append('\t');
                    sb.Append(module.PadRight(20)); sb.Append('\t');
                    sb.Append(category.PadRight(20)); sb.Append('\t');
                    sb.Append(option.PadRight(20)); sb.Append('\t');
                    sb.Append(message);

                    //寫入 LOG
                    log_list[i].StreamWriter.WriteLine(sb.ToString()); sb.Clear();
                    // Each entry is flushed at once, so the file is current even if the process
                    // ends without closing the writers.
                    log_list[i].StreamWriter.Flush();
                }
                catch
                {
                    // When the queue holds more than 128 entries after a failure, all pending
                    // entries are dropped; smaller backlogs are kept for the next pass.
                    if (_logs.Count > 128) lock (_logs) _logs.Clear();
                }
            }
        }

        /// <summary>
        /// Refreshes registration and alarm limits about every three hours, and after a failed
        /// server call retries after about three minutes. It can also ask the local service to
        /// delete or update this service.
        /// </summary>
        private void Thread_Timer()
        {
            // i starts equal to second. The first pass raises it to 10801 and skips, and the
            // second pass, about one second after start, runs the refresh. After that a refresh
            // needs 10801 skipped passes of one second each.
            int second = 10800;
            int i = second;

            while (!IsClose)
            {
                try
                {
                    // continue still runs the finally sleep, but it skips the end trace below, so
                    // only passes that reach the work log it.
                    if (i <= second) { i++; continue; }
                    i = 0;

                    Trace(new LogInfo { Module = "Thread", Category = "Timer", Message = "==================== Thread Timer Start ====================" });
                    // true means the server did not answer, which is the convention for all the
                    // server_ helpers that return bool.
                    bool BreakFlag = server_get_reginfo(ref reg);
                    view.is_connected = !(BreakFlag);
                    // Setting i to 10620 leaves 181 one-second passes before the next try, which
                    // is roughly three minutes.
                    if (BreakFlag) { i = second - 180; continue; }

                    // Status 2 from the server asks the local service to delete this one; a
                    // non-empty version that differs from the local one asks it to update.
                    if (reg.pc_status == 2) svc_delete();
                    if (reg.version != "" && reg.version != version) svc_update();

                    List<AlarmInfo> server_alarms = server_download_alarms(reg);
                    // As at startup, server entries overwrite by device_id and devices missing
                    // from the list keep their current limits.
                    if (server_alarms != null) { foreach (AlarmInfo alarm in server_alarms) alarms[alarm.device_id] = alarm; }
                }
                catch (Exception ex)
                {
                    Trace(new LogInfo { Module = "Thread", Category = "Timer", Message = "========== Exception Start ==========" });
                    Trace(new LogInfo { Module = "Thread", Category = "Timer", Message = "==> " + ex.Message });
                    Trace(new LogInfo { Module = "Thread", Category = "Timer", Message = "========== Exception End ==========" });
                }
                finally
                {
                    Thread.Sleep(1000);
                }

                Trace(new LogInfo { Module = "Thread", Category = "Timer", Message = "==================== Thread Timer End ====================" });
            }
        }

        /// <summary>
        /// Uploads pc about every three hours. Because i starts at 0, the first upload happens only
        /// after 10801 one-second passes, not at startup.
        /// </summary>
        private void Thread_Timer2()
        {
            Trace(new LogInfo { Module = "Thread", Category = "Timer", Message = "Run" });

            int second = 10800;
            try
            {
                int i = 0;
                while (!IsClose)
                {
                    try
                    {
                        if (i <= second) { i++; continue; }
                        i = 0;
                        // Nothing is sent until a register, unregister or owreg command has set
                        // pc.pc_id.
                        if (pc.pc_id != null) server_upload_pcinfo(pc);
                    }
                    catch (Exception ex)
                    {
                        Trace(new LogInfo { File = "Error", Module = "Thread", Category = "Timer2", Option = "PCInfo", Message = ex.Message ?? "" });
                    }
                    finally
                    {
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Thread", Category = "Timer2", Message = ex.Message ?? "" });
            }
            finally
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Runs Monitor for every device on the first pass, and after that only for devices whose
        /// tick counter has passed their alarm_time. The view is pushed only on the first pass or
        /// when some device reports a value over its limit.
        /// </summary>
        private void Thread_Monitor()
        {
            Trace(new LogInfo { Module = "Thread", Category = "Monitor", Message = "==> Thread Monitor" });

            // On the first pass every device is measured and the view is pushed even when no
            // device is over its limit, so the view starts out filled.
            bool monitor_once = false;
            while (!IsClose)
            {
                try
                {
                    bool flag = false;
                    foreach (MonitorInfo monitor in monitors.Values)
                    {
                        // Throws when a monitored device has no alarm entry; the catch then ends
                        // the whole pass.
                        AlarmInfo alarm = alarms[monitor.device_id];

                        //監測時間
                        if (monitor_once && monitor.monitor_time <= alarm.alarm_time) monitor.monitor_time++;
                        else
                        {
                            monitor.monitor_time = 0;
                            bool result = Monitor(monitor);
                            // flag records whether any device this pass was over a limit; a device
                            // with no alarm does not clear it.
                            if (result) flag = result;
                        }
                    }

                    //監測畫面有變更
                    if (flag || !monitor_once) view_viewinfo(view);
                    monitor_once = true;
                }
                catch (Exception ex)
                {
                    Trace(new LogInfo { Module = "Thread", Category = "Monitor", Message = "========== Exception Start ==========" });
                    Trace(new LogInfo { Module = "Thread", Category = "Monitor", Message = "==> " + ex.Message });
                    Trace(new LogInfo { Module = "Thread", Category = "Monitor", Message = "========== Exception End ==========" });
                }
                finally
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Every second, once reg has a pc_id, it drains both stats queues and uploads each entry
        /// stamped with that pc_id; error entries go out before the regular stats.
        /// </summary>
        private void Thread_Stats()
        {
            Trace(new LogInfo { Module = "Thread", Category = "Stats", Message = "Run" });

            while (!IsClose)
            {
                try
                {
                    // Without a pc_id nothing is sent, and the queued entries wait; continue still
                    // runs the finally sleep.
                    if (reg.pc_id == null) { continue; }
                    // The lists are copied and cleared first, so entries queued during the uploads
                    // wait for the next pass.
                    MonitorStats[] monitor_error_list = monitor_error.ToArray(); monitor_error.Clear();
                    foreach (MonitorStats monitor_stats in monitor_error_list)
                    {
                        monitor_stats.pc_id = reg.pc_id;
                        server_upload_monitorerror(monitor_stats);
                    }
                    if (monitor_statss.Count == 0) { continue; }
                    MonitorStats[] monitor_stats_list = monitor_statss.ToArray(); monitor_statss.Clear();
                    foreach (MonitorStats monitor_stats in monitor_stats_list)
                    {
                        monitor_stats.pc_id = reg.pc_id;
                        server_upload_monitorstats(monitor_stats);
                    }
                }
                catch (Exception ex)
                {
                    Trace(new LogInfo { File = "Error", Module = "Thread", Category = "Stats", Message = ex.Message ?? "" });
                }
                finally
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Sends the event-log entries recorded since the date stored in the registry, once per
        /// start. The return statements inside the try skip the final SetLastDate, so the stored
        /// date changes only after a non-empty list reached the server.
        /// </summary>
        private void Thread_EventLog()
        {
            try
            {
                try
                {
                    long last_date = registry.GetLastDate();
                    Trace(new LogInfo { Module = "Thread", Category = "EventLog", Message = "==================== Thread EventLog Start ====================" });
                    List<EventLogInfo> eventlog_list = eventlog.EventLog(last_date);
                    // An empty list leaves the stored date as it is.
                    if (eventlog_list.Count == 0) return;
                    // the last date moves on only once the server has the entries
                    if (server_socket("eventlog", eventlog_list) == null) return;
                }
                catch (Exception ex)
                {
                    Trace(new LogInfo { Module = "Thread", Category = "EventLog", Message = "========== Exception Start ==========" });
                    Trace(new LogInfo { Module = "Thread", Category = "EventLog", Message = "==> " + ex.Message });
                    Trace(new LogInfo { Module = "Thread", Category = "EventLog", Message = "========== Exception End ==========" });
                    return;
                }
            }
            finally
            {
                // The end trace runs on every path, including the early returns and the exception.
                Trace(new LogInfo { Module = "Thread", Category = "EventLog", Message = "==================== Thread EventLog End ====================" });
            }

            // Reached only after the server replied to the eventlog message.
            registry.SetLastDate(null);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Every reason is logged, and only the four below send an action to the server.
            Trace(new LogInfo { Module = "OnSession", Category = "Change", Message = string.Format("Reason: {0}", changeDescription.Reason) });

            session_change_reason = changeDescription.Reason;
            // A local logon and a remote connect both send action 3, and a logoff and a remote
            // disconnect both send action 4. Each carries the local time as yyyy-MM-dd HH:mm:ss.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon) server_upload_action(new EventLogInfo { action_id = 3, action_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            if (changeDescription.Reason == SessionChangeReason.SessionLogoff) server_upload_action(new EventLogInfo { action_id = 4, action_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });

            if (changeDescription.Reason == SessionChangeReason.RemoteConnect) server_upload_action(new EventLogInfo { action_id = 3, action_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            if (changeDescription.Reason == SessionChangeReason.RemoteDisconnect) server_upload_action(new EventLogInfo { action_id = 4, action_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        }

        /// <summary>
        /// One request and reply over a new TCP connection. It sends the whole string as UTF-8,
        /// reads until the peer closes, and returns the decoded reply. Any failure, including a
        /// 5-second send or receive timeout, is logged and returns null, which every caller treats
        /// as "no answer".
        /// </summary>
        private string Socket(string _ip, int _port, string _action)
        {
            string result = null;
            Socket _Socket = null;

            IPAddress _IPAddress;
            IPAddress.TryParse(_ip, out _IPAddress);

            EndPoint _EndPoint = new IPEndPoint(_IPAddress, _port);
            _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Both timeouts are 5000 ms. A reply chunk that does not arrive within that time
            // raises an exception and the call returns null.
            _Socket.SendTimeout = 5000;
            _Socket.ReceiveTimeout = 5000;
            try
            {
                _Socket.Connect(_EndPoint);
                Trace(new LogInfo { File = "Socket", Module = "Socket", Category = "Connect" });

                Byte[] data = encoding.GetBytes(_action);
                _Socket.Send(data, SocketFlags.None);
                Trace(new LogInfo { File = "Socket", Module = "Socket", Category = "Send", Message = _action ?? "" });

                // the peer closes the connection after its reply, which may come in several parts
                data = new Byte[_Socket.ReceiveBufferSize];
                MemoryStream reply = new MemoryStream();
                // The chunks are joined before decoding, so a multi-byte UTF-8 character split
                // across two reads still decodes correctly.
                for (int receiveNumber; (receiveNumber = _Socket.Receive(data, SocketFlags.None)) > 0;) reply.Write(data, 0, receiveNumber);
                result = encoding.GetString(reply.ToArray());
                Trace(new LogInfo { File = "Socket", Module = "Socket", Category = "Receive", Message = result ?? "" });
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "Socket", Function = "Socket", Message = ex.Message ?? "" });
            }
            finally
            {
                _Socket?.Close();
                _Socket?.Dispose();
            }

            return result;
        }
        /// <summary>
        /// The local service and the view process are both reached on the loopback address; only
        /// the port differs.
        /// </summary>
        private string SvcSocket(int _port, string _action) => Socket("127.0.0.1", _port, _action);
        private string ViewSocket(int _port, string _action) => Socket("127.0.0.1", _port, _action);

        /// <summary>
        /// Accepts local clients one at a time and handles each one on this same thread before
        /// accepting the next, so a slow command delays every other local request.
        /// </summary>
        private void LocalSocket()
        {
            EndPoint _EndPoint = new IPEndPoint(IPAddress.Loopback, host_port);

            host_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                host_socket.Bind(_EndPoint);
                // A backlog of 10 lets up to ten connections wait while one is being handled.
                host_socket.Listen(10);
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Local", Category = "Socket", Function = "LocalSocket", Message = ex.Message ?? "" });
                // If the bind fails the listener never starts, and the rest of the service runs
                // without local commands.
                return;
            }

            while (!IsClose)
            {
                try
                {
                    Socket _Socket = host_socket.Accept();
                    LocalHandle(ref _Socket);
                }
                catch (Exception ex)
                {
                    Trace(new LogInfo { File = "Error", Module = "Local", Category = "Socket", Function = "LocalSocket", Message = ex.Message ?? "" });
                }
                finally
                {
                    // The 100 ms pause follows every connection and every accept failure,
                    // including the one caused by OnStop closing the listener.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Reads one JSON command and dispatches on its lowercased action. The command's result
        /// field is replaced with the reply payload, and the whole TransferInfo is sent back.
        /// Unknown actions are echoed back unchanged.
        /// </summary>
        private void LocalHandle(ref Socket _socket)
        {
            try
            {
                Byte[] data = new Byte[_socket.ReceiveBufferSize];
                // A single Receive is read, so the whole command has to arrive in the first read
                // and fit in the receive buffer.
                int receiveNumber = _socket.Receive(data, SocketFlags.None);
                string receiveString = encoding.GetString(data, 0, receiveNumber);

                TransferInfo ti_info = JsonConvert.DeserializeObject<TransferInfo>(receiveString);
                // A body that deserializes to null gets no reply; finally still closes the socket.
                if (ti_info == null) return;

                Trace(new LogInfo { File = "Socket", Module = "LocalHandle", Category = "Receive", Option = ti_info.action.ToLower() ?? "", Message = receiveString ?? "" });

                switch (ti_info.action.ToLower())
                {
                    case "initial":
                        {
                            // Reports the registry GUID taken at startup and the local version.
                            PCAsstInfo pca = new PCAsstInfo
                            {
                                serial_number = reg.guid,
                                version = version
                            };
                            ti_info.result = JsonConvert.SerializeObject(pca);
                            break;
                        }
                    case "eqpt":
                        {
                            // When the server does not answer, the list is null and the reply's
                            // result is the JSON text null.
                            List<EqptInfo> eqpt_list = server_download_eqptlist();
                            ti_info.result = JsonConvert.SerializeObject(eqpt_list);
                            break;
                        }
                    case "register":
                        {
                            // The client's record replaces reg before the server call. If the
                            // server does not answer, reg keeps the client's values, because
                            // server_register ignores the failure here.
                            reg = JsonConvert.DeserializeObject<RegInfo>(ti_info.result);
                            reg.overwrite = false;
                            server_register(ref reg);

                            view.number = reg.serial_number;
                            view.installer = reg.installer_name;
                            view.user = reg.user_name;

                            ti_info.result = JsonConvert.SerializeObject(reg);
                            // pc takes the pc_id returned by the server, and the inventory is
                            // uploaded immediately instead of waiting for Thread_Timer2.
                            pc.pc_id = reg.pc_id;
                            if (pc.pc_id != null) server_upload_pcinfo(pc);
                            break;
                        }
                    case "unregister":
                        {
                            // server_unregister sends its action while reg holds the client's
                            // pc_id, because server_socket reads that field.
                            reg = JsonConvert.DeserializeObject<RegInfo>(ti_info.result);
                            reg.overwrite = false;
                            server_unregister(ref reg);

                            view.number = reg.serial_number;
                            view.installer = reg.installer_name;
                            view.user = reg.user_name;

                            ti_info.result = JsonConvert.SerializeObject(reg);
                            pc.pc_id = reg.pc_id;
                            break;
                        }
                    case "owreg":
                        {
                            reg = JsonConvert.DeserializeObject<RegInfo>(ti_info.result);
                            // Same flow as register, but overwrite is true and the request goes
                            // out under the owreg action.
                            reg.overwrite = true;
                            server_owreg(ref reg);

                            view.number = reg.serial_number;
                            view.installer = reg.installer_name;
                            view.user = reg.user_name;

                            ti_info.result = JsonConvert.SerializeObject(reg);
                            pc.pc_id = reg.pc_id;
                            if (pc.pc_id != null) server_upload_pcinfo(pc);
                            break;
                        }
                    case "reginfo":
                        {
                            // These two commands only push the current state to the view process;
                            // the reply to the caller is always "1".
                            ti_info.result = "1";
                            view_reginfo(reg);
                            break;
                        }
                    case "viewinfo":
                        {
                            ti_info.result = "1";
                            view_viewinfo(view);
                            break;
                        }
                }

                string transfer = JsonConvert.SerializeObject(ti_info);
                Trace(new LogInfo { File = "Socket", Module = "LocalHandle", Category = "Send", Option = ti_info.action.ToLower() ?? "", Message = ti_info.result ?? "" });
                data = encoding.GetBytes(transfer);
                _socket?.Send(data, SocketFlags.None);

                // Shutdown tells the client the reply is complete before the socket is closed in
                // finally.
                _socket?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Local", Category = "Socket", Function = "LocalHandle", Message = ex.Message ?? "" });
            }
            finally
            {
                _socket?.Close();
                _socket?.Dispose();
            }
        }

        /// <summary>
        /// Resolves the URL's host and returns its first IPv4 address as text. When there is no
        /// IPv4 address, ToString on the null result throws, and the caller's catch logs it.
        /// </summary>
        private string url_to_ip(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string host = Array.Find(Dns.GetHostAddresses(uri.Host), a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
                return host;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends one message to the server and parses its reply. obj is serialized first and then
        /// placed as a string inside TransferInfo.result, so the payload is JSON nested in JSON; a
        /// missing obj gives the text null. The pc_id comes from the reg field, not from obj.
        /// </summary>
        private TransferInfo server_socket(string action, object obj = null)
        {
            try
            {
                string result = JsonConvert.SerializeObject(obj);

                string transfer = JsonConvert.SerializeObject(new TransferInfo
                {
                    pc_id = reg.pc_id,
                    action = action,
                    result = result
                });

                string response = Socket(url_to_ip(server_url), server_port, transfer);
                // null covers both an unreachable server and one that closed without replying.
                if (response == null) return null;

                TransferInfo ti_info = JsonConvert.DeserializeObject<TransferInfo>(response);
                return ti_info;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "Server", Option = action ?? "", Function = "server_socket", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return null;
        }

        /// <summary>
        /// Returns the server's equipment list, or null when the server does not answer or the
        /// reply cannot be parsed.
        /// </summary>
        private List<EqptInfo> server_download_eqptlist()
        {
            try
            {
                TransferInfo ti_info = server_socket("eqpt");
                if (ti_info == null) return null;

                List<EqptInfo> type_list = JsonConvert.DeserializeObject<List<EqptInfo>>(ti_info.result);

                return type_list;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "Eqpt", Function = "server_get_eqptlist", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return null;
        }

        /// <summary>
        /// Returns true on failure and false on success. _reg is passed as ref reg, so the reply is
        /// written straight into the field, and the action upload below already carries the new
        /// pc_id.
        /// </summary>
        private bool server_register(ref RegInfo _reg)
        {
            try
            {
                TransferInfo ti_info = server_socket("register", _reg);
                if (ti_info == null) return true;

                _reg = JsonConvert.DeserializeObject<RegInfo>(ti_info.result);

                server_upload_action(new EventLogInfo { action_id = 5, action_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                // The registration is saved to the registry only after the server confirmed it.
                registry.RegData(_reg.guid, _reg.dealer_name, _reg.dealer_service_tel, _reg.company_number, _reg.pc_number, _reg.user_name, _reg.installer_name);

                return false;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "Register", Function = "server_register", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return true;
        }

        private bool server_unregister(ref RegInfo _reg)
        {
            try
            {
                // The unregister action is reported before the request, while reg still holds the
                // pc_id being removed.
                server_upload_action(new EventLogInfo { action_id = 6, action_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                TransferInfo ti_info = server_socket("unregister", _reg);
                if (ti_info == null) return true;

                _reg = JsonConvert.DeserializeObject<RegInfo>(ti_info.result);

                // Local registration data is cleared only when the server answered.
                registry.Clear();

                return false;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "UnRegister", Function = "server_unregister", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return true;
        }

        /// <summary>
        /// Same as server_register apart from the action name: it reports action 5 and saves the
        /// returned registration to the registry.
        /// </summary>
        private bool server_owreg(ref RegInfo _reg)
        {
            try
            {
                TransferInfo ti_info = server_socket("owreg", _reg);
                if (ti_info == null) return true;

                _reg = JsonConvert.DeserializeObject<RegInfo>(ti_info.result);

                server_upload_action(new EventLogInfo { action_id = 5, action_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                registry.RegData(_reg.guid, _reg.dealer_name, _reg.dealer_service_tel, _reg.company_number, _reg.pc_number, _reg.user_name, _reg.installer_name);

                return false;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "OWReg", Function = "server_owreg", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return true;
        }

        /// <summary>
        /// The server's reply replaces the whole object, so the GUID and version set before the
        /// call remain only if the reply includes them. Returns true when nothing usable came back.
        /// </summary>
        private bool server_get_reginfo(ref RegInfo _reg)
        {
            try
            {
                TransferInfo ti_info = server_socket("reginfo", _reg);
                if (ti_info == null) return true;

                _reg = JsonConvert.DeserializeObject<RegInfo>(ti_info.result);

                return false;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "RegInfo", Function = "server_get_reginfo", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return true;
        }

        private object server_upload_pcinfo(PCInfo _pc) => server_socket("pcinfo", _pc);

        /// <summary>
        /// Returns the server's limits for the registration in _reg, or null when there is no reply
        /// or it cannot be parsed; callers then keep their current limits.
        /// </summary>
        private List<AlarmInfo> server_download_alarms(RegInfo _reg)
        {
            try
            {
                TransferInfo ti_info = server_socket("alarm", _reg);
                if (ti_info == null) return null;

                List<AlarmInfo> list = JsonConvert.DeserializeObject<List<AlarmInfo>>(ti_info.result);
                return list;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "Alarm", Function = "server_get_alarminfo", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return null;
        }

        /// <summary>
        /// These pass the server reply through without reading it, so callers cannot tell whether
        /// the upload succeeded.
        /// </summary>
        private object server_upload_action(EventLogInfo obj) => server_socket("action", obj);
        private object server_upload_monitorstats(MonitorStats obj) => server_socket("monitor", obj);
        private object server_upload_monitorerror(MonitorStats obj) => server_socket("error", obj);

        /// <summary>
        /// Sends an action to the local service on msv_port with a fixed result string. Returns
        /// true when no reply came back.
        /// </summary>
        private bool svc_socket(string action, string result = "CPAIPCAsstSvc")
        {
            try
            {
                string transfer = JsonConvert.SerializeObject(new TransferInfo
                {
                    action = action,
                    result = result
                });

                string response = SvcSocket(msv_port, transfer);
                if (response == null) return true;

                return false;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "Svc", Option = action ?? "", Function = "svc_socket", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return true;
        }

        private bool svc_update() => svc_socket("update");
        private bool svc_delete() => svc_socket("delete");

        /// <summary>
        /// Pushes an action and an optional serialized object to the view process. Returns true
        /// when the view did not reply, which also happens when the view is not running.
        /// </summary>
        private bool view_socket(string action, object obj = null)
        {
            try
            {
                string result = JsonConvert.SerializeObject(obj);

                string transfer = JsonConvert.SerializeObject(new TransferInfo
                {
                    action = action,
                    result = result
                });

                string response = ViewSocket(view_port, transfer);
                if (response == null) return true;

                return false;
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Error", Module = "Socket", Category = "View", Option = action ?? "", Function = "view_socket", Message = ex.Message ?? "" });
            }
            finally { Thread.Sleep(100); }

            return true;
        }

        private bool view_reginfo(RegInfo obj) => view_socket("reginfo", obj);
        private bool view_viewinfo(ViewInfo obj) => view_socket("viewinfo", obj);
        private bool view_close() => view_socket("close");


        /// <summary>
        /// Reads one device type, updates its load, temperature and health stats, queues entries
        /// for Thread_Stats, and rewrites the matching view labels. Returns true when any reading
        /// was over its limit. Exceptions are logged to the Monitor file and leave the result as
        /// computed so far.
        /// </summary>
        private bool Monitor(MonitorInfo monitor)
        {
            bool flag = false;
            AlarmInfo alarm = alarms[monitor.device_id];
            DeviceEnum enum_id = (DeviceEnum)monitor.device_id;
            string device_id = enum_id.ToString();
            try
            {
                Trace(new LogInfo { File = "Monitor", Message = "==================== Monitor(" + device_id + "): Start ====================" });
                switch (enum_id)
                {
                    case DeviceEnum.CPU:
                        {
                            HardwareMonitorInfo hmi = hardware.CPU();
                            bool flag_load = false;
                            bool flag_temp = false;
                            int index = 0;
                            Trace(new LogInfo { File ="Monitor", Message = string.Format("========== DeviceEnum:{0}({1}) Start ==========", device_id, index) });
                            Trace(new LogInfo { File = "Monitor", Message = "==> Name: " + hmi.Name });
                            Trace(new LogInfo { File = "Monitor", Message = string.Format("==> Load: {0}", hmi.Load) });
                            Trace(new LogInfo { File = "Monitor", Message = string.Format("==> Temp: {0}", hmi.Temp) });
                            Trace(new LogInfo { File = "Monitor", Message = string.Format("========== DeviceEnum:{0}({1}) End ==========", device_id, index) });

                            // device_number is called before loads and temps are indexed, with one
                            // CPU reading at index 0.
                            monitor.device_number(1);

                            // A reading at or above the limit goes through val, anything lower
                            // through initial. With the default limit of 90, a load of 95 counts
                            // and a load of 40 resets.
                            flag_load = (hmi.Load >= alarm.alarm_load_value);
                            if (flag_load) monitor.loads[index].val(hmi.Load); else monitor.loads[index].initial();

                            flag_temp = (hmi.Temp >= alarm.alarm_temp_value);
                            if (flag_temp) monitor.temps[index].val(hmi.Temp); else monitor.temps[index].initial();

                            // While a counter stays at or above the threshold, the same stats
                            // entry is queued again on every measured pass.
                            if (monitor.loads[index].count >= alarm.alarm_load_threshold) monitor_statss.Add(monitor.loads[index]);
                            if (monitor.temps[index].count >= alarm.alarm_temp_threshold) monitor_statss.Add(monitor.temps[index]);

                            // An entry at count 0 with its flag unset is queued to the error list,
                            // and setting the flag stops it being queued again on later passes.
                            if (monitor.loads[index].count == 0 && !monitor.loads[index].flag)
                            {
                                monitor_error.Add(monitor.loads[index]);
                                monitor.loads[index].flag = true;
                            }
                            if (monitor.temps[index].count == 0 && !monitor.temps[index].flag)
                            {
                                monitor_error.Add(monitor.temps[index]);
                                monitor.temps[index].flag = true;
                            }

                            index++;

                            // The label includes the load rounded to whole percent, so 95.4 shows
                            // as 95; red marks over the limit and blue marks normal.
                            if (flag_load) view.cpu_load = new TextInfo { text = "過高(" + hmi.Load.ToString("f0") + "%)", color = "#ff0000" };
                            else view.cpu_load = new TextInfo { text = "正常(" + hmi.Load.ToString("f0") + "%)", color = "#0000ff" };
                            if (flag_temp) view.cpu_temp = new TextInfo { text = "過高", color = "#ff0000" };
                            else view.cpu_temp = new TextInfo { text = "正常", color = "#0000ff" };

                            if (!flag) flag = (flag_load | flag_temp);
                            break;
                        }
                    case DeviceEnum.RAM:
                        {
                            List<HardwareMonitorInfo> hmi_list = hardware.RAM();
                            bool flag_load = false;
                            int index = 0;
                            // Each memory reading is paired by position with pc.rams from startup,
                            // so both lists must list the modules in the same order.
                            foreach (HardwareMonitorInfo hmi in hmi_list)
                            {
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("========== DeviceEnum:{0}({1}) Start ==========", device_id, index) });
                                Trace(new LogInfo { File = "Monitor", Message = "==> Name: " + hmi.Name });
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("==> Load: {0}", hmi.Load) });
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("========== DeviceEnum:{0}({1}) End ==========", device_id, index) });

                                monitor.device_number(1);

                                // Integer division truncates: 17179869184 bytes gives 16, and a
                                // module below 1 GiB gives 0. The multiplier is 1073741824, which
                                // still fits in an int.
                                ulong capacity_gb = pc.rams[index].Capacity / (1024 * 1024 * 1024);
                                float free_gb = (1 - (hmi.Load / 100)) * capacity_gb;
                                // Here the limit is a free-space floor in GB, so the value is at
                                // or below the limit rather than at or above it. The default limit
                                // is 1.
                                flag_load = (free_gb <= alarm.alarm_load_value);
                                if (flag_load) monitor.loads[index].val(hmi.Load); else monitor.loads[index].initial();
                                if (monitor.loads[index].count >= alarm.alarm_load_threshold) monitor_statss.Add(monitor.loads[index]);

                                if (monitor.loads[index].count == 0 && !monitor.loads[index].flag)
                                {
                                    monitor_error.Add(monitor.loads[index]);
                                    monitor.loads[index].flag = true;
                                }

                                index++;

                                // Because flag_load is reassigned for each module, the view label
                                // follows the last module read, while the returned flag records
                                // any module over the limit.
                                if (!flag) flag = flag_load;
                            }

                            if (flag_load) view.ram_load = new TextInfo { text = "過高", color = "#ff0000" };
                            else view.ram_load = new TextInfo { text = "正常", color = "#0000ff" };
                            break;
                        }
                    case DeviceEnum.DISK:
                        {
                            // Disks are matched to view.hdds and the load and temperature stats by
                            // position, so the helper's disk order must match the reversed list
                            // built at startup.
                            List<HardwareMonitorInfo> hmi_list = hardware.HDD();
                            bool flag_load = false;
                            bool flag_temp = false;
                            int index = 0;
                            foreach (HardwareMonitorInfo hmi in hmi_list)
                            {
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("========== DeviceEnum:{0}({1}) Start ==========", device_id, index) });
                                Trace(new LogInfo { File = "Monitor", Message = "==> Name: " + hmi.Name });
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("==> Load: {0}", hmi.Load) });
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("==> Temp: {0}", hmi.Temp) });
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("========== DeviceEnum:{0}({1}) End ==========", device_id, index) });

                                // Free-space lines are rebuilt on every measurement from the
                                // logical disks that Associators returns for this position.
                                view.hdds[index].space.Clear();
                                List<LogicalDiskInfo> logicaldisk_list = management.Associators(index);
                                flag_load = false;
                                foreach (LogicalDiskInfo logicaldisk in logicaldisk_list)
                                {
                                    monitor.device_number(index + 1);

                                    string drive = logicaldisk.DeviceID;
                                    // The value is cast to float before dividing, so 536870912000
                                    // bytes gives 500 and 858993459 gives 0.8, which is below the
                                    // default 1 GB limit.
                                    float sum_gb = (float)logicaldisk.Size / (1024 * 1024 * 1024);
                                    float free_gb = (float)logicaldisk.FreeSpace / (1024 * 1024 * 1024);
                                    view.hdds[index].space.Add(new TextInfo { text = drive + "槽 可用空間" + free_gb.ToString("0") + "GB (總容量" + sum_gb.ToString("0") + "GB)", color = "#000000" });
                                    // one low partition is enough; a later one with room does not reset the count
                                    if (free_gb <= alarm.alarm_load_value) { flag_load = true; monitor.loads[index].val(free_gb); }
                                }
                                // The load counter resets only when no partition of this disk was
                                // low.
                                if (!flag_load) monitor.loads[index].initial();

                                flag_temp = (hmi.Temp >= alarm.alarm_temp_value);
                                if (flag_temp) monitor.temps[index].val(hmi.Temp); else monitor.temps[index].initial();

                                // Unlike temperature, the disk load stat is queued only while its
                                // flag is unset, and it is then flagged, so it is sent at most
                                // once until something clears the flag.
                                if (monitor.loads[index].count >= alarm.alarm_load_threshold && !monitor.loads[index].flag)
                                {
                                    monitor_statss.Add(monitor.loads[index]);
                                    monitor.loads[index].flag = true;
                                }
                                if (monitor.temps[index].count >= alarm.alarm_temp_threshold) monitor_statss.Add(monitor.temps[index]);

                                if (monitor.loads[index].count == 0 && !monitor.loads[index].flag)
                                {
                                    monitor_error.Add(monitor.loads[index]);
                                    monitor.loads[index].flag = true;
                                }
                                if (monitor.temps[index].count == 0 && !monitor.temps[index].flag)
                                {
                                    monitor_error.Add(monitor.temps[index]);
                                    monitor.temps[index].flag = true;
                                }

                                // The disk temperature label is set for every disk, red when over
                                // the limit and blue otherwise.
                                if (flag_temp) view.hdds[index].temp = new TextInfo { text = "過高", color = "#ff0000" };
                                else view.hdds[index].temp = new TextInfo { text = "正常", color = "#0000ff" };

                                if (!flag) flag = (flag_load | flag_temp);
                                index++;
                            }

                            // Health is checked for every entry in the SMART list, and
                            // device_number is sized to that count before healths[i] is indexed.
                            List<HDDInfo> smart_list = management.ATAPISmart();
                            int smart_count = smart_list.Count;
                            monitor.device_number(smart_count);
                            for (int i = 0; i < smart_count; i++)
                            {
                                HDDInfo smartInfo = smart_list[i];
                                bool flag_health = false;
                                // An entry with no ATA attributes is queried as NVMe through a
                                // physical drive path built from the view entry's index. For
                                // example, index 1 gives \\.\PhysicalDrive1.
                                if (smartInfo.Count == 0)
                                {
                                    NVMe.NVME_HEALTH_INFO_LOG? nvme_health_info_log = nvme.NVmeQuery(string.Format(@"\\.\PhysicalDrive{0}", view.hdds[i].index));
                                    // Drives that answer neither way are labeled as unsupported in
                                    // grey and skip the stats below.
                                    if (!nvme_health_info_log.HasValue)
                                    {
                                        view.hdds[i].health = new TextInfo { text = "不支援", color = "#999999" };
                                        continue;
                                    };

                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("========== SMART({0}) Start ==========", i) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> Temperature: " + BitConverter.ToString(nvme_health_info_log?.Temperature) });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("==> AvailableSpare: {0}", nvme_health_info_log?.AvailableSpare) });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("==> AvailableSpareThreshold: {0}", nvme_health_info_log?.AvailableSpareThreshold) });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("==> PercentageUsed: {0}", nvme_health_info_log?.PercentageUsed) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> Reserved0: " + BitConverter.ToString(nvme_health_info_log?.Reserved0) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> DataUnitRead: " + BitConverter.ToString(nvme_health_info_log?.DataUnitRead) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> DataUnitWritten: " + BitConverter.ToString(nvme_health_info_log?.DataUnitWritten) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> HostReadCommands: " + BitConverter.ToString(nvme_health_info_log?.HostReadCommands) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> HostWrittenCommands: " + BitConverter.ToString(nvme_health_info_log?.HostWrittenCommands) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> ControllerBusyTime: " + BitConverter.ToString(nvme_health_info_log?.ControllerBusyTime) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> PowerCycle: " + BitConverter.ToString(nvme_health_info_log?.PowerCycle) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> PowerOnHours: " + BitConverter.ToString(nvme_health_info_log?.PowerOnHours) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> UnsafeShutdowns: " + BitConverter.ToString(nvme_health_info_log?.UnsafeShutdowns) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> MediaErrors: " + BitConverter.ToString(nvme_health_info_log?.MediaErrors) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> ErrorInfoLogEntryCount: " + BitConverter.ToString(nvme_health_info_log?.ErrorInfoLogEntryCount) });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("========== SMART({0}) End ==========", i) });

                                    // On this path only a Bad status flags the drive; the logged
                                    // NVMe values do not affect the result.
                                    if (smartInfo.Status == "Bad") flag_health = true;

                                    // A flagged drive queues its health entry on every measured
                                    // pass; a healthy one resets through initial.
                                    if (flag_health)
                                    {
                                        monitor_statss.Add(monitor.healths[i]);
                                        monitor.healths[i].flag = true;
                                    }
                                    else monitor.healths[i].initial();

                                    // The percentage shown is 100 minus PercentageUsed, so a drive
                                    // reporting 3 shows 97.
                                    int? health = 100 - nvme_health_info_log?.PercentageUsed;
                                    if (flag_health) view.hdds[i].health = new TextInfo { text = string.Format("發生異常({0}%)", health), color = "#ff0000" };
                                    else view.hdds[i].health = new TextInfo { text = string.Format("正常({0}%)", health), color = "#0000ff" };
                                }
                                else
                                {
                                    if (smartInfo == null)
                                    {
                                        view.hdds[i].health = new TextInfo { text = "不支援", color = "#999999" };
                                        continue;
                                    }

                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("========== smartInfo({0}) Start ==========", i) });
                                    Trace(new LogInfo { File = "Monitor", Message = "==> Status: " + smartInfo.Status });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("==> 0x05: {0}", smartInfo.GetSmartRawData(5)) });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("==> 0x0A: {0}", smartInfo.GetSmartRawData(10)) });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("==> 0x05: {0}", smartInfo.GetSmartRawData(5)) });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("==> 0xC6: {0}", smartInfo.GetSmartRawData(198)) });
                                    Trace(new LogInfo { File = "Monitor", Message = string.Format("========== smartInfo({0}) End ==========", i) });

                                    // An ATA drive is flagged by a Bad status or when the raw
                                    // value of attribute 5 is above 200, or the raw value of
                                    // attribute 10, 197 or 198 is above 50.
                                    if (smartInfo.Status == "Bad") flag_health = true;
                                    if (smartInfo.GetSmartRawData(5) > 200) flag_health = true;
                                    if (smartInfo.GetSmartRawData(10) > 50) flag_health = true;
                                    if (smartInfo.GetSmartRawData(197) > 50) flag_health = true;
                                    if (smartInfo.GetSmartRawData(198) > 50) flag_health = true;

                                    if (flag_health)
                                    {
                                        monitor_statss.Add(monitor.healths[i]);
                                        monitor.healths[i].flag = true;
                                    }
                                    else monitor.healths[i].initial();

                                    if (flag_health) view.hdds[i].health = new TextInfo { text = "發生異常", color = "#ff0000" };
                                    else view.hdds[i].health = new TextInfo { text = "正常", color = "#0000ff" };
                                }

                                // Any unhealthy drive makes the method return true, which makes
                                // Thread_Monitor push the view.
                                if (!flag) flag = flag_health;
                            }
                            break;
                        }
                    case DeviceEnum.VGA:
                        {
                            // Graphics cards follow the CPU rules for each card in turn; no view
                            // label is written for them.
                            List<HardwareMonitorInfo> hmi_list = hardware.GPU();

                            bool flag_load = false;
                            bool flag_temp = false;
                            int index = 0;
                            foreach (HardwareMonitorInfo hmi in hmi_list)
                            {
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("========== DeviceEnum:{0}({1}) Start ==========", device_id, index) });
                                Trace(new LogInfo { File = "Monitor", Message = "==> Name: " + hmi.Name });
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("==> Load: {0}", hmi.Load) });
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("==> Temp: {0}", hmi.Temp) });
                                Trace(new LogInfo { File = "Monitor", Message = string.Format("========== DeviceEnum:{0}({1}) End ==========", device_id, index) });

                                monitor.device_number(1);

                                // With the default limit of 90, a card at 92 counts and a card at
                                // 50 resets.
                                flag_load = (hmi.Load >= alarm.alarm_load_value);
                                if (flag_load) monitor.loads[index].val(hmi.Load); else monitor.loads[index].initial();

                                flag_temp = (hmi.Temp >= alarm.alarm_temp_value);
                                if (flag_temp) monitor.temps[index].val(hmi.Temp); else monitor.temps[index].initial();

                                if (monitor.loads[index].count >= alarm.alarm_load_threshold) monitor_statss.Add(monitor.loads[index]);
                                if (monitor.temps[index].count >= alarm.alarm_temp_threshold) monitor_statss.Add(monitor.temps[index]);

                                if (monitor.loads[index].count == 0 && !monitor.loads[index].flag)
                                {
                                    monitor_error.Add(monitor.loads[index]);
                                    monitor.loads[index].flag = true;
                                }
                                if (monitor.temps[index].count == 0 && !monitor.temps[index].flag)
                                {
                                    monitor_error.Add(monitor.temps[index]);
                                    monitor.temps[index].flag = true;
                                }

                                index++;

                                // The returned flag stays true once any card was over a limit on
                                // this pass.
                                if (!flag) flag = (flag_load | flag_temp);
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Trace(new LogInfo { File = "Monitor", Message = "========== Exception Start ==========" });
                Trace(new LogInfo { File = "Monitor", Message = "==> " + ex.Message });
                Trace(new LogInfo { File = "Monitor", Message = "========== Exception End ==========" });
            }
            finally
            {
                // The end marker is written even when an exception stopped the device part way
                // through.
                Trace(new LogInfo { File = "Monitor", Message = "==================== Monitor(" + device_id + "): End ====================" });
            }

            return flag;
        }

        #region 元件設計工具產生的程式碼
        /// <summary>
        /// 清除任何使用中的資源。
        /// </summary>
        /// <param name="disposing">如果應該處置受控資源則為 true，否則為 false。</param>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose call; base.Dispose runs in both
            // cases.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 此為設計工具支援所需的方法 - 請勿使用程式碼編輯器
        /// 修改這個方法的內容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
        #endregion
    }
}
