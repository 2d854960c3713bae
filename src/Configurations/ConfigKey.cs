/*
 * Names of the LDAP configuration settings. The Settings class reads each one through Sitecore's
 * configuration API and supplies a default for it.
 */
namespace LightLDAP.Configurations
{

    public class ConfigKey
    {
        public static readonly string SizeLimitKey = "LDAP.SizeLimit";
        public static readonly string SortKey = "LDAP.SortKey";
        public static readonly string UserCacheSizeKey = "LDAP.Caching.UserCache";
        /// <summary>
        /// Unlike the three keys above, this key and the ones after it are not read-only. Assigning
        /// one at run time changes which setting the matching Settings property reads.
        /// </summary>
        public static string MemberOfCacheSizeKey = "LDAP.Caching.MemberOfCache";
        public static string MembersCacheSizeKey = "LDAP.Caching.MembersCache";
        public static string SettingsPropertyValueFactoryKey = "LDAP.SettingsPropertyValueFactory";
        public static string ReconnectPeriodKey = "LDAP.ReconnectPeriod";
        public static string NotificationTimeOutKey = "LDAP.NotificationTimeOut";
        public static string FullNameKey = "LDAP.FullName";
        public static string DeleteScopeKey = "LDAP.DeleteScope";
        public static string FindSizeLimitKey = "LDAP.FindSizeLimit";
        public static string MaxValueRangeKey = "LDAP.MaxValueRange";
        public static string EnableSortingKey = "LDAP.EnableSorting";
    }
}
