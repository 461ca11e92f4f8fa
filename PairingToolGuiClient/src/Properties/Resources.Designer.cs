using System.Globalization;
using System.Resources;

namespace PairingToolGuiClient.Properties
{
    /// <summary>
    /// The strings of Resources.resx.
    /// </summary>
    public class Resources
    {
        private static ResourceManager s_resourceManager;

        public static ResourceManager ResourceManager =>
            s_resourceManager ?? (s_resourceManager = new ResourceManager("PairingToolGuiClient.Properties.Resources", typeof(Resources).Assembly));

        public static CultureInfo Culture { get; set; }

        public static string MainProgramTitle => ResourceManager.GetString("MainProgramTitle", Culture);
        public static string UpdatedStr => ResourceManager.GetString("UpdatedStr", Culture);
        public static string DisabledStatus => ResourceManager.GetString("DisabledStatus", Culture);
        public static string OBRStatus => ResourceManager.GetString("OBRStatus", Culture);
        public static string NoSmartphoneStatus => ResourceManager.GetString("NoSmartphoneStatus", Culture);
        public static string DaldaBexNormalRedColor => ResourceManager.GetString("DaldaBexNormalRedColor", Culture);
        public static string ToggleTxtLine1 => ResourceManager.GetString("ToggleTxtLine1", Culture);
        public static string ToggleTxtDisabledLine1 => ResourceManager.GetString("ToggleTxtDisabledLine1", Culture);
        public static string HelpUrl => ResourceManager.GetString("HelpUrl", Culture);
        public static string LoginUrl => ResourceManager.GetString("LoginUrl", Culture);
    }
}
