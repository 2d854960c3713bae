/*
 * Splits a distinguished name into its cn, ou and dc values, and strips domain prefixes from
 * account names. Parse drops any text before the first cn=, ou= or dc= component, such as an LDAP
 * path prefix, and hands the rest to the constructor.
 */
using System.Collections.Generic;

namespace LightLDAP
{
  internal class DNParser
  {
    private readonly string dnName;
    private readonly List<string> cn;
    private readonly List<string> ou;
    private readonly List<string> dc;

    public DNParser(string dn)
    {
      dnName = dn;
      cn = new List<string>();
      ou = new List<string>();
      dc = new List<string>();

      // A name containing an escaped comma is not split, so all three lists stay empty.
      if (!dn.Contains("\\,"))
      {
        foreach (var s in dn.Split(','))
        {
          // Prefixes match in any case and parts are not trimmed, so "cn=John,ou=Sales,dc=corp"
          // gives cn [John], ou [Sales], dc [corp], while a part after ", " begins with a space
          // and matches nothing.
          if (s.StartsWith("cn=", System.StringComparison.InvariantCultureIgnoreCase))
            cn.Add(s.Substring(3));
          else if (s.StartsWith("ou=", System.StringComparison.InvariantCultureIgnoreCase))
            ou.Add(s.Substring(3));
          else if (s.StartsWith("dc=", System.StringComparison.InvariantCultureIgnoreCase))
            dc.Add(s.Substring(3));
        }
      }
    }

    /// <summary>
    /// Returns the first cn value, which needs at least one cn component.
    /// </summary>
    public string Name => cn[0];
    public string DN => dnName;

    public override string ToString()
    {
      return dnName;
    }
    public static DNParser Parse(string path)
    {
      Sitecore.Diagnostics.Assert.IsNotNullOrEmpty(path, "The path can't be empty");
      var dn = "";

      if (path.ToLower().IndexOf("cn=") > -1)
        dn = path.Substring(path.ToLower().IndexOf("cn="));
      else if (path.ToLower().IndexOf("ou=") > -1)
        dn = path.Substring(path.ToLower().IndexOf("ou="));
      else if (path.ToLower().IndexOf(Constants.DC + "=") > 0)
        dn = path.Substring(path.ToLower().IndexOf(Constants.DC + "="));
      else
        dn = path;

      return new DNParser(dn);
    }
    public static string TrimDomain(string name)
    {
      // Only text up to the first backslash is removed: "CORP\john" becomes "john".
      var index = name.IndexOf('\\');

      if (index > -1) return name.Substring(index + 1);
      return name;
    }
    public static string[] TrimDomain(string[] names)
    {
      var trimmed = new string[names.Length];

      for (var index = 0; index < names.Length; ++index)
        trimmed[index] = TrimDomain(names[index]);

      return trimmed;
    }
  }
}
