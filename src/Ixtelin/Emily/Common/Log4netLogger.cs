using System;
using System.IO;
using log4net;
using log4net.Config;
using Ixtelin.Storage;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// ILogger over log4net. The log goes to "&lt;appName&gt;*.log" in the Logs folder of the program's
    /// data folder, where App.launchUpdater purges it.
    /// </summary>
    public class Log4netLogger : ILogger
    {
        private readonly ILog _log;

        public Log4netLogger(Type type)
        {
            _log = LogManager.GetLogger(type);
        }

        /// <summary>
        /// Reads the log4net configuration from configFile beside the program; the file names the
        /// log through the properties LogFolder and AppName.
        /// </summary>
        public static void Configure(string appName, string configFile)
        {
            GlobalContext.Properties["AppName"] = appName;
            GlobalContext.Properties["LogFolder"] = Path.Combine(Singleton<MainStorage>.Instance.ProjectFolder(), "Logs");
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile)));
        }

        public void Debug(string format, params object[] args)
        {
            _log.Debug(Format(format, args));
        }

        public void Debug(Exception ex, string format, params object[] args)
        {
            _log.Debug(Format(format, args), ex);
        }

        public void Error(Exception ex)
        {
            _log.Error(ex.Message, ex);
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
