/*
 * Checks two searcher calls against the live test domain. A single DirectoryFixture, shared by
 * both tests through xUnit's IClassFixture, creates a user in three groups before the first test
 * and deletes them after the last. SafeFindAll is expected to give null once its searcher is
 * disposed. FindLargeAttributeRange is expected to gather all memberOf values across its windows,
 * and to give null when the filter matches no entry.
 */
using System;
using System.Linq;
using LightLDAP.ActiveDirectory;
using LightLDAP.Filtering;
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
            Dc.Create("user", User);
            foreach (var group in Groups)
            {
                Dc.Create("group", group);
                // Each membership adds one value to the user's memberOf, so the test below expects
                // exactly three.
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

        /// <summary>
        /// Each test builds its own searcher, so disposing one leaves the others usable.
        /// </summary>
        private static IDirectorySearcher Searcher() => new DefaultSearcher { FilterProvider = new FilterProvider(null) };

        /// <summary>
        /// Matches the fixture's user alone, by its unique sAMAccountName.
        /// </summary>
        private string UserFilter => "(&(objectCategory=person)(sAMAccountName=" + fixture.User + "))";

        [Fact]
        public void SafeFindAllReturnsNullWhenTheSearcherIsDisposed()
        {
            var searcher = Searcher();
            searcher.Dispose();
            Assert.Null(searcher.SafeFindAll(Dc.Wrapped(), UserFilter));
        }

        [Fact]
        public void FindLargeAttributeRangeReadsEveryWindow()
        {
            // LDAP.MaxValueRange is 2 in the tests' configuration, so three groups take two windows.
            using (var searcher = Searcher())
            {
                var values = searcher.FindLargeAttributeRange(Dc.Wrapped(), UserFilter, "memberOf").Cast<string>().ToList();
                // Both sides are sorted because the test does not fix the order in which the
                // windows return the values.
                Assert.Equal(fixture.Groups.Select(g => "CN=" + g + "," + Dc.Container).OrderBy(g => g), values.OrderBy(g => g));
            }
            // A fresh searcher with a filter that matches nothing must give null rather than an
            // empty list.
            using (var searcher = Searcher())
                Assert.Null(searcher.FindLargeAttributeRange(Dc.Wrapped(), "(sAMAccountName=nobody-here)", "memberOf"));
        }
    }
}
