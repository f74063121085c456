// Stand-in for the Ixtelin.Storage account sign-in and cloud storage library: signs in locally
// (any non-empty user name), remembers the last account (never the password), keeps the
// account's registered devices in a file, syncs the profiles with a local "cloud" folder and
// posts the network status to the windows that asked for it. No server is contacted.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    public enum Storage_Project
    {
        Synapse
    }

    public enum NetworkStatus
    {
        Offline = 0,
        Online = 1
    }

    public enum AccountStatus
    {
        ANONYMOUS,
        SIGNED_IN
    }

    public class IxtelinUser
    {
        public string LoggedInAs { get; set; }
        public string ServerIP { get; set; }
        public AccountStatus Status { get; set; }
        public bool OfflineMode { get; set; }
    }

    public class IxtelinPlugin
    {
        public IxtelinPlugin(uint vid, uint pid)
        {
            VID = vid;
            PID = pid;
        }

        public uint VID { get; private set; }
        public uint PID { get; private set; }

        // Sent with the device when it is registered.
        internal string SerialNumber { get; private set; }

        // There is no device to ask, so the serial number is made from the device handle.
        public void ReadSerialNumber(long handle)
        {
            SerialNumber = handle.ToString("X8");
        }
    }

    // The file that was changed both locally and in the cloud since the last sync.
    public class DataSyncer
    {
        public DataSyncer(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }

    public enum DataSyncAction
    {
        KeepLocal,
        KeepCloud
    }

    public delegate DataSyncAction DataSyncConflictHandler(DataSyncer syncer);

    public class MainStorage : Singleton<MainStorage>
    {
        // WM_USER + 19, the program's WM_USER_NETWORK_STATUS.
        private const int WM_USER_NETWORK_STATUS = 1043;

        private Storage_Project _project = Storage_Project.Synapse;
        private readonly List<IntPtr> _statusWindows = new List<IntPtr>();

        public event Action<IxtelinUser> LoginComplete;
        public event Action<IxtelinUser> LogoutBegin;
        public event Action LogoutComplete;
        public event DataSyncConflictHandler DataSyncConflict;

        private MainStorage()
        {
        }

        public IxtelinUser CurrentUser { get; private set; }

        public void Initialize(Storage_Project project)
        {
            _project = project;
            ProjectFolder();
        }

        public string ProjectFolder()
        {
            string root = ConfigurationManager.AppSettings["DataFolder"];
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixtelin");
            }
            string folder = Path.Combine(root, _project.ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string ProjectSubFolder(string name)
        {
            string folder = Path.Combine(ProjectFolder(), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public bool Login(string userName, string password, bool remember)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return false;
            }
            userName = userName.Trim();

            string file = LastLoginFile();
            if (remember)
            {
                File.WriteAllText(file, userName);
            }
            else if (File.Exists(file))
            {
                File.Delete(file);
            }

            // A sign-in replaces the account that is signed in: that one is signed out first.
            Logout();
            SignIn(userName);
            return true;
        }

        public void TryLastLogin()
        {
            string file = LastLoginFile();
            if (!File.Exists(file))
            {
                return;
            }
            string userName = File.ReadAllText(file).Trim();
            if (userName.Length > 0)
            {
                SignIn(userName);
            }
        }

        public void Logout()
        {
            IxtelinUser user = CurrentUser;
            if (user == null)
            {
                return;
            }
            LogoutBegin?.Invoke(user);
            CurrentUser = null;
            LogoutComplete?.Invoke();
        }

        // Two-way sync between the Profiles folder and the user's folder in the local "cloud".
        public void SyncMacrosAndProfiles()
        {
            IxtelinUser user = CurrentUser;
            if (user == null)
            {
                return;
            }
            string local = ProjectSubFolder("Profiles");
            string cloud = Path.Combine(ProjectSubFolder("Cloud"), user.LoggedInAs);
            Directory.CreateDirectory(cloud);
            DateTime lastSync = ReadLastSyncUtc(user);
            DateTime syncStart = DateTime.UtcNow;

            HashSet<string> names = new HashSet<string>(RelativeFiles(local), StringComparer.OrdinalIgnoreCase);
            names.UnionWith(RelativeFiles(cloud));
            foreach (string name in names)
            {
                string localFile = Path.Combine(local, name);
                string cloudFile = Path.Combine(cloud, name);
                if (!File.Exists(cloudFile))
                {
                    CopyFile(localFile, cloudFile);
                    continue;
                }
                if (!File.Exists(localFile))
                {
                    CopyFile(cloudFile, localFile);
                    continue;
                }

                DateTime localTime = File.GetLastWriteTimeUtc(localFile);
                DateTime cloudTime = File.GetLastWriteTimeUtc(cloudFile);
                if (localTime == cloudTime)
                {
                    continue;
                }

                bool keepLocal = localTime > cloudTime;
                if (localTime > lastSync && cloudTime > lastSync)
                {
                    // Changed on both sides: the handler decides, local wins without one.
                    DataSyncConflictHandler handler = DataSyncConflict;
                    keepLocal = handler == null || handler(new DataSyncer(name)) == DataSyncAction.KeepLocal;
                }

                if (keepLocal)
                {
                    CopyFile(localFile, cloudFile);
                }
                else
                {
                    CopyFile(cloudFile, localFile);
                }
            }

            File.WriteAllText(LastSyncFile(user), syncStart.ToString("o", CultureInfo.InvariantCulture));
        }

        public DateTime GetLastSyncDate()
        {
            if (CurrentUser == null)
            {
                return DateTime.MinValue;
            }
            DateTime lastSync = ReadLastSyncUtc(CurrentUser);
            return lastSync == DateTime.MinValue ? lastSync : lastSync.ToLocalTime();
        }

        public void RegisterPlugin(List<IxtelinPlugin> plugins)
        {
            UpdateDevices(plugins, true);
        }

        public void RegisterUnPlug(List<IxtelinPlugin> plugins)
        {
            UpdateDevices(plugins, false);
        }

        public void RegisterForNetworkStatus(IntPtr hwnd)
        {
            if (!_statusWindows.Contains(hwnd))
            {
                _statusWindows.Add(hwnd);
            }
        }

        public void UnRegisterForNetworkStatus(IntPtr hwnd)
        {
            _statusWindows.Remove(hwnd);
        }

        public void NotifyStatusUpDown()
        {
            bool online = NetworkInterface.GetIsNetworkAvailable() && !(CurrentUser != null && CurrentUser.OfflineMode);
            NetworkStatus status = online ? NetworkStatus.Online : NetworkStatus.Offline;
            foreach (IntPtr hwnd in _statusWindows)
            {
                Interop.PostMessage(hwnd, WM_USER_NETWORK_STATUS, new IntPtr((int)status), IntPtr.Zero);
            }
        }

        // There is no connection to close; the status windows are forgotten.
        public void Shutdown()
        {
            _statusWindows.Clear();
        }

        private void SignIn(string userName)
        {
            string server = ConfigurationManager.AppSettings["SignInServer"];
            CurrentUser = new IxtelinUser
            {
                LoggedInAs = userName,
                ServerIP = string.IsNullOrEmpty(server) ? "127.0.0.1" : server,
                Status = AccountStatus.SIGNED_IN,
                OfflineMode = false
            };
            LoginComplete?.Invoke(CurrentUser);
        }

        private string LastLoginFile()
        {
            return Path.Combine(ProjectFolder(), "LastLogin.txt");
        }

        private string LastSyncFile(IxtelinUser user)
        {
            return Path.Combine(ProjectFolder(), "LastSync_" + user.LoggedInAs + ".txt");
        }

        private DateTime ReadLastSyncUtc(IxtelinUser user)
        {
            string file = LastSyncFile(user);
            if (!File.Exists(file))
            {
                return DateTime.MinValue;
            }
            return DateTime.Parse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static IEnumerable<string> RelativeFiles(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1));
        }

        // The copy gets the source's time, so an unchanged file is not seen as changed next time.
        private static void CopyFile(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
        }

        // One line per registered device: user, VID, PID, serial number.
        private void UpdateDevices(List<IxtelinPlugin> plugins, bool add)
        {
            if (CurrentUser == null)
            {
                return;
            }
            string file = Path.Combine(ProjectFolder(), "Devices.txt");
            List<string> lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
            foreach (IxtelinPlugin plugin in plugins)
            {
                string line = string.Format("{0}\t{1:X4}\t{2:X4}\t{3}", CurrentUser.LoggedInAs, plugin.VID, plugin.PID, plugin.SerialNumber);
                lines.Remove(line);
                if (add)
                {
                    lines.Add(line);
                }
            }
            File.WriteAllLines(file, lines);
        }
    }
}
