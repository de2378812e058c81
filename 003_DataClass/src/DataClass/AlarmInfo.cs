/*
 * Holds one alarm record for a device: its time, plus measured load and temperature alongside
 * their thresholds.
 */
namespace DataClass
{
    class AlarmInfo
    {
        public int device_id { get; set; }
        public int alarm_time { get; set; }
        public int alarm_load_value { get; set; }
        public int alarm_load_threshold { get; set; }
        public int alarm_temp_value { get; set; }
        public int alarm_temp_threshold { get; set; }
    }
}
