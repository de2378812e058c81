using System.Collections.Generic;

namespace DataClass
{
    /// <summary>
    /// Hardware and OS inventory for one PC. There is no constructor, so every list stays null
    /// until the collector assigns it.
    /// </summary>
    class PCInfo
    {
        public string pc_id { get; set; }
        public int eqpt_id { get; set; }
        public string eqpt { get; set; }
        public string version { get; set; }
        public BaseBoardInfo mb { get; set; } //메인보드 정보
        public List<ProcessorInfo> cpus { get; set; } //CPU 정보
        public List<PhysicalMemoryInfo> rams { get; set; } //RAM 정보
        public List<PhysicalDiskInfo> phy_disklist { get; set; } //물리적 디스크 정보
        public List<LogicalDiskInfo> logical_disks { get; set; } //논리적 디스크 정보        
        public List<HDDInfo> smarts { get; set; } // SMART 정보
        public List<VideoControllerInfo> videos { get; set; } // 비디오 카드 정보
        public List<NICInfo> nics { get; set; } //NIC 정보
        public OperatingSystemInfo oper_system { get; set; }  //OS 정보
        public SystemProductInfo sys_product { get; set; } //제품 정보
        public string os { get; set; }
    }
}
