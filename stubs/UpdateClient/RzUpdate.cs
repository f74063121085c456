// Stand-in for the update service client. The update server is a folder on this machine laid out
// as <ServerFolder>/<PackageName>/<Version>/<files...>; a package is pending when its newest
// version there is newer than the version.txt in its install folder. PerformUpdates does the
// updater program's work itself: it stages and copies the files, writes version.txt and
// ProductUpdates/WorkList.txt, then restarts the program with "-update_completed succeeded".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using Ixtelin.Storage;

namespace Ixtelin.UpdateClient
{
    /// <summary>
    /// One package to install: its name, the version and the server folder holding its files.
    /// </summary>
    public class RzUpdatePackage
    {
        public RzUpdatePackage(string name, Version version, string sourceFolder)
        {
            Name = name;
            Version = version;
            SourceFolder = sourceFolder;
        }

        public string Name { get; private set; }

        public Version Version { get; private set; }

        public string SourceFolder { get; private set; }
    }

    public class RzUpdateList : List<RzUpdatePackage>
    {
    }

    public class RzUpdate : Singleton<RzUpdate>
    {
        private const string ConfiguratorPackage = "Configurator";
        private const string VersionFileName = "version.txt";

        private string _serverFolder;

        private RzUpdate()
        {
            LastServerCheckTime = DateTime.MinValue;
        }

        /// <summary>
        /// The folder standing in for the update server.
        /// </summary>
        public string ServerFolder
        {
            get
            {
                if (null == _serverFolder)
                {
                    string folder = ConfigurationManager.AppSettings["UpdateServerFolder"];
                    _serverFolder = string.IsNullOrEmpty(folder) ? MainStorage.Instance.ProjectSubFolder("UpdateServer") : folder;
                }
                return _serverFolder;
            }
            set { _serverFolder = value; }
        }

        public DateTime LastServerCheckTime { get; private set; }

        /// <summary>
        /// Lists each package whose newest version on the server is newer than the installed one,
        /// and registers that list.
        /// </summary>
        public RzUpdateList CheckForUpdates()
        {
            RzUpdateList updates = new RzUpdateList();
            string server = ServerFolder;
            if (Directory.Exists(server))
            {
                foreach (string packageFolder in Directory.GetDirectories(server))
                {
                    string name = Path.GetFileName(packageFolder);
                    Version newest = null;
                    string newestFolder = null;
                    foreach (string versionFolder in Directory.GetDirectories(packageFolder))
                    {
                        Version version;
                        if (Version.TryParse(Path.GetFileName(versionFolder), out version) && (null == newest || version > newest))
                        {
                            newest = version;
                            newestFolder = versionFolder;
                        }
                    }
                    if (null == newest)
                    {
                        continue;
                    }
                    Version installed = InstalledVersion(name);
                    if (null == installed || newest > installed)
                    {
                        updates.Add(new RzUpdatePackage(name, newest, newestFolder));
                    }
                }
            }
            LastServerCheckTime = DateTime.Now;
            // Registered for the updater program, which would install them.
            File.WriteAllLines(RegisteredPath(), updates.ConvertAll(package => package.Name + " " + package.Version));
            return updates;
        }

        public void UnregisterAllUpdates()
        {
            File.Delete(RegisteredPath());
        }

        /// <summary>
        /// Deletes the staging folders an unfinished install left behind.
        /// </summary>
        public void PurgeInstallsNotFinished()
        {
            string staging = StagingFolder();
            if (Directory.Exists(staging))
            {
                foreach (string folder in Directory.GetDirectories(staging))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Installs the packages, writes the work list, starts the program again and ends this one.
        /// </summary>
        public void PerformUpdates(RzUpdateList updates)
        {
            List<string> workList = new List<string>();
            foreach (RzUpdatePackage package in updates)
            {
                string staging = Path.Combine(StagingFolder(), package.Name);
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
                CopyFolder(package.SourceFolder, staging);

                string installFolder = InstallFolder(package.Name);
                CopyFolder(staging, installFolder);
                File.WriteAllText(Path.Combine(installFolder, VersionFileName), package.Version.ToString());
                Directory.Delete(staging, true);

                workList.Add(package.Name + " " + package.Version);
            }
            File.WriteAllLines(UpdaterWorkList.WorkListPath(), workList);

            Process.Start(Process.GetCurrentProcess().MainModule.FileName, "-update_completed succeeded");
            Environment.Exit(0);
        }

        private static string InstallFolder(string packageName)
        {
            string root = PluginInfo.PluginInfoSpec.FolderName;
            if (string.Equals(packageName, ConfiguratorPackage, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }
            return Path.Combine(root, packageName);
        }

        private static Version InstalledVersion(string packageName)
        {
            string path = Path.Combine(InstallFolder(packageName), VersionFileName);
            if (!File.Exists(path))
            {
                return null;
            }
            Version version;
            return Version.TryParse(File.ReadAllText(path).Trim(), out version) ? version : null;
        }

        private static string RegisteredPath()
        {
            return Path.Combine(MainStorage.Instance.ProjectSubFolder("ProductUpdates"), "Registered.txt");
        }

        private static string StagingFolder()
        {
            return Path.Combine(MainStorage.Instance.ProjectSubFolder("ProductUpdates"), "Staging");
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }
    }

    /// <summary>
    /// The work list of the last update run, read from ProductUpdates/WorkList.txt.
    /// </summary>
    public class UpdaterWorkList
    {
        private UpdaterWorkList(string[] packages)
        {
            Packages = packages;
        }

        /// <summary>
        /// One line per package installed: name and version.
        /// </summary>
        public string[] Packages { get; private set; }

        /// <summary>
        /// Null until an update has run.
        /// </summary>
        public static UpdaterWorkList Current
        {
            get
            {
                string path = WorkListPath();
                if (!File.Exists(path))
                {
                    return null;
                }
                return new UpdaterWorkList(File.ReadAllLines(path));
            }
        }

        internal static string WorkListPath()
        {
            return Path.Combine(MainStorage.Instance.ProjectSubFolder("ProductUpdates"), "WorkList.txt");
        }
    }
}
