using System;
using GrpcClients;
using Xunit;
using Config = Service.Configuration.Config;

namespace Tests
{
    /// <summary>
    /// Each gRPC call through the service's GrpcService, called with the client library; each
    /// change is checked in config.xml.
    /// </summary>
    [Collection("Service")]
    public class GrpcServiceTests
    {
        /// <summary>
        /// The fixture's config.xml has no token or AppID, so both must come from the service's own
        /// start.
        /// </summary>
        [Fact]
        public void GetConfigAnswersTheFirstStartsRegistration()
        {
            var config = ServiceManagerGrpcApi.GetConfig();

            Assert.False(string.IsNullOrEmpty(config.Token));
            Assert.Equal(Config.Load().AppID, config.AppID);
            // The address comes from the config.xml that ServiceFixture writes before the service
            // starts.
            Assert.Equal(ServiceFixture.ServerAddress, config.Dev.ServerAddress);
        }

        [Fact]
        public void DisableDriverAndEnableDriverPersistTheDriverStatus()
        {
            ServiceManagerGrpcApi.DisableDriver();
            Assert.Equal(Config.DriverStatusType.Disabled, Config.Load().DriverStatus);
            // The client library has its own enum, so the stored value and the gRPC answer are
            // checked separately.
            Assert.Equal(ServiceManagerConfig.DriverStatusType.Disabled, ServiceManagerGrpcApi.GetConfig().DriverStatus);

            ServiceManagerGrpcApi.EnableDriver();
            Assert.Equal(Config.DriverStatusType.Enabled, Config.Load().DriverStatus);
        }

        [Fact]
        public void UpdateDeviceInfoPairsAndNullUnpairs()
        {
            ServiceManagerGrpcApi.UpdateDeviceInfo(new ServiceManagerGRPC.Device { DeviceID = "d1", Model = "Pixel", Name = "Ann" });
            Assert.Equal("Pixel", Config.Load().PairedDevice.Model);
            Assert.Equal("d1", ServiceManagerGrpcApi.GetConfig().PairedDevice.DeviceID);

            // The string "null" as DeviceID unpairs. The device is then removed from config.xml
            // rather than stored.
            ServiceManagerGrpcApi.UpdateDeviceInfo(new ServiceManagerGRPC.Device { DeviceID = "null" });
            Assert.Null(Config.Load().PairedDevice);
        }

        [Fact]
        public void EnableOBRAndDisableOBR()
        {
            ServiceManagerGrpcApi.EnableOBR("access", "ann");
            Assert.Equal("access", Config.Load().OBR.AccessToken);
            Assert.Equal("ann", ServiceManagerGrpcApi.GetConfig().OBR.UserName);

            ServiceManagerGrpcApi.DisableOBR();
            Assert.Null(Config.Load().OBR);
        }

        [Fact]
        public void UserInteractionMonitoringIsSwitchedAndANonNumberFails()
        {
            // The idle time travels as text and is stored as an unsigned number, 45000 here.
            ServiceManagerGrpcApi.EnableUserInteractionMonitoring("45000");
            Assert.Equal(Config.UserInteractionMonitoringStastus.Enabled, Config.Load().UserInteractionMonitoringSettings.Status);
            Assert.Equal(45000u, ServiceManagerGrpcApi.GetConfig().UserInteractionMonitoringSettings.MaxAllowedUserIdleTime);

            // Assert.Throws needs exactly Exception, not a subclass. The message starts with the
            // failing method's name in brackets.
            var error = Assert.Throws<Exception>(() => ServiceManagerGrpcApi.EnableUserInteractionMonitoring("soon"));
            Assert.StartsWith("[ServiceManagerGrpcApi.EnableUserInteractionMonitoring]", error.Message);

            ServiceManagerGrpcApi.DisableUserInteractionMonitoring();
            Assert.Equal(Config.UserInteractionMonitoringStastus.Disabled, Config.Load().UserInteractionMonitoringSettings.Status);
        }

        [Fact]
        public void SetDevModeStoresTheServerAddress()
        {
            // Offline is stored as the text given, not parsed to a bool.
            ServiceManagerGrpcApi.SetDevMode(ServiceFixture.ServerAddress, "true");

            Assert.Equal("true", Config.Load().Dev.Offline);
            Assert.Equal(ServiceFixture.ServerAddress, ServiceManagerGrpcApi.GetConfig().Dev.ServerAddress);
        }
    }
}
