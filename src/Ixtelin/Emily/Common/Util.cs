using System;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Ixtelin.Emily.Common
{
    public static class Util
    {
        /// <summary>
        /// A few lines about the system and the program, for the log.
        /// </summary>
        public static string GetSystemSignature()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("OS: {0} ({1} bit)\r\n", Environment.OSVersion, Environment.Is64BitOperatingSystem ? 64 : 32);
            sb.AppendFormat("CLR: {0}, process {1} bit\r\n", Environment.Version, Environment.Is64BitProcess ? 64 : 32);
            sb.AppendFormat("Machine: {0}, processors: {1}\r\n", Environment.MachineName, Environment.ProcessorCount);
            sb.AppendFormat("Culture: {0}, UI culture: {1}\r\n", CultureInfo.CurrentCulture.Name, CultureInfo.CurrentUICulture.Name);
            sb.AppendFormat("Program: {0}", Assembly.GetExecutingAssembly().GetName().Version);
            return sb.ToString();
        }
    }

    public class SystemInfo
    {
        private SystemInfo()
        {
        }

        public string Locale
        {
            get { return CultureInfo.CurrentCulture.Name; }
        }
    }

    public class CLocalization
    {
        private static readonly CLocalization _instance = new CLocalization();

        public static CLocalization getInstance()
        {
            return _instance;
        }

        /// <summary>
        /// The culture of the system's user interface, which the program's resources follow.
        /// </summary>
        public CultureInfo getCulture()
        {
            return CultureInfo.InstalledUICulture;
        }
    }
}
