/*
 * Drives the membership provider end to end by sending jobs to the example program and checking
 * the lines it prints, against the live test domain. MembershipFixture starts one Example shared
 * by every test, with notifications off so a cached user is not refreshed when the directory
 * changes. It records each user created so that Dispose can stop the program and delete them. A
 * test that needs other settings starts its own Example on an edited copy of the configuration and
 * disposes it in a using block. Fields of a printed user follow Example.User: 1 email, 2 comment,
 * 3 approved, 4 locked, 6 password set, 7 locked out since, 8 key.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// The example with notifications off, so cached users stay until the provider drops them.
    /// </summary>
    public class MembershipFixture : IDisposable
    {
        /// <summary>
        /// If the configuration lacks this exact text, Replace changes nothing and notifications
        /// stay on.
        /// </summary>
        public readonly Example Example = new Example(c => c.Replace("useNotification=\"true\"", "useNotification=\"false\""));
        public readonly System.Collections.Generic.List<string> Users = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Creates a user through the provider and removes it after the tests.
        /// </summary>
        public string Create(string name, string password, string email, bool approved = true)
        {
            // Recorded before the job runs, so the user is deleted at the end even when the reply
            // is not the one a test expects.
            Users.Add(name);
            return Example.One($"create-user {name} {password} {email} q a {approved}");
        }

        public void Dispose()
        {
            Example.Dispose();
            // Dc.Delete ignores failures, so names recorded twice or already deleted by a test do
            // no harm.
            Users.ForEach(Dc.Delete);
        }
    }

    public class MembershipTests : IClassFixture<MembershipFixture>
    {
        private const string Password = "Passw0rd!m1";
        private readonly MembershipFixture fixture;
        private readonly Example example;

        public MembershipTests(MembershipFixture fixture)
        {
            this.fixture = fixture;
            example = fixture.Example;
        }

        private string NewUser(bool approved = true)
        {
            var name = Dc.Unique("mtu");
            // A successful create prints the name followed by " | " and the other fields. A
            // refusal prints a status such as DuplicateUserName.
            Assert.StartsWith(name + " | ", fixture.Create(name, Password, name + "@mail.test", approved));
            return name;
        }

        private string[] NewUsers(string prefix, string domain)
        {
            var names = Enumerable.Range(0, 3).Select(i => prefix + i).ToArray();
            // Created last to first, so a result in ascending order comes from the search's
            // sorting and not from the order of creation.
            foreach (var name in Enumerable.Reverse(names))
                fixture.Create(name, Password, name + domain);
            return names;
        }

        /// <summary>
        /// Parsed with the invariant culture and checked within five minutes of the test machine's
        /// UTC clock.
        /// </summary>
        private static void AssertNow(string date) => Assert.InRange(DateTime.Parse(date, CultureInfo.InvariantCulture).ToUniversalTime(), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));

        [Fact]
        public void InitializeReadsTheInnerProvidersHiddenSettings()
        {
            var name = NewUser();
            // With a wrong connection password the provider cannot work: lookups give (null) and
            // validation False. Until polls because standard error arrives asynchronously.
            using (var refused = new Example(c => c.Replace("connectionPassword=\"Passw0rd!Admin\"", "connectionPassword=\"wrong\"")))
            {
                Assert.Equal("(null)", refused.One("get-user " + name));
                Assert.Equal("False", refused.One($"validate {name} {Password}"));
                Assert.True(Example.Until(() => refused.Log.Any(l => l != null && l.Contains("couldn't be initialized"))));
            }
        }

        [Fact]
        public void ValidateUserChecksThePasswordAndApproval()
        {
            var name = NewUser();
            Assert.Equal("True", example.One($"validate {name} {Password}"));
            Assert.Equal("False", example.One($"validate {name} wrong-password"));
            Assert.Equal("False", example.One($"validate nobody {Password}"));
            var unapproved = NewUser(approved: false);
            Assert.Equal("approved=False", example.User(unapproved)[3]);
            Assert.Equal("False", example.One($"validate {unapproved} {Password}"));
        }

        [Fact]
        public void GetUserByNameAndKeyIsCached()
        {
            var name = NewUser();
            var user = example.User(name);
            // Field 8 is the key, and a lookup by key must print the same fields as the lookup by
            // name.
            Assert.Equal(user, example.One("get-user-by-key " + user[8]).Split(new[] { " | " }, StringSplitOptions.None));
            Dc.Set(name, "comment", "changed outside");
            // The comment was changed directly in the directory, but the cached user still shows
            // the comment from creation because notifications are off.
            Assert.Equal("Created by LightLDAP", example.User(name)[2]);
            Assert.Equal("(null)", example.One("get-user nobody"));
        }

        [Fact]
        public void GetUserNameByEmailFindsTheOwner()
        {
            var name = NewUser();
            Assert.Equal(name, example.One($"user-by-email {name}@mail.test"));
            Assert.Equal("(null)", example.One("user-by-email nobody@mail.test"));
        }

        [Fact]
        public void CreateUserRunsThePipelineAndRefusesBadInput()
        {
            var name = NewUser();
            // The comment and the role are expected from the pipeline that create-user runs.
            Assert.Equal("Created by LightLDAP", example.User(name)[2]);
            Assert.Contains("LightLDAP Roles", example.Run("roles-for-user " + name));
            // A second create with the same name is refused.
            Assert.Equal("DuplicateUserName", fixture.Create(name, Password, "other@mail.test"));
        }

        [Fact]
        public void DeleteUserRemovesTheAccount()
        {
            var name = NewUser();
            Assert.Equal("True", example.One("delete-user " + name));
            Assert.Equal("(null)", example.One("get-user " + name));
            Assert.Equal("False", example.One("delete-user " + name));
        }

        [Fact]
        public void UpdateUserWritesEmailCommentAndApproval()
        {
            var name = NewUser();
            var other = NewUser();
            Assert.Equal("done", example.One($"update-user {name} email={name}@new.test comment=hello approved=false"));
            var user = example.User(name);
            Assert.Equal(new[] { name + "@new.test", "hello", "approved=False" }, user.Skip(1).Take(3));
            // An empty comment is expected to come back as the default text, not as an empty
            // field.
            Assert.Equal("done", example.One($"update-user {name} comment= approved=true"));
            Assert.Equal("Please enter a comment here", example.User(name)[2]);

            Assert.Equal("error: The e-mail address is already in use.", example.One($"update-user {name} email={other}@mail.test"));
            // 250 characters plus "@mail.test" makes 260, over the 256 named in the error.
            // Likewise 1025 characters exceed the 1024 limit for a comment.
            Assert.Contains("256", example.Run($"update-user {name} email={new string('e', 250)}@mail.test")[0]);
            Assert.Contains("1024", example.Run($"update-user {name} comment={new string('c', 1025)}")[0]);
            // The refused updates left the e-mail address unchanged.
            Assert.Equal(name + "@new.test", example.User(name)[1]);
            using (var optional = new Example(c => c.Replace("requiresUniqueEmail=\"true\"", "requiresUniqueEmail=\"false\"")))
            {
                // With unique e-mail no longer required, an empty address is accepted.
                Assert.Equal("done", optional.One($"update-user {name} email="));
                Assert.Equal("", optional.User(name)[1]);
            }
        }

        [Fact]
        public void FindUsersPageAndCount()
        {
            var prefix = Dc.Unique("mtf");
            var names = NewUsers(prefix, "@find.test");
            // The arguments are pattern, page index and page size. The first line is total=N, then
            // one line per user beginning with the name.
            var first = example.Run($"find-users-by-name {prefix}* 0 2").Select(l => l.Split(' ')[0]).ToArray();
            var second = example.Run($"find-users-by-name {prefix}* 1 2").Select(l => l.Split(' ')[0]).ToArray();
            // Total counts all matches, not just those on the page.
            Assert.Equal(new[] { "total=3", "total=3" }, new[] { first[0], second[0] });
            Assert.Equal(names, first.Skip(1).Concat(second.Skip(1)).OrderBy(n => n));
            AssertNow(example.Run($"find-users-by-name {names[0]}")[1].Split(new[] { " | " }, StringSplitOptions.None)[6]);
            Assert.Equal(new[] { "total=1", names[1] }, example.Run($"find-users-by-email {names[1]}@find.test").Select(l => l.Split(' ')[0]));
            // Parentheses in the pattern must give no match rather than an error.
            Assert.Equal("total=0", example.One("find-users-by-name " + prefix + "(x)"));
            // Substring(6) drops "total=".
            Assert.True(int.Parse(example.Run("all-users 0 1")[0].Substring(6)) >= 3);
            Assert.Contains("page index", example.Run($"find-users-by-name {prefix}* -1 2")[0]);
            Assert.Equal("error: The page size must be greater than zero.", example.Run($"find-users-by-name {prefix}* 0 0")[0]);
            // Page 2 of size 1073741823 would end at 3 × 1073741823 = 3221225469, past
            // int.MaxValue, so it is refused as too large.
            Assert.Contains("too large", example.Run($"find-users-by-name {prefix}* 2 {int.MaxValue / 2}")[0]);
        }

        [Fact]
        public void PasswordAndQuestionChangesGoThroughTheInnerProvider()
        {
            var name = NewUser();
            Assert.Equal("True", example.One($"change-password {name} {Password} Passw0rd!m2"));
            Assert.Equal("False", example.One($"change-password {name} wrong-password Passw0rd!m3"));
            Assert.Equal("True", example.One($"validate {name} Passw0rd!m2"));
            Assert.Equal("True", example.One($"change-question-and-answer {name} Passw0rd!m2 colour blue"));
            var reset = example.One("reset-password " + name);
            // reset-password prints the new password, which must then validate.
            Assert.Equal("True", example.One($"validate {name} {reset}"));
        }

        [Fact]
        public void LockoutIsReadFromTheDirectoryAndUnlockClearsIt()
        {
            var name = NewUser();
            // Five failures are expected to lock the account.
            for (var i = 0; i < 5; i++)
                Assert.Equal("False", example.One($"validate {name} wrong-password"));
            var user = example.User(name);
            Assert.Equal("locked=True", user[4]);
            AssertNow(user[7]);
            // A search must show the same lockout state and time as get-user.
            var found = example.Run("find-users-by-name " + name)[1].Split(new[] { " | " }, StringSplitOptions.None);
            Assert.Equal("locked=True", found[4]);
            AssertNow(found[7]);
            Assert.Equal("False", example.One($"validate {name} {Password}"));
            // A locked account refuses validation and reset until it is unlocked.
            Assert.Equal("error: The user is locked out.", example.One("reset-password " + name));
            Assert.Equal("True", example.One("unlock-user " + name));
            Assert.Equal("locked=False", example.User(name)[4]);
            Assert.Equal("True", example.One($"validate {name} {Password}"));
            Assert.Equal("True", example.One($"validate {name} {example.One("reset-password " + name)}"));
        }

        [Fact]
        public void SizeLimitsCapSortedSearchesAndTheCustomFilterHidesUsers()
        {
            var prefix = Dc.Unique("mts");
            var names = NewUsers(prefix, "@size.test");
            var others = NewUsers(Dc.Unique("mto"), "@size.test");
            Dc.Set(names[0], "description", prefix);
            // The copy caps searches at 2 results, turns on sorting by sAMAccountName in place of
            // the LDAP.Debug setting, and passes only entries whose description is the prefix or
            // whose name starts with others[0]'s first 11 characters. That is "mto" plus eight hex
            // digits, which all three others share.
            using (var limited = new Example(c => c.Replace("\"LDAP.FindSizeLimit\" value=\"-1\"", "\"LDAP.FindSizeLimit\" value=\"2\"").Replace("<setting name=\"LDAP.Debug\" value=\"false\" />", "<setting name=\"LDAP.EnableSorting\" value=\"true\" /><setting name=\"LDAP.SortKey\" value=\"sAMAccountName\" />").Replace("customFilter=\"\"", $"customFilter=\"(|(description={prefix})(sAMAccountName={others[0].Substring(0, 11)}*))\"")))
            {
                // Of the three names, only names[0] carries the description.
                Assert.Equal("total=1", limited.Run($"find-users-by-name {prefix}* 0 10")[0]);
                Assert.Equal(names[0], limited.User(names[0])[0]);
                // names[1] is hidden from every lookup and change.
                Assert.Equal("(null)", limited.One("get-user " + names[1]));
                Assert.Equal("False", limited.One($"validate {names[1]} {Password}"));
                Assert.Equal("(null)", limited.One($"user-by-email {names[1]}@size.test"));
                Assert.Equal("False", limited.One($"change-password {names[1]} {Password} Passw0rd!m4"));
                Assert.Equal("False", limited.One("delete-user " + names[1]));
                Assert.Equal("True", limited.One($"validate {names[0]} {Password}"));
                // Three others match, but the cap of 2 and the sorting leave others[0] and
                // others[1].
                Assert.Equal(new[] { "total=2", others[0], others[1] }, limited.Run("find-users-by-name mto* 0 10").Select(l => l.Split(' ')[0]));
                Assert.Equal(others[0], limited.Run("find-users-by-name mto* 0 1")[1].Split(' ')[0]);
                // all-users counts the four entries the filter lets through: names[0] and the
                // three others.
                Assert.Equal("total=4", limited.Run("all-users 0 10")[0]);
            }
        }
    }
}
