using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ixtelin.Emily;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// Device detection through DeviceMgr as App uses it; the detection stand-in reads the attached
    /// devices from the file that IXTELIN_DEVICE_LIST names.
    /// </summary>
    public class DeviceMgrTests
    {
        private readonly List<string> _events = new List<string>();

        private void OnDeviceChange(Device device, bool plugged, int pluginCount)
        {
            lock (_events)
            {
                // Four-digit hex makes vid 5426 and pid 67 read "1532 0043", the same text as in
                // the device list file.
                _events.Add(string.Format("{0} {1:X4} {2:X4}", plugged ? "in" : "out", device.Vid, device.Pid));
            }
        }

        private bool WaitFor(string expected)
        {
            for (int i = 0; i < 40; i++)
            {
                lock (_events)
                {
                    if (_events.Contains(expected))
                        return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void PlugAndUnplugReachTheCallbackUntilUnregistered()
        {
            string list = Path.Combine(TestFolder.Create(), "devices.txt");
            File.WriteAllText(list, "1532 0043\n1532 0203\n");
            Environment.SetEnvironmentVariable("IXTELIN_DEVICE_LIST", list);

            DeviceMgr deviceMgr = new DeviceMgr();
            deviceMgr.Init(OnDeviceChange);
            deviceMgr.Enumerate();
            // Enumerate reports the listed devices before returning and in file order, so no wait
            // is needed here.
            Assert.Equal(new[] { "in 1532 0043", "in 1532 0203" }, _events);

            File.WriteAllText(list, "1532 0043\n");
            Assert.True(WaitFor("out 1532 0203"));

            deviceMgr.UnregisterPlugNotification(OnDeviceChange);
            File.WriteAllText(list, "1532 0043\n1532 0110\n");
            // The full wait ending with no "in" event shows that the unregistered callback is no
            // longer called.
            Assert.False(WaitFor("in 1532 0110"));
            deviceMgr.Dispose();
        }
    }
}
