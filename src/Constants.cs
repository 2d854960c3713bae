/*
 * Shared string constants for directory naming, paths, defaults and setting keys. The const
 * members are compiled into callers, while the static readonly ones are read at run time.
 */
namespace LightLDAP
{
  public static class Constants
  {
    public const string DC = "dc";
    public static readonly string CustomFilter = "CustomFilter";

    public const string DefaultComment = "Please enter a comment here";
    public static readonly string LdapPrefix = "LDAP://";
    public const string DefaultPropertyType = "unicode string";

    public const string OU = "ou";
    public static readonly string ReadOnly = "ReadOnly";
    public static readonly string RootDSE = "RootDSE";

    public const string DefaultSwitcherName = "switcher";
  }
}
