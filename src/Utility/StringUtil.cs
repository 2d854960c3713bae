using Sitecore.StringExtensions;
using System;
using System.Globalization;
using System.Text;

namespace LightLDAP.Utility
{
  /// <summary>
  /// Converts bytes to an escaped hex string, and parses boolean and bounded integer settings,
  /// returning defaults for empty input and throwing ArgumentException otherwise.
  /// </summary>
  public class StringUtil
  {
    /// <summary>
    /// Writes each byte as a backslash and two uppercase hex digits, the form LDAP filters use for
    /// binary values. For example, {0x01, 0xAB} gives "\01\AB". An empty array gives "".
    /// </summary>
    public static string BuildOctetString(byte[] bytes)
    {
      StringBuilder stringBuilder = new StringBuilder();
      for (int index = 0; index < bytes.Length; ++index)
        stringBuilder.AppendFormat("\\{0}", bytes[index].ToString("X2"));
      return stringBuilder.ToString();
    }

    public static bool GetBool(string value, bool defaultValue)
    {
      if (string.IsNullOrEmpty(value))
        return defaultValue;
      bool result;
      // The offending text is passed as ArgumentException's paramName argument, so it appears in
      // ParamName. bool.TryParse accepts only "true" or "false", ignoring case.
      if (!bool.TryParse(value, out result))
        throw new ArgumentException("Value must be boolean", value);
      return result;
    }

    /// <summary>
    /// For example, "0" with zeroAllowed false throws "positive", and "5000" with maxValueAllowed
    /// 1000 throws "Value too big: 1000". A maxValueAllowed of zero or less disables the upper
    /// limit. Text that is not an integer, including one that overflows, gets the same message as
    /// an out-of-range sign.
    /// </summary>
    public static int GetIntValue(string value, int defaultValue, bool zeroAllowed, int maxValueAllowed)
    {
      if (string.IsNullOrEmpty(value))
        return defaultValue;
      int result;
      if (!int.TryParse(value, out result))
      {
        if (zeroAllowed)
          throw new ArgumentException("Value must be non negative integer", value);
        throw new ArgumentException("Value must be positive integer", value);
      }
      if (zeroAllowed && result < 0)
        throw new ArgumentException("Value must be non negative integer", value);
      if (!zeroAllowed && result <= 0)
        throw new ArgumentException("Value must be positive integer", value);
      if (maxValueAllowed > 0 && result > maxValueAllowed)
        throw new ArgumentException("Value too big: {0}".FormatWith(maxValueAllowed.ToString(CultureInfo.InvariantCulture)), value);
      return result;
    }
  }
}
