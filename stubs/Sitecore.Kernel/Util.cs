// Stand-in for the host's utility classes (Sitecore.MainUtil, Sitecore.StringUtil,
// Sitecore.StringExtensions, Sitecore.Reflection, Sitecore.Threading).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Sitecore
{
    public static class MainUtil
    {
        /// <summary>
        /// "1", "true", "yes" give true; "0", "false", "no" give false; anything else the default.
        /// </summary>
        public static bool GetBool(string value, bool defaultValue)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                    return true;
                case "0":
                case "false":
                case "no":
                    return false;
                default:
                    return defaultValue;
            }
        }
    }

    public static class StringUtil
    {
        /// <summary>
        /// "2MB" gives 2097152; KB, MB and GB are powers of 1024, a bare number counts bytes.
        /// </summary>
        public static long ParseSizeString(string value)
        {
            var text = (value ?? string.Empty).Trim().ToUpperInvariant();
            long factor = 1;
            foreach (var unit in new[] { new KeyValuePair<string, long>("KB", 1L << 10), new KeyValuePair<string, long>("MB", 1L << 20), new KeyValuePair<string, long>("GB", 1L << 30) })
            {
                if (text.EndsWith(unit.Key))
                {
                    factor = unit.Value;
                    text = text.Substring(0, text.Length - unit.Key.Length).Trim();
                    break;
                }
            }
            return text.Length == 0 ? 0 : (long)(double.Parse(text, System.Globalization.CultureInfo.InvariantCulture) * factor);
        }

        /// <summary>
        /// "a=1;b=2" with ';' and '=' gives a=1, b=2.
        /// </summary>
        public static NameValueCollection ParseNameValueCollection(string value, char pairSeparator, char valueSeparator)
        {
            var result = new NameValueCollection();
            foreach (var pair in (value ?? string.Empty).Split(new[] { pairSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = pair.IndexOf(valueSeparator);
                if (index < 0)
                    result[pair.Trim()] = string.Empty;
                else
                    result[pair.Substring(0, index).Trim()] = pair.Substring(index + 1).Trim();
            }
            return result;
        }
    }
}

namespace Sitecore.StringExtensions
{
    public static class StringExtensions
    {
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}

namespace Sitecore.Reflection
{
    public static class ReflectionUtil
    {
        /// <summary>
        /// Creates an object from an assembly-qualified type name through its public parameterless
        /// constructor.
        /// </summary>
        public static object CreateObject(string typeName)
        {
            return Activator.CreateInstance(Type.GetType(typeName, true));
        }
    }
}

namespace Sitecore.Threading
{
    /// <summary>
    /// Named values kept per thread.
    /// </summary>
    public static class ThreadData
    {
        [ThreadStatic]
        private static Dictionary<string, object> data;

        public static object GetData(string name)
        {
            return data != null && data.TryGetValue(name, out var value) ? value : null;
        }

        public static void SetData(string name, object value)
        {
            (data ?? (data = new Dictionary<string, object>()))[name] = value;
        }
    }
}
