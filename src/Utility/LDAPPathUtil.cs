using Sitecore;
using System.Web.Configuration;
using System;
using System.Configuration.Provider;
using System.DirectoryServices;
using System.Globalization;
using System.Net;
using System.Text;
using LightLDAP.ActiveDirectory;
using LightLDAP.Configurations;
using LightLDAP.Resources;
using Sitecore.Diagnostics;
using static System.String;

namespace LightLDAP.Utility
{
  /// <summary>
  /// Helpers that read connection-string settings and split LDAP paths into a server part and a
  /// domain or OU part.
  /// </summary>
  public class LDAPPathUtil
  {
    /// <summary>
    /// Throws ProviderException when the name is empty, when no connection string has that name, or
    /// when its value is empty.
    /// </summary>
    public static string GetConnectionString(string connectionStringName)
    {
      if (string.IsNullOrEmpty(connectionStringName))
        throw new ProviderException(SR.GetString("INVALIDE_CONNECTION_STRING"));
      if (WebConfigurationManager.ConnectionStrings[connectionStringName] == null)
        throw new ProviderException(SR.GetString("MISSING_CONNECTION_STRING"));
      string connectionString = WebConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
      if (string.IsNullOrEmpty(connectionString))
        throw new ProviderException(SR.GetString("MISSING_CONNECTION_STRING"));
      return connectionString;
    }

    public static string GetDC(string ldapPath)
    {
      string str1 = ldapPath;
      string str2 = "dc=";
      int num = str1.ToLower().IndexOf(str2);
      if (num == -1)
        num = str1.ToLower().IndexOf(",dc");
      if (num > -1)
        str1 = str1.Substring(num);
      string[] strArray = str1.ToLower().Split(',');
      if (strArray.Length != 0)
      {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (string str3 in strArray)
        {
          if (str3.TrimStart().StartsWith("dc", true, CultureInfo.InvariantCulture))
            stringBuilder.AppendFormat("{0},", str3);
        }
        return stringBuilder.ToString(0, stringBuilder.Length > 0 ? stringBuilder.Length - 1 : 0);
      }
      return string.Empty;
    }

    /// <summary>
    /// Returns the text from the first "ou", or failing that from the first "dc". The search is
    /// case-insensitive and also matches those letters inside other words.
    /// </summary>
    public static string GetFullOUName(string name)
    {
      string str = name.ToLower();
      int num = str.IndexOf("ou");
      if (num > -1)
        return name.Substring(num);
      num = str.IndexOf("dc");
      if (num > -1)
        return name.Substring(num);
      return name;
    }

    public static bool GetReadOnly(string connectionStringName)
    {
      string parameterValue = LDAPPathUtil.GetParameterValue(connectionStringName, Constants.ReadOnly.ToLower());
      // A missing or empty value means false, and so does a value that cannot be read as a
      // boolean.
      return !string.IsNullOrEmpty(parameterValue) && MainUtil.GetBool(parameterValue, false);
    }

    public static string GetRootDSEPath(string server)
    {
      return string.Join(string.Empty, Constants.LdapPrefix, server, "/", Constants.RootDSE);
    }

    /// <summary>
    /// Returns the text between the LDAP prefix and the next "/", or up to the end when there is no
    /// "/". Returns null when the prefix is absent, and the match is case-sensitive.
    /// </summary>
    public static string GetServer(string ldapPath)
    {
      Assert.ArgumentNotNullOrEmpty(ldapPath, nameof (ldapPath));
      if (!ldapPath.Contains(Constants.LdapPrefix))
        return (string) null;
      int num = ldapPath.IndexOf(Constants.LdapPrefix) + Constants.LdapPrefix.Length;
      int length = ldapPath.IndexOf("/", num);
      if (length < 0)
        length = ldapPath.Length;
      return ldapPath.Substring(num, length - num);
    }

    /// <summary>
    /// Removes any ":port" and adds a trailing dot to host names but not to IP addresses, which
    /// makes a DNS name fully qualified. "dc1:389" becomes "dc1."
    /// </summary>
    public static string GetServerFQDN(string ldapPath)
    {
      Assert.ArgumentNotNullOrEmpty(ldapPath, nameof (ldapPath));
      string server = LDAPPathUtil.GetServer(ldapPath);
      if (!string.IsNullOrEmpty(server))
      {
        IPAddress address;
        if (server.Contains(":"))
        {
          int num = server.IndexOf(":");
          server = server.Substring(0, num);
        }
        if (!IPAddress.TryParse(server, out address))
          server += ".";
      }
      return server;
    }

    /// <summary>
    /// Key of the form "user:server:domain", for example "jdoe:srv:dc=ex,dc=com". A null user name
    /// counts as empty, and a path with no prefix leaves the server part empty.
    /// </summary>
    public static string GetUniqueKey(string ldapPath, string userName, bool includeOu = false)
    {
      string lower1 = (userName ?? string.Empty).ToLower();
      string server = LDAPPathUtil.GetServer(ldapPath);
      string lower2 = (includeOu ? LDAPPathUtil.GetFullOUName(ldapPath) : LDAPPathUtil.GetDC(ldapPath)).ToLower();
      return Join(":", lower1, server, lower2);
    }

    /// <summary>
    /// The parameters are read from the ProviderName attribute, not from the connection string.
    /// That text is lower-cased first, so parameter names must be asked for in lower case.
    /// </summary>
    private static string GetParameterValue(string connectionStringName, string parameterName)
    {
      if (string.IsNullOrEmpty(connectionStringName))
        throw new ProviderException(SR.GetString("INVALIDE_CONNECTION_STRING"));
      if (WebConfigurationManager.ConnectionStrings[connectionStringName] == null)
        throw new ProviderException(SR.GetString("MISSING_CONNECTION_STRING"));
      System.Collections.Specialized.NameValueCollection nameValueCollection = Sitecore.StringUtil.ParseNameValueCollection(WebConfigurationManager.ConnectionStrings[connectionStringName].ProviderName.ToLower(), ';', '=');
      if (!string.IsNullOrEmpty(nameValueCollection[parameterName]))
        return nameValueCollection[parameterName];
      return string.Empty;
    }
  }
}
