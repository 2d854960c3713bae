/*
 * Escapes characters that are special in LDAP search filters into a backslash and two hex digits.
 * The one-argument overload escapes the asterisk too; the two-argument form can keep it as a
 * wildcard.
 */
using System.Collections.Generic;
using System.Text;

namespace LightLDAP
{
  internal class EscapeHelper
  {
    public static string EscapeCharacters(string source)
    {
      return EscapeCharacters(source, true);
    }

    public static string EscapeCharacters(string source, bool escapeAsterisk)
    {
      // Null and empty input are returned as they are.
      if (string.IsNullOrEmpty(source))
        return source;

      var stringBuilder = new StringBuilder(source.Length);

      foreach (var c in source)
      {
        switch (c)
        {
          // Each input character is handled once, so the backslash added by one escape is never
          // escaped again.
          case '\\':
            stringBuilder.Append("\\5c");
            break;
          case '/':
            stringBuilder.Append("\\2f");
            break;
          case '(':
            stringBuilder.Append("\\28");
            break;
          case ')':
            stringBuilder.Append("\\29");
            break;
          case '\0':
            stringBuilder.Append("\\00");
            break;
          case '*':
            // With escapeAsterisk false, "a*(b)" becomes "a*\28b\29".
            stringBuilder.Append(escapeAsterisk ? "\\2a" : "*");
            break;
          default:
            stringBuilder.Append(c);
            break;
        }
      }

      return stringBuilder.ToString();
    }
  }
}
