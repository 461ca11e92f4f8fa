/*
 * Holds a module's configuration as a value type: token, app ID, paired device, OBR data, driver
 * status, dev settings and user-interaction monitoring settings, all set through the constructor
 * or the settable properties. Equality and hashing use only token, app ID, paired device, OBR and
 * driver status, so two configs that differ only in Dev or monitoring settings compare equal and
 * hash alike.
 */
using ServiceManagerGRPC;
using System.Collections.Generic;

namespace GrpcClients
{
    /// <summary>
    /// Легковесная структура для хранения конфигурации модуля.
    /// </summary>
    public struct ServiceManagerConfig
    {
        public enum UserInteractionMonitoringStastus
        {
            Disabled,
            Enabled
        }
        public enum DriverStatusType
        {
            Disabled,
            Enabled,
        }
        

        /// <summary>
        /// A reference type nested in the struct, so copies of a ServiceManagerConfig share the
        /// same monitoring settings instance.
        /// </summary>
        public class UserInteractionMonitoring
        {
            public UserInteractionMonitoringStastus Status { get; set; }
            public uint MaxAllowedUserIdleTime { get; set; }
        }



        public string Token { get; set; }
        public string AppID { get; set; }
        public Device PairedDevice { get; set; }
        public OBRData OBR { get; set; }
        public DriverStatusType  DriverStatus { get; set; }
        public DevSettings Dev { get; set; }

        public UserInteractionMonitoring UserInteractionMonitoringSettings { get; set; }

        public ServiceManagerConfig(string token, string appID, Device pairedDevice, OBRData oBR, 
            DriverStatusType driverStatus, DevSettings dev, UserInteractionMonitoring userInteractionMnitoringSettings)
        {
            this.Token = token;
            this.AppID = appID;
            this.PairedDevice = pairedDevice;
            this.OBR = oBR;
            this.DriverStatus = driverStatus;
            this.Dev = dev;
            this.UserInteractionMonitoringSettings = userInteractionMnitoringSettings;
        }

        /// <summary>
        /// Dev and UserInteractionMonitoringSettings are left out of this comparison; OBR and
        /// PairedDevice are compared with the == operator of their own types.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // Any object that is not a boxed ServiceManagerConfig is unequal, even if it has
            // matching fields.
            if (!(obj is ServiceManagerConfig))
            {
                return false;
            }

            var config = (ServiceManagerConfig)obj;

            return Token == config.Token &&
                   AppID == config.AppID &&
                   OBR == config.OBR &&
                   PairedDevice == config.PairedDevice &&
                   DriverStatus == config.DriverStatus;
        }

        /// <summary>
        /// Folds the same five fields that Equals compares, so configs equal under Equals get the
        /// same hash; a null Token or AppID adds zero through the default comparer.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -1727139261;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Token);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(AppID);
            hashCode = hashCode * -1521134295 + EqualityComparer<Device>.Default.GetHashCode(PairedDevice);
            hashCode = hashCode * -1521134295 + EqualityComparer<OBRData>.Default.GetHashCode(OBR);
            hashCode = hashCode * -1521134295 + DriverStatus.GetHashCode();

            return hashCode;
        }

        /// <summary>
        /// Both operators go through Equals(object), so the right operand is boxed and the same
        /// five-field rule applies.
        /// </summary>
        public static bool operator ==(ServiceManagerConfig a, ServiceManagerConfig b) => a.Equals(b);
        public static bool operator !=(ServiceManagerConfig a, ServiceManagerConfig b) => !(a == b);
    }
}
