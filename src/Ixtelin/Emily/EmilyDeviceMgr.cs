using Ixtelin.Emily.Common;
using rzdetmgrlib;
using System;
using System.Reflection;
using System.Windows;

namespace Ixtelin.Emily
{
    /// <summary>
    /// A device to be identified during AppStart/AppEnd and physical device Insert/Remove
    /// </summary>
    public class Device
    {
        /// <summary>
        /// USB product id of the device
        /// </summary>
        public uint Pid { get; set; }

        /// <summary>
        /// USB vendor id of the device
        /// </summary>
        public uint Vid { get; set; }

        /// <summary>
        /// Win32 handle of the device
        /// </summary>
        public long Handle { get; set; }
    };

    /// <summary>
    /// A manager for handling USB device detection during AppStart/AppEnd and physical device Insert/Remove
    /// </summary>
    public class DeviceMgr : IDisposable
    {
        #region DeviceMgr Class Initializers
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Only ever set to null by Dispose; Enumerate calls straight through it, so calling
        /// Enumerate after Dispose throws a NullReferenceException.
        /// </summary>
        private RzDetectMgr _detMgr;
        #endregion

        #region Device Management
        /// <summary>
        /// A callback when a device hardware status changes
        /// </summary>
        /// <param name="dev">The device that changed</param>
        /// <param name="pluggedin">true for device inserted and false for device removed</param>
        /// <param name="pluginCount"></param>
        public delegate void OnDeviceChangedDelegate(Device dev, bool pluggedin, int pluginCount);
        /// <summary>
        /// Starts empty and only shrinks through UnregisterPlugNotification, so until something
        /// adds to it, detection events are logged but reach no client.
        /// </summary>
        private OnDeviceChangedDelegate _callback = null;

        /// <summary>
        /// Creates the detection manager and subscribes the callback to its device events
        /// </summary>
        /// <param name="del">Device change callback</param>
        public void Init(OnDeviceChangedDelegate del)
        {
            _detMgr = new RzDetectMgr();
            _detMgr.OnDetectEventManaged += _detMgr_OnDetectEventManaged;
            _callback += del;

            _logger.Debug("{0}: Device Manager client subscribed", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Unsubscribe device manager callback event
        /// </summary>
        /// <param name="del">Device change callback</param>
        public void UnregisterPlugNotification(OnDeviceChangedDelegate del)
        {
            // Removing a delegate that was never added leaves the chain unchanged, and removing
            // the last one sets it back to null.
            _callback -= del;

            _logger.Debug("{0}: Device Manager client unsubscribed", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Manual enumeration of devices in use
        /// </summary>
        public void Enumerate()
        {
            _logger.Debug("DetectMgr::Begin enumerate");
            // Callbacks for each detected device arrive through _detMgr_OnDetectEventManaged,
            // possibly while this call is still running.
            _detMgr.DetectMgr();
            _logger.Debug("DetectMgr::End enumerate");
        }

        /// <summary>
        /// Device management interface callback (USB VID/PID on System Start)
        /// </summary>
        /// <param name="Flag">USB Insert/Remove Value</param>
        /// <param name="dwVendorId">USB Vendor Id</param>
        /// <param name="dwProductId">USB Product ID</param>
        /// <param name="hHandle">USB Device Win32 HANDLE</param>
        void _detMgr_OnDetectEventManaged(uint Flag, uint dwVendorId, uint dwProductId, Int64 hHandle)
        {
            Device d = new Device
            {
                Handle = hHandle,
                Pid = dwProductId,
                Vid = dwVendorId
            };

            // Flag is cast without checking, so any value other than CONNECT or DISCONNECT falls
            // through both branches and is dropped without a log entry.
            DETECTEVENTTYPE detType = (DETECTEVENTTYPE)Flag;
            if (detType == DETECTEVENTTYPE.DETECTEVENT_CONNECT)
            {
                _logger.Debug("{0}: CONNECT - detected VID={1}, PID={2}, HNDL={3}", MethodBase.GetCurrentMethod().Name, dwVendorId, dwProductId, hHandle);

                // Send event to any subscribed clients
                if (_callback != null)
                {
                    // The plugin count is always passed as 0 here; subscribers cannot take it as a
                    // real count of attached devices.
                    _callback(d, true, 0);
                }
            }
            else if (detType == DETECTEVENTTYPE.DETECTEVENT_DISCONNECT)
            {
                _logger.Debug("{0}: DISCONN - detected VID={1}, PID={2}, HNDL={3}", MethodBase.GetCurrentMethod().Name, dwVendorId, dwProductId, hHandle);

                // Send event to any subscribed clients
                if (_callback != null)
                {
                    _callback(d, false, 0);
                }
            }
        }
        #endregion

        #region IDisposable Implementation
        public void Dispose()
        {
            // Only drops the reference; callbacks and subscribers are left as they are.
            _detMgr = null;
        }
        #endregion
    };
}
