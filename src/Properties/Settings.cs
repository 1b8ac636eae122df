using System.Configuration;

namespace DiscoveryUtilityUI.Properties
{
    /// <summary>
    /// Application settings, read from the applicationSettings section of App.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        /// <summary>
        /// How many analysis tasks run at once.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("4")]
        public int NumberOfThreads => (int)this["NumberOfThreads"];
    }
}
