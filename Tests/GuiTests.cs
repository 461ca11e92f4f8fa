using System;
using GrpcClients;
using System.IO;
using PairingToolGuiClient;
using PairingToolGuiClient.UpdateManager;
using PairingToolGuiClient.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The GUI's own logic that loads without WPF.
    /// </summary>
    [Collection("Service")]
    public class GuiTests
    {
        [Fact]
        public void TheLoginArgumentIsParsedAndAMissingFieldRefused()
        {
            // %2B in the query must come out as '+'.
            CommandParser command = CommandParser.Parse("daldabexpairingtool://login?access_token=a%2Bb&refresh_token=r1&username=ann");

            Assert.Equal("a+b", command.AccessToken);
            Assert.Equal("r1", command.RefreshToken);
            Assert.Equal("ann", command.Username);
            // The link has no username, so parsing must refuse it rather than leave Username
            // empty.
            Assert.Throws<ArgumentException>(() => CommandParser.Parse("daldabexpairingtool://login?access_token=a&refresh_token=r1"));
        }

        [Fact]
        public void ANewerVersionIsFoundAndItsInstallerDownloadedAndRunFromAnyCurrentFolder()
        {
            // The installer is expected next to the binaries. A random current folder proves that
            // no path depends on the working directory.
            string installer = Path.Combine(ServiceFixture.Bin, "setup.exe");
            File.Delete(installer);
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                Assert.True(Updater.HasNewer());
                Updater.Download();

                Assert.Equal(File.ReadAllText(Path.Combine(ServiceFixture.Bin, "xunit.runner.json")), File.ReadAllText(installer));
                Updater.Install();
            }
            finally
            {
                // The fixture and other tests rely on the current folder being Bin.
                Environment.CurrentDirectory = ServiceFixture.Bin;
                File.Delete(installer);
            }
        }

        [Fact]
        public void UpdateGlobalConfigsCopiesTheServicesConfigAndTellsOfANewPhone()
        {
            int changes = 0;
            EventHandler onChange = (sender, e) => changes++;
            Global.PairedDeviceChangedEventHandler += onChange;
            try
            {
                ServiceManagerGrpcApi.EnableOBR("token-1", "ann");
                ServiceManagerGrpcApi.UpdateDeviceInfo(new ServiceManagerGRPC.Device { DeviceID = "d9", Model = "Pixel", Name = "Ann" });

                // Both calls see the same device, so the second must not count as a change.
                Utils.UpdateGlobalConfigs();
                Utils.UpdateGlobalConfigs();

                Assert.Equal("Pixel", Global.Config.PairedDevice.Model);
                Assert.Equal("token-1", Global.Config.OBR.AccessToken);
                Assert.Equal(ServiceFixture.ServerAddress, Global.Config.Dev.ServerAddress);

                ServiceManagerGrpcApi.UpdateDeviceInfo(new ServiceManagerGRPC.Device { DeviceID = "null" });
                Utils.UpdateGlobalConfigs();
                Assert.Null(Global.Config.PairedDevice);
                // Over both calls and the unpair, the event must fire exactly once.
                Assert.Equal(1, changes);
            }
            finally
            {
                // Global is static and outlives this test. The handler must go, and OBR must be
                // off again for the relay tests.
                Global.PairedDeviceChangedEventHandler -= onChange;
                ServiceManagerGrpcApi.DisableOBR();
            }
        }

        [Fact]
        public void UpdateGlobalConfigsKeepsTheConfigWhenTheServiceDoesNotAnswer()
        {
            var config = Global.Config;
            // The client is pointed at a port the service does not serve, so the call fails. Init
            // restores the normal port for later tests.
            ServiceManagerGrpcApi.SetPort(1);
            try
            {
                Utils.UpdateGlobalConfigs();
                // Same, not Equal: a failed call must leave the very same object, neither a copy
                // nor null.
                Assert.Same(config, Global.Config);
            }
            finally
            {
                ServiceManagerGrpcApi.Init();
            }
        }
    }
}
