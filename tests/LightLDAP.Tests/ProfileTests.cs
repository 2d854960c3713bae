/*
 * Drives the profile jobs of an example process against three users, which ProfileFixture creates
 * once for the whole class. The fixture's membership filter narrows searches to those users'
 * prefix, and its find size limit is 1. Tests read results through Example.Run or Example.One.
 * They compare them with the directory itself through Directory, which sorts the values so that
 * multi-valued attributes compare in a fixed order. The tests share the three users, and each test
 * writes mainly to its own user.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using LightLDAP.ActiveDirectory;
using LightLDAP.Helpers;
using LightLDAP.Utility;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// Three users, and the example with a membership filter that lets only them be found, so the
    /// inactive-profile jobs touch no other account, and LDAP.FindSizeLimit 1.
    /// </summary>
    public class ProfileFixture : IDisposable
    {
        public readonly string Prefix = Dc.Unique("pt");
        public readonly string[] Users;
        public readonly Example Example;

        public ProfileFixture()
        {
            Users = Enumerable.Range(0, 3).Select(i => Prefix + i).ToArray();
            // Two text replacements on the example's configuration: the empty customFilter becomes
            // a prefix match on sAMAccountName, and LDAP.FindSizeLimit -1 becomes 1. The paging
            // tests below still expect totals of 3 with this limit.
            Example = new Example(c => c.Replace("customFilter=\"\"", $"customFilter=\"(sAMAccountName={Prefix}*)\"").Replace("\"LDAP.FindSizeLimit\" value=\"-1\"", "\"LDAP.FindSizeLimit\" value=\"1\""));
            foreach (var user in Users)
                Example.One($"create-user {user} Passw0rd!p1 {user}@profile.test");
        }

        public void Dispose()
        {
            Example.Dispose();
            foreach (var user in Users)
                Dc.Delete(user);
        }
    }

    public class ProfileTests : IClassFixture<ProfileFixture>
    {
        private readonly ProfileFixture f;

        public ProfileTests(ProfileFixture fixture)
        {
            f = fixture;
        }

        private string[] Properties(string job) => f.Example.Run(job);

        /// <summary>
        /// Reads one attribute straight from the directory, not through the example, and returns
        /// its values as sorted strings. An attribute without values gives an empty array, as the
        /// delete tests expect.
        /// </summary>
        private static string[] Directory(string user, string attribute)
        {
            using (var searcher = new DefaultSearcher())
                return DataHelper.GetValues(searcher.FindOne(Dc.Wrapped(), "(sAMAccountName=" + user + ")", attribute), attribute).Select(v => v.ToString()).OrderBy(v => v).ToArray();
        }

        [Fact]
        public void InitializeNeedsTheDirectory()
        {
            Assert.Contains("Description=", Properties("get-properties " + f.Users[0]));
            // With a wrong administrator password in the configuration, the same job answers with
            // a line starting "error: " instead of properties.
            using (var refused = new Example(c => c.Replace("password=\"Passw0rd!Admin\"", "password=\"wrong\"")))
                Assert.StartsWith("error: ", refused.One("get-properties " + f.Users[0]));
        }

        [Fact]
        public void GetPropertyValuesTypesTheAttributes()
        {
            var user = f.Users[1];
            Dc.Set(user, "description", "read me");
            Dc.Set(user, "otherTelephone", new object[] { "1", "2" });
            Dc.Set(user, "msNPAllowDialin", true);
            Dc.Set(user, "msRADIUSServiceType", 3);
            var values = Properties("get-properties " + user);
            // Phones is checked separately because its values come joined by a literal
            // backslash-n. The other properties are compared in name order, with FullName empty
            // because displayName was never set on this user.
            Assert.Equal(new[] { "Description=read me", "DialIn=1", "FullName=", "ServiceType=3" }, values.Where(v => !v.StartsWith("Phones")));
            // Substring(7) drops the 7-character "Phones=" prefix before splitting on the literal
            // backslash-n.
            Assert.Equal(new[] { "1", "2" }, values.Single(v => v.StartsWith("Phones=")).Substring(7).Split(new[] { "\\n" }, StringSplitOptions.RemoveEmptyEntries).OrderBy(v => v));
            // An unknown user still yields every property. Each is empty except ServiceType, which
            // shows its integer default 0.
            Assert.Equal(new[] { "Description=", "DialIn=", "FullName=", "Phones=", "ServiceType=0" }, Properties("get-properties nobody"));
        }

        [Fact]
        public void SetPropertyValuesWritesSingleAndMultipleValues()
        {
            var user = f.Users[2];
            // The quotes keep Phones as one token carrying two values separated by backslash-n.
            // DialIn=true is stored as a directory boolean and reads back as True.
            var values = Properties($"set-properties {user} Description=written \"Phones=7\\n8\\n\" DialIn=true ServiceType=9 FullName=Pat");
            Assert.Contains("Description=written", values);
            Assert.Equal(new[] { "7", "8" }, Directory(user, "otherTelephone"));
            Assert.Equal(new[] { "True" }, Directory(user, "msNPAllowDialin"));
            Assert.Equal(new[] { "9" }, Directory(user, "msRADIUSServiceType"));
            Assert.Equal(new[] { "Pat" }, Directory(user, "displayName"));
            // Writing a single phone replaces both earlier values rather than adding to them.
            Properties($"set-properties {user} Phones=6");
            Assert.Equal(new[] { "6" }, Directory(user, "otherTelephone"));
        }

        [Fact]
        public void DeleteProfilesClearsTheMappedAttributesAndCountsUsers()
        {
            var user = f.Users[0];
            Properties($"set-properties {user} Description=gone ServiceType=4");
            // Only existing users are counted, so the list with nobody gives 1. The mapped
            // attributes written just before are then gone from the directory.
            Assert.Equal("1", f.Example.One($"delete-profiles {user},nobody"));
            Assert.Empty(Directory(user, "description"));
            Assert.Empty(Directory(user, "msRADIUSServiceType"));
            Properties($"set-properties {user} Description=gone");
            // delete-profile-infos also counts the users found, here both, and clears the
            // description again.
            Assert.Equal("2", f.Example.One($"delete-profile-infos {user},{f.Users[1]}"));
            Assert.Empty(Directory(user, "description"));
        }

        [Fact]
        public void FindProfilesAndAllProfilesPageThroughTheMembershipProvider()
        {
            // With the same pattern, find-users-by-name reports a total of 1, while find-profiles
            // below reports all 3 matches on a one-entry page.
            Assert.Equal("total=1", f.Example.Run($"find-users-by-name {f.Prefix}* 0 10")[0]);
            var page = f.Example.Run($"find-profiles {f.Prefix}* 0 1");
            Assert.Equal("total=3", page[0]);
            // Which user fills page 0 is not fixed, so any of the three is accepted. Each reports
            // size=5.
            Assert.Contains(page[1], f.Users.Select(u => u + " | size=5"));
            Assert.Equal(new[] { "total=1", f.Users[1] + " | size=5" }, f.Example.Run($"find-profiles {f.Users[1]}"));
            // Page index 2 with size 1 still reports the total of all three users.
            Assert.Equal("total=3", f.Example.Run("all-profiles 2 1")[0]);
            Assert.Equal("error: The page index can't be negative.", f.Example.One("all-profiles -1 1"));
            Assert.Equal("error: The page size can't be less than 1.", f.Example.One("find-profiles x 0 0"));
        }

        [Fact]
        public void InactiveProfilesAreSelectedByWhenChanged()
        {
            // The sleeps leave more than a second on each side of since. The whenChanged values of
            // users 0 and 1 then fall before it and user 2's after it, even if whenChanged is kept
            // only to the second.
            Thread.Sleep(1100);
            var since = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Thread.Sleep(1100);
            Dc.Set(f.Users[2], "description", "active");
            Assert.Equal("0", f.Example.One("count-inactive 2000-01-01"));
            Assert.Equal("2", f.Example.One("count-inactive " + since));
            Assert.Equal(new[] { "total=2", f.Users[0] + " | size=5", f.Users[1] + " | size=5" }, f.Example.Run($"inactive-profiles {since}"));
            Assert.Equal(new[] { "total=1", f.Users[1] + " | size=5" }, f.Example.Run($"find-inactive {f.Users[1]} {since}"));
            Assert.Equal(new[] { "total=0" }, f.Example.Run($"find-inactive {f.Users[2]} {since}"));
            Properties($"set-properties {f.Users[0]} Description=old");
            // A cutoff a minute in the future makes all three users inactive, including user 0
            // just written, so 3 are counted and their descriptions cleared.
            Assert.Equal("3", f.Example.One("delete-inactive " + DateTime.UtcNow.AddMinutes(1).ToString("o", CultureInfo.InvariantCulture)));
            Assert.Empty(Directory(f.Users[0], "description"));
            Assert.Empty(Directory(f.Users[2], "description"));
        }
    }
}
