/*
 * Drives a native configurator library described by a plugin info file. It reads that info, loads
 * and binds the library through CommonConfigNativeOps, and forwards UI, device, profile, update
 * and shutdown events to it. The _pluginInfo field serves as the loaded flag: StartConfig sets it
 * through LoadDLL, and UnloadDLL clears it. The expected order is StartConfig, then event calls,
 * then Terminate and UnloadDLL. The static helpers IsInstalled and PurgeOlderVersion read the info
 * file afresh instead of using the loaded state.
 */
using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Controls;

namespace Ixtelin.Emily.UI
{
    public class CommonConfigLoader : Singleton<CommonConfigLoader>
    {
        /// <summary>
        /// Members keep the same order as CommonConfigNativeOps.terminateReason, because Terminate
        /// converts between the two by a plain cast: user is 1 and updater is 2 in both.
        /// </summary>
        public enum terminateReason
        {
            unspecified,
            user,
            updater,
        };

        /// <summary>
        /// Non-null only while a library loaded by LoadDLL is held. Most members here guard on it.
        /// DeviceAdded, ReportUpdateCount and GetDeviceProfiles rely on the handle check in
        /// CommonConfigNativeOps instead.
        /// </summary>
        private PluginInfo _pluginInfo = null;

        private CommonConfigLoader()
        {
        }


        public void PurgeOlderVersion()
        {
            // Reads the info file directly rather than using _pluginInfo, so it can run before
            // StartConfig.
            PluginInfo cinfo = PluginInfo.Load();
            if (cinfo == null)
            {
                _logger.Debug("DeviceInfo.xml not found");
                return;
            }

            _logger.Debug("DeviceInfo.xml, dll={0}, vers={1}", cinfo.AssemblyName, cinfo.LatestVersion);
            if (cinfo.AssemblyName.Contains("Managed") || cinfo.LatestVersion.StartsWith("1.0"))
            {
                string root = PluginInfo.PluginInfoSpec.FolderName;
                // The recursive delete removes the plugin folder and everything below it.
                // Exceptions from Directory.Delete propagate to the caller.
                Directory.Delete(root, true);
                _logger.Debug("Purged old version");
            }
            else
            {
                _logger.Debug("Keeping current version");
            }
        }


        public static bool IsLoaded()
        {
            // True from a successful LoadDLL until UnloadDLL clears the field, even when the
            // native side rejected initialization.
            return Singleton<CommonConfigLoader>.Instance._pluginInfo != null;
        }


        public static bool IsInstalled()
        {
            PluginInfo pluginInfo = PluginInfo.Load();
            if (pluginInfo == null)
            {
                // Resetting the static DLLVersion on each failure path keeps it from showing a
                // version left by an earlier successful check.
                DLLVersion = "0.0.0.0";
                return false;
            }

            // The assembly file is expected directly inside the plugin folder, under the name
            // given in the info file.
            string installPath = Path.Combine(PluginInfo.PluginInfoSpec.FolderName, pluginInfo.AssemblyName);
            if (!File.Exists(installPath))
            {
                DLLVersion = "0.0.0.0";
                return false;
            }

            // FileVersion comes from the file's version resource and can be null when the file has
            // none.
            DLLVersion = FileVersionInfo.GetVersionInfo(installPath).FileVersion;
            _logger.Debug("ConfigDLL Installed, path={0}, vers={1}", installPath, DLLVersion);
            return true;
        }


        /// <summary>
        /// Loading and initializing happen only once; a second call just reports success. If
        /// LoadDLL fails partway, _pluginInfo is cleared again, so a later call retries the load.
        /// </summary>
        public bool StartConfig()
        {
            // The result reports only loading and binding. A rejected InitializeDLL is logged
            // there but still leaves ret true and _pluginInfo set.
            bool ret = false;

            if (_pluginInfo == null)
            {
                if (LoadDLL())
                {
                    CommonConfigLoader.Instance.InitializeDLL();
                    _logger.Debug("CommonConfig::loaded - {0}", _pluginInfo.DLLLoadPath);
                    ret = true;
                }
            }
            else
            {
                _logger.Debug("CommonConfig::loaded already - {0}", _pluginInfo.DLLLoadPath);
                ret = true;
            }

            return ret;
        }

