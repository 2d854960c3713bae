using System;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using LightLDAP.ActiveDirectory;
using LightLDAP.Filtering;
using LightLDAP.Helpers;
using LightLDAP.Utility;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// A user in three groups, created for these tests and removed after them.
    /// </summary>
    public class DirectoryFixture : IDisposable
    {
        public readonly string User = Dc.Unique("dtu");
        public readonly string[] Groups = { Dc.Unique("dtg"), Dc.Unique("dtg"), Dc.Unique("dtg") };

        public DirectoryFixture()
        {
            Dc.Create("user", User, ("description", "first"), ("otherTelephone", new object[] { "1", "2" }));
            foreach (var group in Groups)
            {
                Dc.Create("group", group);
                Dc.AddMember(group, User);
            }
        }

        public void Dispose()
        {
            foreach (var name in Groups.Concat(new[] { User }))
                Dc.Delete(name);
        }
    }

    public class DirectoryTests : IClassFixture<DirectoryFixture>
    {
        private readonly DirectoryFixture fixture;

        public DirectoryTests(DirectoryFixture fixture)
        {
            this.fixture = fixture;
        }

        private static IDirectorySearcher Searcher(string customFilter = null) => new DefaultSearcher { FilterProvider = new FilterProvider(customFilter) };

        private string UserFilter => "(&(objectCategory=person)(sAMAccountName=" + fixture.User + "))";

        [Fact]
        public void DefaultSearcherAppliesTheCustomFilter()
        {
            using (var searcher = Searcher())
                Assert.NotNull(searcher.FindOne(Dc.Wrapped(), UserFilter));
            using (var searcher = Searcher("(description=first)"))
                Assert.NotNull(searcher.FindOne(Dc.Wrapped(), UserFilter));
            using (var searcher = Searcher("(description=other)"))
                Assert.Null(searcher.FindOne(Dc.Wrapped(), UserFilter));
        }

        [Fact]
        public void FindAllReturnsEveryMatchWithTheLoadedProperties()
        {
            var filter = "(|" + string.Concat(fixture.Groups.Select(g => "(sAMAccountName=" + g + ")")) + ")";
            using (var searcher = Searcher())
            using (var results = searcher.FindAll(Dc.Wrapped(), filter, new[] { "sAMAccountName" }))
            {
                Assert.Equal(3, results.Count);
                Assert.Equal(fixture.Groups.OrderBy(g => g), results.Select(r => DataHelper.GetString(r, "sAMAccountName")).OrderBy(g => g));
                Assert.All(results, r => Assert.StartsWith("LDAP://127.0.0.1/CN=", r.Path));
            }
        }

        [Fact]
        public void SafeFindAllReturnsNullWhenTheSearcherIsDisposed()
        {
            var searcher = Searcher();
            searcher.Dispose();
            Assert.Null(searcher.SafeFindAll(Dc.Wrapped(), UserFilter));
        }

        [Fact]
        public void FindOneEntryBindsTheFoundEntryBeyondItsSearcher()
        {
            IDirectoryEntry entry;
            using (var searcher = Searcher())
                entry = searcher.FindOneEntry(Dc.Wrapped(), UserFilter);
            Assert.Equal("CN=" + fixture.User, entry.Name);
            Assert.Equal("first", entry.GetPropertyValue("description"));
            using (var searcher = Searcher())
                Assert.Null(searcher.FindOneEntry(Dc.Wrapped(), "(sAMAccountName=nobody-here)"));
        }

        [Fact]
        public void FindLargeAttributeRangeReadsEveryWindow()
        {
            // LDAP.MaxValueRange is 2 in the tests' configuration, so three groups take two windows.
            using (var searcher = Searcher())
            {
                var values = searcher.FindLargeAttributeRange(Dc.Wrapped(), UserFilter, "memberOf").Cast<string>().ToList();
                Assert.Equal(fixture.Groups.Select(g => "CN=" + g + "," + Dc.Container).OrderBy(g => g), values.OrderBy(g => g));
            }
            using (var searcher = Searcher())
                Assert.Null(searcher.FindLargeAttributeRange(Dc.Wrapped(), "(sAMAccountName=nobody-here)", "memberOf"));
        }

        [Fact]
        public void GetSAMAccountNameByDNAndIsUserExists()
        {
            using (var searcher = Searcher())
                Assert.Equal(fixture.Groups[0], searcher.GetSAMAccountNameByDN(Dc.Wrapped(), "CN=" + fixture.Groups[0] + "," + Dc.Container));
            using (var searcher = Searcher())
                Assert.Null(searcher.GetSAMAccountNameByDN(Dc.Wrapped(), "CN=" + fixture.User + "," + Dc.Container));
            using (var searcher = Searcher())
                Assert.True(searcher.IsUserExists(Dc.Wrapped(), fixture.User, "sAMAccountName"));
            using (var searcher = Searcher())
                Assert.False(searcher.IsUserExists(Dc.Wrapped(), fixture.Groups[0], "sAMAccountName"));
        }

        [Fact]
        public void DataHelperReadsValuesTypedByTheSchema()
        {
            ISearchResult result;
            using (var searcher = Searcher())
                result = searcher.FindOne(Dc.Wrapped(), UserFilter, "userAccountControl", "uSNChanged", "whenCreated", "objectSid", "comment");
            Assert.IsType<int>(DataHelper.GetPropertyValue(result, "userAccountControl"));
            Assert.True(DataHelper.GetLong(result, "uSNChanged") > 0);
            Assert.InRange(DataHelper.GetDateTime(result, "whenCreated"), DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1));
            var sid = new SecurityIdentifier((byte[])DataHelper.GetPropertyValue(result, "objectsid"), 0);
            Assert.StartsWith("S-1-5-21-", sid.Value);
            Assert.Null(DataHelper.GetPropertyValue(result, "comment"));
            Assert.Empty(DataHelper.GetValues(result, "comment"));
        }

        [Fact]
        public void DirectoryEntryManagesGroupsAndMembers()
        {
            var name = Dc.Unique("dtn");
            var root = Dc.Wrapped();
            var group = root.CreateGroup("CN=" + name, name);
            try
            {
                Assert.IsType<byte[]>(group.GetPropertyValue("objectSid"));
                group.AddToMembers(Dc.EntryPath(fixture.User));
                Assert.True(HasMember(name));
                var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => group.AddToMembers(Dc.EntryPath(fixture.User)));
                Assert.IsType<DirectoryServicesCOMException>(e.InnerException);
                group.RemoveFromMembers(Dc.EntryPath(fixture.User));
                Assert.False(HasMember(name));

                group.SetPropertyValue("description", new object[] { "one" });
                Assert.Equal("one", Read(name, "description"));
                root.RemoveGroup("CN=" + name);
                using (var searcher = Searcher())
                    Assert.Null(searcher.FindOne(root, "(sAMAccountName=" + name + ")"));
            }
            finally
            {
                Dc.Delete(name);
            }
        }

        [Fact]
        public void SetPropertyMultilineValueReplacesEveryValue()
        {
            IDirectoryEntry user;
            using (var searcher = Searcher())
                user = searcher.FindOneEntry(Dc.Wrapped(), UserFilter);
            user.SetPropertyMultilineValue("otherTelephone", new object[] { "3", "4", "5" });
            Assert.Equal("3|4|5", string.Join("|", Read(fixture.User, "otherTelephone").Split('|').OrderBy(v => v)));
        }

        [Fact]
        public void ParentChildrenRemoveDeletesTheEntry()
        {
            var name = Dc.Unique("dtp");
            Dc.Create("group", name);
            IDirectoryEntry entry;
            using (var searcher = Searcher())
                entry = searcher.FindOneEntry(Dc.Wrapped(), "(sAMAccountName=" + name + ")");
            Assert.Equal("CN=Users", entry.Parent.Name);
            entry.Parent.Children.Remove(entry);
            using (var searcher = Searcher())
                Assert.Null(searcher.FindOne(Dc.Wrapped(), "(sAMAccountName=" + name + ")"));
        }

        private bool HasMember(string group)
        {
            using (var searcher = Searcher())
                return searcher.FindOne(Dc.Wrapped(), "(&(sAMAccountName=" + group + ")(member=CN=" + fixture.User + "," + Dc.Container + "))") != null;
        }

        private static string Read(string name, string attribute)
        {
            using (var searcher = Searcher())
                return string.Join("|", DataHelper.GetStrings(searcher.FindOne(Dc.Wrapped(), "(sAMAccountName=" + name + ")", attribute), attribute));
        }
    }
}
