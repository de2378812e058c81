/*
 * Opens a physical drive by path and sends one storage property query that asks the driver for the
 * NVMe health log page. It then maps the returned bytes onto NVME_HEALTH_INFO_LOG. One buffer
 * serves as both input and output, so the query written first is overwritten by the driver's
 * answer. Progress and any failure go out as text through EventHandler, between Start and End
 * markers. The caller gets null instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using DataClass;

namespace PCAsstSvc
{
    /// <summary>
    /// Reads an NVMe drive's SMART / Health Information log page (02h) through the storage
    /// driver (IOCTL_STORAGE_QUERY_PROPERTY, protocol-specific property).
    /// </summary>
    class NVMe
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        private const uint StorageDeviceProtocolSpecificProperty = 50;
        private const uint ProtocolTypeNvme = 3;
        private const uint NVMeDataTypeLogPage = 2;
        private const uint NVME_LOG_PAGE_HEALTH_INFO = 2;
        /// <summary>
        /// ProtocolDataOffset counts from the start of this 40-byte block, so asking for 40 places
        /// the page right after it. That makes the buffer 8 + 40 + 512 = 560 bytes.
        /// </summary>
        private const int PROTOCOL_DATA_OFFSET = 40;   // sizeof(STORAGE_PROTOCOL_SPECIFIC_DATA)
        private const int LOG_SIZE = 512;

        /// <summary>
        /// Pack = 1 and the fixed-size byte arrays keep every field at its byte offset in the log
        /// page: 1+2+1+1+1 = 6 bytes, then Reserved0 brings DataUnitRead to offset 32. The ten
        /// 16-byte counters are left as raw little-endian bytes, so together they cover the first
        /// 192 of the 512 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NVME_HEALTH_INFO_LOG
        {
            public byte CriticalWarning;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] Temperature;
            public byte AvailableSpare;
            public byte AvailableSpareThreshold;
            public byte PercentageUsed;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26)] public byte[] Reserved0;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] DataUnitRead;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] DataUnitWritten;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] HostReadCommands;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] HostWrittenCommands;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ControllerBusyTime;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] PowerCycle;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] PowerOnHours;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] UnsafeShutdowns;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] MediaErrors;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ErrorInfoLogEntryCount;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FileShare dwShareMode, IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer, int nInBufferSize, byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        public event EventHandler<EventInfo> EventHandler;

        protected virtual void OnEvent(string Message)
        {
            EventHandler?.Invoke(this, new EventInfo(Message));
        }

        /// <summary>
        /// The health log of drive (\\.\PhysicalDriveN), null when it cannot be read.
        /// </summary>
        internal NVME_HEALTH_INFO_LOG? NVmeQuery(string drive)
        {
            OnEvent("==================== NVMe(" + drive + ") Start ====================");
            try
            {
                using (SafeFileHandle handle = CreateFile(drive, 0xC0000000, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
                {
                    // An invalid handle becomes an IOException, which the catch below logs with
                    // the Win32 error code before null is returned.
                    if (handle.IsInvalid) throw new IOException("CreateFile error " + Marshal.GetLastWin32Error());

                    // STORAGE_PROPERTY_QUERY (PropertyId, QueryType) followed by STORAGE_PROTOCOL_SPECIFIC_DATA and room for the page.
                    byte[] buffer = new byte[8 + PROTOCOL_DATA_OFFSET + LOG_SIZE];
                    // In order: PropertyId and QueryType (0, a standard query), then the first six
                    // fields of the protocol-specific block: protocol type, data type, log page
                    // id, sub-value, data offset and data length. The block's remaining words stay
                    // zero.
                    uint[] query = { StorageDeviceProtocolSpecificProperty, 0, ProtocolTypeNvme, NVMeDataTypeLogPage, NVME_LOG_PAGE_HEALTH_INFO, 0, PROTOCOL_DATA_OFFSET, LOG_SIZE };
                    // Copies 8 uints, which is 32 bytes, to the start of the buffer.
                    Buffer.BlockCopy(query, 0, buffer, 0, query.Length * 4);

                    if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, buffer, buffer.Length, buffer, buffer.Length, out int returned, IntPtr.Zero))
                        throw new IOException("DeviceIoControl error " + Marshal.GetLastWin32Error());

                    // STORAGE_PROTOCOL_DATA_DESCRIPTOR: Version, Size, then the protocol data whose offset points at the page.
                    int offset = 8 + BitConverter.ToInt32(buffer, 8 + 16);
                    // Pinning keeps the array's address fixed while PtrToStructure reads from a
                    // raw pointer; the finally frees the pin even if the read throws.
                    GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                    try
                    {
                        return (NVME_HEALTH_INFO_LOG)Marshal.PtrToStructure(pinned.AddrOfPinnedObject() + offset, typeof(NVME_HEALTH_INFO_LOG));
                    }
                    finally { pinned.Free(); }
                }
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== NVMe(" + drive + ") End ====================");
            }
            // This line is reached only after an exception, because a successful read returns
            // inside the try; the finally logs the End marker in both cases.
            return null;
        }
    }
}
