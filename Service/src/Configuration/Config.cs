/*
 * Holds the service's persistent settings and reads and writes them as XML in config.xml beside
 * the executing assembly. Load returns defaults when the file is missing. On any read or parse
 * error it deletes the file and calls itself again, which then finds no file and returns those
 * defaults. Save overwrites the whole file from the current object. The nested classes are the XML
 * sections, and their XmlElement names fix the element names on disk. Callers keep one loaded
 * instance, change its properties and call Save after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Service.Configuration
{

    public class Config
    {
        public String AppID { get; set; }
        public String Token { get; set; }
        public String ServerPublicKey { get; set; }
        public Device PairedDevice { get; set; }
        public OnBehalfeRegisteration OBR { get; set; }
        public Development Dev { get; set; }
        public ProxyConfig Proxy { get; set; }
        /// <summary>
        /// Nullable so that a file written without this element loads as null rather than Disabled,
        /// the enum's zero value. Service.Init fills in Enabled in that case.
        /// </summary>
        public DriverStatusType? DriverStatus { get; set; }
        public UserInteractionMonitoring UserInteractionMonitoringSettings { get; set; }

        public static Config Load()
        {
            try
            {
                if (! File.Exists(GetConfigFileLocation()))
                {
                    // First-run defaults: empty identifier strings, the driver enabled and every
                    // section left null, so callers must null-check those sections before use.
                    return new Config { AppID = "", Token = "", ServerPublicKey = "", PairedDevice = null, OBR = null, Proxy = null, DriverStatus = DriverStatusType.Enabled, UserInteractionMonitoringSettings = null};
                }


                XmlSerializer serializer = new XmlSerializer(typeof(Config));
                using FileStream stream = new FileStream(Config.GetConfigFileLocation(), FileMode.Open, FileAccess.Read, FileShare.Read);
                return (Config)serializer.Deserialize(stream);
            }
            catch (Exception e)
            {
                Logger.Log.Error("Failed to load the config file. Deleting the config file and recreating a new one. Error: " + e.Message);
                // File.Delete does nothing when the file is already absent. If it throws, that
                // exception escapes Load uncaught. Otherwise the recursive call finds no file and
                // returns the defaults above.
                File.Delete(GetConfigFileLocation());
                return Config.Load();
            }
        }

        public void Save()
        {
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            // StreamWriter on a path creates or truncates the file, so Save writes the complete
            // object rather than merging with what is on disk.
            TextWriter writer = new StreamWriter(Config.GetConfigFileLocation());
            serializer.Serialize(writer, this);
            writer.Close();
            writer.Dispose();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            Config config = obj as Config;
            if (config == null)
                return false;

            // Compares only these five fields; Dev, Proxy, DriverStatus and the monitoring
            // settings play no part. Device and OnBehalfeRegisteration do not override equality,
            // so those two are compared by reference.
            return Token == config.Token && PairedDevice == config.PairedDevice && OBR == config.OBR && AppID == config.AppID && ServerPublicKey == config.ServerPublicKey;
        }

        public override int GetHashCode()
        {
            // Mixes the same five fields Equals uses by repeated multiply-and-add. C# arithmetic
            // is unchecked by default, so overflow wraps instead of throwing. A null field
            // contributes 0 through EqualityComparer.Default.
            var hashCode = -1191720835;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(AppID);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Token);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ServerPublicKey);
            hashCode = hashCode * -1521134295 + EqualityComparer<Device>.Default.GetHashCode(PairedDevice);
            hashCode = hashCode * -1521134295 + EqualityComparer<OnBehalfeRegisteration>.Default.GetHashCode(OBR);
            return hashCode;
        }

        public static String GetConfigFileLocation()
        {
            try
            {
                var asmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Joins the assembly's directory with a backslash, e.g. C:\Svc\Service.dll gives
                // C:\Svc\config.xml.
                return System.IO.Path.GetDirectoryName(asmPath) + "\\config.xml";
            }
            catch (Exception e)
            {
                Logger.Log.Warn("Failed to locate the assemply execution path. \nError: " + e.Message);
                // A bare file name resolves against the process's current directory, which need
                // not be the assembly's directory.
                return "config.xml";
            }
           
        }

        public enum DriverStatusType { Disabled, Enabled}

        [Serializable]
        public class OnBehalfeRegisteration
        {
            [XmlElement("AccessToken")]
            public string AccessToken { get; set; }
            [XmlElement("RefreshToken")]
            public string RefreshToken { get; set; }
            [XmlElement("UserName")]
            public string UserName { get; set; }
            /// <summary>
            /// The property is ActivatedAt but the element is LastRefreshTime. If this name
            /// changes, existing files load with the value at its default, because XmlSerializer
            /// skips elements it does not recognise.
            /// </summary>
            [XmlElement("LastRefreshTime")]
            public DateTime ActivatedAt { get; set; }
        }

        [Serializable]
        public class Development
        {
            [XmlElement("ServerAddress")]
            public string ServerAddress { get; set; }
            [XmlElement("Offline")]
            public string Offline { get; set; }


            public override string ToString()
            {
                return "{ ServerAddress: " + this.ServerAddress + ", " +
                            "Offline: " + this.Offline + " }";
            }
        }

        [Serializable]
        public class Device
        {
            [XmlElement("DeviceID")]
            public string DeviceID { get; set; }
            [XmlElement("Model")]
            public string Model { get; set; }
            [XmlElement("PairedTime")]
            public DateTime PairedAt { get; set; }
            [XmlElement("Name")]

            public string Name { get; set; }
        }

        [Serializable]
        public class ProxyConfig
        {
            [XmlElement("Mode")]
            public ProxySource Source { get; set; }
            [XmlElement("Host")]
            public string Host { get; set; }
            [XmlElement("Port")]
            public string Port { get; set; }
            [XmlElement("Username")]
            public string Username { get; set; }
            [XmlElement("Password")]
            public string Password { get; set; }
        }

        [Serializable]
        public class UserInteractionMonitoring
        {
            [XmlElement("Status")]
            public UserInteractionMonitoringStastus Status { get; set; }
            [XmlElement("MaxAllowedUserIdleTime")]

            public uint MaxAllowedUserIdleTime { get; set; }
        }

        public enum ProxySource { System, Manual }
        public enum UserInteractionMonitoringStastus { Disabled, Enabled } 
    }
}
