using Sitecore.StringExtensions;
using System;
using System.Globalization;
using System.Text;

namespace LightLDAP.Utility
{
  /// <summary>
  /// String helpers for directory filters and for parsing settings.
  /// </summary>
  public class StringUtil
  {
    /// <summary>
    /// Writes each byte as "\" followed by two hex digits, which is the form LDAP filters use for
    /// binary values. { 0x0A, 0xFF } gives "\0A\FF".
    /// </summary>
    public static string BuildOctetString(byte[] bytes)
    {
      StringBuilder stringBuilder = new StringBuilder();
      for (int index = 0; index < bytes.Length; ++index)
        stringBuilder.AppendFormat("\\{0}", (object) bytes[index].ToString("X2"));
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Null or empty gives the default. Anything other than "true" or "false" throws
    /// ArgumentException. Case is ignored.
    /// </summary>
    public static bool GetBool(string value, bool defaultValue)
    {
      if (string.IsNullOrEmpty(value))
        return defaultValue;
      bool result1;
      if (!bool.TryParse(value, out result1))
        throw new ArgumentException("Value must be boolean", value);
      return result1;
    }

    /// <summary>
    /// Null or empty gives the default. Zero is accepted only when zeroAllowed is set, and a
    /// maxValueAllowed of 0 or less means no upper limit. With max 100, "150" throws.
    /// </summary>
    public static int GetIntValue(string value, int defaultValue, bool zeroAllowed, int maxValueAllowed)
    {
      if (string.IsNullOrEmpty(value))
        return defaultValue;
      int result1;
      if (!int.TryParse(value, out result1))
      {
        if (zeroAllowed)
          throw new ArgumentException("Value must be non negative integer", value);
        throw new ArgumentException("Value must be positive integer", value);
      }
      if (zeroAllowed && result1 < 0)
        throw new ArgumentException("Value must be non negative integer", value);
      if (!zeroAllowed && result1 <= 0)
        throw new ArgumentException("Value must be positive integer", value);
      if (maxValueAllowed > 0 && result1 > maxValueAllowed)
        throw new ArgumentException("Value too big: {0}".FormatWith((object) maxValueAllowed.ToString((IFormatProvider) CultureInfo.InvariantCulture)), value);
      return result1;
    }
  }
}
