using System;
using System.Configuration;
using System.Configuration.Provider;
using LightLDAP.Common;
using LightLDAP.Data;
using LightLDAP.Filtering;
using LightLDAP.Utility;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// The rules that need no directory: escaping, names and paths, lists, switches, settings and
    /// parameter checks, profile values.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void EscapeCharactersEscapesFilterSyntax()
        {
            Assert.Equal("a\\5cb\\2fc\\28d\\29e\\00f\\2a", EscapeHelper.EscapeCharacters("a\\b/c(d)e\0f*"));
            Assert.Equal("jo*", EscapeHelper.EscapeCharacters("jo*", false));
            Assert.Null(EscapeHelper.EscapeCharacters(null));
            Assert.Equal("\\0A\\FF", StringUtil.BuildOctetString(new byte[] { 0x0A, 0xFF }));
        }

        [Fact]
        public void DNParserSplitsNamesAndTrimsDomains()
        {
            var dn = DNParser.Parse("LDAP://dc1/CN=Editors,OU=Groups,DC=example,DC=com");
            Assert.Equal("Editors", dn.Name);
            Assert.Equal("CN=Editors,OU=Groups,DC=example,DC=com", dn.ToString());
            Assert.Equal("jdoe", DNParser.TrimDomain("EXAMPLE\\jdoe"));
            Assert.Equal(new[] { "a", "b" }, DNParser.TrimDomain(new[] { "X\\a", "b" }));
            Assert.Throws<ArgumentOutOfRangeException>(() => DNParser.Parse("CN=a\\,b,DC=x").Name);
        }

        [Fact]
        public void LDAPPathUtilSplitsConnectionStrings()
        {
            const string path = "LDAP://dc1:389/OU=Staff,DC=example,DC=com";
            Assert.Equal("dc1:389", LDAPPathUtil.GetServer(path));
            Assert.Null(LDAPPathUtil.GetServer("dc1/DC=x"));
            Assert.Equal("dc=example,dc=com", LDAPPathUtil.GetDC(path));
            Assert.Equal("OU=Staff,DC=example,DC=com", LDAPPathUtil.GetFullOUName(path));
            Assert.Equal("dc1.", LDAPPathUtil.GetServerFQDN(path));
            Assert.Equal("127.0.0.1", LDAPPathUtil.GetServerFQDN("LDAP://127.0.0.1/DC=x"));
            Assert.Equal("jdoe:dc1:389:dc=example,dc=com", LDAPPathUtil.GetUniqueKey(path, "JDoe"));
            Assert.Equal("LDAP://dc1/RootDSE", LDAPPathUtil.GetRootDSEPath("dc1"));
            Assert.Equal("LDAP://127.0.0.1/CN=Users,DC=lightldap,DC=test", LDAPPathUtil.GetConnectionString("LightLDAP"));
            Assert.Throws<ProviderException>(() => LDAPPathUtil.GetConnectionString("missing"));
            Assert.Throws<ProviderException>(() => LDAPPathUtil.GetConnectionString(""));
        }

        [Fact]
        public void UniqueListKeepsEachValueOnceAndCountsItsLength()
        {
            var list = new UniqueList(new[] { "ab", "cde" });
            var changes = 0;
            list.DataLengthChanged += _ => changes++;
            list.Add("ab");
            list.AddRange(new[] { "f", "f", "cde" });
            Assert.Equal(new[] { "ab", "cde", "f" }, list);
            Assert.Equal(6, list.GetDataLength());
            list.Insert(0, "gh");
            list.RemoveAt(1);
            Assert.True(list.Remove("f"));
            Assert.Equal(1, list.RemoveAll(s => s == "gh"));
            list.InsertRange(0, new[] { "i", "cde" });
            list.RemoveRange(0, 1);
            Assert.Equal(new[] { "cde" }, list);
            Assert.Equal(3, list.GetDataLength());
            Assert.Equal(7, changes);
            Assert.Throws<InvalidOperationException>(() => new UniqueList(new[] { "a", "" }));
        }

        [Fact]
        public void SwitchersNestPerThread()
        {
            Assert.Null(Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue);
            using (new SizeLimitSwitcher(10))
            {
                using (new SizeLimitSwitcher(20))
                    Assert.Equal(20, Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue.SizeLimit);
                Assert.Equal(10, Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue.SizeLimit);
                int? other = 0;
                var thread = new System.Threading.Thread(() => other = Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue?.SizeLimit);
                thread.Start();
                thread.Join();
                Assert.Null(other);
            }
            using (new EscapeBitSwitcher(false))
                Assert.False(Switcher<EscapeBitHolder, EscapeBitHolder>.CurrentValue.EscapeBit);
            Assert.Null(Switcher<EscapeBitHolder, EscapeBitHolder>.CurrentValue);
            Assert.Throws<InvalidOperationException>(() => Switcher<SizeLimitHolder, SizeLimitHolder>.Exit());
        }

        [Fact]
        public void SettingsReadTheConfigurationOrTheirDefaults()
        {
            Assert.Equal(2, Configurations.Settings.MaxValueRange);
            Assert.True(Configurations.Settings.IndirectMembership);
            Assert.Equal(-1, Configurations.Settings.SizeLimit);
            Assert.Equal(2L * 1024 * 1024, Configurations.Settings.UserCacheSize);
            Assert.Equal(TimeSpan.FromSeconds(10), Configurations.Settings.ReconnectPeriod);
            Assert.Equal(System.DirectoryServices.SearchScope.Subtree, Configurations.Settings.DeleteUserScope);
            Assert.IsType<SettingsPropertyValueFactory>(Configurations.Settings.SettingsPropertyValueInstance);
        }

        [Fact]
        public void StringUtilAndCheckUtilValidateParameters()
        {
            Assert.True(StringUtil.GetBool("TRUE", false));
            Assert.False(StringUtil.GetBool(null, false));
            Assert.Throws<ArgumentException>(() => StringUtil.GetBool("yes", false));
            Assert.Equal(30, StringUtil.GetIntValue(null, 30, false, 0));
            Assert.Equal(0, StringUtil.GetIntValue("0", 30, true, 0));
            Assert.Throws<ArgumentException>(() => StringUtil.GetIntValue("0", 30, false, 0));
            Assert.Throws<ArgumentException>(() => StringUtil.GetIntValue("150", 30, false, 100));

            var value = "  a@b.c ";
            CheckUtil.CheckParameter(ref value, true, true, 5, "Email");
            Assert.Equal("a@b.c", value);
            var empty = "   ";
            Assert.Contains("Email", Assert.Throws<ArgumentException>(() => CheckUtil.CheckParameter(ref empty, true, true, 5, "Email")).Message);
            var tooLong = "abcdef";
            Assert.Contains("5", Assert.Throws<ArgumentException>(() => CheckUtil.CheckParameter(ref tooLong, true, true, 5, "Email")).Message);
            string missing = null;
            Assert.Throws<ArgumentNullException>(() => CheckUtil.CheckParameter(ref missing, true, true, 5, "Email"));
            Assert.Throws<InvalidOperationException>(() => CheckUtil.StopIfNotInitialized(false));
        }

        [Fact]
        public void FilterProviderCombinesTheRequestWithTheCustomFilter()
        {
            Assert.Equal("(cn=a)", new FilterProvider(null).ApplyTo("(cn=a)"));
            Assert.Equal("(&(cn=a)(ou=b))", new FilterProvider("(ou=b)").ApplyTo("(cn=a)"));
        }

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
            var full = new ADSettingsProperty(Property("Phone", "ad|integer|telephoneNumber"));
            Assert.Equal("integer", full.ADType);
            Assert.Equal("telephoneNumber", full.ADName);
            var bare = new ADSettingsProperty(Property("Phone", "ad"));
            Assert.Equal("unicode string", bare.ADType);
            Assert.Equal("Phone", bare.ADName);
            Assert.True(ADSettingsProperty.IsADProperty(Property("x", "ad|boolean|y")));
            Assert.False(ADSettingsProperty.IsADProperty(Property("x", "sql|boolean|y")));
            Assert.False(ADSettingsProperty.IsADProperty(Property("x", null)));
            Assert.Throws<InvalidOperationException>(() => new ADSettingsProperty(Property("x", null)));
        }

        [Fact]
        public void SettingsPropertyValuesConvertByType()
        {
            var factory = new SettingsPropertyValueFactory();
            var text = factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("a", "ad|unicode string|a")));
            text.PropertyValue = null;
            Assert.Equal(new object[] { "" }, text.ToParamArray());
            text.PropertyValue = "abc";
            Assert.Equal(6, text.Size);

            var flag = factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("b", "ad|boolean|b")));
            flag.PropertyValue = true;
            Assert.Equal("1", flag.PropertyValue);
            Assert.Equal(new object[] { true }, flag.ToParamArray());
            flag.PropertyValue = "0";
            Assert.Equal(new object[] { false }, flag.ToParamArray());

            var number = factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("c", "ad|integer|c")));
            number.PropertyValue = "";
            Assert.Equal(new object[] { 0 }, number.ToParamArray());
            number.PropertyValue = "42";
            Assert.Equal(new object[] { 42 }, number.ToParamArray());
            Assert.Equal(4, number.Size);

            var large = factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("d", "ad|large integer|d")));
            Assert.IsType<LargeIntegerSettingsPropertyValue>(large);
            Assert.Equal(8, large.Size);
            Assert.Throws<InvalidCastException>(() => large.PropertyValue = 5L);

            Assert.Throws<ProviderException>(() => factory.GetSettingsPropertyValue(new ADSettingsProperty(Property("e", "ad|Boolean|e"))));
        }

        /// <summary>
        /// SettingsPropertyUtil starts the web configuration system, which reads the host
        /// program's configuration from then on, so it runs in a domain of its own.
        /// </summary>
        [Fact]
        public void SettingsPropertyUtilKeepsDirectoryAndMappedProperties()
        {
            var domain = AppDomain.CreateDomain("profile", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(CheckSettingsPropertyUtil);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void CheckSettingsPropertyUtil()
        {
            var properties = new SettingsPropertyCollection { Property("Phone", "ad|unicode string|telephoneNumber"), Property("Theme", null), Property("FullName", null) };
            var relevant = properties.GetRelevantProperties("provider");
            Assert.Equal(2, relevant.Count);
            Assert.Equal("displayName", ((ADSettingsProperty)relevant["FullName"]).ADName);

            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in properties)
                values.Add(new SettingsPropertyValue(property) { PropertyValue = "v", IsDirty = true });
            var relevantValues = values.GetRelevantPropertyValues("provider");
            Assert.Equal(2, relevantValues.Count);
            Assert.True(relevantValues["FullName"].IsDirty);
            Assert.Equal("ad|unicode string|displayName", relevantValues["FullName"].Property.Attributes["CustomProviderData"]);
            Assert.Throws<ArgumentNullException>(() => properties.GetRelevantProperties(null));
        }
    }
}
