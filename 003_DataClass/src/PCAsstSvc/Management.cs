/*
 * Reads hardware and operating-system details from WMI and reports progress as text messages
 * through the EventHandler event. Most methods follow one pattern. They emit a start marker, point
 * a ManagementObjectSearcher at a namespace and run a SELECT over one class. Each returned
 * object's properties are copied by name into a data object through SetProperties, chosen fields
 * are logged, and a finally block emits the end marker. An exception is reported as three messages
 * and the method returns null, so callers must tell null (failure) apart from an empty list (no
 * rows). ATAPISmart pairs Win32_DiskDrive rows with SMART rows by PNPDeviceID, and Associators
 * walks from one drive to its partitions and then to its logical disks.
 */
using System;
using System.Collections.Generic;
using System.Management;
using DataClass;

namespace PCAsstSvc
{

    /// <summary>
    /// WMI操作类
    /// </summary>
    class Management
    {
        /// <summary>
        /// Receives every progress and error message from all methods; the methods share no other
        /// state.
        /// </summary>
        public event EventHandler<EventInfo> EventHandler;
        /// <summary>
        /// Invokes the event null-conditionally, so with no subscribers the messages are dropped. A
        /// subclass can override this to redirect or filter messages.
        /// </summary>
        protected virtual void OnEvent(string Message)
        {
            EventHandler?.Invoke(this, new EventInfo(Message));
        }

        /// <summary>
        /// 获取BaseBoardInfo
        /// </summary>
        /// <returns></returns>
        internal BaseBoardInfo BaseBoard()
        {
            // Only the first Win32_BaseBoard row is returned. With no rows, or after any
            // exception, control falls through to the null return below.
            OnEvent("==================== Win32_BaseBoard Start ====================");
            try
            {
                // The searcher starts empty and gets its scope and query afterwards. Connect is
                // called explicitly, so a namespace or access failure throws there and lands in
                // the catch.
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_BaseBoard");
                    // Get() runs the query; enumeration is also where errors in the query itself
                    // surface.
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== BaseBoard Start ==========");
                        var info = new BaseBoardInfo();
                        // Copies the row's properties whose names match public properties of
                        // BaseBoardInfo; a type mismatch throws inside SetProperties and ends in
                        // the catch.
                        SetProperties(drive, info);

                        OnEvent("==> Product: " + info.Product);
                        OnEvent("==> Manufacturer: " + info.Manufacturer);

                        OnEvent("========== BaseBoard End ==========");
                        // Returning from inside the loop disposes the searcher through using, then
                        // runs the finally, so the closing marker still follows this row's
                        // messages.
                        return info;
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the exception message is passed on, not its type or stack trace.
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_BaseBoard End ====================");
            }

            // Reached when the query yields no rows or after an exception.
            return null;
        }

        /// <summary>
        /// 获取ProcessorInfo
        /// </summary>
        /// <returns></returns>
        internal List<ProcessorInfo> Processor()
        {
            OnEvent("==================== Win32_Processor Start ====================");
            try
            {
                // The list is created inside the try, so a failure part-way discards the rows
                // already gathered and the method returns null instead of a partial list.
                List<ProcessorInfo> processorInfos = new List<ProcessorInfo>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_Processor");
                    // One ProcessorInfo per row, in the order WMI enumerates them.
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== Processor Start ==========");
                        var info = new ProcessorInfo();
                        SetProperties(drive, info);

                        OnEvent("==> Name: " + info.Name);
                        // Interpolation turns a null or default speed into an empty string or zero
                        // rather than throwing.
                        OnEvent($"==> CurrentClockSpeed: {info.CurrentClockSpeed}");

                        OnEvent("========== Processor End ==========");
                        processorInfos.Add(info);
                    }
                }
                // An empty list here means the query ran but found no processors; null below means
                // it failed.
                return processorInfos;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_Processor End ====================");
            }

