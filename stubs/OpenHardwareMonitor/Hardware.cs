// Stand-in replacement for OpenHardwareMonitorLib, which is not served by any package registry
// here. It reads Linux /proc and /sys and offers only the members PCAsstSvc/Util.Hardware.cs uses:
// CPU load (from two /proc/stat samples) and thermal zones, RAM load from /proc/meminfo, disks
// from /sys/block and NVIDIA/AMD cards from /sys/class/drm. Missing files give no sensor or no
// hardware, never an exception.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace OpenHardwareMonitor.Hardware
{
    public enum HardwareType { CPU, GpuNvidia, GpuAti, RAM, HDD }

    public enum SensorType { Load, Temperature }

    public interface IParameter { }

    public interface ISettings
    {
        bool Contains(string name);
        string GetValue(string name, string value);
        void Remove(string name);
        void SetValue(string name, string value);
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public class Computer : IComputer
    {
        private SysHardware cpu, ram;
        private SysHardware[] gpus, hdds;

        public bool CPUEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public bool RAMEnabled { get; set; }
        public bool HDDEnabled { get; set; }
        /// <summary>
        /// Open does nothing here, unlike OpenHardwareMonitor, whose Open detects the hardware. In
        /// this stub, probing happens lazily on the first read of Hardware.
        /// </summary>
        public void Open() { }
        /// <summary>
        /// Close only drops the cached probes, so the next read of Hardware probes the devices
        /// again.
        /// </summary>
        public void Close() { cpu = ram = null; gpus = hdds = null; }

        /// <summary>The hardware of the classes enabled now; each class is probed once until Close.</summary>
        public IHardware[] Hardware
        {
            // Each read builds a new array from the classes enabled at that moment. A class is
            // probed on its first read only and reused until Close, so devices added later are not
            // seen.
            get
            {
                var list = new List<IHardware>();
                if (CPUEnabled) list.Add(cpu ?? (cpu = Probe.Cpu()));
                if (GPUEnabled) list.AddRange(gpus ?? (gpus = Probe.Gpus()));
                if (RAMEnabled) list.Add(ram ?? (ram = Probe.Ram()));
                if (HDDEnabled) list.AddRange(hdds ?? (hdds = Probe.Disks()));
                return list.ToArray();
            }
        }

        public void Accept(IVisitor visitor) { visitor.VisitComputer(this); }

        public void Traverse(IVisitor visitor) { foreach (IHardware hardware in Hardware) hardware.Accept(visitor); }
    }

    internal class SysSensor : ISensor
    {
        public SysSensor(string name, SensorType type, Func<float?> read = null) { Name = name; SensorType = type; Read = read; }

        public string Name { get; }
        public SensorType SensorType { get; }
        public float? Value { get; set; }
        public Func<float?> Read { get; }
    }

    internal class SysHardware : IHardware
    {
        private readonly Action beforeRead;

        public SysHardware(HardwareType type, string name, SysSensor[] sensors, Action beforeRead = null)
        { HardwareType = type; Name = name; Sensors = sensors; this.beforeRead = beforeRead; }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware { get; } = new IHardware[0];

        public void Update()
        {
            beforeRead?.Invoke();
            foreach (SysSensor sensor in Sensors)
                if (sensor.Read != null) sensor.Value = sensor.Read();
        }

        public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }
    }

    internal static class Probe
    {
        private const int CpuSampleMs = 200;

        public static SysHardware Cpu()
        {
            var sensors = new List<SysSensor> { new SysSensor("CPU Total", SensorType.Load) };
            int cores = StatSample().Keys.Count(k => k != "cpu");
            for (int i = 1; i <= cores; i++)
                sensors.Add(new SysSensor("CPU Core #" + i, SensorType.Load));
            foreach (string zone in Entries("/sys/class/thermal", "thermal_zone"))
            {
                string temp = Path.Combine(zone, "temp");
                if (ReadMilli(temp) == null) continue;
                string name = ReadText(Path.Combine(zone, "type")) ?? Path.GetFileName(zone);
                sensors.Add(new SysSensor(name, SensorType.Temperature, () => ReadMilli(temp)));
            }
            SysSensor[] loads = sensors.Where(s => s.SensorType == SensorType.Load).ToArray();
            return new SysHardware(HardwareType.CPU, CpuName(), sensors.ToArray(), () => SampleLoads(loads));
        }

        private static string CpuName()
        {
            var fields = new Dictionary<string, string>();
            foreach (string line in (ReadText("/proc/cpuinfo") ?? "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (value.Length > 0 && !fields.ContainsKey(key)) fields[key] = value;
            }
            foreach (string key in new[] { "model name", "Hardware", "cpu model", "Processor" })
                if (fields.TryGetValue(key, out string value)) return value;
            return "CPU";
        }

        /// <summary>Per "cpu"/"cpuN" line of /proc/stat: (idle ticks, total ticks).</summary>
        private static Dictionary<string, (double idle, double total)> StatSample()
        {
            var result = new Dictionary<string, (double, double)>();
            foreach (string line in (ReadText("/proc/stat") ?? "").Split('\n'))
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 5 || !parts[0].StartsWith("cpu")) continue;
                // user nice system idle iowait irq softirq steal (guest time is already in user).
                double[] ticks = parts.Skip(1).Take(8).Select(p => double.TryParse(p, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double v) ? v : 0).ToArray();
                double idle = ticks[3] + (ticks.Length > 4 ? ticks[4] : 0);
                result[parts[0]] = (idle, ticks.Sum());
            }
            return result;
        }

        private static void SampleLoads(SysSensor[] loads)
        {
            var first = StatSample();
            Thread.Sleep(CpuSampleMs);
            var second = StatSample();
            for (int i = 0; i < loads.Length; i++)
            {
                string key = i == 0 ? "cpu" : "cpu" + (i - 1);
                if (!first.TryGetValue(key, out var a) || !second.TryGetValue(key, out var b))
                {
                    loads[i].Value = null;
                    continue;
                }
                double total = b.total - a.total, idle = b.idle - a.idle;
                loads[i].Value = total > 0 ? (float)Math.Max(0, Math.Min(100, 100 * (total - idle) / total)) : 0f;
            }
        }

        public static SysHardware Ram()
        {
            var load = new SysSensor("Memory", SensorType.Load, () =>
            {
                var info = new Dictionary<string, double>();
                foreach (string line in (ReadText("/proc/meminfo") ?? "").Split('\n'))
                {
                    string[] parts = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        info[parts[0]] = v;
                }
                if (!info.TryGetValue("MemTotal", out double total) || total <= 0) return null;
                if (!info.TryGetValue("MemAvailable", out double available) && !info.TryGetValue("MemFree", out available))
                    return null;
                return (float)(100 * (total - available) / total);
            });
            return new SysHardware(HardwareType.RAM, "Generic Memory", new[] { load });
        }

        private static readonly string[] VirtualDisks = { "loop", "ram", "zram", "dm-", "sr", "md", "nbd", "fd" };

        public static SysHardware[] Disks()
        {
            var disks = new List<SysHardware>();
            foreach (string dir in Entries("/sys/block", ""))
            {
                string name = Path.GetFileName(dir), device = Path.Combine(dir, "device");
                if (VirtualDisks.Any(p => name.StartsWith(p)) || !Directory.Exists(device)) continue;
                disks.Add(new SysHardware(HardwareType.HDD, ReadText(Path.Combine(device, "model")) ?? name,
                    HwmonTemp(device, "Temperature")));
            }
            return disks.ToArray();
        }

        public static SysHardware[] Gpus()
        {
            var gpus = new List<SysHardware>();
            foreach (string card in Entries("/sys/class/drm", "card"))
            {
                string name = Path.GetFileName(card), device = Path.Combine(card, "device");
                if (name.Contains("-")) continue; // connectors such as card0-HDMI-A-1
                string vendor = (ReadText(Path.Combine(device, "vendor")) ?? "").ToLowerInvariant();
                HardwareType type;
                if (vendor == "0x10de") type = HardwareType.GpuNvidia;
                else if (vendor == "0x1002") type = HardwareType.GpuAti;
                else continue;
                string label = type == HardwareType.GpuNvidia ? "NVIDIA GPU" : "AMD GPU";
                gpus.Add(new SysHardware(type, label + " (" + name + ")", HwmonTemp(device, "GPU Core")));
            }
            return gpus.ToArray();
        }

        /// <summary>A temperature sensor on the first readable dir/hwmon*/temp1_input or
        /// dir/hwmon/hwmon*/temp1_input; no sensor when there is none.</summary>
        private static SysSensor[] HwmonTemp(string dir, string sensorName)
        {
            string temp = Entries(dir, "hwmon").Concat(Entries(Path.Combine(dir, "hwmon"), "hwmon"))
                .Select(h => Path.Combine(h, "temp1_input"))
                .FirstOrDefault(t => ReadMilli(t) != null);
            return temp == null ? new SysSensor[0]
                : new[] { new SysSensor(sensorName, SensorType.Temperature, () => ReadMilli(temp)) };
        }

        /// <summary>Directories (or links to them) in dir whose names start with prefix, sorted; none on error.</summary>
        private static IEnumerable<string> Entries(string dir, string prefix)
        {
            try
            {
                return Directory.GetFileSystemEntries(dir)
                    .Where(e => Path.GetFileName(e).StartsWith(prefix) && Directory.Exists(e))
                    .OrderBy(e => e, StringComparer.Ordinal).ToArray();
            }
            catch { return new string[0]; }
        }

        private static string ReadText(string path)
        {
            try { string text = File.ReadAllText(path).Trim(); return text.Length > 0 ? text : null; }
            catch { return null; }
        }

        private static float? ReadMilli(string path)
        {
            string text = ReadText(path);
            if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return (float)(v / 1000);
            return null;
        }
    }
}
