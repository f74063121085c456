/*
 * Hosts the app in a chain of throwaway AppDomains so it can be stopped and restarted when the
 * console session changes. Main registers session-switch and power handlers, then calls LaunchApp
 * repeatedly. Each LaunchApp call builds a fresh domain, runs a SynapseApp in it until it returns,
 * then unloads the domain. The session-switch handler records whether the console is attached and
 * shuts the running app down. Main keeps looping while LaunchApp returns the app's
 * exitByConsoleSwitch flag, launching the full app only when the console is connected.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.UI;
using Microsoft.Win32;

namespace Ixtelin.Emily.UI
{
    [Serializable]
    class AppMain
    {
        /// <summary>
        /// Domain currently hosting the app; replaced on each LaunchApp call.
        /// </summary>
        AppDomain _activeAppDomain = null;
        /// <summary>
        /// Written by the session-switch handler and read by Main before each launch; starts true
        /// so the first launch is the full app.
        /// </summary>
        private bool _consoleConnected = true;
        private readonly ILogger _logger = AppEntryPoint._logger;
        /// <summary>
        /// Static counter that gives each created domain a unique name: the first launch makes
        /// _synapse_appdomain_1, the second _synapse_appdomain_2.
        /// </summary>
        static int _domainCount = 0;
        /// <summary>
        /// Cross-domain handle to the running app, used by the session-switch handler to stop it.
        /// </summary>
        SynapseApp _synapseApp = null;
        public void Main()
        {
            string methodName = String.Format("{0}.{1}",
                      MethodBase.GetCurrentMethod().DeclaringType,
                      MethodBase.GetCurrentMethod().Name);
            try
            {
                System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                OperatingSystem os = System.Environment.OSVersion;
                // Guests are refused only on OS major versions below 6; on later versions a guest
                // account proceeds.
                if ((identity.IsGuest == true) && (os.Version.Major < 6))
                {
                    System.Windows.MessageBox.Show("Guest Account not permitted for Synapse 2.0", "Synapse 2.0 - Startup");
                    System.Environment.Exit(0);
                }
                bool launch = true;
                _logger.Debug("{0}: Enter - Current AppDomain {1}", methodName, AppDomain.CurrentDomain.FriendlyName);
                {
                    // Handlers are attached before the first launch so a console change during any
                    // run can stop that run.
                    SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
                    SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                    // Each pass runs one app instance to completion; the loop ends when LaunchApp
                    // returns false, because the app exited for another reason or because
                    // launching threw.
                    while (launch)
                    {
                        if (_consoleConnected)
                        {
                            _logger.Debug("{0}: ConsoleConnect - launching Synapse - Post", methodName);
                            launch = LaunchApp(true);
                            _logger.Debug("{0}: ConsoleConnect - launching Synapse - Post - stayActive {1}", methodName, launch);
                        }
                        else
                        {
                            _logger.Debug("{0}: ConsoleDisconnected  - launching Synapse - Pre", methodName);
                            launch = LaunchApp(false);
                            _logger.Debug("{0}: ConsoleDisconnected  - launching Synapse- Post - stayActive {1}", methodName, launch);
                        }
                    }
                    _logger.Debug("{0}: Leave - Current AppDomain {1}", methodName, AppDomain.CurrentDomain.FriendlyName);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Exception at {0}: {1} {2}", methodName, e, e.StackTrace);
            }
        }

        /// <summary>
        /// Only logs suspend and resume; the running app is left alone and other modes are ignored.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                _logger.Debug("In SystemEvents_PowerModeChanged before shutdown");
                _logger.Debug("In SystemEvents_PowerModeChanged after shutdown");
            }
            else if (e.Mode == PowerModes.Resume)
            {
                _logger.Debug("In SystemEvents_PowerModeChanged on Resume re-launching Synapse");
                _logger.Debug("In SystemEvents_PowerModeChanged on Resume re-launched Synapse");
            }
        }

        /// <summary>
        /// Runs one app instance in a new domain and blocks until it returns. True means it stopped
        /// because of a console switch and should be relaunched; any exception yields false.
        /// </summary>
        public bool LaunchApp(bool fullApp)
        {
            string methodName = String.Format("{0}.{1}",
                      MethodBase.GetCurrentMethod().DeclaringType,
                      MethodBase.GetCurrentMethod().Name);
            bool exitByConsoleSwitch = false;
            try
            {
                string newDomain = null;
                AppDomainSetup domaininfo = new AppDomainSetup();
                // The new domain copies the host's base directory, config file and name so it
                // loads the same assemblies and settings.
                domaininfo.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                domaininfo.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                domaininfo.ApplicationName = AppDomain.CurrentDomain.SetupInformation.ApplicationName;
                // MultiDomainHost lets strong-named assemblies be shared across the successive
                // domains instead of loaded again for each.
                domaininfo.LoaderOptimization = LoaderOptimization.MultiDomainHost;
                System.Security.Policy.Evidence adevidence = null;
                _logger.Debug("{0}: Enter - Current AppDomain {1}", methodName, AppDomain.CurrentDomain.FriendlyName);
                {
                    _domainCount++;
                    newDomain = "_synapse_appdomain_" + _domainCount.ToString();
                    _activeAppDomain = AppDomain.CreateDomain(newDomain, adevidence, domaininfo);
                    _synapseApp = (SynapseApp)_activeAppDomain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, "Ixtelin.Emily.UI.SynapseApp");
                    _logger.Debug("{0}: Created AppDomain {1}", methodName, _activeAppDomain.FriendlyName);
                    // Blocks until the app stops, for instance after the session-switch handler
                    // calls Shutdown.
                    _synapseApp.Run(fullApp);
                    // The flag is read before unloading, since the object lives in the domain
                    // about to be discarded.
                    exitByConsoleSwitch = _synapseApp.exitByConsoleSwitch;
                    AppDomain.Unload(_activeAppDomain);
                    _logger.Debug("{0}: Leave - Current AppDomain {1}", methodName, AppDomain.CurrentDomain.FriendlyName);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Exception at {0}: {1} {2}", methodName, e, e.StackTrace);
            }
            return exitByConsoleSwitch;
        }
        /// <summary>
        /// Only ConsoleDisconnect and ConsoleConnect act: they set the mode for the next launch and
        /// stop the current app so Main's loop relaunches it. Other reasons are only logged.
        /// </summary>
        public void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            string methodName = String.Format("{0}.{1}",
                      MethodBase.GetCurrentMethod().DeclaringType,
                      MethodBase.GetCurrentMethod().Name);
            try
            {
                bool Reload = false;
                string userName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                _logger.Debug("{0}: Enter - Current AppDomain {1} - Reason {2} ", methodName, AppDomain.CurrentDomain.FriendlyName, e.Reason.ToString());
                _logger.Debug("{0}: current user {1}", methodName, userName);
                switch (e.Reason)
                {
                    case SessionSwitchReason.ConsoleDisconnect:
                        _logger.Debug("{0}: Received ConsoleDisconnect - ", methodName);
                        Reload = true;
                        _consoleConnected = false;
                        break;
                    case SessionSwitchReason.ConsoleConnect:
                        Reload = true;
                        _consoleConnected = true;
                        _logger.Debug("{0}: Received ConsoleConnect - ", methodName);
                        break;
                }
                // Null until the first LaunchApp has created an app, so an early event only
                // updates the mode.
                if ((Reload == true) && (_synapseApp!=null))
                {
                    _synapseApp.Shutdown();
                }
                _logger.Debug("{0}: Leave - Current AppDomain {1} - Reason {2}", methodName, AppDomain.CurrentDomain.FriendlyName, e.Reason.ToString());
            }
            catch (Exception ex)
            {
                _logger.Debug("Exception at {0}: {1} {2}", methodName, ex, ex.StackTrace);
            }
        }
    }
    
}
