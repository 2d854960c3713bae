/*
 * Typed accessors over the LDAP settings in Sitecore configuration. Each property looks up its key
 * on every access and falls back to a built-in default when the setting is missing. The one
 * exception is the settings property value factory: it is created by reflection from a configured
 * type name on first use and then reused.
 */
using Sitecore.Configuration;
using Sitecore.Reflection;
using System;
using System.DirectoryServices;

namespace LightLDAP.Configurations
{

    public static class Settings
    {
        /// <summary>
        /// Filled on the first read of SettingsPropertyValueInstance.
        /// </summary>
        private static ISettingsPropertyValueFactory settingsPropertyValueFactory;

        public static int SizeLimit => Sitecore.Configuration.Settings.GetIntSetting(ConfigKey.SizeLimitKey, -1);

        public static int FindSizeLimit => Sitecore.Configuration.Settings.GetIntSetting(ConfigKey.FindSizeLimitKey, -1);

        public static bool Debug => Sitecore.Configuration.Settings.GetBoolSetting("LDAP.Debug", false);

        public static bool IndirectMembership => Sitecore.Configuration.Settings.GetBoolSetting("LDAP.IncludeIndirectMembership", false);

        public static string DefaultSortKey => Sitecore.Configuration.Settings.GetSetting(ConfigKey.SortKey, "codePage");

        /// <summary>
        /// ParseSizeString turns a size string such as the default 2MB into a byte count. The two
        /// cache sizes below work the same way.
        /// </summary>
        public static long UserCacheSize => Sitecore.StringUtil.ParseSizeString(Sitecore.Configuration.Settings.GetSetting(ConfigKey.UserCacheSizeKey, "2MB"));

        public static long MemberOfCacheSize => Sitecore.StringUtil.ParseSizeString(Sitecore.Configuration.Settings.GetSetting(ConfigKey.MemberOfCacheSizeKey, "2MB"));

        public static long MembersCacheSize => Sitecore.StringUtil.ParseSizeString(Sitecore.Configuration.Settings.GetSetting(ConfigKey.MembersCacheSizeKey, "2MB"));

        public static string SettingsPropertyValueFactory => Sitecore.Configuration.Settings.GetSetting(ConfigKey.SettingsPropertyValueFactoryKey, "LightLDAP.SettingsPropertyValueFactory, LightLDAP");

        public static ISettingsPropertyValueFactory SettingsPropertyValueInstance
        {
            get
            {
                if (settingsPropertyValueFactory == null)
                {
                    // The type name has the "Type, Assembly" form. If the configured type does not
                    // implement ISettingsPropertyValueFactory, the cast throws
                    // InvalidCastException.
                    settingsPropertyValueFactory = (ISettingsPropertyValueFactory)ReflectionUtil.CreateObject(SettingsPropertyValueFactory);
                }

                return settingsPropertyValueFactory;
            }
        }

        public static TimeSpan ReconnectPeriod => Sitecore.Configuration.Settings.GetTimeSpanSetting(ConfigKey.ReconnectPeriodKey, TimeSpan.FromSeconds(10));

        /// <summary>
        /// DirectoryNotificationProvider.Bind passes this value as the timeout of its long-running
        /// notification request.
        /// </summary>
        public static TimeSpan NotificationTimeOut => Sitecore.Configuration.Settings.GetTimeSpanSetting(ConfigKey.NotificationTimeOutKey, TimeSpan.FromDays(1));

        public static string FullNamePropertyName => Sitecore.Configuration.Settings.GetSetting(ConfigKey.FullNameKey, "ad|unicode string|displayName");

        /// <summary>
        /// Enum.Parse is called with ignoreCase true, so "subtree" parses. A value that names no
        /// SearchScope member throws ArgumentException each time the property is read.
        /// </summary>
        public static SearchScope DeleteUserScope => (SearchScope)Enum.Parse(typeof(SearchScope), Sitecore.Configuration.Settings.GetSetting(ConfigKey.DeleteScopeKey, "Subtree"), true);

        public static int MaxValueRange => Sitecore.Configuration.Settings.GetIntSetting(ConfigKey.MaxValueRangeKey, 1500);

        public static bool EnableSorting => Sitecore.Configuration.Settings.GetBoolSetting(ConfigKey.EnableSortingKey, false);
        
    }
}
