/*
 * Exercises SitecoreADRoleProvider against users and groups shared through RoleFixture, including
 * two groups that contain each other. The cycle checks that nested lookups both end and follow the
 * nesting. Each test instance builds its own provider through RoleFixture.Provider. Tests that
 * create extra groups remove them in finally blocks, so the shared groups keep their starting
 * membership. MembershipResolver is also used directly, with its memberOf source cleared, to show
 * that the nested membership is then not reported.
 */
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Linq;
using LightLDAP.ActiveDirectory;
using LightLDAP.Helpers;
using LightLDAP.Utility;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// Two users and three groups: first is a direct member of Inner, Inner of Outer and Outer of
    /// Inner, a cycle; Empty has no members. Both users have Domain Users as primary group.
    /// </summary>
    public class RoleFixture : IDisposable
    {
        public readonly string First = Dc.Unique("rtu");
        public readonly string Second = Dc.Unique("rtu");
        public readonly string Inner = Dc.Unique("rti");
        public readonly string Outer = Dc.Unique("rto");
        public readonly string Empty = Dc.Unique("rte");

        public RoleFixture()
        {
            Dc.Create("user", First);
            Dc.Create("user", Second);
            Dc.Create("group", Inner);
            Dc.Create("group", Outer);
            Dc.Create("group", Empty);
            // Inner and Outer contain each other, so any walk up memberOf from First meets a cycle
            // it has to stop on.
            Dc.AddMember(Inner, First);
            Dc.AddMember(Outer, Inner);
            Dc.AddMember(Inner, Outer);
        }

        public void Dispose()
        {
            foreach (var name in new[] { First, Second, Inner, Outer, Empty })
                Dc.Delete(name);
        }

        /// <summary>
        /// Builds a provider bound through the LightLDAP connection string with useNotification
        /// false, so outside changes are not pushed to it. cacheSize is set only when given, so
        /// null keeps the provider's default.
        /// </summary>
        public static SitecoreADRoleProvider Provider(string user = Dc.User, string cacheSize = null)
        {
            var provider = new SitecoreADRoleProvider();
            var config = new NameValueCollection
            {
                ["connectionStringName"] = "LightLDAP",
                ["username"] = user,
                ["password"] = Dc.Password,
                ["attributeMapUsername"] = "sAMAccountName",
                ["useNotification"] = "false",
            };
            if (cacheSize != null)
                config["cacheSize"] = cacheSize;
            provider.Initialize("ad", config);
            return provider;
        }
    }

    public class RoleTests : IClassFixture<RoleFixture>
    {
        private readonly RoleFixture f;
        /// <summary>
        /// A field initializer, so each test gets a fresh provider and role cache while the
        /// fixture's groups are shared.
        /// </summary>
        private readonly SitecoreADRoleProvider provider = RoleFixture.Provider();

        public RoleTests(RoleFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void InitializeBindsTheRootOrLeavesTheProviderInert()
        {
            Assert.NotNull(provider.GetAllRoles());
            // When the username does not bind, the provider is left inert: GetAllRoles returns
            // null and RoleExists returns false instead of throwing.
            var refused = RoleFixture.Provider("nobody@LIGHTLDAP.TEST");
            Assert.Null(refused.GetAllRoles());
            Assert.False(refused.RoleExists(f.Inner));
        }

        [Fact]
        public void RoleExistsFindsGroupsOnly()
        {
            Assert.True(provider.RoleExists(f.Inner));
            Assert.False(provider.RoleExists(f.First));
            // A wildcard pattern that would match the fixture groups is not treated as an existing
            // role name.
            Assert.False(provider.RoleExists("rt*"));
        }

        [Fact]
        public void GetAllRolesServesTheCacheAndSize0TheDirectory()
        {
            var cached = RoleFixture.Provider();
            var created = Dc.Unique("rtn");
            var late = Dc.Unique("rtl");
            try
            {
                cached.CreateRole(created);
                Assert.Contains(f.Outer, cached.GetAllRoles());
                Dc.Create("group", late);
                // A group created outside after this provider read its role list stays invisible
                // to it. A provider with cacheSize 0 reads the directory and sees the group.
                Assert.DoesNotContain(late, cached.GetAllRoles());
                Assert.Contains(late, RoleFixture.Provider(cacheSize: "0").GetAllRoles());
            }
            finally
            {
                Dc.Delete(created);
                Dc.Delete(late);
            }
        }

        [Fact]
        public void IsUserInRoleSeesDirectPrimaryAndNestedGroups()
        {
            Assert.True(provider.IsUserInRole(f.First, f.Inner));
            // Second belongs to no group directly, so Domain Users can only be reached through the
            // primary group.
            Assert.True(provider.IsUserInRole(f.Second, "Domain Users"));
            // Outer is reached only through Inner, which is a nested membership.
            Assert.True(provider.IsUserInRole(f.First, f.Outer));
            Assert.False(provider.IsUserInRole(f.Second, f.Inner));
            Assert.False(provider.IsUserInRole(f.First, "no such role"));
            var resolver = new MembershipResolver();
            resolver.Initialize("direct", new NameValueCollection { ["connectionStringName"] = "LightLDAP", ["username"] = Dc.User, ["password"] = Dc.Password, ["useNotification"] = "false" });
            resolver.Source.ClearMemberOf();
            // Once the resolver's memberOf source is cleared, this call no longer reports First's
            // membership of Outer through Inner.
            Assert.False(resolver.IsUserInRole(f.First, f.Outer, false));
        }

        [Fact]
        public void GetRolesForUserListsDirectPrimaryAndNestedGroups()
        {
            // The Inner–Outer cycle still yields each group once, and the list comes back sorted.
            Assert.Equal(new[] { "Domain Users", f.Inner, f.Outer }.OrderBy(s => s), provider.GetRolesForUser(f.First));
            Assert.Equal(new[] { "Domain Users" }, provider.GetRolesForUser(f.Second));
        }

        [Fact]
        public void GetUsersInRoleAndFindUsersInRoleListDirectMembers()
        {
            // Only direct user members are listed: Outer's only member is the group Inner, so
            // GetUsersInRole(Outer) is empty even though First is nested in it.
            Assert.Equal(new[] { f.First }, provider.GetUsersInRole(f.Inner));
            // The pattern is the first four characters of First's name followed by an asterisk.
            Assert.Equal(new[] { f.First }, provider.FindUsersInRole(f.Inner, f.First.Substring(0, 4) + "*"));
            Assert.Empty(provider.FindUsersInRole(f.Inner, "zz*"));
            Assert.Empty(provider.GetUsersInRole(f.Outer));
            // An unknown role throws instead of giving an empty list.
            Assert.Throws<ProviderException>(() => provider.GetUsersInRole("no such role"));
        }

        [Fact]
        public void CreateRoleRunsThePipelineAndRefusesADuplicate()
        {
            var name = Dc.Unique("rtc");
            try
            {
                provider.CreateRole(name);
                Assert.True(provider.RoleExists(name));
                Assert.Contains(name, provider.GetAllRoles());
                using (var searcher = new DefaultSearcher())
                {
                    var role = searcher.FindOne(Dc.Wrapped(), "(sAMAccountName=" + name + ")", "description", "memberOf");
                    Assert.Equal("Role created by LightLDAP", DataHelper.GetString(role, "description"));
                    // A created role gets a fixed description and becomes a member of the
                    // LightLDAP Roles group in the test container.
                    Assert.Equal("CN=LightLDAP Roles," + Dc.Container, DataHelper.GetString(role, "memberOf"));
                }
                var e = Assert.Throws<ProviderException>(() => provider.CreateRole(name));
                Assert.Contains(name, e.Message);
                // A blank name fails with InvalidOperationException, not ProviderException like
                // the duplicate.
                Assert.Throws<InvalidOperationException>(() => provider.CreateRole(""));
            }
            finally
            {
                Dc.Delete(name);
            }
        }

        [Fact]
        public void DeleteRoleRefusesAPopulatedRoleWhenAsked()
        {
            var name = Dc.Unique("rtd");
            provider.CreateRole(name);
            try
            {
                provider.AddUsersToRoles(new[] { f.Second }, new[] { name });
                // With true, a role that still has a member is refused and left in place. With
                // false it is removed even though populated, and deleting the now missing role
                // again returns false.
                Assert.Throws<ProviderException>(() => provider.DeleteRole(name, true));
                Assert.True(provider.RoleExists(name));
                Assert.True(provider.DeleteRole(name, false));
                Assert.False(provider.RoleExists(name));
                Assert.DoesNotContain(name, provider.GetAllRoles());
                Assert.False(provider.DeleteRole(name, false));
            }
            finally
            {
                Dc.Delete(name);
            }
        }

        [Fact]
        public void AddAndRemoveUsersChangeMembershipAndDropTheCachedLists()
        {
            var one = Dc.Unique("rta");
            var two = Dc.Unique("rta");
            Dc.Create("group", one);
            Dc.Create("group", two);
            try
            {
                Assert.Empty(provider.GetUsersInRole(one));
                Assert.Equal(new[] { "Domain Users" }, provider.GetRolesForUser(f.Second));

                // A domain-qualified name is accepted next to a bare one.
                provider.AddUsersToRoles(new[] { "LIGHTLDAP\\" + f.First, f.Second }, new[] { one, two });
                // Both lists were read before the add, yet they show the new memberships right
                // after it, so the cached lists are not served stale.
                Assert.Equal(new[] { f.First, f.Second }.OrderBy(s => s), provider.GetUsersInRole(one).OrderBy(s => s));
                Assert.Equal(new[] { "Domain Users", one, two }.OrderBy(s => s), provider.GetRolesForUser(f.Second));
                // Adding a user who is already in the role does not throw.
                provider.AddUsersToRoles(new[] { f.Second }, new[] { one });

                provider.RemoveUsersFromRoles(new[] { f.Second }, new[] { one });
                Assert.Equal(new[] { f.First }, provider.GetUsersInRole(one));
                Assert.False(provider.IsUserInRole(f.Second, one));
                // Removing a user who is no longer in the role throws.
                Assert.Throws<ProviderException>(() => provider.RemoveUsersFromRoles(new[] { f.Second }, new[] { one }));
            }
            finally
            {
                Dc.Delete(one);
                Dc.Delete(two);
            }
        }

        [Fact]
        public void AddUsersToRolesRefusesBlankOrUnknownNames()
        {
            // Each refusal names its cause in the message: "blank" for empty names, otherwise the
            // unknown role or user.
            Assert.Contains("blank", Assert.Throws<ProviderException>(() => provider.AddUsersToRoles(new[] { f.First }, new[] { "" })).Message);
            Assert.Contains("no such role", Assert.Throws<ProviderException>(() => provider.AddUsersToRoles(new[] { f.First }, new[] { "no such role" })).Message);
            Assert.Contains("blank", Assert.Throws<ProviderException>(() => provider.AddUsersToRoles(new[] { "" }, new[] { f.Empty })).Message);
            Assert.Contains("nobody", Assert.Throws<ProviderException>(() => provider.AddUsersToRoles(new[] { "nobody" }, new[] { f.Empty })).Message);
            // First is not a member of Empty, so removing First from it is refused with First's
            // name in the message.
            Assert.Contains(f.First, Assert.Throws<ProviderException>(() => provider.RemoveUsersFromRoles(new[] { f.First }, new[] { f.Empty })).Message);
            // None of the refused calls added anyone to Empty.
            Assert.Empty(provider.GetUsersInRole(f.Empty));
        }
    }
}
