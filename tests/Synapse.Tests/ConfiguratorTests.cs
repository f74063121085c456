using System;
using System.IO;
using Ixtelin.Emily.UI;
using Ixtelin.Emily.UISDK;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// The configurator through CommonConfigLoader, against the configurator stand-in
    /// (stubs/native), which writes what reached it to ConfiguratorState.txt beside itself.
    /// </summary>
    public class ConfiguratorTests : IDisposable
    {
        private readonly string _folder = TestFolder.Create();

        public ConfiguratorTests()
        {
            PluginInfo.PluginInfoSpec.FolderName = _folder;
        }

        public void Dispose()
        {
            CommonConfigLoader.Instance.UnloadDLL();
        }

        /// <summary>
        /// The description's "2.0.0" text becomes the requested version, e.g. Install(version:
        /// "1.0.7"). Any library is copied under the name Configurator.dll, so a file without the
        /// configurator exports can stand in its place.
        /// </summary>
        private void Install(string library = "Configurator.dll", string version = "2.0.0")
        {
            string info = File.ReadAllText(TestFolder.BesideTests("DeviceInfo.xml"));
            File.WriteAllText(Path.Combine(_folder, "DeviceInfo.xml"), info.Replace("2.0.0", version));
            File.Copy(TestFolder.BesideTests(library), Path.Combine(_folder, "Configurator.dll"));
        }

        private string[] State()
        {
            return File.ReadAllLines(Path.Combine(_folder, "ConfiguratorState.txt"));
        }

        [Fact]
        public void IsInstalledNeedsTheDescriptionAndTheLibrary()
        {
            // With neither file, or with only DeviceInfo.xml, the loader is not installed. Only
            // once Configurator.dll is also present is it installed, and only then are the virtual
            // PIDs expected to be the single value 1000.
            Assert.False(CommonConfigLoader.IsInstalled());

            File.Copy(TestFolder.BesideTests("DeviceInfo.xml"), Path.Combine(_folder, "DeviceInfo.xml"));
            Assert.False(CommonConfigLoader.IsInstalled());

            File.Copy(TestFolder.BesideTests("Configurator.dll"), Path.Combine(_folder, "Configurator.dll"));
            Assert.True(CommonConfigLoader.IsInstalled());
            Assert.Equal(new ushort[] { 1000 }, CommonConfigLoader.Instance.VirtualPIDs);
        }

        [Fact]
        public void DevicesAndProfilesReachTheConfigurator()
        {
            Install();
            Assert.True(CommonConfigLoader.Instance.StartConfig());
            Assert.True(CommonConfigLoader.IsLoaded());
            Assert.Contains("initialized=1", State());

            CommonConfigLoader.Instance.DeviceAdded(5426, 67);
            Assert.Contains("device=5426 67", State());
            Assert.Equal("Mouse", CommonConfigLoader.Instance.FindDevice(67).MenuName);
            Assert.Equal(Path.Combine(_folder, "Devices/Mouse"), CommonConfigLoader.Instance.FindDevice(67).HomeFolder);

            // Profile names are separated by \n, and the selected one ends in \b; selecting
            // "Alternate" moves the marker to it. A PID with no added device, 515 here, gets the
            // empty string.
            Assert.Equal("Default\b\nAlternate", CommonConfigNativeOps.NativeGetDeviceProfiles(67));
            CommonConfigNativeOps.NativeDeviceProfileSelected(67, "Alternate");
            Assert.Equal("Default\nAlternate\b", CommonConfigNativeOps.NativeGetDeviceProfiles(67));
            Assert.Equal(string.Empty, CommonConfigNativeOps.NativeGetDeviceProfiles(515));
        }

        [Fact]
        public void DeviceIsInstalledOnlyWhenPidAndVidMatchAnInstalledDescription()
        {
            Install();
            // The files alone are not enough: until StartConfig runs, even the matching 5426/67 is
            // not installed. Afterwards vid and pid must both match, and HomeDirectory returns the
            // relative form of the path that FindDevice gives as absolute.
            Assert.False(CommonConfigLoader.Instance.IsInstalled(new Ixtelin.Emily.Device { Vid = 5426, Pid = 67 }));

            CommonConfigLoader.Instance.StartConfig();
            Assert.True(CommonConfigLoader.Instance.IsInstalled(new Ixtelin.Emily.Device { Vid = 5426, Pid = 67 }));
            Assert.False(CommonConfigLoader.Instance.IsInstalled(new Ixtelin.Emily.Device { Vid = 5426, Pid = 515 }));
            Assert.False(CommonConfigLoader.Instance.IsInstalled(new Ixtelin.Emily.Device { Vid = 1234, Pid = 67 }));
            Assert.Equal("Devices/Mouse", CommonConfigLoader.Instance.HomeDirectory(new Ixtelin.Emily.Device { Vid = 5426, Pid = 67 }));
        }

        [Fact]
        public void DeviceRemovedReachesTheConfiguratorOnlyForAnInstalledDevice()
        {
            Install();
            CommonConfigLoader.Instance.StartConfig();
            CommonConfigLoader.Instance.DeviceAdded(5426, 67);
            CommonConfigLoader.Instance.DeviceAdded(5426, 515);

            // A device line stays in the state until a removal reaches the configurator. 515 has
            // no installed description, so its line remains, while removing 67 erases its line.
            CommonConfigLoader.Instance.DeviceRemoved(5426, 515);
            Assert.Contains("device=5426 515", State());

            CommonConfigLoader.Instance.DeviceRemoved(5426, 67);
            Assert.DoesNotContain("device=5426 67", State());
        }

        [Fact]
        public void UpdateCountIsAlwaysReportedAndTheNoticeOnlyForSome()
        {
            Install();
            CommonConfigLoader.Instance.StartConfig();

            CommonConfigLoader.Instance.ReportUpdateCount(3);
            Assert.Contains("update_count=3", State());
            // The notice count is still 1 after reporting 0, so a zero count brings no further
            // notice.
            Assert.Contains("updates_notices=1", State());

            CommonConfigLoader.Instance.ReportUpdateCount(0);
            Assert.Contains("update_count=0", State());
            Assert.Contains("updates_notices=1", State());
        }

        [Fact]
        public void TerminateSendsItsReasonOrFallsBackToThePlainTerminate()
        {
            Install();
            CommonConfigLoader.Instance.StartConfig();

            // The updater reason arrives as its number, 2; the unspecified reason uses the plain
            // terminate call.
            CommonConfigLoader.Instance.Terminate(CommonConfigLoader.terminateReason.updater);
            Assert.Contains("terminated=2", State());

            CommonConfigLoader.Instance.Terminate(CommonConfigLoader.terminateReason.unspecified);
            Assert.Contains("terminated=plain", State());

            CommonConfigLoader.Instance.UnloadDLL();
            Assert.False(CommonConfigLoader.IsLoaded());
            Assert.True(CommonConfigLoader.Instance.StartConfig());
        }

        [Fact]
        public void MissingLibraryOrOneWithoutTheConfiguratorExportsIsRefusedEachTime()
        {
            File.Copy(TestFolder.BesideTests("DeviceInfo.xml"), Path.Combine(_folder, "DeviceInfo.xml"));
            Assert.False(CommonConfigLoader.Instance.StartConfig());
            Assert.False(CommonConfigLoader.IsLoaded());

            // The copied file lacks the configurator exports. StartConfig is called twice to show
            // that the refusal holds on each attempt rather than being remembered as a load.
            Install("libkernel32.so");
            Assert.False(CommonConfigLoader.Instance.StartConfig());
            Assert.False(CommonConfigLoader.IsLoaded());
            Assert.False(CommonConfigLoader.Instance.StartConfig());
        }

        [Fact]
        public void PurgeOlderVersionRemovesA10InstallAndKeepsANewerOne()
        {
            Install();
            CommonConfigLoader.Instance.PurgeOlderVersion();
            Assert.True(File.Exists(Path.Combine(_folder, "DeviceInfo.xml")));

            File.Delete(Path.Combine(_folder, "DeviceInfo.xml"));
            File.Delete(Path.Combine(_folder, "Configurator.dll"));
            // At 2.0.0 the purge keeps the install; at 1.0.7 it deletes the whole folder, not just
            // the two files.
            Install(version: "1.0.7");
            CommonConfigLoader.Instance.PurgeOlderVersion();
            Assert.False(Directory.Exists(_folder));
        }
    }
}
