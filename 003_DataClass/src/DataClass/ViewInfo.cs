/*
 * Groups display values for one monitored PC: identity and connection state, CPU and RAM readings,
 * per-disk entries in HDD, IP texts and dealer contact fields.
 */
using System.Collections.Generic;

namespace DataClass
{
    public class ViewInfo
    {
        public string number { get; set; }
        public string number_alarm { get; set; }
        public string user { get; set; }
        public string installer { get; set; }
        public string os { get; set; }
        public string version { get; set; }
        public bool is_connected { get; set; }
        public TextInfo cpu_load { get; set; }
        public TextInfo cpu_temp { get; set; }
        public TextInfo ram_load { get; set; }
        public List<HDD> hdds { get; set; }
        public List<TextInfo> ips { get; set; }

        public string dealer_name { get; set; }
        public string dealer_service_tel { get; set; }

        /// <summary>
        /// Only the two lists are created here; the TextInfo and string properties stay null until
        /// filled.
        /// </summary>
        public ViewInfo()
        {
            hdds = new List<HDD>();
            ips = new List<TextInfo>();
        }
    }

    public class HDD
    {
        public int index { get; set; }
        public TextInfo name { get; set; }
        public List<TextInfo> space { get; set; }
        public TextInfo temp { get; set; }
        public TextInfo health { get; set; }

        /// <summary>
        /// space starts as an empty list, so one disk can hold several space entries without a null
        /// check.
        /// </summary>
        public HDD()
        {
            space = new List<TextInfo>();
        }
    }
}
