/*
 * Tracks monitoring statistics per device in three MonitorStats lists, loads, temps and healths.
 * Each entry keeps the high, low and count of the readings fed to it through val. device_number
 * grows the lists to a requested size and stamps each new entry with the current device_id, so
 * device_id should be set before that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataClass
{
    class MonitorInfo
    {
        public int device_id { get; set; }
        public int monitor_time { get; set; }
        public List<MonitorStats> loads { get; set; }
        public List<MonitorStats> temps { get; set; }
        public List<MonitorStats> healths { get; set; }

        public MonitorInfo()
        {
            loads = new List<MonitorStats>();
            temps = new List<MonitorStats>();
            healths = new List<MonitorStats>();
        }

        /// <summary>
        /// Each pass adds at most one entry per list, so every list ends with at least number
        /// entries, and longer lists are left alone. A number of 2 on empty lists adds six entries
        /// and, with initial's pause, takes about 600 ms.
        /// </summary>
        public void device_number(int number)
        {
            for (int i = 0; i < number; i++)
            {                
                if (loads.Count < number)
                {
                    // monitor_type is 1 for entries in loads, 2 in temps and 3 in healths.
                    MonitorStats stat = new MonitorStats { device_id = device_id, monitor_type = 1 };
                    stat.initial();
                    loads.Add(stat);
                }

                if (temps.Count < number)
                {
                    MonitorStats stat = new MonitorStats { device_id = device_id, monitor_type = 2 };
                    stat.initial();
                    temps.Add(stat);
                }

                if (healths.Count < number)
                {
                    MonitorStats stat = new MonitorStats { device_id = device_id, monitor_type = 3 };
                    stat.initial();
                    healths.Add(stat);
                }
            }            
        }
    }

    class MonitorStats
    {
        public string pc_id { get; set; }
        public int device_id { get; set; }
        public int monitor_type { get; set; }
        public string number { get; set; }
        public float high { get; set; }
        public float low { get; set; }
        public int count { get; set; }
        public bool flag { get; set; }

        public void initial()
        {
            // The 100 ms pause keeps millisecond stamps made one after another from matching.
            System.Threading.Thread.Sleep(100);
            number = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
            high = 0;
            low = 0;
            count = 0;
            flag = false;
        }

        public void add() { count += 1;  }
        /// <summary>
        /// The first reading after initial sets low, so readings 40 then 55 leave high 55 and low 40.
        /// count goes up for every reading.
        /// </summary>
        public void val(float _val)
        {
            if (_val > high)
            {
                high = _val;
            }

            if (count == 0 || _val < low)
            {
                low = _val;
            }
            add();
        }
    }
}
