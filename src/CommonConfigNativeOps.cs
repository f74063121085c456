/*
 * Wraps a native configurator library behind static methods. LoadNativeLibrary loads it by path,
 * LoadNativeIface resolves each named export into _nativeIfaceMap, and each call wrapper turns a
 * stored pointer into a delegate and invokes it. All state is static and shared: the module
 * handle, its path, and the map's Func pointers, which FreeNativeLibrary resets together. Calls
 * must follow load, then bind, then NativeInitialize, with FreeNativeLibrary last. Each call
 * wrapper first checks the handle, catches and logs exceptions, and returns a default value when
 * nothing is loaded or the call fails.
 */
using Ixtelin.Emily.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;


namespace Ixtelin.Emily.UI
{
    /// <summary>
    /// Holds no instance state; every member used from outside is static.
    /// </summary>
    public class CommonConfigNativeOps
    {
        /// <summary>
        /// Used to identify the functions being fetched from the DLL
        /// </summary>
        enum NativeIfaceMethodID
        {
            Init,
            Term,
            OpenUI,
            DeviceAdded,
            DeviceRemoved,
            GetProfiles,
            ProfileSelected,
            RequestShutdown,
            UpdatesAvailable,
            UpdatesAvailableCount,
            TermWithReason,
        };


        /// <summary>
        /// One map entry. Func stays zero until LoadNativeIface resolves it, and a zero Func makes
        /// the matching wrapper skip the call. Required decides whether a missing export fails the
        /// whole bind.
        /// </summary>
        class NativeIfaceMethod
        {
            public IntPtr Func { get; set; }
            public String FuncName { get; set; }
            public bool Required { get; set; }
        };

        
        /// <summary>
        /// Values 0, 1 and 2 are passed as an int to ConfigTerminateWithReason and must match the
        /// loader's enum order. unspecified selects the older ConfigTerminate instead.
        /// </summary>
        public enum terminateReason
        {
            unspecified,
            user,
            updater
        };


        #region Configurator DLL interface for Synapse

        /// <summary>
        /// These delegates carry no UnmanagedFunctionPointer attribute, so they use the platform
        /// default calling convention. A bool return is marshaled as a 4-byte Win32 BOOL.
        /// </summary>
        delegate bool NativeInitializeInvoker();

        delegate bool NativeTerminateInvoker();

        /// <summary>
        /// The reason arrives as a plain int, so the native side sees 1 for user and 2 for updater.
        /// </summary>
        delegate bool NativeTerminateWithReasonInvoker(int reason);

        //! May activate the UI if it is not open already
        delegate IntPtr NativeUIOpenInvoker();

        /// <summary>
        /// VID and PID arrive as signed ints. Callers cast from uint, which keeps the bit pattern
        /// in the default unchecked context.
        /// </summary>
        delegate void NativeDeviceAddedInvoker(int vid, int pid);

        delegate void NativeDeviceRemovedInvoker(int vid, int pid);

        /// <summary>
        /// Concatenated profile names. 
        /// Names are delimited by \n and selected profile is marked with trailing slug character \b.
        /// Eg: priposo\nerectus\nbypass\b
        /// </summary>
        delegate void NativeGetDeviceProfilesInvoker([MarshalAs(UnmanagedType.LPWStr)]StringBuilder profileNames, UInt32 cbBufSize, int pid);

        /// <summary>
        /// The name is marshaled as a null-terminated UTF-16 string for the duration of the call.
        /// </summary>
        delegate void NativeDeviceProfileSelectedInvoker(int pid, [MarshalAs(UnmanagedType.LPWStr)]String profilename);

        /// <summary>
        /// True means the native side accepts shutdown, and the loader terminates only after a true
        /// answer.
        /// </summary>
        delegate bool NativeRequestShutdownInvoker();

        delegate bool NativeUpdatesAvailableInvoker();

        delegate bool NativeUpdatesAvailableCountInvoker(int updateCount);

        #endregion  // Configurator DLL interface for Synapse


        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Zero means no library is loaded, and every call wrapper checks it first. Only
        /// LoadNativeLibrary sets it, and only FreeNativeLibrary clears it.
        /// </summary>
        private static IntPtr _commonConfigDLL = IntPtr.Zero;

        /// <summary>
        /// Used only in log messages.
        /// </summary>
        private static string _commonDllPath = string.Empty;

