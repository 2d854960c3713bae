/*
 * Checks helper rules that need no directory: LDAP filter escaping, parsing of distinguished names
 * and LDAP paths, cache length accounting, and per-thread switchers. It also checks settings read
 * from configuration, the parsing of provider settings, and how profile property metadata and
 * values are built. Some cases read the test configuration, such as the LightLDAP connection
 * string and the Settings values.
 */
using System;
using System.Configuration;
using System.Configuration.Provider;
using LightLDAP.Common;
using LightLDAP.Data;
using LightLDAP.Utility;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// The rules that need no directory: escaping, names and paths, cache sizes, switches, settings,
    /// profile values.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void EscapeCharactersEscapesFilterSyntax()
        {
            // Backslash, slash, parentheses, NUL and asterisk each become a backslash followed by
            // two lowercase hex digits; for example "(" becomes \28.
            Assert.Equal("a\\5cb\\2fc\\28d\\29e\\00f\\2a", EscapeHelper.EscapeCharacters("a\\b/c(d)e\0f*"));
            // With the second argument false the asterisk is kept, so wildcards survive.
            Assert.Equal("jo*", EscapeHelper.EscapeCharacters("jo*", false));
            Assert.Null(EscapeHelper.EscapeCharacters(null));
            // Octet strings use uppercase hex, unlike the lowercase of the filter escapes above.
            Assert.Equal("\\0A\\FF", StringUtil.BuildOctetString(new byte[] { 0x0A, 0xFF }));
        }

        [Fact]
        public void DNParserSplitsNamesAndTrimsDomains()
        {
            // The scheme and server are dropped, leaving only the distinguished name.
            var dn = DNParser.Parse("LDAP://dc1/CN=Editors,OU=Groups,DC=example,DC=com");
            Assert.Equal("CN=Editors,OU=Groups,DC=example,DC=com", dn.ToString());
            // TrimDomain keeps the part after the backslash; a name without a domain is returned
            // unchanged.
            Assert.Equal("jdoe", DNParser.TrimDomain("EXAMPLE\\jdoe"));
            Assert.Equal(new[] { "a", "b" }, DNParser.TrimDomain(new[] { "X\\a", "b" }));
        }

        [Fact]
        public void LDAPPathUtilSplitsConnectionStrings()
        {
            const string path = "LDAP://dc1:389/OU=Staff,DC=example,DC=com";
            Assert.Equal("dc1:389", LDAPPathUtil.GetServer(path));
            Assert.Null(LDAPPathUtil.GetServer("dc1/DC=x"));
            // GetDC keeps only the DC components and lowercases them, while GetFullOUName keeps
            // the whole name as written.
            Assert.Equal("dc=example,dc=com", LDAPPathUtil.GetDC(path));
            Assert.Equal("OU=Staff,DC=example,DC=com", LDAPPathUtil.GetFullOUName(path));
            // A host name gets a trailing dot, while an IP address comes back as is.
            Assert.Equal("dc1.", LDAPPathUtil.GetServerFQDN(path));
            Assert.Equal("127.0.0.1", LDAPPathUtil.GetServerFQDN("LDAP://127.0.0.1/DC=x"));
            // Reads the LightLDAP connection string from the test configuration. An unknown or
            // empty name throws ProviderException.
            Assert.Equal("LDAP://127.0.0.1/CN=Users,DC=lightldap,DC=test", LDAPPathUtil.GetConnectionString("LightLDAP"));
            Assert.Throws<ProviderException>(() => LDAPPathUtil.GetConnectionString("missing"));
            Assert.Throws<ProviderException>(() => LDAPPathUtil.GetConnectionString(""));
        }

        [Fact]
        public void UniqueListCountsItsLengthForTheCache()
        {
            // The length is the sum of the character counts: 2 + 3 = 5.
            Assert.Equal(5, new UniqueList(new[] { "ab", "cde" }).GetDataLength());
        }

        [Fact]
        public void SwitchersNestPerThread()
        {
            // No value exists before any switcher is created.
            Assert.Null(Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue);
            using (new SizeLimitSwitcher(10))
            {
                using (new SizeLimitSwitcher(20))
                    Assert.Equal(20, Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue.SizeLimit);
                Assert.Equal(10, Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue.SizeLimit);
                int? other = 0;
                // The value set on this thread is not seen on another thread, which reads null.
                var thread = new System.Threading.Thread(() => other = Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue?.SizeLimit);
                thread.Start();
                thread.Join();
                Assert.Null(other);
            }
            using (new EscapeBitSwitcher(false))
                Assert.False(Switcher<EscapeBitHolder, EscapeBitHolder>.CurrentValue.EscapeBit);
            // After the last switcher is disposed, the current value is null again.
            Assert.Null(Switcher<EscapeBitHolder, EscapeBitHolder>.CurrentValue);
        }

        [Fact]
        public void SettingsReadTheConfiguration()
        {
            Assert.Equal(2, Configurations.Settings.MaxValueRange);
            Assert.True(Configurations.Settings.IndirectMembership);
        }

        [Fact]
        public void StringUtilParsesProviderSettings()
        {
            // "TRUE" is accepted in upper case and null falls back to the default, while "yes"
            // throws.
            Assert.True(StringUtil.GetBool("TRUE", false));
            Assert.False(StringUtil.GetBool(null, false));
            Assert.Throws<ArgumentException>(() => StringUtil.GetBool("yes", false));
            // The default 30 is used for null. The third argument allows zero: "0" comes back with
            // true and throws with false. 150 above a maximum of 100 throws.
            Assert.Equal(30, StringUtil.GetIntValue(null, 30, false, 0));
            Assert.Equal(0, StringUtil.GetIntValue("0", 30, true, 0));
            Assert.Throws<ArgumentException>(() => StringUtil.GetIntValue("0", 30, false, 0));
            Assert.Throws<ArgumentException>(() => StringUtil.GetIntValue("150", 30, false, 100));
        }

        /// <summary>
        /// Builds a string-typed property and sets CustomProviderData only when it is given, so the
        /// cases without it can be tested.
        /// </summary>
        private static SettingsProperty Property(string name, string customProviderData)
        {
            var property = new SettingsProperty(name) { PropertyType = typeof(string) };
            if (customProviderData != null)
                property.Attributes["CustomProviderData"] = customProviderData;
            return property;
        }

        [Fact]
        public void ADSettingsPropertyParsesCustomProviderData()
        {
            // CustomProviderData is split on "|" into the marker ad, the directory type and the
            // attribute name. With only ad, the type defaults to unicode string and the name to
            // the property's own name.
            var full = new ADSettingsProperty(Property("Phone", "ad|integer|telephoneNumber"));
            Assert.Equal("integer", full.ADType);
            Assert.Equal("telephoneNumber", full.ADName);
            var bare = new ADSettingsProperty(Property("Phone", "ad"));
            Assert.Equal("unicode string", bare.ADType);
            Assert.Equal("Phone", bare.ADName);
            // Only data starting with ad marks a directory property. Another prefix, or no data at
            // all, does not.
            Assert.True(ADSettingsProperty.IsADProperty(Property("x", "ad|boolean|y")));
            Assert.False(ADSettingsProperty.IsADProperty(Property("x", "sql|boolean|y")));
            Assert.False(ADSettingsProperty.IsADProperty(Property("x", null)));
            // Without CustomProviderData the constructor throws instead of building a property.
            Assert.Throws<InvalidOperationException>(() => new ADSettingsProperty(Property("x", null)));
        }

        [Fact]
        public void SettingsPropertyValuesConvertByType()
        {
            var factory = new SettingsPropertyValueFactory();
            var text = factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("a", "ad|unicode string|a")));
            text.PropertyValue = null;
            // A null string converts to a single empty string, and a null integer below converts
            // to 0.
            Assert.Equal(new object[] { "" }, text.ToParamArray());
            text.PropertyValue = "abc";
            // Size counts two per character: 3 characters give 6.
            Assert.Equal(6, text.Size);
            var number = factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("n", "ad|integer|n")));
            number.PropertyValue = null;
            Assert.Equal(new object[] { 0 }, number.ToParamArray());
            Assert.IsType<LargeIntegerSettingsPropertyValue>(factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("d", "ad|large integer|d"))));
            // "Boolean" with a capital B is not a recognized type, so the factory throws.
            Assert.Throws<ProviderException>(() => factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("e", "ad|Boolean|e"))));
        }
    }
}