        public List<ushort> VirtualPIDs
        {
            get
            {
                // Starts empty, so the property returns an empty list, never null, when nothing is
                // installed.
                List<ushort> retVal = new List<ushort>();
                if (IsInstalled())
                {
                    // Loads the info again instead of reading _pluginInfo, so this works whether
                    // or not StartConfig has run. IsInstalled has already refreshed DLLVersion as
                    // a side effect.
                    PluginInfo pluginInfo = PluginInfo.Load();
                    if (pluginInfo != null)
                    {
                        foreach (PluginDevice pd in pluginInfo.VirtualDevices)
                        {
                            retVal.Add(pd.PID);
                        }
                    }
                }

                return retVal;
            }
        }

        private bool LoadDLL()
        {
            // The steps must run in this order: the info supplies DLLLoadPath, and the library
            // must be loaded before its exports can be looked up. Each failure undoes what the
            // earlier steps set.
            if (!LoadConfigInfo())
            {
                if ((_pluginInfo == null) || (null == _pluginInfo.DLLLoadPath))
                {
                    _logger.Debug("Failed to load common configurator info.");
                }
                else
                {
                    _logger.Debug("Failed to load {0} info - bad folder structure, reinstall configurator.", _pluginInfo.DLLLoadPath);
                }
                return false;
            }

            if (!CommonConfigNativeOps.LoadNativeLibrary(_pluginInfo.DLLLoadPath))
            {
                _logger.Debug("Failed to load the common configurator - {0}.", _pluginInfo.DLLLoadPath);
                // Clearing the info here lets a later StartConfig retry from the start.
                _pluginInfo = null;
                return false;
            }

            if (!CommonConfigNativeOps.LoadNativeIface())
            {
                _logger.Debug("Common Configurator {0} doesnt implement Synapse interface", _pluginInfo.DLLLoadPath);
                // UnloadDLL frees the library, clears every stored export pointer and resets
                // _pluginInfo, so a half-bound library is not kept.
                UnloadDLL();
                return false;
            }

            return true;
        }

        private bool InitializeDLL()
        {
            if (_pluginInfo != null)
            {
                if (CommonConfigNativeOps.NativeInitialize())
                {
                    _logger.Debug("CommonConfig::InitializeDLL");
                    return true;
                }
                else
                {
                    _logger.Debug("CommonConfig::InitializeDLL-REJECTED");
                }
            }
            else
            {
                _logger.Debug("CommonConfig::DLL not loaded");
            }
            return false;
        }

        private bool LoadConfigInfo()
        {
            if (_pluginInfo == null)
            {
                // Reuses info already held; otherwise reads the file.
                _pluginInfo = PluginInfo.Load();
            }

            if (_pluginInfo == null)
            {
                _logger.Debug("DeviceInfo.xml not found");
                return false;
            }

            foreach (PluginDevice pd in _pluginInfo.PluginDevices)
            {
                // HomeFolder becomes the plugin folder joined with the device's HomeDirectory.
                // HomeDirectory(Device) still returns the raw HomeDirectory value.
                pd.HomeFolder = Path.Combine(PluginInfo.PluginInfoSpec.FolderName, pd.HomeDirectory);
                _logger.Debug("Device::PID={0}, Home={1}, installed={2}", pd.PID, pd.HomeDirectory, pd.IsInstalled);
            }

            return true;
        }

        public void Terminate(terminateReason reason)
        {
            if (_pluginInfo != null)
            {
                // The native side may refuse shutdown, and the terminate export is called only on
                // approval. When the library lacks RequestShutdown, NativeRequestShutdown answers
                // true, so termination proceeds.
                if (CommonConfigNativeOps.NativeRequestShutdown())
                {
                    _logger.Debug("CommonConfig::Shutdown");
                    CommonConfigNativeOps.NativeTerminate((CommonConfigNativeOps.terminateReason)reason);
                }
                else
                {
                    _logger.Debug("CommonConfig::Shutdown-REJECTED");
                }
            }
        }

        public void UnloadDLL()
        {
            if (_pluginInfo != null)
            {
                _logger.Debug("CommonConfig::UnloadDLL");
                // FreeNativeLibrary also resets the native handle and all bound pointers, so later
                // native calls log and return instead of calling into the freed module.
                CommonConfigNativeOps.FreeNativeLibrary();
                _pluginInfo = null;
            }
        }

        public void ShowUI()
        {
            if (_pluginInfo != null)
            {
                // A zero window handle means the library was not loaded, the export was missing,
                // the call threw, or it returned zero; only then is a failure logged.
                if (CommonConfigNativeOps.NativeUIOpen() == IntPtr.Zero)
                {
                    _logger.Debug("{0} failed to open UI", _pluginInfo.DLLLoadPath);
                }
            }
        }