        /// <summary>
        /// Eleven entries: eight required exports whose absence fails LoadNativeIface, and three
        /// optional ones (terminate with reason and both update notices) that may stay zero. Adding
        /// an export needs an ID, an entry here, a delegate and a wrapper.
        /// </summary>
        private static Dictionary<NativeIfaceMethodID, NativeIfaceMethod> _nativeIfaceMap = new Dictionary<NativeIfaceMethodID, NativeIfaceMethod>
        {
            // Add new native methods here. Function name is as it appears in the dll being loaded.
            { NativeIfaceMethodID.Init, new NativeIfaceMethod{ FuncName = "ConfigInitialize", Required = true } },
            { NativeIfaceMethodID.Term, new NativeIfaceMethod{ FuncName = "ConfigTerminate", Required = true } },
            { NativeIfaceMethodID.TermWithReason, new NativeIfaceMethod{ FuncName = "ConfigTerminateWithReason", Required = false } },
            { NativeIfaceMethodID.OpenUI, new NativeIfaceMethod{ FuncName = "UIOpen", Required = true } },
            { NativeIfaceMethodID.DeviceAdded, new NativeIfaceMethod{ FuncName = "DeviceAdded", Required = true} },
            { NativeIfaceMethodID.DeviceRemoved, new NativeIfaceMethod{ FuncName = "DeviceRemoved", Required = true } },
            { NativeIfaceMethodID.GetProfiles, new NativeIfaceMethod{ FuncName = "GetDeviceProfiles", Required = true } },
            { NativeIfaceMethodID.ProfileSelected, new NativeIfaceMethod{ FuncName = "DeviceProfileSelected", Required = true } },
            { NativeIfaceMethodID.RequestShutdown, new NativeIfaceMethod { FuncName = "RequestShutdown", Required = true } },
            { NativeIfaceMethodID.UpdatesAvailable, new NativeIfaceMethod { FuncName = "UpdatesAvailable", Required = false  } },
            { NativeIfaceMethodID.UpdatesAvailableCount, new NativeIfaceMethod{ FuncName = "UpdatesAvailableCount", Required = false } },
        };


        #region Common Config DLL Fxn Pointer Exposure

        /// <summary>
        /// SetLastError makes the runtime capture the Win32 error after the call, which
        /// LoadNativeLibrary reads through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern uint GetLastError();

        /// <summary>
        /// Looks up function pointers corresponding to native interface method
        /// modifies _nativeIfaceMap[].Func with corresponding function pointers
        /// </summary>
        public static bool LoadNativeIface()
        {
            //get function pointers for all registered functions
            foreach (KeyValuePair<NativeIfaceMethodID, NativeIfaceMethod> kvp in _nativeIfaceMap)
            {
                // A name the module does not export, or a zero library handle, gives a zero
                // pointer.
                IntPtr ptr = GetFunctionPtr(kvp.Value.FuncName, _commonConfigDLL);
                if (ptr == IntPtr.Zero)
                {
                    // Optional exports fall through and store zero, so their wrappers later skip
                    // the call and return their default.
                    if (kvp.Value.Required)
                    {
                        _logger.Debug("Common configurator {0} version mismatch, missing {1} interface", _commonDllPath, kvp.Value.FuncName);
                        // Returns on the first missing required export. Pointers resolved earlier
                        // in this pass stay stored until the caller frees the library.
                        return false;
                    }
                }
                // Changing a property of the entry object, not the dictionary itself, is allowed
                // during enumeration. Every wrapper reads the pointer from this shared object.
                kvp.Value.Func = ptr;
            }

            return true;
        }

        /// <summary>
        /// Run by FreeNativeLibrary so no pointer into an unloaded module survives; it always
        /// returns true.
        /// </summary>
        public static bool FreeNativeIface()
        {
            //clear function pointers for all registered functions
            foreach (KeyValuePair<NativeIfaceMethodID, NativeIfaceMethod> kvp in _nativeIfaceMap)
            {
                kvp.Value.Func = IntPtr.Zero;
            }

            return true;
        }


        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr hLibModule);

