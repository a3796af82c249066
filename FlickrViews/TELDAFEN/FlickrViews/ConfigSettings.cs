/*
 * Reads typed values from the executable's appSettings and falls back to a default when a key is
 * missing or won't convert. It also writes the authorization token back to that config file. Every
 * getter goes through one generic helper, which parses enums by name and converts everything else
 * with Convert.ChangeType. The viewsGroups section is returned as-is for the caller to read.
 */
namespace TELDAFEN.FlickrViews
{
    using System;
    using System.Configuration;

    using TELDAFEN.Infrastructure;


    class ConfigSettings
    {
        static public bool IsCacheDisabled
        {
            // A default of true means caching stays off when the key is absent or can't be parsed
            // as a bool.
            get { return GetAppSetting(CONFIG_CACHE_DISABLED, true); }
        }

        static public string Token
        {
            get { return GetAppSetting(CONFIG_TOKEN_KEY, String.Empty); }
            // Adds the Token key if the config file lacks it, otherwise overwrites its value; Save
            // then writes the file to disk.
            set
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[CONFIG_TOKEN_KEY] == null)
                    config.AppSettings.Settings.Add(CONFIG_TOKEN_KEY, value);
                else
                    config.AppSettings.Settings[CONFIG_TOKEN_KEY].Value = value;
                config.Save();                
            }
        }

        static public Logger.LogLevel LogLevel
        {
            get { return GetAppSetting(CONFIG_LOG_LEVEL, Logger.LogLevel.WARNING); }
        }

        static public AppSettingsSection Groups
        {
            get
            {
                System.Configuration.Configuration root = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return root.GetSection("viewsGroups") as AppSettingsSection;                
            }
        }

        /// <summary>
        /// For example, LogLevel set to ERROR goes through Enum.Parse, and CacheDisabled set to
        /// false becomes false through ChangeType. CacheDisabled set to maybe throws
        /// FormatException, which is caught, so the default comes back.
        /// </summary>
        static private T GetAppSetting<T>(string name, T defaultValue)
        {
            object val = ConfigurationManager.AppSettings[name];
            if (null == val)
                return defaultValue;

            try
            {
                // The enum branch is needed because Convert.ChangeType cannot turn a string into
                // an enum; the test uses the boxed default, which is an Enum exactly when T is an
                // enum type.
                if (defaultValue is Enum)
                {
                    return (T)Enum.Parse(typeof(T), val.ToString());
                }
                return (T)Convert.ChangeType(val, typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        private const string CONFIG_TOKEN_KEY = "Token";
        private const string CONFIG_CACHE_DISABLED = "CacheDisabled";
        private const string CONFIG_LOG_LEVEL = "LogLevel";
    }
}