            // Reached only after an exception, since the try returns on success.
            return null;
        }

        /// <summary>
        /// 获取SystemProductInfo
        /// </summary>
        /// <returns></returns>
        internal SystemProductInfo ComputerProduct()
        {
            // Like BaseBoard, only the first Win32_ComputerSystemProduct row is used and later
            // rows are ignored.
            OnEvent("==================== Win32_ComputerSystemProduct Start ====================");
            try
            {
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_ComputerSystemProduct");
                    // The return inside the loop ends enumeration after the first object.
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== ComputerProduct Start ==========");
                        var info = new SystemProductInfo();
                        SetProperties(drive, info);

                        OnEvent("==> Caption: " + info.Caption);
                        OnEvent("==> Description: " + info.Description);
                        OnEvent("==> IdentifyingNumber: " + info.IdentifyingNumber);
                        OnEvent("==> Name: " + info.Name);
                        OnEvent("==> SKUNumber: " + info.SKUNumber);
                        OnEvent("==> Vendor: " + info.Vendor);
                        OnEvent("==> Version: " + info.Version);
                        OnEvent("==> UUID: " + info.UUID);

                        OnEvent("========== ComputerProduct End ==========");
                        return info;
                    }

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
                OnEvent("==================== Win32_ComputerSystemProduct End ====================");
            }

            // Null when there is no row or the query failed.
            return null;
        }

        /// <summary>
        /// 获取PhysicalDiskInfo
        /// </summary>
        /// <returns></returns>
        internal List<PhysicalDiskInfo> PhysicalDisk()
        {
            // MSFT_PhysicalDisk is queried in the storage namespace rather than root\cimv2. Where
            // that namespace is missing, Connect throws and the method returns null.
            OnEvent("==================== MSFT_PhysicalDisk Start ====================");
            try
            {
                List<PhysicalDiskInfo> info = new List<PhysicalDiskInfo>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\microsoft\windows\storage");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== PhysicalDisk Start ==========");
                        var item = new PhysicalDiskInfo();
                        // Enum-like and numeric fields such as BusType, MediaType and Size are
                        // stored exactly as WMI delivers them; no conversion happens in
                        // SetProperties.
                        SetProperties(drive, item);

                        OnEvent("==> DeviceId: " + item.DeviceId);
                        OnEvent("==> Model: " + item.Model);
                        OnEvent($"==> BusType: {item.BusType}");
                        OnEvent($"==> MediaType: {item.MediaType}");
                        OnEvent("==> SerialNumber: " + item.SerialNumber);
                        OnEvent($"==> Size: {item.Size}");
                        OnEvent($"==> Temp: {item.Temp}");
                        OnEvent("========== PhysicalDisk End ==========");
                        info.Add(item);
                    }

                }
                // The list holds one entry per physical disk row.
                return info;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== MSFT_PhysicalDisk End ====================");
            }

            return null;
        }

        /// <summary>
        /// 获取MSFT_DiskInfo
        /// </summary>
        /// <returns></returns>
        internal List<MSFT_DiskInfo> Disk()
        {
            // Uses the same storage namespace as PhysicalDisk.
            OnEvent("==================== MSFT_Disk Start ====================");
            try
            {
                List<MSFT_DiskInfo> diskInfos = new List<MSFT_DiskInfo>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\microsoft\windows\storage");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM MSFT_Disk");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== Disk Start ==========");
                        OnEvent("========== Disk End ==========");
                    }

                }

                return diskInfos;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== MSFT_Disk End ====================");
            }

            return null;
        }

        /// <summary>
        /// 获取DiskDriveInfo
        /// </summary>
        /// <returns></returns>
        internal List<DiskDriveInfo> DiskDrive()
        {
            // Each Win32_DiskDrive row is both copied into a DiskDriveInfo and dumped raw to the
            // console.
            OnEvent("==================== Win32_DiskDrive Start ====================");
            try
            {
                List<DiskDriveInfo> diskDriveInfo = new List<DiskDriveInfo>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_DiskDrive");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== DiskDrive Start ==========");
                        var info = new DiskDriveInfo();
                        SetProperties(drive, info);
                        OnEvent("========== DiskDrive End ==========");
                        // Runs after the End marker, so the console dump is not bracketed by the
                        // event messages. Names are padded to 40 characters so the values line up
                        // in columns.
                        foreach (var Property in drive.Properties)
                        {
                            System.Console.WriteLine(string.Format("Name: {0} \t Value: {1}", Property.Name.PadRight(40), Property.Value));
                        }
                        diskDriveInfo.Add(info);
                    }

                }
                // Null below instead signals that the connect, the query or a property copy
                // failed.
                return diskDriveInfo;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_DiskDrive End ====================");
            }

            return null;
        }

        /// <summary>
        /// 获取Win32_DiskPartition
        /// </summary>
        /// <returns></returns>
        internal List<DiskPartitionInfo> DiskPartition()
        {
            // Partitions of all disks are returned together; Index and DeviceID are logged to tell
            // them apart.
            OnEvent("==================== Win32_DiskPartition Start ====================");
            try
            {
                List<DiskPartitionInfo> diskPartitionInfos = new List<DiskPartitionInfo>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_DiskPartition");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== DiskPartition Start ==========");
                        var info = new DiskPartitionInfo();
                        SetProperties(drive, info);

                        OnEvent($"==> Index: {info.Index}");
                        OnEvent("==> DeviceID: " + info.DeviceID);
                        OnEvent($"==> PrimaryPartition: {info.PrimaryPartition}");
                        OnEvent($"==> Size: {info.Size}");
                        OnEvent("========== DiskPartition End ==========");
                        // Rows are kept in enumeration order with no sorting or grouping by disk.
                        diskPartitionInfos.Add(info);
                    }

                }
                return diskPartitionInfos;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_DiskPartition End ====================");
            }

            return null;
        }

        /// <summary>
        /// 获取LogicalDiskToPartition
        /// </summary>
        /// <returns></returns>
        internal List<LogicalDiskToPartition> LogicalDiskToPartition()
        {
            // Uses root\cimv2 like the other Win32_ queries.
            OnEvent("==================== Win32_LogicalDiskToPartition Start ====================");
            try
            {
                List<LogicalDiskToPartition> logicalDiskToPartitions = new List<LogicalDiskToPartition>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_LogicalDiskToPartition");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== LogicalDiskToPartition Start ==========");
                        OnEvent("========== LogicalDiskToPartition End ==========");
                    }

                }
                return logicalDiskToPartitions;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_LogicalDiskToPartition End ====================");
            }

            return null;
        }

        /// <summary>
        /// 获取LogicalDiskInfo
        /// </summary>
        /// <returns></returns>
        internal List<LogicalDiskInfo> LogicalDisk()
        {
            // Rows of every drive type are logged, but only some are returned; see the filter
            // below.
            OnEvent("==================== Win32_LogicalDisk Start ====================");
            try
            {
                List<LogicalDiskInfo> logicalDiskInfos = new List<LogicalDiskInfo>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_LogicalDisk");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== LogicalDisk Start ==========");
                        var info = new LogicalDiskInfo();
                        SetProperties(drive, info);

                        OnEvent("==> DeviceID: " + info.DeviceID);
                        OnEvent($"==> DriveType: {info.DriveType}");
                        OnEvent($"==> Size: {info.Size}");
                        OnEvent($"==> FreeSpace: {info.FreeSpace}");

                        OnEvent("========== LogicalDisk End ==========");
                        // Only rows whose DriveType is 3 are added to the result. Other rows still
                        // produce the log lines above.
                        if (info.DriveType != 3)
                            continue;

                        // Access may be null; it then does not parse.
                        var access = drive.GetPropertyValue("Access")?.ToString();

                        int.TryParse(access, out int accessNum);

                        // The list can be empty even when the query returns rows, if none has
                        // DriveType 3.
                        logicalDiskInfos.Add(info);
                    }

                }
                return logicalDiskInfos;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_LogicalDisk End ====================");
            }
            // Null only after an exception.
            return null;
        }

        /// <summary>
        /// 获取ATAPISmartInfo
        /// </summary>
        /// <returns></returns>
        internal List<HDDInfo> ATAPISmart()
        {
            //硬盘类型
            List<HDDInfo> hdds = new List<HDDInfo>();

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            // PNPDeviceID of each drive in hdds, which a SMART row's InstanceName starts with.
            List<string> pnp_ids = new List<string>();
            // First pass: one HDDInfo per Win32_DiskDrive row, built from the raw object. hdds and
            // pnp_ids are appended in pairs, so the same index names the same drive in both lists,
            // and the SMART pass relies on this.
            try
            {
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    // If the HDDInfo constructor throws, neither list gets an entry and the loop
                    // stops, so the pairing stays aligned.
                    HDDInfo hdd = new HDDInfo(managementObject);
                    hdds.Add(hdd);
                    // A missing PNPDeviceID is stored as null to keep the positions aligned;
                    // FindIndex below skips such entries.
                    pnp_ids.Add(managementObject.GetPropertyValue("PNPDeviceID")?.ToString());
                }
            }
            catch (Exception ex)
            {
                // A failure in this pass goes only to the console, not to the event. The method
                // carries on with the drives listed before the failure.
                Console.WriteLine(@"Module = HardWare, Category = Health, Option = HDD Info, Message = " + ex.Message);
            }
            // The start marker comes after the drive pass, so the events bracket only the SMART
            // query.
            OnEvent("==================== MSStorageDriver_ATAPISmartData Start ====================");
            try
            {
                // The same searcher is reused. Changing Scope and Query makes the next Get run the
                // SMART query against root\wmi, with no explicit Connect.
                searcher.Scope = new ManagementScope(@"root\wmi");
                searcher.Query = new ObjectQuery("SELECT * FROM MSStorageDriver_FailurePredictData");
                try
                {
                    OnEvent("========== StorageDriver_ATAPISmartData Start ==========");
                    // The inner bare catch swallows every error. The outer catch therefore only sees
                    // errors raised outside this loop.
                    foreach (ManagementObject managementBaseObject in searcher.Get())
                    {
                        // The drive of this row, found by its InstanceName ("<PNPDeviceID>_0"); a row
                        // of no listed drive is skipped.
                        string instance = managementBaseObject.Properties["InstanceName"].Value?.ToString() ?? "";
                        // Appending "_" stops a drive whose id ends in \1 from claiming a row of a
                        // drive ending in \10. The comparison ignores case, and the first matching
                        // drive wins.
                        int index = pnp_ids.FindIndex(id => id != null && instance.StartsWith(id + "_", StringComparison.OrdinalIgnoreCase));
                        if (index < 0) continue;
                        //不能Dispose managementBaseObject
                        byte[] frag = (byte[])managementBaseObject.Properties["VendorSpecific"].Value;
                        //第3字节-第362字节（按索引 2至361），每12个字节为一block（block内的第0字节-第11字节，按索引0至11）
                        for (int bigOffset = 2; bigOffset <= frag.Length - 12; bigOffset = bigOffset + 12)
                        {
                            // With a 362-byte VendorSpecific value the offsets run 2, 14, …, 350,
                            // which is 30 blocks. The loop condition stops any block that would
                            // read past the end of the array.
                            byte[] block = new byte[12];
                            Buffer.BlockCopy(frag, bigOffset, block, 0, 12);
                            //block的第0字节为id，如果id为00,取消该block，结束本次循环。由于id从第3字节开始，因此该结果舍弃了smart info的前3个字节
                            if (block[0] == 0)
                            {
                                break;
                            }
                            // Each kept block becomes a SmartInfo attached to the matched drive. A
                            // drive matched by several rows collects blocks from each of them.
                            SmartInfo smart = new SmartInfo(block);
                            hdds[index].AddSmartInfo(smart);
                        }
                    }
                }
                catch { }
                finally
                {
                    // Runs even when the bare catch swallowed an error, so the inner markers
                    // always pair.
                    OnEvent("========== StorageDriver_ATAPISmartData End ==========");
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
                OnEvent("==================== MSStorageDriver_ATAPISmartData End ====================");
            }
            // Unlike the other methods this never returns null. After a failure it returns the
            // drives gathered so far, possibly with no SMART entries.
            return hdds;
        }

        /// <summary>
        /// 获取PhysicalMemoryInfo
        /// </summary>
        /// <returns></returns>
        internal List<PhysicalMemoryInfo> PhysicalMemory()
        {
            // One entry per memory module row; Capacity and Speed are logged as WMI delivered
            // them.
            OnEvent("==================== Win32_PhysicalMemory Start ====================");
            try
            {
                List<PhysicalMemoryInfo> physicals = new List<PhysicalMemoryInfo>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_PhysicalMemory");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== PhysicalMemory Start ==========");
                        var info = new PhysicalMemoryInfo();
                        SetProperties(drive, info);

                        OnEvent($"==> Attributes: {info.Attributes}");
                        OnEvent($"==> Capacity: {info.Capacity}");
                        OnEvent($"==> MemoryType: {info.MemoryType}");
                        OnEvent($"==> Speed: {info.Speed}");
                        OnEvent("==> PartNumber: " + info.PartNumber);
                        OnEvent("==> Manufacturer: " + info.Manufacturer);

                        OnEvent("========== PhysicalMemory End ==========");
                        // Rows are kept in enumeration order.
                        physicals.Add(info);
                    }
                }
                return physicals;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_PhysicalMemory End ====================");
            }

            return null;
        }

        /// <summary>
        /// 获取VideoControllerInfo
        /// </summary>
        /// <returns></returns>
        internal List<VideoControllerInfo> VideoController()
        {
            // Every video controller row is returned, including any that are not active.
            OnEvent("==================== Win32_VideoController Start ====================");
            try
            {
                List<VideoControllerInfo> cards = new List<VideoControllerInfo>();
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_VideoController");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== VideoController Start ==========");
                        var info = new VideoControllerInfo();
                        SetProperties(drive, info);

                        OnEvent("==> Name: " + info.Name);
                        OnEvent($"==> VideoArchitecture: {info.VideoArchitecture}");
                        OnEvent($"==> VideoMemoryType: {info.VideoMemoryType}");
                        OnEvent($"==> AdapterRAM: {info.AdapterRAM}");

                        OnEvent("========== VideoController End ==========");
                        cards.Add(info);
                    }
                }
                // Empty when WMI reports no controllers; null below after an exception.
                return cards;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_VideoController End ====================");
            }

            return null;
        }

        /// <summary>
        /// 获取BIOSInfo
        /// </summary>
        /// <returns></returns>
        internal BIOSInfo BIOS()
        {
            // Only the first Win32_BIOS row is used.
            OnEvent("==================== Win32_BIOS Start ====================");
            try
            {
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_BIOS");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== BIOS Start ==========");
                        var info = new BIOSInfo();
                        SetProperties(drive, info);

                        OnEvent("==> SerialNumber: " + info.SerialNumber);

                        OnEvent("========== BIOS End ==========");
                        // Leaving here skips the null return; the finally still logs the end
                        // marker.
                        return info;
                    }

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
                OnEvent("==================== Win32_BIOS End ====================");
            }

            return null;
        }

        /// <summary>
        /// 获取OperatingSystemInfo
        /// </summary>
        /// <returns></returns>
        internal OperatingSystemInfo OperatingSystem()
        {
            // Only the first Win32_OperatingSystem row is used.
            OnEvent("==================== Win32_OperatingSystem Start ====================");
            try
            {
                using (var searcher = new ManagementObjectSearcher())
                {
                    // 重新定义搜索范围
                    searcher.Scope = new ManagementScope(@"root\cimv2");
                    // 连接
                    searcher.Scope.Connect();
                    // 选择查询内容
                    searcher.Query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                    foreach (ManagementObject drive in searcher.Get())
                    {
                        OnEvent("========== OperatingSystemInfo Start ==========");
                        var info = new OperatingSystemInfo();
                        SetProperties(drive, info);

                        OnEvent("==> Caption: " + info.Caption);
                        OnEvent("==> CSName: " + info.CSName);
                        // FreePhysicalMemory is logged unconverted, in the unit WMI reports.
                        OnEvent($"==> FreePhysicalMemory: {info.FreePhysicalMemory}");
                        OnEvent("==> SerialNumber: " + info.SerialNumber);
                        OnEvent("==> OSArchitecture: " + info.OSArchitecture);
                        OnEvent($"==> OSLanguage: {info.OSLanguage}");

                        OnEvent("========== OperatingSystemInfo End ==========");
                        return info;
                    }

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
                OnEvent("==================== Win32_OperatingSystem End ====================");
            }

            // Null when there is no row or the query failed.
            return null;
        }

        /// <summary>
        /// 获取Win32_Associators
        /// </summary>
        /// <returns></returns>
        internal List<LogicalDiskInfo> Associators(int Index)
        {
            // Walks from one disk, chosen by Index, to its partitions through
            // Win32_DiskDriveToDiskPartition and then to logical disks through
            // Win32_LogicalDiskToPartition. It keeps logical disks whose DriveType is 3 and tags
            // each with the partition's DiskIndex.
            OnEvent("==================== Win32_Associators Start ====================");
            try
            {
                ManagementScope scope = new ManagementScope(@"\root\cimv2");
                List<LogicalDiskInfo> logicalDiskInfos = new List<LogicalDiskInfo>();
                // Index is an int, so it enters the WQL text as digits only.
                var searchQuerry = new SelectQuery($"SELECT * FROM Win32_DiskDrive WHERE Index={Index}");

                // With ReturnImmediately and Rewindable false, results arrive as they are
                // enumerated and can be enumerated only once. The infinite timeout means a stalled
                // provider blocks this call indefinitely.
                var enumerator = new EnumerationOptions
                {
                    Timeout = ManagementOptions.InfiniteTimeout,
                    Rewindable = false,
                    ReturnImmediately = true
                };

                // using var disposes the searcher when the try block ends.
                using var driveQuery = new ManagementObjectSearcher(scope, searchQuerry, enumerator);

                foreach (ManagementObject drive in driveQuery.Get())
                {
                    // Builds an ASSOCIATORS OF query from the drive's DeviceID as returned by WMI;
                    // a null DeviceID would throw at ToString and end in the catch.
                    var partitionWql = @"Associators of {Win32_DiskDrive.DeviceID='" + drive.Properties["DeviceID"].Value.ToString() + @"'}where AssocClass=Win32_DiskDriveToDiskPartition";
                    // The nested searchers use the string constructor, so they run in the default
                    // scope rather than the scope object built above.
                    using var partitionQuery = new ManagementObjectSearcher(partitionWql) { Options = { Timeout = ManagementOptions.InfiniteTimeout } };
                    foreach (ManagementObject partition in partitionQuery.Get())
                    {
                        var logicalDiskWql = @"Associators of {Win32_DiskPartition.DeviceID='" + partition.Properties["DeviceID"].Value.ToString() + @"'} where AssocClass=Win32_LogicalDiskToPartition";
                        using var logicalDriveQuery = new ManagementObjectSearcher(logicalDiskWql) { Options = { Timeout = ManagementOptions.InfiniteTimeout } };
                        foreach (ManagementObject logicalDisk in logicalDriveQuery.Get())
                        {
                            var info = new LogicalDiskInfo();
                            SetProperties(logicalDisk, info);

                            if (info.DriveType != 3)
                                continue;

                            // The unboxing cast needs DiskIndex boxed as UInt32. Any other boxed
                            // type throws InvalidCastException, which the catch turns into a null
                            // result.
                            info.myIndex = (UInt32)partition.Properties["DiskIndex"].Value;
                            logicalDiskInfos.Add(info);
                        }

                    }
                }
                // A drive with no partitions, or with partitions that have no qualifying logical
                // disks, yields an empty list.
                return logicalDiskInfos;

            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== Win32_Associators End ====================");
            }
            return null;
        }

        /// <summary>
        /// 设置Drive参数到目标对象的属性中
        /// 因为未每个属性都写判断语句，因此提前给属性赋值，如果数据为空，会使用默认值
        /// </summary>
        /// <param name="drive"></param>
        /// <param name="target"></param>
        void SetProperties(ManagementObject drive, object target)
        {
            // Copies by reflection: for each WMI property, the target's public property of exactly
            // the same, case-sensitive name receives the raw value. Unmatched names and a null
            // target are skipped by the null-conditional chain. Values are not converted, so a
            // differing type or a property without a setter makes SetValue throw into the caller's
            // catch.
            foreach (var Property in drive.Properties)
                target?.GetType()?.GetProperty(Property.Name)?.SetValue(target, Property.Value);
        }


    }

}
