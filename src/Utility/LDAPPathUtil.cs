/*
 * String helpers for LDAP paths and connection settings. They read connection strings and their
 * ProviderName parameters from web configuration, throwing ProviderException on a missing name or
 * entry. They pull the server, the DC part or the OU part out of an ADsPath, and combine a user
 * name with these parts into a lowercase lookup key.
 */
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
  public class LDAPPathUtil
  {
    /// <summary>
    /// There are three distinct failures: a null or empty name, no entry with that name, and an
    /// entry whose connection string is empty. The last two use the same message key.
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
      string path = ldapPath;
      int index = path.ToLower().IndexOf("dc=");
      if (index == -1)
        index = path.ToLower().IndexOf(",dc");
      if (index > -1)
        path = path.Substring(index);
      string[] parts = path.ToLower().Split(',');
      if (parts.Length != 0)
      {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (string part in parts)
        {
          if (part.TrimStart().StartsWith("dc", true, CultureInfo.InvariantCulture))
            stringBuilder.AppendFormat("{0},", part);
        }
        // Drops the trailing comma that AppendFormat left after the last kept part. The length
        // guard keeps ToString(0, 0) valid when no part was kept.
        return stringBuilder.ToString(0, stringBuilder.Length > 0 ? stringBuilder.Length - 1 : 0);
      }
      return string.Empty;
    }

    /// <summary>
    /// Returns the rest of the original-case string from the first "ou", or from the first "dc"
    /// when there is no "ou". For example, "srv/OU=Users,DC=corp" gives "OU=Users,DC=corp". With
    /// neither, the input comes back unchanged.
    /// </summary>
    public static string GetFullOUName(string name)
    {
      string lowerName = name.ToLower();
      int index = lowerName.IndexOf("ou");
      if (index > -1)
        return name.Substring(index);
      index = lowerName.IndexOf("dc");
      if (index > -1)
        return name.Substring(index);
      return name;
    }

    public static bool GetReadOnly(string connectionStringName)
    {
      string parameterValue = LDAPPathUtil.GetParameterValue(connectionStringName, Constants.ReadOnly.ToLower());
      // A missing or empty parameter means not read-only. MainUtil.GetBool also falls back to
      // false for text it cannot read as true or false.
      return !string.IsNullOrEmpty(parameterValue) && MainUtil.GetBool(parameterValue, false);
    }

    public static string GetRootDSEPath(string server)
    {
      return string.Join(string.Empty, Constants.LdapPrefix, server, "/", Constants.RootDSE);
    }

    /// <summary>
    /// Returns the host part between the prefix and the next "/". For example, prefix followed by
    /// "srv:389/DC=corp" gives "srv:389". With no "/" after the host, it takes the rest of the
    /// string. It returns null when the prefix is absent.
    /// </summary>
    public static string GetServer(string ldapPath)
    {
      Assert.ArgumentNotNullOrEmpty(ldapPath, nameof (ldapPath));
      if (!ldapPath.Contains(Constants.LdapPrefix))
        return null;
      int start = ldapPath.IndexOf(Constants.LdapPrefix) + Constants.LdapPrefix.Length;
      int end = ldapPath.IndexOf("/", start);
      if (end < 0)
        end = ldapPath.Length;
      return ldapPath.Substring(start, end - start);
    }

    public static string GetServerFQDN(string ldapPath)
    {
      Assert.ArgumentNotNullOrEmpty(ldapPath, nameof (ldapPath));
      string server = LDAPPathUtil.GetServer(ldapPath);
      if (!string.IsNullOrEmpty(server))
      {
        IPAddress address;
        if (server.Contains(":"))
        {
          server = server.Substring(0, server.IndexOf(":"));
        }
        if (!IPAddress.TryParse(server, out address))
          server += ".";
      }
      return server;
    }

    public static string GetUniqueKey(string ldapPath, string userName, bool includeOu = false)
    {
      string user = (userName ?? string.Empty).ToLower();
      string server = LDAPPathUtil.GetServer(ldapPath);
      string container = (includeOu ? LDAPPathUtil.GetFullOUName(ldapPath) : LDAPPathUtil.GetDC(ldapPath)).ToLower();
      return Join(":", user, server, container);
    }

    private static string GetParameterValue(string connectionStringName, string parameterName)
    {
      if (string.IsNullOrEmpty(connectionStringName))
        throw new ProviderException(SR.GetString("INVALIDE_CONNECTION_STRING"));
      if (WebConfigurationManager.ConnectionStrings[connectionStringName] == null)
        throw new ProviderException(SR.GetString("MISSING_CONNECTION_STRING"));
      // Parameters are read from the entry's ProviderName attribute as name=value pairs separated
      // by ';'. The whole text is lowercased first, so both names and values come back in
      // lowercase.
      System.Collections.Specialized.NameValueCollection parameters = Sitecore.StringUtil.ParseNameValueCollection(WebConfigurationManager.ConnectionStrings[connectionStringName].ProviderName.ToLower(), ';', '=');
      if (!string.IsNullOrEmpty(parameters[parameterName]))
        return parameters[parameterName];
      return string.Empty;
    }
  }
}
