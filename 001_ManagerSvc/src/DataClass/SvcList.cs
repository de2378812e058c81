using System.Collections.Generic;

namespace DataClass
{
    /// <summary>
    /// The svclist request to the management server and its answer: the services to keep.
    /// </summary>
    internal class SvcList
    {
        public string action { get; set; }
        public List<SvcInfo> svcs { get; set; }
    }
}
