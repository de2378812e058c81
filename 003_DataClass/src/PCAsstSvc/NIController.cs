/*
 * Lists the machine's Ethernet and Wi-Fi adapters that are currently up. For each it records a
 * dash-separated MAC, the interface type name and one IPv4 address, then returns them sorted by
 * MAC. Progress and errors go through the same kind of message event as the WMI reader. Both an
 * exception and finding no interfaces yield null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using DataClass;

namespace PCAsstSvc
{
    /// <summary>
    /// 网卡操作类
    /// </summary>
    class NIController
    {
        public event EventHandler<EventInfo> EventHandler;
        protected virtual void OnEvent(string Message)
        {
            EventHandler?.Invoke(this, new EventInfo(Message));
        }

        /// <summary>
        /// 获取NetworkInterfaceController
        /// </summary>
        /// <returns></returns>
        internal List<NICInfo> NetworkInterfaceController()
        {
            try
            {
                // The start marker is inside the try, so it is emitted before anything that can
                // throw.
                OnEvent("==================== NetworkInterfaceController Start ====================");
                List<NICInfo> nICInfos = new List<NICInfo>();
                //获取整个计算机的网络共享
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

                // Returns null rather than an empty list; the finally still writes the end marker.
                if (interfaces == null || interfaces.Length == 0)
                    return null;

                //表示有可能有几块网卡
                foreach (var face in interfaces)
                {
                    //网卡的类型只获取以太网类型和无线类型
                    var type = Enum.GetName(typeof(NetworkInterfaceType), face.NetworkInterfaceType);
                    // Other interface types, and adapters whose status is not Up, are skipped
                    // silently, with no markers.
                    switch (face.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.Wireless80211:
                            //只选择联通状态的网卡
                            switch (face.OperationalStatus)
                            {
                                case OperationalStatus.Up:
                                    OnEvent("========== Adapter:" + type + " Start ==========");
                                    var info = new NICInfo();

                                    //获取网卡物理地址
                                    PhysicalAddress address = face.GetPhysicalAddress();
                                    //以字符串方式和标准MAC地址格式表示的物理地址，用“-”连接各段地址，如“01-02-03-04-05-06”
                                    byte[] bytes = address.GetAddressBytes();
                                    // Starts as null so the first byte gets no leading dash. An
                                    // adapter with no address bytes leaves it null; it sorts first.
                                    string mac = null;
                                    foreach (var item in bytes)
                                    {
                                        if (mac != null) mac += "-";
                                        // Example: the bytes 0x00, 0x1A, 0x2B give "00-1A-2B".
                                        mac += item.ToString("X2");
                                    }

                                    //获取IP地址
                                    string ipv4 = string.Empty;
                                    //获取网络接口的IP地址信息
                                    IPInterfaceProperties ip = face.GetIPProperties();
                                    //单播地址
                                    UnicastIPAddressInformationCollection ips = ip.UnicastAddresses;
                                    // Each qualifying address overwrites the previous one, so the
                                    // last non-loopback, non-IPv6 unicast address wins; with none,
                                    // IP stays an empty string.
                                    foreach (var ipadd in ips)
                                    {
                                        //判断是否为网卡的ip地址，而不是环回地址（比如127.0.0.1）
                                        if (IPAddress.IsLoopback(ipadd.Address) == false)
                                        {
                                            if (ipadd.Address.AddressFamily != AddressFamily.InterNetworkV6)
                                                ipv4 = ipadd.Address.ToString();
                                        }
                                    }
                                    info.MAC = mac;
                                    // The "G" format yields the enum name, such as "Ethernet" or
                                    // "Wireless80211".
                                    info.Interface = face.NetworkInterfaceType.ToString("G");
                                    info.IP = ipv4;

                                    nICInfos.Add(info);

                                    OnEvent("==> MAC: " + info.MAC);
                                    OnEvent("==> Interface " + info.Interface);
                                    OnEvent("==> IP: " + info.IP);

                                    OnEvent("========== Adapter:" + type + " End ==========");
                                    break;
                                default:
                                    break;
                            }
                            break;
                        default:
                            break;
                    }
                }
                // string.Compare is culture-sensitive here, and List.Sort is unstable, so adapters
                // with equal MACs keep no guaranteed order.
                nICInfos.Sort((x, y) => string.Compare(x.MAC, y.MAC));
                return nICInfos;
            }
            catch (Exception ex)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + ex.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== NetworkInterfaceController End ====================");
            }

            // Reached only after an exception.
            return null;
        }

    }

}
