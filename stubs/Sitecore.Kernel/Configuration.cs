// Stand-in for the host's configuration API (Sitecore.Configuration): settings, pipelines and
// domains are read from the <sitecore> section of the program's .exe.config.
using System;
using System.Configuration;
using System.Xml;

namespace Sitecore.Configuration
{
    /// <summary>
    /// Section handler for &lt;sitecore&gt;: hands the raw XML to the readers below. Register it as
    /// &lt;section name="sitecore" type="Sitecore.Configuration.ConfigReader, Sitecore.Kernel"/&gt;.
    /// </summary>
    public class ConfigReader : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            return section;
        }

        /// <summary>
        /// The &lt;sitecore&gt; node, or null when the program has none.
        /// </summary>
        public static XmlNode GetConfigNode(string xpath)
        {
            var root = ConfigurationManager.GetSection("sitecore") as XmlNode;
            return root?.SelectSingleNode(xpath);
        }
    }

    /// <summary>
    /// Reads &lt;settings&gt;&lt;setting name=".." value=".."/&gt;&lt;/settings&gt;.
    /// </summary>
    public static class Settings
    {
        public static string GetSetting(string name, string defaultValue)
        {
            var node = ConfigReader.GetConfigNode("settings/setting[@name='" + name + "']");
            return node?.Attributes?["value"]?.Value ?? defaultValue;
        }

        public static int GetIntSetting(string name, int defaultValue)
        {
            return int.TryParse(GetSetting(name, null), out var value) ? value : defaultValue;
        }

        public static bool GetBoolSetting(string name, bool defaultValue)
        {
            return MainUtil.GetBool(GetSetting(name, null), defaultValue);
        }

        public static TimeSpan GetTimeSpanSetting(string name, TimeSpan defaultValue)
        {
            return TimeSpan.TryParse(GetSetting(name, null), out var value) ? value : defaultValue;
        }
    }
}