        /// <summary>
        /// Returns zero when the handle is zero, the name is not exported, or the lookup throws.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        private static IntPtr GetFunctionPtr(string functionName, IntPtr nativeLibPtr)
        {
            IntPtr ret = IntPtr.Zero;
            try
            {
                if (nativeLibPtr != IntPtr.Zero)
                {
                    // GetProcAddress precisely matches method names which for us is the same as the symbols, MAY BE NAME-MANGLED!
                    Encoding encoding = Encoding.GetEncoding(1252);

                    // convert from unicode to ANSI
                    byte[] functionNameAnsi = encoding.GetBytes(functionName);

                    // The name is round-tripped through the single-byte encoding before lookup, so
                    // a character that encoding lacks is replaced rather than passed on; plain
                    // ASCII names pass unchanged.
                    ret = Interop.GetProcAddress(nativeLibPtr, encoding.GetString(functionNameAnsi));
                    if (ret == IntPtr.Zero)
                    {
                        _logger.Debug("{0}:{1} is not implemented in the common configurator", System.Reflection.MethodBase.GetCurrentMethod().Name, functionName);
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex);
            }
            return ret;
        }
        #endregion

        #region Common Configurator Methods

        public static bool LoadNativeLibrary(string dllName)
        {
            // ret turns false when LoadLibrary returns a zero handle.
            bool ret = true;

            try
            {
                _logger.Debug("loadDLL from {0}", dllName);
                // A relative path is resolved through the Windows DLL search order, while a full
                // path loads exactly that file.
                IntPtr aDLLPtr = LoadLibrary(dllName);
                if (aDLLPtr == IntPtr.Zero)
                {
                    // Marshal.GetLastWin32Error is the documented way to read this value after a
                    // SetLastError import; the runtime may overwrite what GetLastError returns.
                    uint err = (uint)Marshal.GetLastWin32Error();
                    _logger.Debug("lodDLL failed, path={0}, error={1}", dllName, err);

                    ret = false;
                }
                else
                {
                    // Handle and path are recorded only on success, so a failed attempt leaves the
                    // stored state as it was.
                    _commonConfigDLL = aDLLPtr;
                    _commonDllPath = dllName;
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }

            return ret;
        }

        public static void FreeNativeLibrary()
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to free common configurator that wasn't loaded");
                return;
            }

            try
            {
                FreeLibrary(_commonConfigDLL);
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
            finally
            {
                // The finally block resets the handle, the path and every export pointer even if
                // FreeLibrary throws, so all wrappers afterwards treat the library as not loaded.
                _commonConfigDLL = IntPtr.Zero;
                _commonDllPath = string.Empty;
                FreeNativeIface();
            }
        }

        public static bool NativeInitialize()
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to initialize common configurator that wasn't loaded");
                return false;
            }

