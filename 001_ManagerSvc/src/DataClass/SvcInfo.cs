/*
 * Carries a service's name, version, port, status, action and result, together with a server URL
 * and port, as plain properties.
 */
namespace DataClass
{
    internal class SvcInfo
    {

        public string svc_name { get; set; }
        public string svc_version { get; set; }
        public int svc_port { get; set; }
        public int svc_status { get; set; }
        public string svc_action { get; set; }

        public string svc_result { get; set; }

        public string server_url { get; set; }
        public int server_port { get; set; }
    }
}