        public void ReportUpdateCount(int updateCount)
        {
            // UpdatesAvailable fires only for a positive count, while the count itself is sent
            // every time, including 0.
            if (updateCount > 0)
            {
                CommonConfigNativeOps.NativeUpdatesAvailable();
            }
            CommonConfigNativeOps.NativeUpdatesAvailableCount(updateCount);
        }

        public void DeviceAdded(uint vid, uint pid)
        {
            // Forwarded without checking _pluginInfo; CommonConfigNativeOps skips the call when no
            // library is loaded.
            CommonConfigNativeOps.NativeDeviceAdded(vid, pid);
        }

        public PluginDevice FindDevice(uint pid)
        {
            // Matches on PID only, unlike HomeDirectory and IsInstalled(Device), which also
            // require the VID to match. Returns null when not loaded or not found.
            return _pluginInfo == null ? null : _pluginInfo.PluginDevices.Find(x => x.PID == pid);
        }

        public void DeviceRemoved(uint vid, uint pid)
        {
            PluginDevice pd = FindDevice(pid);
            // Removal is reported only for devices the info marks installed; unknown PIDs are
            // dropped without logging.
            if (pd != null && pd.IsInstalled)
            {
                CommonConfigNativeOps.NativeDeviceRemoved(vid, pid);
            }
        }

        public List<MenuItem> GetDeviceProfiles(uint pid)
        {
            // The native side returns names joined by '\n', with the selected one ending in '\b'.
            // An empty result covers not loaded, a missing export and failures alike.
            string profileNames = CommonConfigNativeOps.NativeGetDeviceProfiles(pid);
            if (string.IsNullOrEmpty(profileNames))
            {
                _logger.Debug("No profiles for device PID {0} reported", pid);
                // Returns null rather than an empty list, so callers must test for null.
                return null;
            }

            // this means newline is part of the delimiter
            string[] names = profileNames.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);


            List<MenuItem> retList = new List<MenuItem>();
            // mark the current profile with a specific indicator
            foreach(string checkMeName in names)
            {
                //check for indicator on the last character
                bool bSelected = (checkMeName[checkMeName.Length - 1] == '\b');
                // Example: "alpha\nbeta\b" gives items "alpha" unchecked and "beta" checked, with
                // the marker stripped from the header.
                string profileName = bSelected ? checkMeName.Remove(checkMeName.Length - 1) : checkMeName;

                // create items
                MenuItem newItem = new MenuItem {
                    Header = profileName,
                    IsCheckable = true,
                    IsChecked = bSelected
                };

                newItem.Click += new System.Windows.RoutedEventHandler(menuItem_Click);
                // The PID is stored boxed as uint, and menuItem_Click unboxes it as UInt32.
                // Storing any other integer type here would make that unbox throw.
                newItem.Tag = pid;
                retList.Add(newItem);
            }
            return retList;
        }

        public string HomeDirectory(Device device)
        {
            string ret = string.Empty;
            if(_pluginInfo != null)
            {
                foreach(PluginDevice pd in _pluginInfo.PluginDevices)
                    if(pd.PID == device.Pid && pd.VID == device.Vid)
                    {
                        // Returns the raw HomeDirectory from the info, not the combined
                        // HomeFolder. Returns an empty string when not loaded or when no PID and
                        // VID pair matches.
                        ret = pd.HomeDirectory;
                        break;
                    }
            }
            return ret;
        }

        public List<PluginDevice> VirtualDevices
        {
            get
            {
                if (_pluginInfo == null)
                {
                    // A fresh empty list when nothing is loaded.
                    return new List<PluginDevice>();
                }
                return _pluginInfo.VirtualDevices;
            }
        }

        public bool IsInstalled(Device device)
        {
            if(_pluginInfo != null)
            {
                foreach(PluginDevice pd in _pluginInfo.PluginDevices)
                {
                    // The first entry with both PID and VID equal decides. Returns false when not
                    // loaded or unmatched.
                    if( pd.PID == device.Pid && pd.VID == device.Vid)
                        return pd.IsInstalled;
                }
            }

            return false;
        }

        void menuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MenuItem mItem = sender as MenuItem;
            
            if(mItem != null)
            {
                // The header was set from the stripped profile name, so the native side receives
                // the name without the '\b' marker.
                string profileName = mItem.Header.ToString();
                UInt32 pid = (UInt32)mItem.Tag;

                CommonConfigNativeOps.NativeDeviceProfileSelected(pid, profileName);
            }
        }

        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static string DLLVersion = "0.0.0.0";
    }
}
