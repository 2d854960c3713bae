namespace LightLDAP.Data
{
    /// <summary>
    /// Bit flags of the userAccountControl attribute; test each with a bitwise AND.
    /// </summary>
    public enum UserAccountControlBits
    {
        ADS_UF_SCRIPT = 0x0001,     //The logon script will be run. 
        ADS_UF_ACCOUNTDISABLE = 0x0002,     //User account is disabled. 
        ADS_UF_HOMEDIR_REQUIRED = 0x0008,   //Home directory is required.
        ADS_UF_LOCKOUT = 0x0010, //The account is currently locked out. 
        //In the AD user interface, this setting can be removed, but cannot be added.
    }
}
