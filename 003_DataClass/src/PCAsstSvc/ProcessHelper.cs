using System;
using DataClass;

namespace PCAsstSvc
{
    /// <summary>
    /// Service1 subscribes to its progress events; nothing in the service raises one yet.
    /// </summary>
    class ProcessHelper
    {
#pragma warning disable CS0067
        public event EventHandler<EventInfo> EventHandler;
#pragma warning restore CS0067
    }
}