            bool ret = false;
            try
            {
                // False covers every failure: no handle, a missing Init pointer, native rejection,
                // or an exception.
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.Init].Func;
                if (IntPtr.Zero != nptr)
                {
                    NativeInitializeInvoker func = (NativeInitializeInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeInitializeInvoker));
                    ret = func();
                }

                if(!ret)
                {
                    _logger.Debug("Failed to load Native Library");
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
            return ret;
        }

        /// <summary>
        /// Notify the configurator to terminate
        /// </summary>
        public static void NativeTerminate(terminateReason reason)
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to terminate common configurator that wasn't loaded");
                return;
            }

            try
            {
                IntPtr npr = _nativeIfaceMap[NativeIfaceMethodID.TermWithReason].Func;
                // With reason unspecified, or when the optional export is missing, control falls
                // back to ConfigTerminate. For example, updater with the export present calls
                // ConfigTerminateWithReason(2).
                if ((terminateReason.unspecified != reason) && (IntPtr.Zero != npr))
                {
                    _logger.Debug("Calling \"Terminate with reason\" ({0})", reason);

                    NativeTerminateWithReasonInvoker func = (NativeTerminateWithReasonInvoker)Marshal.GetDelegateForFunctionPointer(npr, typeof(NativeTerminateWithReasonInvoker));
                    // The native bool result is discarded; the method returns nothing either way.
                    func((int)reason);
                }
                else
                {
                    npr = _nativeIfaceMap[NativeIfaceMethodID.Term].Func;
                    if (IntPtr.Zero != npr)
                    {
                        _logger.Debug("Calling older \"Terminate\"");
                        NativeTerminateInvoker func = (NativeTerminateInvoker)Marshal.GetDelegateForFunctionPointer(npr, typeof(NativeTerminateInvoker));
                        func();
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        public static bool NativeRequestShutdown()
        {
            if(_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to call RequestShutdown on common configurator that wasn't loaded");
                // Defaults to true when nothing is loaded, the export is missing, or the call
                // throws, so an absent library never blocks shutdown.
                return true;
            }

            bool ret = true;
            try
            {
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.RequestShutdown].Func;
                if(IntPtr.Zero != nptr)
                {
                    NativeRequestShutdownInvoker func = (NativeRequestShutdownInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeRequestShutdownInvoker));
                    ret = func();
                }
            }
            catch(System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
            return ret;
        }

        public static bool NativeUpdatesAvailable()
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to call UpdatesAvailable on common configurator that wasn't loaded");
                // Uses the same default of true as NativeRequestShutdown; the loader ignores this
                // result.
                return true;
            }

            bool ret = true;
            try
            {
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.UpdatesAvailable].Func;
                if (IntPtr.Zero != nptr)
                {
                    NativeUpdatesAvailableInvoker func = (NativeUpdatesAvailableInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeUpdatesAvailableInvoker));
                    ret = func();
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
            return ret;
        }

        public static bool NativeUpdatesAvailableCount(int updateCount)
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to call UpdatesAvailable on common configurator that wasn't loaded");
                return true;
            }

            bool ret = true;
            try
            {
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.UpdatesAvailableCount].Func;
                if (IntPtr.Zero != nptr)
                {
                    NativeUpdatesAvailableCountInvoker func = (NativeUpdatesAvailableCountInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeUpdatesAvailableCountInvoker));
                    // Passes the count unchanged, including 0.
                    ret = func(updateCount);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
            return ret;
        }


        //! May activate the UI if it is not open already
        public static IntPtr NativeUIOpen()
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to show common configurator that wasn't loaded");
                return IntPtr.Zero;
            }

            // Holds the handle the native side returns, or zero when the export is missing or the
            // call fails; ShowUI treats zero as failure.
            IntPtr hWnd = IntPtr.Zero;
            try
            {
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.OpenUI].Func;
                if (IntPtr.Zero != nptr)
                {
                    NativeUIOpenInvoker func = (NativeUIOpenInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeUIOpenInvoker));
                    hWnd = func();
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
            return hWnd;
        }

        public static void NativeDeviceAdded(UInt32 vid, UInt32 pid)
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to call DeviceAdded on common configurator that wasn't loaded");
                return;
            }

            try
            {
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.DeviceAdded].Func;
                if (IntPtr.Zero != nptr)
                {
                    NativeDeviceAddedInvoker func = (NativeDeviceAddedInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeDeviceAddedInvoker));
                    // In the default unchecked context the uint-to-int casts keep the bit pattern,
                    // so values above int.MaxValue arrive negative.
                    func((int)vid, (int)pid);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        public static void NativeDeviceRemoved(UInt32 vid, UInt32 pid)
        {
            // Mirrors NativeDeviceAdded; the loader calls it only for devices its info marks
            // installed.
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to call DeviceRemoved on common configurator that wasn't loaded");
                return;
            }

            try
            {
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.DeviceRemoved].Func;
                if (IntPtr.Zero != nptr)
                {
                    NativeDeviceRemovedInvoker func = (NativeDeviceRemovedInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeDeviceRemovedInvoker));
                    func((int)vid, (int)pid);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        public static string NativeGetDeviceProfiles(UInt32 pid)
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to call GetDeviceProfiles on common configurator that wasn't loaded");
                // Returns an empty string on every failure path, which GetDeviceProfiles treats as
                // no profiles.
                return string.Empty;
            }

            string retval = string.Empty;
            try
            {
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.GetProfiles].Func;
                if(IntPtr.Zero != nptr)
                {
                    NativeGetDeviceProfilesInvoker func = (NativeGetDeviceProfilesInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeGetDeviceProfilesInvoker));
                    StringBuilder sb;

                    try
                    {
                        // The buffer holds 4096 UTF-16 characters, and that capacity is passed as
                        // the size argument. ToString returns the text the native side wrote, up
                        // to its terminator.
                        sb = new StringBuilder(4096);
                        func(sb, (UInt32)sb.Capacity, (int)pid);
                        retval = sb.ToString();
                    }
                    catch(Exception ex)
                    {
                        // An exception from the native call is logged as an error here, so the
                        // outer handler sees only failures in building the delegate.
                        _logger.Error(ex);
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }

            return retval;
        }

        public static void NativeDeviceProfileSelected(UInt32 pid, string profile)
        {
            if (_commonConfigDLL == IntPtr.Zero)
            {
                _logger.Debug("Attempting to call DeviceProfileSelected on common configurator that wasn't loaded");
                return;
            }

            try
            {
                IntPtr nptr = _nativeIfaceMap[NativeIfaceMethodID.ProfileSelected].Func;
                if (IntPtr.Zero != nptr)
                {
                    NativeDeviceProfileSelectedInvoker func = (NativeDeviceProfileSelectedInvoker)Marshal.GetDelegateForFunctionPointer(nptr, typeof(NativeDeviceProfileSelectedInvoker));
                    // The profile string is sent exactly as taken from the menu item's header.
                    func((int)pid, profile);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        #endregion

    }
}
