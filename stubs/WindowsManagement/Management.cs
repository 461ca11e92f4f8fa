// Stand-in for System.Management's WMI event watcher (Windows only; Mono throws
// NotImplementedException). Only the members the service calls. The watcher raises EventArrived
// with EventType N when a file named after the event class (for example
// Win32_PowerManagementEvent) holding N appears beside the program; the file is then removed.
// Other content is logged and ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        public string EventClassName { get; }

        public WqlEventQuery(string eventClassName)
        {
            EventClassName = eventClassName;
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> _properties = new Dictionary<string, PropertyData>();

        public PropertyData this[string propertyName] => _properties[propertyName];

        internal void Add(string name, object value)
        {
            _properties[name] = new PropertyData { Value = value };
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly string _triggerFile;
        private Timer _timer;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _triggerFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, query.EventClassName);
        }

        public void Start()
        {
            _timer = new Timer(_ => Poll(), null, 500, 500);
        }

        private void Poll()
        {
            if (!File.Exists(_triggerFile))
            {
                return;
            }
            string text = File.ReadAllText(_triggerFile).Trim();
            File.Delete(_triggerFile);
            if (!ushort.TryParse(text, out ushort eventType))
            {
                Logger.Log.Warn($"[WMI stand-in] {_triggerFile} held \"{text}\", not an event number: ignored");
                return;
            }

            var newEvent = new ManagementBaseObject();
            newEvent.Properties.Add("EventType", eventType);
            EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = newEvent });
        }
    }
}
