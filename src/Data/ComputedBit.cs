namespace LightLDAP.Data
{
    public enum ComputedBit
    {
        /// <summary>
        /// These values are separate from the bits stored in userAccountControl, hence a separate
        /// enum.
        /// </summary>
        LOCKOUT = 0x00000010,  // Active Directory. 
        PASSWORD_EXPIRED = 0x00800000,  // Active Directory. Read - only flag. 
        /// <summary>
        /// Flag values are single bits and can be combined with bitwise OR.
        /// </summary>
        PARTIAL_SECRETS_ACCOUNT = 0x04000000,  //Set for AD RODC accounts.
        USE_AES_KEYS = 0x08000000  //use AES keys instead of RC4. Windows server 08 and later. Further info: http://social.technet.microsoft.com/Forums/windowsserver/en-US/fe61fae8-310c-4444-a410-c344882df0bb/newbie-question-setting-msdsusesaeskeys-to-native-ad-user-account-credentials
    }
}
