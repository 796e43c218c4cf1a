/*
 * Two user-scoped strings: the name of the chosen serial port and the serialized panel settings,
 * which the form tests read back after exit.
 */
namespace ctlwincs.Properties
{
    /// <summary>
    /// User settings read in Form1_Load and saved on exit; neither has a default value.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so that access from several threads is serialized;
        /// every caller reaches it through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [System.Configuration.UserScopedSettingAttribute()]
        public string portName
        {
            get
            {
                // The cast passes null through; the tests store null here to start with no
                // settings.
                return ((string)(this["portName"]));
            }
            set
            {
                this["portName"] = value;
            }
        }

        [System.Configuration.UserScopedSettingAttribute()]
        public string chibimoSetting
        {
            get
            {
                return ((string)(this["chibimoSetting"]));
            }
            set
            {
                this["chibimoSetting"] = value;
            }
        }
    }
}
