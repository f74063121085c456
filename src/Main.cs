using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Ixtelin.Emily.Common;

namespace Ixtelin.Emily.UI
{
    public class AppEntryPoint
    {
        static ILogger _logger = null;
     
        [STAThread]
        public static void Main(string[] args)
        {
            // Registered before the try so that failures raised during logger setup are caught as
            // well; the handler only logs once _logger is set.
            AppDomain.CurrentDomain.UnhandledException += catchAll;

            try
            {
                // Initialize Log4Net will -ALL- logging messages set as Debug().  See Common.ILogger
                // for implementation details on the logger.  Recommended Fatal()/Error().Warn() messages
                // include default logging behavior.
                int pid = Process.GetCurrentProcess().Id;
                Thread.CurrentThread.Name = String.Format("SynpaseMain::{0}", pid);

                Log4netLogger.Configure("Synapse", "config.log4net");
                _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

                _logger.Debug("SynapseMain::Starting");

                SynapseApp synapseApp = new SynapseApp(args);
                synapseApp.Run();

                _logger.Debug("SynapseMain::Quitting");
            }
            catch (Exception ex)
            {
                // An exception thrown before the logger is configured is not recorded; either way
                // the process ends with -1, as catchAll does.
                if(_logger != null)
                    _logger.Debug(ex, "SynapseMain::Failed");
                Environment.ExitCode = -1;
            }
        }

        static void catchAll(object sender, UnhandledExceptionEventArgs args) 
        {
            if (_logger != null)
            {
                Exception e = (Exception)args.ExceptionObject;
                _logger.Debug(e, "SynapseMain::Unhandled @ [{0}]", Environment.CommandLine);
                _logger.Debug(e.StackTrace);
            }
            // Ends the process with -1 right after logging, whatever the exception was.
            Environment.Exit(-1);
        }
    };

    public class SynapseApp
    {
        private ILogger _logger;
        public string appSignature;         // identifier for the uage of the variables
        public string launchFolder;
        public string launchFilename;
        public string[] launchArguments;
        public bool keepRunning;
        public App synapseApplication;

        public SynapseApp(string[] args)
        {
            _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

            //
            // Things to track
            //
            launchFolder = AppDomain.CurrentDomain.BaseDirectory;
            launchFilename = AppDomain.CurrentDomain.FriendlyName;
            launchArguments = args;
            appSignature = "SynapseMain";
        }

        public void Run()
        {
            //
            // Mark that we are not ready to keep Synapse continuing on
            //
            keepRunning = false;

            //
            // Set up session event listener
            //
            Microsoft.Win32.SessionSwitchEventHandler handler = new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            // Registered before App.Run so that a logoff or disconnect during the main run can
            // shut the app down.
            Microsoft.Win32.SystemEvents.SessionSwitch += handler;

            //
            // Launch Synapse to begin running.. will not return until the app quit, or user closed the instance
            // This prevents us from completing this method, and keeping this app running.  Though, if it hits any
            // session messages we will hit the above event.
            //
            _logger.Debug("{0}::Launch Full App", appSignature);
            synapseApplication = new App(true, _logger);
            synapseApplication.InitializeComponent();
            // Blocks until App shuts down, whether from a session event or a normal quit.
            int exitCode = synapseApplication.Run();

            // If we are here.. then Synapse is now exiting.
            _logger.Debug("{0}::Exited, keepRunning={1}", appSignature, keepRunning);

            // Stop monitoring session events
            Microsoft.Win32.SystemEvents.SessionSwitch -= handler;

            //
            // At this point Synapse has quit.. we will either be told to keep-running
            // as the session message was not a logoff/exit.  We need to shutdown otherwise
            //
            if (!keepRunning)
            {
                _logger.Debug("{0}::Terminating", appSignature);
                // Only the plain exit path passes on App's exit code; the reconnect path never
                // gets here and ends through restart.
                Environment.ExitCode = exitCode;
            }
            else
            {
                _logger.Debug("{0}::Wait for Connect", appSignature);

                // Add the "we are connected now" event
                Microsoft.Win32.SystemEvents.SessionSwitch += handler;

                // HiddenForm will run a message pump which we can receive events back from windows
                HiddenForm hiddenForm = new HiddenForm(this);
                // Blocks on a hidden message pump until restart ends the process with
                // Environment.Exit.
                System.Windows.Forms.Application.Run(hiddenForm);

                // We should only hit here if an event tells us we connected and Run()'s HiddenForm exits
                Microsoft.Win32.SystemEvents.SessionSwitch -= handler;

                _logger.Debug("{0}::Connect received", appSignature);
            }
        }

        private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            //
            // SessionSwitch and WM_WTSSESSION_CHANGE occur on different threads
            // we dont care about WM_WTSSESSION_CHANGE as there isnt any need to lock
            // or really queue any of the work to be done.
            //
            _logger.Debug("{0}::SessionSwitch::{1}", appSignature, e.Reason);
            switch (e.Reason)
            {
                case Microsoft.Win32.SessionSwitchReason.SessionLogoff:
                    keepRunning = false;
                    // keepRunning must be set before Shutdown, because Run reads it as soon as
                    // App.Run returns.
                    synapseApplication.Shutdown();
                    break;

                case Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect:
                    // Keep Synapse running to support updating, playing Call of Duty
                    keepRunning = true;
                    synapseApplication.Shutdown();
                    break;

                case Microsoft.Win32.SessionSwitchReason.ConsoleConnect:
                    // Also fires during the main run; only a disconnected instance relaunches.
                    if (keepRunning)
                        restart();
                    break;
            }
        }

        private void restart()
        {
            ProcessStartInfo procInfo = new ProcessStartInfo();
            string newProc = System.IO.Path.Combine(launchFolder, launchFilename);
            // An argument containing a space is quoted, so it reaches the new process whole.
            string argv = string.Join(" ", launchArguments.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));

            _logger.Debug("{0}::launch [{1}] | [{2}]", appSignature, newProc, argv);

            procInfo.FileName = newProc;
            procInfo.Arguments = argv;
            procInfo.CreateNoWindow = true;
            procInfo.ErrorDialog = false;
            procInfo.UseShellExecute = false;
            // Starts the new copy first, then exits, so both processes run briefly at the same
            // time.
            Process.Start(procInfo);

            // exit out of here
            Environment.Exit(0);
        }
    };
}
