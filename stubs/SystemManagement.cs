// Stand-in for System.Management's WMI event watcher, as Form1 uses it to hear of USB devices
// arriving and leaving. Mono's own throws NotImplementedException from WqlEventQuery. Here the
// device-change events come from the stand-in devices in this folder being plugged in or unplugged.
using System.Collections.Generic;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private static readonly List<ManagementEventWatcher> started = new List<ManagementEventWatcher>();

        public ManagementEventWatcher(WqlEventQuery query)
        {
            Query = query;
        }

        public WqlEventQuery Query { get; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            lock (started)
            {
                started.Add(this);
            }
        }

        /// <summary>
        /// Called by a stand-in device when it is plugged in or unplugged; like WMI, the started
        /// watchers raise EventArrived on a worker thread.
        /// </summary>
        internal static void RaiseDeviceChange()
        {
            ManagementEventWatcher[] watchers;
            lock (started)
            {
                watchers = started.ToArray();
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                foreach (ManagementEventWatcher watcher in watchers)
                {
                    watcher.EventArrived?.Invoke(watcher, new EventArrivedEventArgs());
                }
            });
        }
    }
}
