/*
 * Configures log4net for "Synapse" and writes debug lines tagged with a fresh GUID. It then
 * searches the project's Logs folder for Synapse*.log files that contain those lines, so text from
 * earlier runs cannot satisfy the checks.
 */
using System;
using System.IO;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Xunit;

namespace Synapse.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void DebugLineWithArgumentsReachesTheLogThatTheUpdaterPurges()
        {
            Log4netLogger.Configure("Synapse", "config.log4net");
            string marker = Guid.NewGuid().ToString("N");

            new Log4netLogger(typeof(LoggingTests)).Debug("Logging test {0} {1}", marker, 42);

            // Without arguments the text is not a format: App logs "{0}: Handling default case" so.
            new Log4netLogger(typeof(LoggingTests)).Debug("{0} without arguments " + marker);

            string logs = Path.Combine(Singleton<MainStorage>.Instance.ProjectFolder(), "Logs");
            string[] files = Directory.GetFiles(logs, "Synapse*.log");
            Assert.Contains(files, file => ReadShared(file).Contains("Logging test " + marker + " 42"));
            Assert.Contains(files, file => ReadShared(file).Contains("{0} without arguments " + marker));
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the read open a log that the logger may still hold open for
            // writing; a plain read would fail in that case.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
