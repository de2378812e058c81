/*
 * Plain data types carried between a monitoring program's parts: log records and open log files,
 * event arguments, SQL and socket descriptions, transfer and registration payloads, hardware and
 * software inventory, and SMART disk data. Most types only hold values. The exceptions are
 * LogFile.Clear, which closes and drops a writer, and RegInfo.serial_number, which is computed.
 * SmartInfo parses a raw attribute entry from a byte array, and HDDInfo reads a WMI drive object
 * and collects SmartInfo entries for it. A SmartInfo's threshold is not part of its byte entry, so
 * it stays 0 until InternalSetThreshold is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Data.SqlClient;
using OpenHardwareMonitor.Hardware;

namespace DataClass
{
    class DataClass
    {   
    }

    /// <summary>
    /// Shared fields of a log record, all strings; SQLInfo and SocketInfo add their own data on top
    /// of them.
    /// </summary>
    class LogInfo
    {
        public string File { get; set; }

        public string Timestamp { get; set; }

        public string Module { get; set; }

        public string Category { get; set; }

        public string Function { get; set; }

        public string Identify { get; set; }

        public string Option { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Pairs a log path with the writer currently open on it; the writer may be null while nothing
    /// is open.
    /// </summary>
    class LogFile
    {
        public string File { get; set; }

        public StreamWriter StreamWriter { get; set; }

        /// <summary>
        /// Closes the writer if there is one and drops the reference, so a second call does
        /// nothing; callers must assign a new writer before writing again.
        /// </summary>
        public void Clear()
        {
            StreamWriter?.Close();
            StreamWriter = null;
        }
    }

    /// <summary>
    /// The helpers' progress events carry Message; the client's form events carry Option and
    /// Values.
    /// </summary>
    class EventInfo : EventArgs
    {
        public string Message { get; set; }

        public string Option { get; set; }

        public object[] Values { get; set; }

        /// <summary>
        /// A call with one string argument, such as new EventInfo("done"), binds here and not to
        /// the params overload, because C# prefers the non-expanded form; Option and Values stay
        /// null.
        /// </summary>
        public EventInfo(string Message)
        {
            this.Message = Message;
        }

        /// <summary>
        /// Reached only with at least one value or an explicit array; new EventInfo("opt", 1, 2)
        /// sets Option "opt" and Values {1, 2}, and Message stays null.
        /// </summary>
        public EventInfo(string Option, params object[] Values)
        {
            this.Option = Option;
            this.Values = Values;
        }
    }

    /// <summary>
    /// Members carry explicit numbers from 2 to 5, so (int)DeviceEnum.CPU is 2, not 0; any code or
    /// stored data that uses these numbers depends on them not being renumbered.
    /// </summary>
    enum DeviceEnum
    {
        CPU = 2,
        RAM = 3,
        DISK = 4,
        VGA = 5
    }

    class SQLInfo : LogInfo
    {
        public SqlCommand SqlCom { get; set; }

        /// <summary>
        /// Only Module is required; the other parts default to null, and File, Timestamp and
        /// Message are never set here.
        /// </summary>
        public SQLInfo(string Module, string Category = null, string Function = null, string Identify = null, string Option = null, SqlCommand SqlCom = null)
        {
            this.Module = Module;
            this.Category = Category;
            this.Function = Function;
            this.Identify = Identify;
            this.Option = Option;
            this.SqlCom = SqlCom;
        }
    }

    class SocketInfo : LogInfo
    {
        public string IP { get; set; }

        public int Port { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }
    }

    #region HSTransfer

    class TransferInfo
    {
        public string pc_id { get; set; }

        public string action { get; set; }

        public string result { get; set; }
    }

    class PCAsstInfo
    {
        public string serial_number { get; set; }

        public string version { get; set; }
    }

    #endregion

    #region AssetManager

    class EqptInfo
    {
        public int eqpt_id { get; set; }

        public string eqpt_name { get; set; }
    }

    class RegInfo
    {
        public int result { get; set; }

        public string message { get; set; }

        public string guid { get; set; }

        public bool overwrite { get; set; }

        /// <summary>
        /// Computed on every read by string concatenation, so it has no setter; company_number "A1"
        /// with pc_number "07" gives "A17", and a null part counts as empty.
        /// </summary>
        public string serial_number { get { return company_number + pc_number; } }

        public string version { get; set; }

        public int eqpt_id { get; set; }

        public string eqpt_name { get; set; }

        public string pc_id { get; set; }

        public string pc_number { get; set; }

        public int pc_status { get; set; }

        public string company_id { get; set; }

        public string company_number { get; set; }

        public string company_name { get; set; }

        public int company_status { get; set; }

        public string dealer_id { get; set; }

        public string deale_number { get; set; }

        public string dealer_name { get; set; }

        public int dealer_status { get; set; }

        public string dealer_service_tel { get; set; }

        public string installer_id { get; set; }

        public string installer_name { get; set; }

        public string installer_ac { get; set; }

        public string installer_pw { get; set; }

        public string user_name { get; set; }
    }

    #endregion

    #region WindowMgmt

    class BaseBoardInfo
    {
        public string Product { get; set; }

        public string Manufacturer { get; set; }
    }

    class ProcessorInfo
    {
        public string Name { get; set; }

        public uint CurrentClockSpeed { get; set; }
    }

    class HardwareMonitorInfo
    {
        public string Name { get; set; }

        public float Load { get; set; }

        public float Temp { get; set; }

        public float Memory { get; set; }
    }

    class PhysicalMemoryInfo
    {
        public uint Attributes { get; set; }

        public ulong Capacity { get; set; }

        public ushort MemoryType { get; set; }

        public uint Speed { get; set; }

        public string PartNumber { get; set; }

        public string Manufacturer { get; set; }
    }

    class PhysicalDiskInfo
    {
        public string DeviceId { get; set; }

        public string Model { get; set; }

        public ushort BusType { get; set; }

        public ushort MediaType { get; set; }

        public ulong Size { get; set; }

        public string SerialNumber { get; set; }

        public float Temp { get; set; }
    }

    /// <summary>
    /// Antecedent is the partition and Dependent the logical disk on it, with the byte range the
    /// logical disk covers.
    /// </summary>
    class LogicalDiskToPartition
    {
        public ulong EndingAddress { get; set; }

        public ulong StartingAddress { get; set; }

        public DiskPartitionInfo Antecedent { get; set; }

        public LogicalDiskInfo Dependent { get; set; }
    }

    class DiskPartitionInfo
    {
        public uint Index { get; set; }

        public string DeviceID { get; set; }

        public bool PrimaryPartition { get; set; }

        public ulong Size { get; set; }
    }

    class DiskDriveInfo
    {
    }

    class MSFT_DiskInfo
    {
    }

    class SystemProductInfo
    {
        public string Caption { get; set; }

        public string Description { get; set; }

        public string IdentifyingNumber { get; set; }

        public string Name { get; set; }

        public string SKUNumber { get; set; }

        public string Vendor { get; set; }

        public string Version { get; set; }

        public string UUID { get; set; }
    }

    class LogicalDiskInfo
    {
        public uint myIndex { get; set; }        

        public string DeviceID { get; set; }

        public uint DriveType { get; set; }
                
        public ulong Size { get; set; }

        public ulong FreeSpace { get; set; }
    }

    /// <summary>
    /// One SMART attribute parsed from a raw entry, with its threshold attached afterwards.
    /// </summary>
    public class SmartInfo
    {
        private readonly int _id;
        private readonly int _current;
        private readonly int _worst;
        private readonly int _rawData;
        private readonly SmartStatus _status;
        private int _threshold;
        public int ID { get { return _id; } }
        public int Current { get { return _current; } }
        public int Worst { get { return _worst; } }
        public int Threshold { get { return _threshold; } }
        public int RawData { get { return _rawData; } }
        public SmartStatus Status { get { return _status; } }
        /// <summary>
        /// True if any of Current, Worst, Threshold or RawData is nonzero; ID and Status are not
        /// checked, so an entry that has only an ID counts as empty.
        /// </summary>
        public bool HasData { get { return _current != 0 || _worst != 0 || _threshold != 0 || _rawData != 0; } }


        /// <summary>
        /// Reads the ID from byte 0, the status from bit 0 of byte 2, Current from byte 3, Worst
        /// from byte 4 and RawData from bytes 5 to 8. Bytes 1 and anything past 8 are ignored. The
        /// array needs at least 9 bytes, or BitConverter throws. For example, {5, 0, 3, 100, 98, 8,
        /// 0, 0, 0} gives ID 5, PreFailure, Current 100, Worst 98 and RawData 8 on a little-endian
        /// machine.
        /// </summary>
        public SmartInfo(byte[] data)
        {
            _id = data[0];
            _status = (SmartStatus)(data[2] & 1);
            _current = data[3];
            _worst = data[4];
            _rawData = BitConverter.ToInt32(data, 5);
        }

        /// <summary>
        /// Internal, so only code in this assembly can set the threshold; until it does, Threshold
        /// reads 0.
        /// </summary>
        internal void InternalSetThreshold(int threshold)
        {
            _threshold = threshold;
        }
    }

    /// <summary>
    /// Bit 0 of a SMART attribute's flags: set for a pre-failure attribute, clear for an advisory one.
    /// </summary>
    public enum SmartStatus
    {
        Advisory = 0,
        PreFailure = 1
    }

    /// <summary>
    /// One Win32_DiskDrive drive and the SMART attributes read for it. It keeps plain values, so it
    /// serializes for the smart upload.
    /// </summary>
    class HDDInfo
    {
        public string DeviceID { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// "Bad" when WMI's Status of the drive is anything but "OK".
        /// </summary>
        public string Status { get; set; }

        public List<SmartInfo> SmartInfos { get; set; }

        public int Count { get { return SmartInfos.Count; } }

        /// <summary>
        /// A missing WMI property leaves the string null instead of throwing. Status becomes "OK"
        /// only on an exact "OK", and a null status gives "Bad". SmartInfos starts empty, so Count
        /// is 0 until AddSmartInfo runs.
        /// </summary>
        public HDDInfo(ManagementObject drive)
        {
            DeviceID = drive.GetPropertyValue("DeviceID")?.ToString();
            Model = drive.GetPropertyValue("Model")?.ToString();
            SerialNumber = drive.GetPropertyValue("SerialNumber")?.ToString()?.Trim();
            Status = drive.GetPropertyValue("Status")?.ToString() == "OK" ? "OK" : "Bad";
            SmartInfos = new List<SmartInfo>();
        }

        public void AddSmartInfo(SmartInfo smart)
        {
            SmartInfos.Add(smart);
        }

        /// <summary>
        /// The raw value of attribute id, 0 when the drive has no such attribute.
        /// </summary>
        public int GetSmartRawData(int id)
        {
            // If two entries share an ID, the first one added wins. A returned 0 cannot be told
            // apart from an attribute whose raw value really is 0.
            SmartInfo smart = SmartInfos.FirstOrDefault(x => x.ID == id);
            return smart == null ? 0 : smart.RawData;
        }
    }

    class VideoControllerInfo
    {
        public string Name { get; set; }

        public ushort VideoArchitecture { get; set; }

        public ushort VideoMemoryType { get; set; }

        /// <summary>
        /// Held as uint, so it cannot represent 4 GiB or more.
        /// </summary>
        public uint AdapterRAM { get; set; }
    }

    class NICInfo
    {
        public string MAC { get; set; }

        public string Interface { get; set; }

        public string IP { get; set; }
    }

    class BIOSInfo
    {
        public string SerialNumber { get; set; }
    }

    class OperatingSystemInfo
    {
        public string Caption { get; set; }

        public string CSName { get; set; }

        public ulong FreePhysicalMemory { get; set; }

        public string SerialNumber { get; set; }

        public string OSArchitecture { get; set; }

        public uint OSLanguage { get; set; }
    }

    class SWInfo
    {
        public string soft_id { get; set; }

        public string display_name { get; set; }

        public string publisher { get; set; }

        public string install_date { get; set; }

        public string display_version { get; set; }

        public string system_component { get; set; }
    }

    #endregion

    #region EventLog

    class EventLogInfo
    {
        public int action_id { get; set; }

        public string action_date { get; set; }
    }

    #endregion
}
