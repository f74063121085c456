/*
 * Hosts a tray-resident WPF application. It keeps a single instance running through a named mutex
 * and a shared memory-mapped block that holds the hidden message window's handle. It then parses
 * launch flags, builds the tray icon and menu, and drives login, configuration loading, device
 * plug handling and update checks. Device callbacks are queued under `_plugEventLock`, and each
 * queued event is signalled by posting `EMILY_DEVICECHANGE`; `ProcessDeviceChanges` then drains
 * one event per call. A `System.Timers` timer schedules update checks, and
 * `OnUpdateCheckCompleted` branches on the check category. `shutdownEmily` tears down the timer,
 * devices, menus, tray, plugins, configuration, storage and mutexes in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Threading;
using System.Drawing;
using System.Security.Principal;
using System.Timers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Globalization;

using Ixtelin.Emily.Common;
using Ixtelin.Emily.UI.Properties;
using Ixtelin.RzTrayMgr;
using Ixtelin.Emily.UI.Resources.Cultures;
using Ixtelin.Emily.Settings;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;
using Ixtelin.UpdateClient;
using System.Security.AccessControl;

namespace Ixtelin.Emily.UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
		/// <summary>
		/// Set only by the two-argument constructor. The parameterless constructor leaves it null,
		/// so every logging path assumes the full constructor ran.
		/// </summary>
		static ILogger _logger = null;

		/// <summary>
		/// One queued device notification: the device plus true for plug-in or false for unplug.
		/// `OnDeviceChange` creates these and `ProcessDeviceChanges` consumes them in arrival
		/// order.
		/// </summary>
		private class PlugEvent {
			private Device _device;
			private bool _plugged;

			public Device Device {
				get { return _device; }
				set { _device = value; }
			}

			public bool Plugged {
				get { return _plugged; }
				set { _plugged = value; }
			}
		};

		/// <summary>
		/// Asks the application to shut down at once. Culture, logging and the crash handler are
		/// set up only by the two-argument constructor.
		/// </summary>
		public App() : base(){
			Shutdown();
		}
        /// <summary>
        /// `fullApp` gates all storage, tray, login and update setup in `Application_Startup`. When
        /// false, startup only does the single-instance work and argument parsing.
        /// </summary>
        public App(Boolean fullApp, ILogger logger) : base()
        {
            // The UI culture is set before any localized resource string is read, so menu and
            // tooltip text follow the configured culture.
            Thread.CurrentThread.CurrentUICulture = CLocalization.getInstance().getCulture();
            _fullApp = fullApp;
            _logger = logger;
            _logger.Debug("Emily APP is starting - AppDomain: {0} | User: {1} | fullApp: {2}", AppDomain.CurrentDomain.FriendlyName, Environment.UserName, fullApp.ToString());

            // logging runtime environment
			OperatingSystem osVer = Environment.OSVersion;
			// `PROCESSOR_ARCHITEW6432` exists for a 32-bit process running under WOW64, so a
			// non-empty value is taken here as a 64-bit operating system.
			bool is64Bit = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));
			String culture = Singleton<SystemInfo>.Instance.Locale;
			WindowsIdentity winUser = WindowsIdentity.GetCurrent();
			WindowsPrincipal winUserPrinciple = new WindowsPrincipal(winUser);
			// Administrator membership is only logged; nothing below branches on it.
			bool isAdmin = winUserPrinciple.IsInRole(WindowsBuiltInRole.Administrator);
            _logger.Debug("Windows Version {0} | {1} | {2} | architecture: {3} | culture: {4} | winUser: {5} | isAdmin: {6}",
				osVer.VersionString,
				osVer.Version.ToString(),
				osVer.ServicePack.Length > 0 ? osVer.ServicePack : "No Service Pack",
				is64Bit ? "64 Bit" : "32 Bit",
				culture,
				winUser.Name,
				isAdmin
			);

			// This handler only logs. It cannot stop the runtime from ending the process after a
			// terminating exception.
			AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
			{
				Exception exception = (Exception)args.ExceptionObject;
                _logger.Debug("Exception at {0}: {1} {2}", MethodBase.GetCurrentMethod().Name, exception, exception.StackTrace);
			};
		}

		/// <summary>
		/// Assigning null disposes the current icon before clearing the field, so callers release
		/// the tray icon by setting this property to null.
		/// </summary>
		public TaskbarIcon SysTrayIcon {
			get { return _sysTrayIcon; }
			set {
				if (null == value && null != _sysTrayIcon)
				{
					_sysTrayIcon.Dispose();
					_sysTrayIcon = null;
				}
				_sysTrayIcon = value;
			}
		}
		/// <summary>
		/// Reads the process arguments into `_launchType` and `_autoLaunch`, starting from
		/// `LaunchedStandard`. Element 0 is the executable path; it matches no case and is simply
		/// consumed, as are unknown flags. Example: "-update_completed Succeeded" gives
		/// `LaunchedByUpdaterPass`, "-update_cancelled" gives `LaunchedByUpdaterFail`, and
		/// "-launch" only sets auto-launch.
		/// </summary>
		private void ProcessCommandLineArguments()
		{
			List<string> arguments = new List<string>(Environment.GetCommandLineArgs());
			_logger.Debug("Command line args: {0}", String.Join(", ", arguments.ToArray()));

			// defaults in case the args don't come on command line
			_launchType = LaunchType.LaunchedStandard;
			
			// Arguments are consumed from the front so that a flag taking a value can pull the
			// next item off the list before the loop continues.
			while (arguments.Count > 0) {
				string nextArg = arguments[0];
				arguments.RemoveAt(0);

				// Lower-casing with the invariant culture makes flag matching case-insensitive
				// regardless of the user's culture.
				switch (nextArg.ToLower(CultureInfo.InvariantCulture)) {
					case "-launch":
						_autoLaunch = true;
						break;
					case "-update_cancelled":
						_launchType = LaunchType.LaunchedByUpdaterFail;
						break;
					case "-update_completed":
						{
							// If the flag is the last argument, this sentinel fails the
							// "succeeded" comparison, so a bare -update_completed counts as a
							// failed update.
							string statusValue = "missing value";
							if (arguments.Count > 0)
							{
								statusValue = arguments[0].ToLower(CultureInfo.InvariantCulture);
								arguments.RemoveAt(0);
							}
							_launchType = statusValue == "succeeded" ? LaunchType.LaunchedByUpdaterPass : LaunchType.LaunchedByUpdaterFail;
						}
						break;
				}
			}
		}
        /// <summary>
        /// Startup order matters: shared memory and mutexes come first so a second instance can
        /// hand off and exit early. Next come the hidden message window, argument parsing, then
        /// (full app only) storage, tray menu, update checker, event hookups and login.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Thread.CurrentThread.CurrentUICulture = CLocalization.getInstance().getCulture();

            // setup the memory-mapped file
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Full control is granted to the world SID, so processes under any account can open
            // the block and read the stored window handle.
            MemoryMappedFileSecurity mmSec = new MemoryMappedFileSecurity();
            mmSec.AddAccessRule(new AccessRule<MemoryMappedFileRights>(everyone, MemoryMappedFileRights.FullControl, AccessControlType.Allow));
            // The first instance creates the 1 KB region and later instances open it by the same
            // name. Only the first four bytes are used, for the window handle.
            _mmFile = MemoryMappedFile.CreateOrOpen(MMFileHandleName, MMFileSize, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, mmSec, System.IO.HandleInheritability.None);
            MemoryMappedViewAccessor accessor = _mmFile.CreateViewAccessor();

            // block multiple of Synapse.exe runnng at the same time
            try
            {
                bool newInstance;
                // With `initiallyOwned` true, `newInstance` comes back false when another process
                // already created the named mutex. That is how a second launch is detected.
                _singleInstanceMutex = new Mutex(true, _uniqueMutexName, out newInstance);

                // On a second launch, this process reads the handle the first instance stored at
                // offset 0, asks that window to activate, and exits with code 0 without building
                // any UI.
                if (!newInstance)
                {
                    // kill this process
                    IntPtr mainWindowHwnd = (IntPtr)(long)accessor.ReadUInt32(0);
                    _logger.Debug("{0}: Window handle [{1}] read from shared memory", MethodBase.GetCurrentMethod().Name, mainWindowHwnd);
                    // A freshly created mapping is zero-filled, so zero means the first instance
                    // has not stored its handle yet; then nothing is posted before exiting.
                    if (IntPtr.Zero != mainWindowHwnd)
                    {
                        _logger.Debug("{0}: Window handle [{1}] sent to hidden msg handler window", MethodBase.GetCurrentMethod().Name, mainWindowHwnd);
                        Interop.PostMessage(mainWindowHwnd, EmilyUIMsgHandlerForm.EMILY_ACTIVATE, IntPtr.Zero, IntPtr.Zero);
                    }
                    Environment.Exit(0);
                }
                else
                {
                    // A second named mutex detects the update manager. If it already exists this
                    // process exits, otherwise this process holds it until `shutdownEmily`
                    // disposes it.
                    _singleUpdateMangerMutex = new Mutex(true, _updateManagerMutexName, out newInstance);
                    if (!newInstance)
                    {
                        _logger.Debug("{0}: Update Manager is running; kill Synapse", MethodBase.GetCurrentMethod().Name);
                        Environment.Exit(0);
                    }

                    // create a msg processor object
                    _msgForm = new EmilyUIMsgHandlerForm(this);
                    if (_msgForm != null)
                    {
                        _logger.Debug("{0}: Hidden msg window handle [{1}] saved to shared memory", MethodBase.GetCurrentMethod().Name, _msgForm.Handle);
                        // Stores the hidden window's handle at offset 0, where a later instance
                        // reads it with `ReadUInt32(0)`. `Flush` pushes the write to the shared
                        // view.
                        accessor.Write(0, _msgForm.Handle.ToInt32());
                        accessor.Flush();

                        // Tell Emily MSG Handler where to send messages to
                        Ixtelin.Emily.Settings.Dialogs.RegisterEmilyMsgHandle(_msgForm.Handle);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure creating the mutexes or the message window is treated as fatal.
                // `Shutdown` plus return skips all remaining setup.
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, ex);

                // couldn't recover
                this.Shutdown();
                return;
            }

            setup_complete = false;

			ProcessCommandLineArguments();

            if (_fullApp)
            {
                // Storage is initialized before anything else in the full-app path uses
                // `MainStorage`. Network status notifications are routed to the hidden window's
                // handle.
                MainStorage.Instance.Initialize(Ixtelin.Storage.Storage_Project.Synapse);
                MainStorage.Instance.RegisterForNetworkStatus(_msgForm.Handle);
                CommonConfigLoader.Instance.PurgeOlderVersion();
                _logger.Debug("System Signature::\r\n{0}", Util.GetSystemSignature());

                // setup system tray
                _loggedInStatus = global::Ixtelin.Emily.UI.Resources.Cultures.Resources.LoggedIn;
                _loggedOutStatus = global::Ixtelin.Emily.UI.Resources.Cultures.Resources.LoggedOut;
				_productName = global::Ixtelin.Emily.UI.Resources.Cultures.Resources.EmilyProductName;
                SysTrayIcon = new TaskbarIcon();
				SysTrayIcon.ToolTipText = _productName;
                // The icon is loaded from a resource embedded next to the `App` type, then a 16x16
                // copy is made for the tray.
                System.Drawing.Icon principleIcon = new System.Drawing.Icon(typeof(App), "IxtelinSysTrayIcon.ico");
                SysTrayIcon.Icon = new Icon(principleIcon, 16, 16);
                SysTrayIcon.MenuActivation = PopupActivationMode.LeftOrRightClick;
                SysTrayIcon.ContextMenu = new ContextMenu();
                // Inserted at index 0. Device menus added later also insert at index 0, so they
                // stack above this entry, while the items below are appended after the separator.
                InstallOpenEmilyUIMenu();
                SysTrayIcon.ContextMenu.Items.Add(new Separator());
                this.addMenuItem(new RoutedEventHandler(SettingsMenu_Click), global::Ixtelin.Emily.UI.Resources.Cultures.Resources.IxtelinSynapseSettings);
                this.addMenuItem(new RoutedEventHandler(UpdatesMenu_Click), global::Ixtelin.Emily.UI.Resources.Cultures.Resources.CheckForUpdates);
                _menuCloseSynapse = this.addMenuItem(new RoutedEventHandler(ExitMenu_Click), global::Ixtelin.Emily.UI.Resources.Cultures.Resources.CloseIxtelinSynapse);

				// The checker starts paused; `finishSetup` resumes it once a user is logged in.
				updateChecker = new UpdateChecker();
				updateChecker.UpdateCheckCompleted += OnUpdateCheckCompleted;
				updateChecker.Pause(); // pause until we log in

                // These storage events keep the tooltip, device menus and timer in step with login
                // and logout.
                MainStorage.Instance.LoginComplete += EmilyLoginComplete;
                MainStorage.Instance.LogoutBegin += EmilyLogoutBegin;
                MainStorage.Instance.LogoutComplete += EmilyLogoutComplete;
				MainStorage.Instance.DataSyncConflict += resolveDataConflict;

                SysTrayIcon.TrayMouseDoubleClick += trayIcon_DoubleClick;
				SysTrayIcon.TrayBalloonTipClicked += trayBalloon_Click;

				// launch only when updating is complete - otherwise we may get launched
				//	before the Updater gets to clean house
				if (_launchType == LaunchType.LaunchedByUpdaterPass || _launchType == LaunchType.LaunchedByUpdaterFail)
				{
					_autoLaunch = true;

					// since this was launched by Update Manager, we can try to login automatically
					MainStorage.Instance.TryLastLogin();
				}

				// With no user, the login dialog is shown, and `finishSetup` runs only if the
				// login succeeds; otherwise setup continues directly.
				if (MainStorage.Instance.CurrentUser == null)
				{
					ForceLogin(false);
				}
				else
				{
					finishSetup();
				}
			}
        }

		/// <summary>
		/// Shows the login dialog with `changeUser` passed through. On success it completes setup
		/// before returning true; on cancel nothing else happens.
		/// </summary>
		private bool ForceLogin(bool changeUser = false)
		{
			bool ret = EmilyDialogs.IxtelinLogin(changeUser);
			if (ret)
			{
				finishSetup();
			}
			return ret;
		}
        /// <summary>
        /// Appends a top-level tray menu item and returns it so the caller can keep a reference.
        /// </summary>
        private MenuItem addMenuItem(RoutedEventHandler handler, string header)
        {
            MenuItem menuItem = new MenuItem();
            menuItem.Header = header;
            menuItem.Click += handler;
            SysTrayIcon.ContextMenu.Items.Add(menuItem);

            return menuItem;
        }
		/// <summary>
		/// Creates the entry that opens the main UI and puts it at the top of the tray menu.
		/// </summary>
		private void InstallOpenEmilyUIMenu()
		{
			_menuShowConfig = new MenuItem();
			_menuShowConfig.Header = global::Ixtelin.Emily.UI.Resources.Cultures.Resources.OpenIxtelinSynapse;
			SysTrayIcon.ContextMenu.Items.Insert(0, _menuShowConfig);
			_menuShowConfig.Click += _openEmilyMenuItem_Click;
        }

        ///==============================================================///
        /// 
        /// 
        /// Device Manager related functions
        /// 
        /// 
        ///==============================================================///

        public void StopDeviceManager()
        {
            // The callback is unregistered before disposal so no further `OnDeviceChange` calls
            // arrive. A second call finds null and does nothing.
            if (_deviceMgr != null)
            {
                _logger.Debug("DeviceMgr::Stop");
                // Unregister the device mananger
                _deviceMgr.UnregisterPlugNotification(OnDeviceChange);
                _deviceMgr.Dispose();
                _deviceMgr = null;
            }
        }

        /// <summary>
        /// Any previous manager is stopped first, and the busy counter is reset. `Init` registers
        /// `OnDeviceChange` before `Enumerate` is called, so enumerated devices reach the same
        /// queue as later plug events.
        /// </summary>
        public void StartDeviceManager()
        {
            StopDeviceManager();

            _logger.Debug("DeviceMgr::Start");

            // init busy
            _deviceBusy = 0;

			// Enumerate the current devices and move forward.
            _deviceMgr = new DeviceMgr();
            _deviceMgr.Init(OnDeviceChange);
            _deviceMgr.Enumerate();

            // virtual plugins never show up in the enumeration - create menu entry by hand
            if (CommonConfigLoader.IsLoaded())
            {
                // Virtual devices are only added on Windows major version 6 or later. Only those
                // already installed or marked for automatic install get an entry.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    foreach (PluginDevice virtualPlugIn in CommonConfigLoader.Instance.VirtualDevices)
                    {
                        if (virtualPlugIn.IsInstalled || virtualPlugIn.AutomaticInstall) {
                            _logger.Debug("VirtualPlugins::PID={0}, name={1}, fldr={2}", virtualPlugIn.PID, virtualPlugIn.Name, virtualPlugIn.HomeDirectory);
                            Device device = new Device();
                            device.Vid = virtualPlugIn.VID;
                            device.Pid = virtualPlugIn.PID;
                            // zero handles are ignored - so just set a dummy value to get past 0
                            // NOTE: This handle is never used for this particular plugin
                            device.Handle = 12345678;
                            // Virtual devices go through the same queue as real ones; the
                            // `pluginCount` argument is not read by `OnDeviceChange`.
                            OnDeviceChange(device, true, 1);
                        }
                    }
                }

                // add the bottom device just as we do for enumerated local plug-ins
                Device endOfDevices = new Device();
                // A sentinel device whose PID equals `IXTELIN_PID_LAST` is queued after the
                // virtual devices. `processPlugin` recognizes it and runs `finishSetupPIDs`
                // instead of adding a menu.
                endOfDevices.Vid = IXTELIN_VID;
                endOfDevices.Pid = IXTELIN_PID_LAST;
                endOfDevices.Handle = 12345678;
				OnDeviceChange(endOfDevices, true, 1);
            }
        }

        /// <summary>
        /// `IXTELIN_PID_LAST` is the end-of-devices sentinel PID, and `IXTELIN_BOOTLOADER_PID` only
        /// sets the bootloader flag in the device-change log line.
        /// </summary>
        private const ushort IXTELIN_VID = 0x1532 /* 5426 */;
        private const ushort IXTELIN_PID_LAST = 9999;
        private const uint IXTELIN_BOOTLOADER_PID = 0x110D /* 4365 */;
        private const uint IXTELIN_BLADE_PID = 0x116 /* 278 */;
        private const uint IXTELIN_BLADE_MLK_PID = 0x117 /* 279 */;

        /// <summary>
        /// A one-shot trigger: if auto-launch is pending, it posts an activate message to this
        /// process's own hidden window and clears the flag. Returns whether a message was posted.
        /// </summary>
        private bool checkAutoLaunch()
		{
			if (_autoLaunch)
			{
				Interop.PostMessage(_msgForm.Handle, EmilyUIMsgHandlerForm.EMILY_ACTIVATE, IntPtr.Zero, IntPtr.Zero);
				// only do this once
				_autoLaunch = false;
				return true;
			}
			return false;
		}
        private void _openEmilyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenEmilyUI(sender, e);
        }

        #region "Plug/UnPlug Support"

        /// <summary>
        /// Scans top-level menu items only, skipping separators and untagged items. Returns the
        /// first whose plugin tag has this PID (VID is not compared), or null.
        /// </summary>
        private MenuItem FindMenuItem(uint pid)
        {
            IxtelinPlugin p;

			// find matching plugin
            foreach (var item in SysTrayIcon.ContextMenu.Items)
            {
				// Only look in MenuItem object, no separators
				if (!(item is MenuItem))
					continue;

				p = (item as MenuItem).Tag as IxtelinPlugin;
                if (null == p)
                    continue;

                if (p.PID == pid)
                    return item as MenuItem;
            }

            return null;
        }
        /// <summary>
        /// Returns null both for a null device and for a PID that already has a menu;
        /// `processPlugin` treats null as a duplicate and stops.
        /// </summary>
        private IxtelinPlugin AddDeviceMenu(PluginDevice pd)
        {
            IxtelinPlugin p = null;
            if (null != pd)
            {
                if (null == this.FindMenuItem(pd.PID))
                {
                    // create the menu
                    _logger.Debug("Add Menu::PID={0}, Name={1}", pd.PID, pd.MenuName);
                    p = new IxtelinPlugin(pd.VID, pd.PID);
                    MenuItem deviceMenu = new MenuItem { Header = pd.MenuName, Tag = p };
                    deviceMenu.SubmenuOpened += pluginMenu_SubmenuOpened;
					// add place holder
					MenuItem placeholder = new MenuItem();
					deviceMenu.Items.Add(placeholder);
					SysTrayIcon.ContextMenu.Items.Insert(0, deviceMenu);
				}
				else {
					_logger.Debug("Skip Menu for {0}", pd.PID);
				}
            }

            return p;
        }

        /// <summary>
        /// The submenu is cleared and rebuilt from the device's profiles each time it opens. A null
        /// profile list leaves it empty.
        /// </summary>
        private void pluginMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            IxtelinPlugin p = mi.Tag as IxtelinPlugin;
            mi.Items.Clear();

            List<MenuItem> menus = Singleton<CommonConfigLoader>.Instance.GetDeviceProfiles(p.PID);
            if (null != menus)
            {
                foreach (MenuItem m in menus)
                {
                    mi.Items.Add(m);
                }
            }
        }

        /// <summary>
        /// Tooltip is product name, status word, then user name. When logged out the name is empty
        /// and `Trim` removes the trailing space, e.g. "Product LoggedOut ".
        /// </summary>
        private void showLoginState()
        {
            if (null != SysTrayIcon)
            {
                string status = null;
                string menuStatus = null;

                if (null == MainStorage.Instance.CurrentUser)
                {
                    menuStatus = this._loggedOutStatus;
                    status = string.Empty;
                }
                else
                {
                    menuStatus = this._loggedInStatus;
                    status = MainStorage.Instance.CurrentUser.LoggedInAs;
                }

                string tt = string.Format("{0} {1} {2}", _productName, menuStatus, status);
                SysTrayIcon.ToolTipText = tt.Trim();
            }
        }
		// System timer event to start Updater checks
		private void updateCheckerExecute(object source, ElapsedEventArgs e)
		{
			// The timer is disposed first so it cannot fire again while the check runs. If a
			// full-screen app is in front, `userIsInGame` has already scheduled a 10-minute retry,
			// and the checker is paused.
			updateCheckerCancel();
			if (userIsInGame())
			{
				updateChecker.Pause();
				return;
			}

			updateChecker.Resume();

			_logger.Debug("UpdateChecker:: Timer elapsed at: {0}", e.SignalTime);

			// do the work on the proper thread
			Action update = () => UpdaterCheckTimerExpired();
			// `Elapsed` fires on a thread-pool thread. `Invoke` runs the check on the dispatcher
			// thread and blocks until it returns, so the restart below happens after the check has
			// been started.
			if (Application.Current.Dispatcher.CheckAccess())
			{
				_logger.Debug("UpdateChecker:: DIRECT");
				update();
			}
			else
			{
				_logger.Debug("UpdateChecker:: INVOKE");
				// This task needs to run on the GUI thread
				Application.Current.Dispatcher.Invoke(update);
			}

			// restart the timer
			updateCheckerStart();
		}
		// The timer fires on a pool thread while the UI thread starts and cancels it, so these two
		// are serialized.
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void updateCheckerCancel()
		{
			// Stops and disposes the timer and clears the field; a second call is a no-op.
			if (updateCheckerTimer != null)
			{
				updateCheckerTimer.Stop();
				updateCheckerTimer.Dispose();
				updateCheckerTimer = null;
			}
		}
		private void updateCheckerStart()
		{
			updateCheckerStart(global::Ixtelin.Emily.UI.Properties.Settings.Default.UpdateCheckTimer);
		}
		/// <summary>
		/// The argument is in minutes. Values of zero or less start no timer, and values above the
		/// `UpdateCheckTimer` setting are lowered to it. Example: with a setting of 60, a request
		/// of 120 becomes 60 minutes, an interval of 3,600,000 ms.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void updateCheckerStart(int nextUpdate)
		{
			if (updateCheckerTimer != null)
			{
				// `Synchronized` locks on this instance and the lock is re-entrant, so calling the
				// other synchronized method here does not block.
				updateCheckerCancel();
			}

			try {
				// no timer for non-positive values, never more than the default
				if (nextUpdate <= 0) {
					_logger.Debug("UpdateChecker:: Timer value={0}", nextUpdate);
					return;
				}
				if (nextUpdate > global::Ixtelin.Emily.UI.Properties.Settings.Default.UpdateCheckTimer)
				{
					nextUpdate = global::Ixtelin.Emily.UI.Properties.Settings.Default.UpdateCheckTimer;
				}

				// The product is computed in int and then widened to the double the timer takes.
				double interval = nextUpdate * 60 * 1000;

				updateCheckerTimer = new System.Timers.Timer(interval);
				updateCheckerTimer.Elapsed += new ElapsedEventHandler(updateCheckerExecute);
				updateCheckerTimer.Start();

				DateTime expire = DateTime.Now.AddMilliseconds(interval);
				_logger.Debug("UpdateChecker:: Started, Expire @ {0:MM-dd HH:mm:ss}, ", expire);
			} catch (Exception ex) {
				// On failure the error is logged and no timer is left running.
				_logger.Debug(ex, "UpdateChecker:: Failed to start");
			}
		}
		
		// Emily event handlers

		private void EmilyLoginComplete(IxtelinUser currentUser)
		{
			// Logs the last sync date and refreshes the tooltip; setup after login is completed by
			// the login paths, not here.
			DateTime lastSyncDate = MainStorage.Instance.GetLastSyncDate();
			_logger.Debug("LastSyncDate = {0:yyyy/MM/dd HH:mm:ss}", lastSyncDate);

			// show login state
			this.showLoginState();
		}
        /// <summary>
        /// The batch unplug is reported while the device menus still exist. Plugins are then copied
        /// to a separate list because `removeDevice` removes items from the menu collection being
        /// scanned.
        /// </summary>
        private void unplugAllDevices()
        {
            if (null == SysTrayIcon)
                return;

            ReportActiveDevices(false);

            // collect a list
            List<IxtelinPlugin> plugins = new List<IxtelinPlugin>();
            foreach (var item in SysTrayIcon.ContextMenu.Items)
            {
				// Only look in MenuItem object, no separators
				if (!(item is MenuItem))
					continue;

				IxtelinPlugin p = (item as MenuItem).Tag as IxtelinPlugin;
                if (null == p)
                    continue;

                plugins.Add(p);
            }

            // unload configurator and delete menus
            foreach (IxtelinPlugin p in plugins)
            {
				// The "Logout" label is used for every caller, including shutdown.
				removeDevice("Logout", p.VID, p.PID);
            }
		}
		/// <summary>
		/// The configuration is notified of removal before the menu is removed; the action string
		/// only labels the log lines.
		/// </summary>
		private void removeDevice(string action, uint VID, uint PID)
		{
			_logger.Debug("{0}::remove Cnfg, VID={1}, PID={2}", action, VID, PID);
			CommonConfigLoader.Instance.DeviceRemoved(VID, PID);

			_logger.Debug("{0}::remove Menu, VID={1}, PID={2}", action, VID, PID);
			this.removeDeviceMenu(PID);
		}
		/// <summary>
		/// `FindMenuItem` returns one match at a time, so this loops until no menu with the PID is
		/// left.
		/// </summary>
		private void removeDeviceMenu(uint pid)
        {
            if (null != SysTrayIcon)
            {
                while (true)
                {
                    MenuItem mi = FindMenuItem(pid);
                    if (null == mi)
                        break;
                    SysTrayIcon.ContextMenu.Items.Remove(mi);
                }
            }
        }
		/// <summary>
		/// The timer is cancelled and the device manager stopped before unplugging, so no new plug
		/// events arrive mid-teardown. Unplug errors are logged and logout continues.
		/// </summary>
		private void EmilyLogoutBegin(IxtelinUser currentUser)
		{
			_logger.Debug("EmilyLogout::Begin-first");

			this.updateCheckerCancel();
			// remove any device plug-ins to prevent serial number from being sent to configurators
			StopDeviceManager();
			try
			{
				this.unplugAllDevices();
			}
			catch (Exception e)
			{
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, e);
            }

			_logger.Debug("EmilyLogout::Begin-last");
        }
        /// <summary>
        /// Clearing `setup_complete` makes `OpenEmilyUI` return early until `finishSetup` runs
        /// again; the hidden window is told the app is offline.
        /// </summary>
        private void EmilyLogoutComplete()
        {
            _logger.Debug("EmilyLogout::Complete");
			this.setup_complete = false;
			updateChecker.Pause();
			Ixtelin.Emily.Settings.Dialogs.HideLoadingDialog();

            // show login state
            this.showLoginState();

			Interop.PostMessage(_msgForm.Handle, EmilyUIMsgHandlerForm.EMILY_OFFLINE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Clears the setup flag and shows the login dialog; a successful login reruns
        /// `finishSetup`.
        /// </summary>
        public void ForceLogout()
        {
			setup_complete = false;
			ForceLogin(false);
        }
		
		/// <summary>
		/// Returns false with no user or no work list. Otherwise it compares the user's server
		/// address with `updaterServer` and logs when they differ.
		/// </summary>
		private bool updaterSwitchedServers()
		{
			bool switched = false;
			if (null != MainStorage.Instance.CurrentUser)
			{
				String loginServer = MainStorage.Instance.CurrentUser.ServerIP;
				UpdaterWorkList updaterWorkList = UpdaterWorkList.Current;
				if (null != updaterWorkList)
				{
					String updaterServer = "0.0.0.0";
					switched = !loginServer.Equals(updaterServer);
					if (switched)
					{
						_logger.Debug( "UpdateChecker::ServerSwicth login={0}, updater={1}", loginServer, updaterServer);
					}
				}
			}
			return switched;
		}

		/// <summary>
		/// The user's choice in the confirmation dialog is returned to storage as the sync action.
		/// </summary>
		private Ixtelin.Storage.DataSyncAction resolveDataConflict(Ixtelin.Storage.DataSyncer syncRequest) {
			return Ixtelin.Emily.Settings.Dialogs.ConfirmSync(syncRequest);
		}

        #endregion

        // ====================================================/
        // Device plug/unplug event handler functions

        private void OnDeviceChange(Device device, bool plugged, int pluginCount)
        {
			// Events are dropped unless the configuration is loaded. The lock is needed because
			// the callback may run on a different thread from `ProcessDeviceChanges`.
			if (CommonConfigLoader.IsLoaded()) {
				lock (_plugEventLock) {
					PlugEvent dev = new PlugEvent();
					dev.Device = device;
					dev.Plugged = plugged;
					_plugEventQueue.Enqueue(dev);
				}

				// process list back at the main app
				checkDeviceChanges();
			}
        }
        /// <summary>
        /// Posts one device-change message if anything is queued. Checking and posting under the
        /// same lock keeps the count and the post consistent with concurrent enqueues.
        /// </summary>
        private void checkDeviceChanges()
        {
            bool pending;

            lock (_plugEventLock)
            {
                pending = _plugEventQueue.Count > 0;

                if (pending)
                {
                    Interop.PostMessage(_msgForm.Handle, EmilyUIMsgHandlerForm.EMILY_DEVICECHANGE, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Handles one event per call and then posts again if more remain. Example: three queued
        /// events lead to three messages handled one by one. The dequeue is under the lock but
        /// processing is not, so new events can be queued meanwhile.
        /// </summary>
        public void ProcessDeviceChanges()
        {
            PlugEvent pe = null;
            lock (_plugEventLock)
            {
                if (_plugEventQueue.Count > 0)
                {
                    pe = _plugEventQueue.Dequeue();
                }
            }
            if (null != pe)
            {
                string plug = pe.Plugged ? "PLUG-IN " : "PLUG-OUT";
                bool inBootLoader = (pe.Device.Pid == IXTELIN_BOOTLOADER_PID);
                _logger.Debug("DeviceChange::{0}, VID={1}, PID={2}, HNDL={3}, BOOTLDR={4}", plug, pe.Device.Vid, pe.Device.Pid, pe.Device.Handle, inBootLoader ? "YES" : "no");

                if (pe.Plugged)
                {
                    processPlugin(pe);
                }
                else // unplug
                {
                    processUnplug(pe);
                }

                // refresh status
                MainStorage.Instance.NotifyStatusUpDown();
            }
            checkDeviceChanges();
        }

        /// <summary>
        /// Order of checks: sentinel, then not-installed, zero handle, and duplicate menu. Only
        /// then are plugins and configuration notified, the serial number read, active devices
        /// reported and a pending auto-launch fired.
        /// </summary>
        void processPlugin(PlugEvent pe)
        {
            if (pe.Device.Pid == IXTELIN_PID_LAST)
            {
                _logger.Debug("ProcessPlugin::END OF DEVICES");
                finishSetupPIDs();
                return;
            }

			// Installed or not
			if (!CommonConfigLoader.Instance.IsInstalled(pe.Device))
			{
				_logger.Debug("ProcessPlugin::NOT YET installed");
				if (userIsInGame()) {
					// During full-screen use, installation is deferred by retrying through the
					// update timer in ten minutes.
					updateCheckerStart(10);
					updateChecker.Pause();
				}
				else {
					updateChecker.Resume();
					// A balloon names the new device, then a configurator install check starts.
					showNewDevice(pe.Device.Pid);
					installConfigurator(pe.Device);
				}
				return;
			}

			// Zero handles are ignored here, which is why virtual and sentinel devices are given a
			// non-zero handle.
			if (pe.Device.Handle == 0) {
                _logger.Debug("ProcessPlugin::HNDL=0 - ignored");
                return;
            }

            IxtelinPlugin p = this.AddDeviceMenu(CommonConfigLoader.Instance.FindDevice(pe.Device.Pid));
            if (null == p)
            {
                _logger.Debug("DUPE PLUGIN - menu already exists");
                return;
			}

			Singleton<PluginManager>.Instance.LoadedPlugins.ForEach(x => x.PluginBase.DeviceAdded(pe.Device.Vid, pe.Device.Pid, (int)pe.Device.Handle));
            // While `_deviceBusy` is above zero, `OpenEmilyUI` sets `_autoLaunch` instead of
            // calling `ShowUI`.
            _deviceBusy++;
            Singleton<CommonConfigLoader>.Instance.DeviceAdded(pe.Device.Vid, pe.Device.Pid);
            _deviceBusy--;
            p.ReadSerialNumber(pe.Device.Handle);
            ReportActiveDevices(true);

			// A launch deferred by a busy device or the -launch flag fires once the device is
			// fully added.
			checkAutoLaunch();
		}

        /// <summary>
        /// No balloon is shown when the PID is not a known device.
        /// </summary>
        private void showNewDevice(uint pid)
        {
            PluginDevice pd= CommonConfigLoader.Instance.FindDevice(pid);
            if (null != pd)
            {
				string st = string.Format(global::Ixtelin.Emily.UI.Resources.Cultures.Resources.NewDevice, pd.MenuName);
				SysTrayIcon.ShowBalloonTip(_productName, st, BalloonIcon.Info);
            }
        }
        /// <summary>
        /// Runs when the end-of-devices sentinel is processed. It hides the loading dialog and
        /// schedules the next check relative to the last server check. Example: standard launch,
        /// last check 30 minutes ago, base 2 gives a negative wait and thus 1 minute. An updater
        /// launch with a base of 60 and a last check 9.3 minutes ago gives 50.7, truncated to 50.
        /// </summary>
        void finishSetupPIDs()
        {
            Ixtelin.Emily.Settings.Dialogs.HideLoadingDialog();

            MainStorage.Instance.NotifyStatusUpDown();

            // force a check only if there are no tasks pending
            int updTimerValue = global::Ixtelin.Emily.UI.Properties.Settings.Default.UpdateCheckTimer;
            switch (_launchType)
            {
                case LaunchType.LaunchedStandard:
                    updTimerValue = 2; // do this quickly if the user just logged in
                    break;
                case LaunchType.LaunchedByUpdaterPass:
                    break;
                case LaunchType.LaunchedByUpdaterFail:
                    break;
            }

            // if a check just completed, honor that last check time
            DateTime lastCheckTime = UpdateClient.RzUpdate.Instance.LastServerCheckTime;
            DateTime nextCheckTime = lastCheckTime.AddMinutes(updTimerValue);
            double waitValue = (nextCheckTime - DateTime.Now).TotalMinutes;
            _logger.Debug("UpdateChecker::last={0}, next={1}, wait={2:0} minutes", lastCheckTime, nextCheckTime, waitValue);
            updTimerValue = waitValue <= 1 ? 1 : (int)waitValue;

            updateCheckerStart(updTimerValue);
        }

        /// <summary>
        /// Zero-handle unplugs are ignored. Otherwise pending updates are discarded and a recheck
        /// is scheduled in two minutes, with a failure there only logged. An unplug with no
        /// matching menu stops there.
        /// </summary>
        void processUnplug(PlugEvent pe)
        {
            if (pe.Device.Handle == 0)
            {
                _logger.Debug("ProcessUnplug::HNDL=0 - ignored");
                return;
            }
            // make sure to clear out any pending updates
            try {
				resetUpdater();
				tellCommonConfigAboutPendingUpdates();

				// reset in 2 minutes
				updateCheckerStart(2);
			} catch (Exception e) {
                _logger.Debug(e, "Discard pending updates - revert to previous");
            }

            // find the menu item using the PID
            MenuItem mi = FindMenuItem(pe.Device.Pid);
            if (null == mi)
            {
                _logger.Debug("UNPLUG Ignored, VID={0}, PID={1}", pe.Device.Vid, pe.Device.Pid);
                return;
            }

            _logger.Debug("DeviceRemoved, VID={0}, PID={1}", pe.Device.Vid, pe.Device.Pid);
            // Plugins hear of the removal before the configuration and menu are updated.
            Singleton<PluginManager>.Instance.LoadedPlugins.ForEach(x => x.PluginBase.DeviceRemoved(pe.Device.Vid, pe.Device.Pid, (int)pe.Device.Handle));

            // remove from DeviceManager first
			removeDevice("Unplug ", pe.Device.Vid, pe.Device.Pid);

			// send plug update
			IxtelinPlugin p = mi.Tag as IxtelinPlugin;
			// Anonymous users get no unplug report, matching `ReportActiveDevices`.
			if (MainStorage.Instance.CurrentUser.Status != AccountStatus.ANONYMOUS)
            {
                MainStorage.Instance.RegisterUnPlug(new List<IxtelinPlugin>() { p });
            }
        }

        private void SettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            // Show the Settings modal 
			Boolean showingDialog = false;
			EmilyDialogs.ShowSettingsModal(ref showingDialog);
        }

        /// <summary>
        /// Closing is requested by posting a shutdown message to the hidden window rather than by
        /// calling `shutdownEmily` here.
        /// </summary>
        private void ExitMenu_Click(object sender, RoutedEventArgs e)
        {
            Interop.PostMessage(_msgForm.Handle, EmilyUIMsgHandlerForm.EMILY_SHUTDOWN, IntPtr.Zero, IntPtr.Zero);
        }
		
        /// <summary>
        /// A manual check is likewise requested through the hidden window.
        /// </summary>
        private void UpdatesMenu_Click(object sender, RoutedEventArgs e)
		{
			// do a manual update
			Interop.PostMessage(_msgForm.Handle, EmilyUIMsgHandlerForm.EMILY_CHECKUPDATE, IntPtr.Zero, IntPtr.Zero);
		}

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // the app is gone, clean-up
			shutdownEmily(shutdownEmilyReason.user);
        }
		
        /// <summary>
        /// Maps one-to-one onto `CommonConfigLoader.terminateReason` in `shutdownEmily`.
        /// </summary>
        public enum shutdownEmilyReason {
            unspecified, user, updater
        }
		/// <summary>
		/// One try block covers every step, so an exception logs and skips every later step. Device
		/// events are stopped before menus are removed, and plugins and configuration stop before
		/// storage.
		/// </summary>
		public void shutdownEmily(shutdownEmilyReason shutdownReason)
		{
			try
			{
                // if an update is in progress, cancel the dialog - will prevent update from running
                Ixtelin.Emily.Settings.Dialogs.CancelUpdateDialog();

                updateCheckerCancel();
				updateChecker.Shutdown();

                // no device manager events while we do this
                _logger.Debug("shutdownEmily::stop device manager");
				StopDeviceManager();
				// remove any device plug-ins to prevent serial number from being sent to configurators
				_logger.Debug("shutdownEmily::unplug devices");
				unplugAllDevices();

                _logger.Debug("shutdownEmily::unhook SysTray");
                // After this, `OpenEmilyUI` sees no tray icon and returns early.
                if (null != this.SysTrayIcon)
                {
                    this.SysTrayIcon.Dispose();
                    this.SysTrayIcon = null;
                }
                _logger.Debug("shutdownEmily::stop network status events");
                MainStorage.Instance.UnRegisterForNetworkStatus(_msgForm.Handle);
                _logger.Debug("shutdownEmily::stop all Modules");
                Singleton<PluginManager>.Instance.ShutdownAll();
                // stop plugins, CommonConfigLoader
                if (CommonConfigLoader.IsLoaded())
				{
					CommonConfigLoader.terminateReason reasonEnum = CommonConfigLoader.terminateReason.unspecified;
					switch (shutdownReason) {
						case shutdownEmilyReason.updater:
							reasonEnum = CommonConfigLoader.terminateReason.updater;
							break;
						case shutdownEmilyReason.user:
							reasonEnum = CommonConfigLoader.terminateReason.user;
							break;
						default:
							reasonEnum = CommonConfigLoader.terminateReason.unspecified;
							break;
					}
					_logger.Debug("shutdownEmily::ConfigTerminate({0})", reasonEnum.ToString());
					CommonConfigLoader.Instance.Terminate(reasonEnum);

					// A setting decides whether the configuration DLL is also unloaded after
					// termination.
					if (global::Ixtelin.Emily.UI.Properties.Settings.Default.ConfigUnloadDLL) {
						_logger.Debug("shutdownEmily::ConfigUnloadDLL");
						CommonConfigLoader.Instance.UnloadDLL();
					}
					else {
						_logger.Debug("shutdownEmily::Config **** do not UnloadDLL");
					}
				}

				_logger.Debug("shutdownEmily::stop MainStorage");
				MainStorage.Instance.Shutdown();
				_logger.Debug("shutdownEmily::release the MUTEX");
				// Releasing the instance mutex lets a new launch become the first instance.
				_singleInstanceMutex.Dispose();
                if (!(null == _singleUpdateMangerMutex))
                {
                    _singleUpdateMangerMutex.Dispose();
                    _singleUpdateMangerMutex = null;
                }
                _logger.Debug("shutdownEmily::all done");
            }
            catch (Exception e)
            {
                _logger.Debug("Exception at {0}: {1}", MethodBase.GetCurrentMethod().Name, e);
            }
        }
        /// <summary>
        /// Acts only when updates are pending, whichever balloon was clicked. A yes launches the
        /// updater, which shuts this app down first.
        /// </summary>
        private void trayBalloon_Click(object sender, RoutedEventArgs e)
		{
			// do not check user or server - show these no matter what
			if (UpdatesAreReady)
			{
				_logger.Debug("trayBalloon_Click::Updates are ready");
				if (Ixtelin.Emily.Settings.Dialogs.AskUserForUpdate(0, false, null))
				{
					// update now
					_logger.Debug("trayBalloon_Click::user says YES");
					launchUpdater(PendingUpdates);
				}
				else {
					_logger.Debug("trayBalloon_Click::user says NO");
				}
			}
			else {
				_logger.Debug("trayBalloon_Click::No Updates");
			}
        }
		
        private void trayIcon_DoubleClick(object sender, RoutedEventArgs e)
        {
            OpenEmilyUI(sender, e);
        }
		
        /// <summary>
        /// Opens the Emily UI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OpenEmilyUI(object sender, RoutedEventArgs e)
        {
			// Each check below returns early, so a click may instead trigger login, a forced
			// update run or a configuration load. It may also defer the launch, rather than open
			// the UI.
			if (null == SysTrayIcon) {
				_logger.Debug("OpenEmilyUI::must be shutdown");
				return;
			}
			if (null == MainStorage.Instance.CurrentUser)
			{
				_logger.Debug("OpenEmilyUI::need to login");
				// show login screen
				if (!ForceLogin())
					return;
			}
			// Guards the case where login returned without a current user.
			if (null == MainStorage.Instance.CurrentUser)
			{
				_logger.Debug("OpenEmilyUI::login screen cancelled");
				return;
			}
			// No work list means no update run has ever happened, so a forced check runs. Its
			// completion launches the updater when updates are ready.
			if (null == UpdaterWorkList.Current)
			{
				// if 1st time installing, there has never been an update run
				_logger.Debug("1st time install - never done an update run");
				updateChecker.CheckForUpdates(this, UpdateCategory.forceUpdates);
				return;
			}
			if (!CommonConfigLoader.IsInstalled())
			{
				_logger.Debug("Config not yet installed");
				updateChecker.CheckForUpdates(this, UpdateCategory.forceUpdates);
				return;
			}
			if (!this.setup_complete)
			{
				_logger.Debug("OpenEmilyUI::setup in progress");
				return;
			}
			// When configuration is not loaded, it is loaded instead of shown; `loadCommonConfig`
			// opens the UI only if `_autoLaunch` is already set.
			if (!CommonConfigLoader.IsLoaded())
			{
				_logger.Debug("Config not yet installed");
				this.loadCommonConfig();
				return;
			}

			try
            {
				// While a device is being added the launch is deferred; `processPlugin` fires it
				// through `checkAutoLaunch` afterwards.
				if (0 == _deviceBusy)
				{
					_logger.Debug("Config::ShowUI");
					CommonConfigLoader.Instance.ShowUI();
				}
				else
				{
					_logger.Debug("Device busy in Configurator");
					_autoLaunch = true;
					return;
				}
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Show Configurator failed");
				return;
            }
		}

		/// <summary>
		/// Sends one batch covering every device menu. Nothing is sent with no user, an anonymous
		/// user, no tray menu, or no device menus.
		/// </summary>
		private void ReportActiveDevices(bool plugin)
        {
            if (null == MainStorage.Instance.CurrentUser)
                return;

            // Don't report devices for anonymous users
            if (MainStorage.Instance.CurrentUser.Status == AccountStatus.ANONYMOUS)
                return;
			
			if (null == SysTrayIcon)
				return;
			if (null == SysTrayIcon.ContextMenu)
				return;

            List<IxtelinPlugin> plugins = new List<IxtelinPlugin>();
            foreach (var item in SysTrayIcon.ContextMenu.Items)
            {
				if (item is MenuItem && (item as MenuItem).Tag is IxtelinPlugin)
				{
					plugins.Add((item as MenuItem).Tag as IxtelinPlugin);
				}
			}

            if (plugins.Count > 0)
            {
                if (plugin)
                {
                    MainStorage.Instance.RegisterPlugin(plugins);
                }
                else
                {
                    MainStorage.Instance.RegisterUnPlug(plugins);
                }
            }
        }
		/// <summary>
		/// Prompts only when updates are pending. It always reports the current count and restarts
		/// the timer at its default interval.
		/// </summary>
		public void ConfiguratorWantsUpdates(uint pid)
        {
			if (UpdatesAreReady) {
				promptForUpdates(PendingUpdates, pid);
			}
			tellCommonConfigAboutPendingUpdates();

            updateCheckerStart(); // restart the timer
        }

        /// <summary>
        /// Anonymous users have pending updates cleared and no check is made. Otherwise the result
        /// is handled in `OnUpdateCheckCompleted` under the timer category.
        /// </summary>
        private void UpdaterCheckTimerExpired()
        {
            if (null == MainStorage.Instance.CurrentUser)
            {
                return;
            }

            if (MainStorage.Instance.CurrentUser.Status == AccountStatus.ANONYMOUS)
            {
                PendingUpdates = null;
                return;
            }

            updateChecker.CheckForUpdates(this, UpdateCategory.UpdaterCheckTimerExpired);
        }
		/// <summary>
		/// Deletes files in the `ProductUpdates` downloads folder last accessed more than two days
		/// ago. Example: 49 hours is 2.04 days and the file is deleted, 47 hours and it is kept.
		/// Missing folders mean nothing is done, and a failed delete is skipped.
		/// </summary>
		private void cleanupInstalls()
		{
			bool logCleanup = true;
			string installDir = MainStorage.Instance.ProjectSubFolder("ProductUpdates");
			if (Directory.Exists(installDir))
			{
				installDir = Path.Combine(installDir, "Downloads");
				if (Directory.Exists(installDir)) {
					//There may be files to delete, but until they're a few days old,
					//  they're probably being used by the Updater. Don't try to
					//  delete in-use files.
					var files = Directory.EnumerateFiles(installDir);
					foreach (string file in files) {
						try {
							DateTime lastAccess = File.GetLastAccessTime(file);
							if ((DateTime.Now.Subtract(lastAccess)).TotalDays > 2) {
								_logger.Debug("CleanupInstall:: delete={0}", file);
								File.Delete(file);
							}
						}
						catch (Exception ex) {
							if (logCleanup) {
								_logger.Debug(ex, "CleanupInstall:: failed on delete={0}", file);
								logCleanup = false; //Only log the first failure
							}
						}
					}
				}
			}
		}
		private void OnUpdateCheckCompleted(object sender, UpdateCheckCompleteEventArgs e)
		{
			_logger.Debug("{0}: pending updates count: {1}", MethodBase.GetCurrentMethod().Name, e.pendingUpdates != null ? e.pendingUpdates.Count : 0);
			_logger.Debug("{0}: wait my turn",  MethodBase.GetCurrentMethod().Name);
			_logger.Debug("{0}: got my turn", MethodBase.GetCurrentMethod().Name);

			// The new list is stored before branching so that `UpdatesAreReady` reflects this
			// check.
			PendingUpdates = e.pendingUpdates;
			switch (e.category) {
				case UpdateCategory.ConfiguratorWantsUpdates:
                    // For this category `userData` must be a boxed uint PID; any other type makes
                    // the unboxing cast throw.
                    uint pid = (uint)e.userData;
					_logger.Debug("{0}: Handling {1} case", MethodBase.GetCurrentMethod().Name, e.category);
					if (UpdatesAreReady)
					{
						promptForUpdates(PendingUpdates, pid);
					}
					tellCommonConfigAboutPendingUpdates();
					showPendingUpdates();
					updateCheckerStart();
					break;
				// A forced check launches the updater without asking. When nothing is pending,
				// nothing else happens and the timer is not restarted here.
				case UpdateCategory.forceUpdates:
					_logger.Debug("{0}: Handling {1} case", MethodBase.GetCurrentMethod().Name, e.category);
					if (UpdatesAreReady)
					{
						launchUpdater(PendingUpdates);
					}
					break;
				case UpdateCategory.installConfigurator:
					_logger.Debug("{0}: Handling {1} case", MethodBase.GetCurrentMethod().Name, e.category);
					// otherwise, carry on
					tellCommonConfigAboutPendingUpdates();
					if (UpdatesAreReady)
					{
						promptForUpdates(PendingUpdates, 0); // check for pending updates
					}
					updateCheckerStart(); // restart the timer
					break;
				// No restart here, because `updateCheckerExecute` restarts the timer after its
				// invoke returns.
				case UpdateCategory.UpdaterCheckTimerExpired:
					_logger.Debug( "{0}: Handling {1} case", MethodBase.GetCurrentMethod().Name, e.category);
					tellCommonConfigAboutPendingUpdates();
					showPendingUpdates();
					// Only when ConfiguratorWantsUpdates do we restart timer here
					break;
				default:
					_logger.Debug( "{0}: Handling default case");
					break;
			}
		}

		/// <summary>
		/// With no work list, a standard launch forces an update run and returns before setting
		/// `setup_complete`, so `OpenEmilyUI` stays blocked. Otherwise online users sync first and
		/// stale updates are discarded. Configuration and devices then load and a 2-minute timer
		/// starts; `finishSetupPIDs` may later replace it.
		/// </summary>
		private void finishSetup()
		{
			updateChecker.Resume();
			if (null == UpdaterWorkList.Current)
			{
				if (_launchType == LaunchType.LaunchedStandard)
				{
					updateChecker.CheckForUpdates(this, UpdateCategory.forceUpdates);
				}
				return;
			}
			// this window was here waiting for us
			Ixtelin.Emily.Settings.Dialogs.HideLoadingDialog();
	
			if (null != MainStorage.Instance.CurrentUser && !MainStorage.Instance.CurrentUser.OfflineMode)
			{
				// sync while the device manager is off
				Ixtelin.Emily.Settings.Dialogs.ShowLoadingDialog(Ixtelin.Emily.Settings.LoadingState.ResourceFiles);
				// The sync runs before `loadCommonConfig`, so the device manager is not yet
				// running during it.
				MainStorage.Instance.SyncMacrosAndProfiles();
				Ixtelin.Emily.Settings.Dialogs.HideLoadingDialog();
			}

			// start the timer afterword - don't interrupt the sync after the first login
			resetUpdater();
			loadCommonConfig();
			updateCheckerStart(2);

			setup_complete = true;
		}

		/// <summary>
		/// Clears unfinished installs and registrations and empties the pending list, so
		/// `UpdatesAreReady` is false until the next check completes.
		/// </summary>
		private void resetUpdater()
		{
			updateChecker.PurgeInstallsNotFinished();
			updateChecker.UnregisterAllUpdates();
			PendingUpdates = null;
		}

		/// <summary>
		/// Does nothing more when the configuration cannot start. Devices start only after
		/// configuration has loaded, because `OnDeviceChange` drops events until it is loaded.
		/// </summary>
		private void loadCommonConfig()
		{
			if (!CommonConfigLoader.Instance.StartConfig())
				return; // CommonConfigLoader not installed

			// get device manager up after configurator has loaded all the files
			StartDeviceManager();

            Singleton<PluginManager>.Instance.InitInstalledPluginList();
            Singleton<PluginManager>.Instance.LoadAllPlugins();

            checkAutoLaunch();

			// Don't show any initial dialog to user. Tell CommonConfigLoader about any
			// pending updates so that if a device is plugged in, we can do the dialog then.
			tellCommonConfigAboutPendingUpdates();
		}

		/// <summary>
		/// The timer is cancelled while the install check runs; the `installConfigurator` branch of
		/// `OnUpdateCheckCompleted` restarts it.
		/// </summary>
		private void installConfigurator(Device device)
		{
			_logger.Debug("UpdateChecker::Install Configurator for PID={0}", device.Pid);
			updateCheckerCancel();
			updateChecker.CheckForUpdates(device, UpdateCategory.installConfigurator);
		}

		/// <summary>
		/// The app is shut down before logs are purged, so the log files are no longer being
		/// written. Each failed delete is ignored individually, and then the updater runs the
		/// pending list.
		/// </summary>
		private void launchUpdater(RzUpdateList pendingUpdates)
		{
			shutdownEmily(shutdownEmilyReason.updater);
			// purge logs if enabled
			if (global::Ixtelin.Emily.UI.Properties.Settings.Default.PurgeLogs)
			{
				try
				{
                    string path = Path.Combine(Singleton<MainStorage>.Instance.ProjectFolder(), "Logs");
                    var files = new DirectoryInfo(path).GetFiles("Synapse*.log");
					foreach (var file in files)
					{
						try
						{
							file.Delete();
						}
						catch{}
					}
					files = new DirectoryInfo(path).GetFiles("Synapse*.log.*");
					foreach (var file in files)
					{
						try
						{
							file.Delete();
						}
						catch{}
					}
				}
				catch{}
			}

            // Run the updater now
			UpdateClient.RzUpdate.Instance.PerformUpdates(pendingUpdates);
        }

        /// <summary>
        /// Has a side effect: when a full-screen app is in front it also schedules a 10-minute
        /// retry timer.
        /// </summary>
        private bool userIsInGame()
        {
            bool status = false;

            // don't ask if user is playing a game or watching a movie
            if (FullScreenDetect.IsFrontAppInFullScreenMode())
            {
				_logger.Debug("UpdateChecker::FullScreenMode - NO updates now");
				status = true;
            }

            if (status) // NEED TO RECHECK IN A COUPLE OF MINUTES
            {
				updateCheckerStart(10);
			}

            return status;
        }
        /// <summary>
        /// `pendingUpdates` must be non-null; every caller checks `UpdatesAreReady` first. Timer
        /// and checker are stopped while prompting. Full-screen, logged-out or offline cases only
        /// report the count and restart the cycle.
        /// </summary>
        private void promptForUpdates(RzUpdateList pendingUpdates, uint pid)
        {
			updateCheckerCancel(); // do not run checker while we are prompting
			updateChecker.Pause();

			// ask user if they want to run Update Manager now or later
			_logger.Debug("UpdateChecker::Ask user if we can update now");
            // if FullScreenMode, don't check - return quickly
			if (userIsInGame())
			{
				tellCommonConfigAboutPendingUpdates();
				updateChecker.Resume();
				updateCheckerStart();
				return;
			}
			// Don't ask if not logged in or offline
			if (null == MainStorage.Instance.CurrentUser || MainStorage.Instance.CurrentUser.OfflineMode)
			{
				tellCommonConfigAboutPendingUpdates();
				updateChecker.Resume();
				updateCheckerStart();
				return;
			}
            // ask user if it is ok to close Synapse and run the updater
            if (pendingUpdates.Count > 0)
            {
                // The PID is passed as an int and is 0 when the prompt comes from the configurator
                // install flow.
                if (Ixtelin.Emily.Settings.Dialogs.AskUserForUpdate((int)pid, false, null))
                {
                    _logger.Debug("UpdateChecker::user says YES");
					try
					{
                        cleanupInstalls();
					}
					catch{}

					// DO NOT RESTART THE TIMER!! SYNAPSE EXITS IF FORCED UPDATE
					launchUpdater(pendingUpdates);
                    // Returning here skips the timer restart, since the updater has already shut
                    // the app down.
                    return;
                }
                else
                {
                    _logger.Debug("UpdateChecker::user says NO");
					// if user cancels then we revert back to standard silent check cycle
					_autoLaunch = false;
                }
            }
            else {
				_logger.Debug("UpdateChecker::updateList is empty");
			}

			// update CommonConfigLoader after we have checked result of asking user
			tellCommonConfigAboutPendingUpdates();

            updateChecker.Resume();
			updateCheckerStart();
        }
        /// <summary>
        /// Reports 0 when nothing is pending; a check in progress is only logged and the last known
        /// count is still sent.
        /// </summary>
        private void tellCommonConfigAboutPendingUpdates()
        {
			if (CommonConfigLoader.IsLoaded())
			{
				if (updateChecker.isBusy) {
					_logger.Debug( "{0}: UpdateChecker -- an update check is in progress", MethodBase.GetCurrentMethod().Name);
				}
				int count = UpdatesAreReady ? PendingUpdates.Count : 0;
				CommonConfigLoader.Instance.ReportUpdateCount(count);
			}
        }
		/// <summary>
		/// True only for a non-null, non-empty list, so an empty result from a check counts as no
		/// updates.
		/// </summary>
		private bool UpdatesAreReady
		{
			get
			{
				return PendingUpdates != null && PendingUpdates.Count > 0;
			}
		}
		/// <summary>
		/// A balloon is shown only when updates are pending and the tray icon still exists.
		/// </summary>
		private void showPendingUpdates()
		{
			if (null != SysTrayIcon)
			{			
				int count = UpdatesAreReady ? PendingUpdates.Count : 0;
				if (count > 0)
				{
					string st = global::Ixtelin.Emily.UI.Resources.Cultures.Resources.UpdatesPending;
					SysTrayIcon.ShowBalloonTip(_productName, st, BalloonIcon.Info);
				}
			}
		}

        /// <summary>
        /// Set by -launch, by updater launches and by a busy device. It is cleared after one use by
        /// `checkAutoLaunch` or when the user declines an update.
        /// </summary>
        bool _autoLaunch = false;
        bool _fullApp = false;
        /// <summary>
        /// Every instance uses this same name; the single-instance check in `Application_Startup`
        /// depends on that.
        /// </summary>
        string _uniqueMutexName = "6317835C-587D-417F-A987-54FD0B8EFC2F";
        Mutex _singleInstanceMutex;
        /// <summary>
        /// Startup detects a running update manager through this name.
        /// </summary>
        string _updateManagerMutexName = "RzUpdateManager" + new System.Guid("c5900e5a-4f03-494e-a915-246e43df172c");
        Mutex _singleUpdateMangerMutex;

        DeviceMgr _deviceMgr;
        string _loggedInStatus;
        string _loggedOutStatus;
        string _productName;
        EmilyUIMsgHandlerForm _msgForm;
        TaskbarIcon _sysTrayIcon = null;
        MemoryMappedFile _mmFile;
        /// <summary>
        /// Every instance uses this mapping name to find the stored window handle; the 1 KB size
        /// easily holds the four bytes at offset 0.
        /// </summary>
        const string MMFileHandleName = "EmilyUIMsgHandlerHwnd";
        const long MMFileSize = 1024; // 1K
        int _deviceBusy; // when greater than 0, Config::ShowUI() cannot be callled

        // program argument properties
        enum LaunchType { Unknown, LaunchedStandard, LaunchedByUpdaterPass, LaunchedByUpdaterFail };
		/// <summary>
		/// Stays `Unknown` only until `ProcessCommandLineArguments` sets at least
		/// `LaunchedStandard`.
		/// </summary>
		LaunchType _launchType = LaunchType.Unknown;

		// Handling of user configurator and plugins. These objects are created during startup and destroyed during shutdown
		private UpdateChecker updateChecker = null;
		/// <summary>
		/// Created and disposed only inside the synchronized start and cancel methods; null means
		/// no check is scheduled.
		/// </summary>
		private System.Timers.Timer updateCheckerTimer = null;

        // menu items
        System.Windows.Controls.MenuItem _menuShowConfig = null;
        System.Windows.Controls.MenuItem _menuCloseSynapse = null;

		// True if everything is loaded, including CommonConfigLoader.IsLoaded()
        bool setup_complete = false;
		
        /// <summary>
        /// Guards `_plugEventQueue`, which the device callback fills and `ProcessDeviceChanges`
        /// drains.
        /// </summary>
        object _plugEventLock = new object();
        System.Collections.Generic.Queue<PlugEvent> _plugEventQueue = new System.Collections.Generic.Queue<PlugEvent>();
		
        #region UpdateClient related functions
		/// <summary>
		/// Holds the list from the last completed check, or null after a reset or for anonymous
		/// users.
		/// </summary>
		private RzUpdateList PendingUpdates {
			get { return __pendingUpdates; }
			set { __pendingUpdates = value;	}
		}
		private RzUpdateList __pendingUpdates = null;
		#endregion
	}
}
