/*
 * Active Directory attribute names. They are used as keys when reading values from search results
 * and when building the attribute list that the change-notification search asks the server to
 * return.
 */
namespace LightLDAP.Configurations
{

    public class ObjectAttribute
    {
        public static readonly string Comment = "comment";
        public static readonly string CommonName = "cn";
        public static readonly string DistinguishedName = "distinguishedName";
        public static readonly string GivenName = "givenName";
        public static readonly string GroupType = "groupType";
        /// <summary>
        /// ADResultEntry.IsDeleted treats this attribute as true only when its first value is the
        /// string TRUE.
        /// </summary>
        public static readonly string IsDeleted = "isDeleted";
        public static readonly string LastKnowParent = "lastKnownParent";
        public static readonly string LockoutTime = "lockoutTime";
        public static readonly string MemberOf = "memberOf";
        public static readonly string MsDSUserAccountDisabled = "msDS-UserAccountDisabled";
        public static readonly string PrimaryGroupID = "primaryGroupID";
        public static readonly string PrimaryGroupToken = "primaryGroupToken";
        public static readonly string PwdLastSet = "pwdLastSet";
        public static readonly string ObjectCategory = "objectCategory";
        /// <summary>
        /// LDAP compares attribute names without regard to case, so the server accepts the
        /// lower-case spellings used here and for the USN attributes.
        /// </summary>
        public static readonly string ObjectSID = "objectsid";
        public static readonly string SAMAccountName = "sAMAccountName";
        public static readonly string TokenGroups = "tokenGroups";
        public static readonly string UserAccountControl = "userAccountControl";
        public static readonly string UserAccountControlComputed = "msDS-User-Account-Control-Computed";
        /// <summary>
        /// ADResultEntry reads the two update sequence numbers as longs, and the notification
        /// provider compares them to tell a new object from a modified one.
        /// </summary>
        public static readonly string USNChanged = "usnchanged";
        public static readonly string USNCreated = "usncreated";
        public static readonly string WhenCreated = "whenCreated";
        
    }
}
