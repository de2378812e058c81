/*
 * Reads live sensor values from OpenHardwareMonitor for one hardware category per call: CPU, GPU,
 * RAM or disk. Each method builds its own Computer, opens it, enables its category and refreshes
 * every sensor with UpdateVisitor. It then walks the matching hardware to fill HardwareMonitorInfo
 * objects and closes the Computer in finally. Progress and readings are reported as text through
 * EventHandler. On an exception a method logs the message and returns null, so callers can tell a
 * failure from an empty list of devices.
 */
using System;
using System.Collections.Generic;
using OpenHardwareMonitor.Hardware;
using DataClass;

namespace PCAsstSvc
{
    class Hardware
    {
        public event EventHandler<DataClass.EventInfo> EventHandler;

        /// <summary>
        /// Does nothing when no handler is attached, so callers need not subscribe.
        /// </summary>
        protected virtual void OnEvent(string Message)
        {
            if (EventHandler != null)
                EventHandler(this, new DataClass.EventInfo(Message));
        }

        /// <summary>
        /// CPU 정보 수집하여 CPU 객체 생성 후 반환
        /// </summary>
        internal HardwareMonitorInfo CPU()
        {
            OnEvent("==================== CPU Start ====================");
            // A new Computer per call means no state is kept between calls; it is created outside
            // try so finally can close it even if Open throws.
            Computer computer = new Computer();
            try
            {
                UpdateVisitor updateVisitor = new UpdateVisitor();
                computer.Open();
                computer.CPUEnabled = true;
                // Accept runs UpdateVisitor over the hardware so sensor values are current before
                // they are read below.
                computer.Accept(updateVisitor);

                foreach (IHardware hardware in computer.Hardware)
                {
                    // Only the first hardware of type CPU is reported, because the loop returns
                    // inside its first matching pass; further CPUs are not examined.
                    if (hardware.HardwareType != HardwareType.CPU) continue;

                    HardwareMonitorInfo monitorInfo = new HardwareMonitorInfo();
                    string Name = hardware.Name;
                    monitorInfo.Name = Name;

                    OnEvent("========== HardwareType(CPU):" + Name + " Start ==========");

                    // index counts Load sensors so their values can be averaged.
                    int index = 0;
                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        OnEvent("==> Name: " + sensor.Name);

                        if (sensor.SensorType == SensorType.Load)
                        {
                            // A sensor without a value counts as 0 and still raises index, so
                            // loads of 50 and none average to 25.
                            float Load = sensor.Value.HasValue ? sensor.Value.Value : 0f;
                            OnEvent(String.Format("==> Load: {0}", Load));
                            monitorInfo.Load += Load;
                            index++;
                        }

                        if (sensor.SensorType == SensorType.Temperature)
                        {
                            float Temp = sensor.Value.HasValue ? sensor.Value.Value : 0f;
                            OnEvent(String.Format("==> Temp: {0}", Temp));
                            // Each temperature sensor overwrites the previous one, so Temp holds
                            // the last one the sensor list yields.
                            monitorInfo.Temp = Temp;
                        }
                    }

                    // Averages the summed loads: 20, 40 and 60 give 120 over 3, a Load of 40. The
                    // check keeps a CPU with no load sensors at 0 rather than NaN.
                    if (index > 0) monitorInfo.Load /= index;

                    OnEvent("======");
                    // index -= 1 changes index as it is logged, so the core count shown is the
                    // number of load sensors minus one, 2 in the example above; the average is
                    // already taken, so Load is unaffected.
                    OnEvent(String.Format("==> Core Count: {0}", index -= 1));
                    OnEvent(String.Format("==> CPU Load: {0}", monitorInfo.Load));
                    OnEvent(String.Format("==> CPU Temp: {0}", monitorInfo.Temp));
                    OnEvent("========== HardwareType(CPU):" + Name + " End ==========");

                    return monitorInfo;                    
                }                
            }
            catch (Exception error)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + error.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                // Closing here releases the Computer on every path, including the return from
                // inside the loop.
                computer.Close();
                OnEvent("==================== CPU End ====================");
            }
            // Reached after an exception or when no CPU hardware was found.
            return null;
        }

        /// <summary>
        /// GPU 정보 수집하여 GPU 객체 생성 후 반환
        /// </summary>
        internal List<HardwareMonitorInfo> GPU()
        {
            OnEvent("==================== GPU Start ====================");
            Computer computer = new Computer();
            try
            {
                List<HardwareMonitorInfo> monitorInfos = new List<HardwareMonitorInfo>();
                UpdateVisitor updateVisitor = new UpdateVisitor();
                computer.Open();
                computer.GPUEnabled = true;
                computer.Accept(updateVisitor);

                foreach (IHardware hardware in computer.Hardware)
                {
                    // Only ATI and Nvidia GPUs are read; each one found adds one entry, so a
                    // machine without them yields an empty list.
                    if (hardware.HardwareType != HardwareType.GpuAti && hardware.HardwareType != HardwareType.GpuNvidia) continue;                    

                    HardwareMonitorInfo monitorInfo = new HardwareMonitorInfo();
                    string Name = hardware.Name;
                    monitorInfo.Name = Name;

                    OnEvent("========== HardwareType(GPU):" + Name + " Start ==========");

                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        // Only the sensors named GPU Core and GPU Memory are read; every other
                        // sensor is skipped before logging.
                        if (sensor.Name != "GPU Core" && sensor.Name != "GPU Memory" ) continue;
                        OnEvent("==> Name: " + sensor.Name);

                        if (sensor.SensorType == SensorType.Load)
                        {
                            float Load = sensor.Value.HasValue ? sensor.Value.Value : 0f;
                            OnEvent(String.Format("==> Load: {0}", Load));
                            // Load sensors are told apart by name: GPU Core feeds Load and GPU
                            // Memory feeds Memory, each replacing any earlier value.
                            if(sensor.Name == "GPU Core")
                                monitorInfo.Load = Load;
                            
                            if (sensor.Name == "GPU Memory")
                                monitorInfo.Memory = Load;
                        }

                        // A temperature from either named sensor lands in Temp, and the last one
                        // read wins.
                        if (sensor.SensorType == SensorType.Temperature)
                        {
                            float Temp = sensor.Value.HasValue ? sensor.Value.Value : 0f;
                            monitorInfo.Temp = Temp;
                            OnEvent(String.Format("==> Temp: {0}", Temp));
                        }
                    }

                    OnEvent("======");
                    OnEvent(String.Format("==> GPU Load: {0}", monitorInfo.Load));
                    OnEvent(String.Format("==> GPU Temp: {0}", monitorInfo.Temp));
                    OnEvent(String.Format("==> GPU Memory: {0}", monitorInfo.Memory));
                    OnEvent("========== HardwareType(GPU):" + Name + " End ==========");

                    monitorInfos.Add(monitorInfo);
                }
                // Empty when no matching GPU exists, unlike the null returned after an exception.
                return monitorInfos;
            }
            catch (Exception error)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + error.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                computer.Close();
                OnEvent("==================== GPU End ====================");
            }
            return null;
        }

        /// <summary>
        /// RAM 정보 수집하여 RAM 객체 생성 후 반환
        /// </summary>
        internal List<HardwareMonitorInfo> RAM()
        {
            OnEvent("==================== RAM Start ====================");
            Computer computer = new Computer();
            try
            {
                List<HardwareMonitorInfo> monitorInfos = new List<HardwareMonitorInfo>();
                UpdateVisitor updateVisitor = new UpdateVisitor();
                computer.Open();
                computer.RAMEnabled = true;
                computer.Accept(updateVisitor);

                foreach (IHardware hardware in computer.Hardware)
                {
                    if (hardware.HardwareType != HardwareType.RAM) continue;

                    HardwareMonitorInfo monitorInfo = new HardwareMonitorInfo();
                    string Name = hardware.Name;
                    monitorInfo.Name = Name;

                    OnEvent("========== HardwareType(RAM):" + Name + " Start ==========");

                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        OnEvent("==> Name: " + sensor.Name);
                        if (sensor.SensorType == SensorType.Load)
                        {
                            float Load = sensor.Value.HasValue ? sensor.Value.Value : 0f;
                            OnEvent(String.Format("==> Load: {0}", Load));
                            // Load values are summed, not averaged as for the CPU, so two load
                            // sensors reading 30 and 10 give a Load of 40.
                            monitorInfo.Load += Load;
                        }
                    }

                    OnEvent("======");
                    OnEvent(String.Format("==> RAM Load: {0}", monitorInfo.Load));
                    OnEvent("========== HardwareType(RAM):" + Name + " End ==========");
                    // One entry per RAM hardware item, in the order the library lists them.
                    monitorInfos.Add(monitorInfo);
                }
                return monitorInfos;
            }
            catch (Exception error)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + error.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                computer.Close();
                OnEvent("==================== RAM End ====================");
            }
            return null;
        }

        /// <summary>
        /// HDD 정보 수집하여 HDD 객체 생성 후 반환
        /// </summary>
        internal List<HardwareMonitorInfo> HDD()
        {
            OnEvent("==================== HDD Start ====================");
            Computer computer = new Computer();
            try
            {
                List<HardwareMonitorInfo> monitorInfos = new List<HardwareMonitorInfo>();
                UpdateVisitor updateVisitor = new UpdateVisitor();
                computer.Open();
                computer.HDDEnabled = true;
                
                computer.Accept(updateVisitor);
                 
                foreach (IHardware hardware in computer.Hardware)
                {
                    // Disk readings follow the same shape: loads summed, last temperature kept,
                    // one entry per HDD hardware item.
                    if (hardware.HardwareType != HardwareType.HDD) continue;
                    
                    HardwareMonitorInfo monitorInfo = new HardwareMonitorInfo();
                    string Name = hardware.Name;
                    monitorInfo.Name = Name;

                    OnEvent("========== HardwareType(HDD):" + Name + " Start ==========");

                    foreach (ISensor sensor in hardware.Sensors)
                    {
                        OnEvent("==> Name: " + sensor.Name);
                        
                        if (sensor.SensorType == SensorType.Load)
                        {
                            float Load = sensor.Value.HasValue ? sensor.Value.Value : 0f;
                            OnEvent(String.Format("==> Load: {0}", Load));
                            // Summed like RAM, so a disk with load sensors reading 5 and 15
                            // reports 20.
                            monitorInfo.Load += Load;
                        }

                        if (sensor.SensorType == SensorType.Temperature)
                        {
                            float Temp = sensor.Value.HasValue ? sensor.Value.Value : 0f;
                            monitorInfo.Temp = Temp;
                            OnEvent(String.Format("==> Temp: {0}", Temp));
                        }

                    }

                    OnEvent("======");
                    OnEvent(String.Format("==> HDD Load: {0}", monitorInfo.Load));
                    OnEvent(String.Format("==> HDD Temp: {0}", monitorInfo.Temp));
                    OnEvent("========== HardwareType(HDD):" + Name + " End ==========");
                    monitorInfos.Add(monitorInfo);                
                }
                return monitorInfos;
            }
            catch (Exception error)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + error.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                computer.Close();
                OnEvent("==================== HDD End ====================");
            }
            return null;
        }

        /// <summary>
        /// Refreshes sensor values: VisitComputer hands each hardware item on to VisitHardware,
        /// which updates it and then recurses into its sub-hardware, so nested sensors are
        /// refreshed too.
        /// </summary>
        private class UpdateVisitor : IVisitor
        {
            public void VisitComputer(IComputer computer)
            {
                computer.Traverse(this);
            }

            public void VisitHardware(IHardware hardware)
            {
                hardware.Update();
                foreach (IHardware subHardware in hardware.SubHardware)
                    subHardware.Accept(this);
            }

            /// <summary>
            /// Left empty; values are read straight from each sensor after its hardware has been
            /// updated.
            /// </summary>
            public void VisitSensor(ISensor sensor)
            {
                
            }

            public void VisitParameter(IParameter parameter)
            {
                
            }
        }

        /// <summary>
        /// ISettings backed by the dictionary passed to the constructor, which replaces the one the
        /// field initializer creates; changes go straight into the caller's dictionary.
        /// </summary>
        private class MySettings : ISettings
        {
            private System.Collections.Generic.IDictionary<string, string> settings =
              new System.Collections.Generic.Dictionary<string, string>();

            public MySettings(System.Collections.Generic.IDictionary<string, string> settings)
            {
                this.settings = settings;
            }

            public bool Contains(string name)
            {
                return settings.ContainsKey(name);
            }

            /// <summary>
            /// Returns value as the default when name is missing, otherwise the stored string.
            /// </summary>
            public string GetValue(string name, string value)
            {
                string v;
                if (!settings.TryGetValue(name, out v))
                    return value;
                else
                    return v;
            }

            /// <summary>
            /// With a Dictionary, removing a name that is not present leaves it unchanged without
            /// an error.
            /// </summary>
            public void Remove(string name)
            {
                settings.Remove(name);
            }

            public void SetValue(string name, string value)
            {
                // The indexer adds a new name or overwrites an existing one, so repeated calls
                // keep only the last value.
                settings[name] = value;
            }
        }
    }
}
