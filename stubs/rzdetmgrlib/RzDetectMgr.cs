// Stand-in for the USB device detection library. The attached devices are the lines of the text
// file named by the environment variable IXTELIN_DEVICE_LIST, one "VID PID" pair in hexadecimal
// per line (e.g. "1532 0203"). DetectMgr reports every listed device as connected, then watches
// the file every 500 ms and reports the devices added (connect) and removed (disconnect).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace rzdetmgrlib
{
    public enum DETECTEVENTTYPE
    {
        DETECTEVENT_CONNECT = 1,
        DETECTEVENT_DISCONNECT = 2
    }

    public delegate void OnDetectEventManagedHandler(uint flag, uint vid, uint pid, long handle);

    public class RzDetectMgr
    {
        private const string DeviceListVariable = "IXTELIN_DEVICE_LIST";
        private const int PollMilliseconds = 500;

        private readonly object _lock = new object();
        // Each device is kept as (vid << 32) | pid.
        private List<long> _devices = new List<long>();
        private Timer _timer;

        public event OnDetectEventManagedHandler OnDetectEventManaged;

        /// <summary>
        /// Reports every attached device as connected and starts watching the list.
        /// </summary>
        public void DetectMgr()
        {
            List<long> current = readDevices();
            lock (_lock)
            {
                _devices = current;
                if (null == _timer)
                {
                    _timer = new Timer(timer_Tick, null, PollMilliseconds, PollMilliseconds);
                }
            }
            foreach (long device in current)
            {
                report(DETECTEVENTTYPE.DETECTEVENT_CONNECT, device);
            }
        }

        private void timer_Tick(object state)
        {
            List<long> current;
            try
            {
                current = readDevices();
            }
            catch (IOException)
            {
                // The file is being written; read it on the next tick.
                return;
            }

            List<long> added = new List<long>();
            List<long> removed = new List<long>();
            lock (_lock)
            {
                foreach (long device in _devices)
                {
                    if (!current.Contains(device))
                    {
                        removed.Add(device);
                    }
                }
                foreach (long device in current)
                {
                    if (!_devices.Contains(device))
                    {
                        added.Add(device);
                    }
                }
                _devices = current;
            }

            foreach (long device in removed)
            {
                report(DETECTEVENTTYPE.DETECTEVENT_DISCONNECT, device);
            }
            foreach (long device in added)
            {
                report(DETECTEVENTTYPE.DETECTEVENT_CONNECT, device);
            }
        }

        private void report(DETECTEVENTTYPE type, long device)
        {
            uint vid = (uint)(device >> 32);
            uint pid = (uint)device;
            long handle = ((long)vid << 16) | pid;
            OnDetectEventManagedHandler handler = OnDetectEventManaged;
            if (null != handler)
            {
                handler((uint)type, vid, pid, handle);
            }
        }

        private static List<long> readDevices()
        {
            List<long> devices = new List<long>();
            string path = Environment.GetEnvironmentVariable(DeviceListVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return devices;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }
                uint vid;
                uint pid;
                if (uint.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vid)
                    && uint.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid))
                {
                    long device = ((long)vid << 32) | pid;
                    if (!devices.Contains(device))
                    {
                        devices.Add(device);
                    }
                }
            }
            return devices;
        }
    }
}
