/*
 * Turns each PluginManager callback into a string in a static list, so tests can assert calls and
 * their order; DeviceAdded(5, 6, 1) adds "added 5 6 1".
 */
using System.Collections.Generic;
using Ixtelin.Emily.UISDK;

namespace TestPlugin
{
    /// <summary>
    /// A UI plug-in for the tests: records what PluginManager tells it.
    /// </summary>
    public class RecordingPlugin : PluginBase
    {
        /// <summary>
        /// Static, so it is shared by all instances and is never cleared here.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();

        public override void DeviceAdded(uint vid, uint pid, int handle)
        {
            Calls.Add(string.Format("added {0} {1} {2}", vid, pid, handle));
        }

        public override void DeviceRemoved(uint vid, uint pid, int handle)
        {
            Calls.Add(string.Format("removed {0} {1} {2}", vid, pid, handle));
        }

        public override void Shutdown()
        {
            Calls.Add("shutdown");
        }
    }
}
