/*
 * Maps job names to calls on the configured role, membership and profile providers, runs one job
 * from the arguments or many from standard input, and prints each result. Main splits each input
 * line into words, Run looks up the job, hands it the remaining words and catches any exception,
 * and Print writes arrays one item per line and other results as one line. Helpers turn the string
 * arguments into lists, dates, paging numbers and user updates, and turn users and profile infos
 * back into single lines. The profile provider is built on first use, after the profile section's
 * customProviderData has been copied onto ProfileBase.Properties.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using System.Web.Profile;
using System.Web.Security;

namespace LightLDAP.Example
{
    /// <summary>
    /// Runs one job named on the command line, or, with none, one job per line of standard input in
    /// the same process (each job's output then ends with a line holding "."). Lists are given
    /// comma-separated; a job prints its result, or "error: " and the message.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each job gets the words after its name; a missing required word fails with
        /// IndexOutOfRangeException, which Run reports as an error. Optional words come through At
        /// as null or take defaults: delete-role throws on a populated role unless a second word
        /// says false, and create-user approves the user unless a sixth word says false. Jobs for
        /// calls that return nothing go through Done, and create-user prints the create status when
        /// no user comes back.
        /// </summary>
        private static readonly Dictionary<string, Func<string[], object>> Jobs = new Dictionary<string, Func<string[], object>>
        {
            ["role-exists"] = a => Roles.Provider.RoleExists(a[0]),
            ["all-roles"] = a => Roles.Provider.GetAllRoles(),
            ["is-in-role"] = a => Roles.Provider.IsUserInRole(a[0], a[1]),
            ["roles-for-user"] = a => Roles.Provider.GetRolesForUser(a[0]),
            ["users-in-role"] = a => Roles.Provider.GetUsersInRole(a[0]),
            ["find-users-in-role"] = a => Roles.Provider.FindUsersInRole(a[0], a[1]),
            ["create-role"] = a => Done(() => Roles.Provider.CreateRole(a[0])),
            ["delete-role"] = a => Roles.Provider.DeleteRole(a[0], a.Length < 2 || bool.Parse(a[1])),
            ["add-users-to-roles"] = a => Done(() => Roles.Provider.AddUsersToRoles(List(a[0]), List(a[1]))),
            ["remove-users-from-roles"] = a => Done(() => Roles.Provider.RemoveUsersFromRoles(List(a[0]), List(a[1]))),

            ["validate"] = a => Membership.Provider.ValidateUser(a[0], a[1]),
            ["get-user"] = a => Show(Membership.Provider.GetUser(a[0], false)),
            ["get-user-by-key"] = a => Show(Membership.Provider.GetUser(new SecurityIdentifier(a[0]), false)),
            ["user-by-email"] = a => Membership.Provider.GetUserNameByEmail(a[0]),
            ["create-user"] = a => Show(Membership.Provider.CreateUser(a[0], a[1], At(a, 2), At(a, 3), At(a, 4), a.Length < 6 || bool.Parse(a[5]), null, out var status)) ?? status.ToString(),
            ["delete-user"] = a => Membership.Provider.DeleteUser(a[0], true),
            ["update-user"] = a => Done(() => Membership.Provider.UpdateUser(Update(Membership.Provider.GetUser(a[0], false), a.Skip(1)))),
            ["find-users-by-name"] = a => Page((int i, int s, out int t) => Membership.Provider.FindUsersByName(a[0], i, s, out t), a.Skip(1)),
            ["find-users-by-email"] = a => Page((int i, int s, out int t) => Membership.Provider.FindUsersByEmail(a[0], i, s, out t), a.Skip(1)),
            ["all-users"] = a => Page((int i, int s, out int t) => Membership.Provider.GetAllUsers(i, s, out t), a),
            ["change-password"] = a => Membership.Provider.ChangePassword(a[0], a[1], a[2]),
            ["change-question-and-answer"] = a => Membership.Provider.ChangePasswordQuestionAndAnswer(a[0], a[1], a[2], a[3]),
            ["reset-password"] = a => Membership.Provider.ResetPassword(a[0], At(a, 1)),
            ["unlock-user"] = a => Membership.Provider.UnlockUser(a[0]),
            ["get-password"] = a => Membership.Provider.GetPassword(a[0], At(a, 1)),
            ["users-online"] = a => Membership.Provider.GetNumberOfUsersOnline(),

            ["get-properties"] = a => Properties(a[0], new string[0]),
            ["set-properties"] = a => Properties(a[0], a.Skip(1)),
            ["delete-profiles"] = a => Profiles.DeleteProfiles(List(a[0])),
            ["delete-profile-infos"] = a => Profiles.DeleteProfiles(Infos(List(a[0]))),
            ["find-profiles"] = a => Page((int i, int s, out int t) => Profiles.FindProfilesByUserName(ProfileAuthenticationOption.All, a[0], i, s, out t), a.Skip(1)),
            ["all-profiles"] = a => Page((int i, int s, out int t) => Profiles.GetAllProfiles(ProfileAuthenticationOption.All, i, s, out t), a),
            ["inactive-profiles"] = a => Page((int i, int s, out int t) => Profiles.GetAllInactiveProfiles(ProfileAuthenticationOption.All, Date(a[0]), i, s, out t), a.Skip(1)),
            ["find-inactive"] = a => Page((int i, int s, out int t) => Profiles.FindInactiveProfilesByUserName(ProfileAuthenticationOption.All, a[0], Date(a[1]), i, s, out t), a.Skip(2)),
            ["count-inactive"] = a => Profiles.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, Date(a[0])),
            ["delete-inactive"] = a => Profiles.DeleteInactiveProfiles(ProfileAuthenticationOption.All, Date(a[0])),
        };

        /// <summary>
        /// Matches the paging finders of the membership and profile providers; the lambdas in Jobs
        /// spell out their parameter types because they carry an out parameter.
        /// </summary>
        private delegate ICollection Finder(int pageIndex, int pageSize, out int totalRecords);

        /// <summary>
        /// Built once, then reused by every later job in the same process.
        /// </summary>
        private static ProfileProvider profiles;

        /// <summary>
        /// The profile provider, once the properties carry their customProviderData as ASP.NET
        /// gives it to them (Mono's ProfileBase leaves it out).
        /// </summary>
        private static ProfileProvider Profiles
        {
            get
            {
                if (profiles == null)
                {
                    // The copy runs before ProfileManager.Provider is first read, so the
                    // attributes are already on the properties when the provider is created and
                    // later handed them.
                    var section = (ProfileSection)WebConfigurationManager.GetSection("system.web/profile");
                    foreach (ProfilePropertySettings settings in section.PropertySettings)
                    {
                        if (!string.IsNullOrEmpty(settings.CustomProviderData))
                            ProfileBase.Properties[settings.Name].Attributes["CustomProviderData"] = settings.CustomProviderData;
                    }
                    profiles = ProfileManager.Provider;
                }
                return profiles;
            }
        }

        /// <summary>
        /// Loads the user's profile, writes the Name=value changes given ("\n" separates values
        /// of a multi-valued property) and prints every property as Name=value.
        /// </summary>
        private static string[] Properties(string user, IEnumerable<string> changes)
        {
            // The provider reads the user from UserName; IsAuthenticated is set to true so the
            // user is taken as a signed-in user, not an anonymous one.
            var context = new SettingsContext { ["UserName"] = user, ["IsAuthenticated"] = true };
            var provider = Profiles;
            var values = provider.GetPropertyValues(context, AllProperties());
            // Each change splits at its first '=' only, so "Notes=a=b" sets Notes to "a=b"; a
            // change with no '=' fails at change[1] and the job reports an error.
            var dirty = changes.Select(c => c.Split(new[] { '=' }, 2)).ToList();
            if (dirty.Count > 0)
            {
                // The two characters \n in a value become a newline, then the text is converted to
                // the property's type with the invariant culture, so "Age=42" on an int property
                // stores 42; a name missing from the values gives null and the job fails with a
                // null reference.
                foreach (var change in dirty)
                    values[change[0]].PropertyValue = Convert.ChangeType(change[1].Replace("\\n", "\n"), values[change[0]].Property.PropertyType, CultureInfo.InvariantCulture);
                // Writes all values at once, then reads them again into a fresh collection, so the
                // printed lines show what the provider kept rather than the in-memory edits.
                provider.SetPropertyValues(context, values);
                values = provider.GetPropertyValues(context, AllProperties());
            }
            // Walks ProfileBase.Properties rather than the returned values, so a property the
            // provider left out still prints, with its default value; newlines print as \n so each
            // property stays on one line, and a null value prints as "Name=".
            return ProfileBase.Properties.Cast<SettingsProperty>()
                .Select(p => p.Name + "=" + (values[p.Name] != null ? values[p.Name].PropertyValue : p.DefaultValue)?.ToString().Replace("\n", "\\n")).ToArray();
        }

        /// <summary>
        /// A new collection each time: GetPropertyValues takes out the properties it serves.
        /// </summary>
        private static SettingsPropertyCollection AllProperties()
        {
            var properties = new SettingsPropertyCollection();
            foreach (SettingsProperty property in ProfileBase.Properties)
                properties.Add(property);
            return properties;
        }

        /// <summary>
        /// Only the user name comes from input; each ProfileInfo is marked not anonymous, both its
        /// dates are the current time and its size is 0.
        /// </summary>
        private static ProfileInfoCollection Infos(IEnumerable<string> users)
        {
            var infos = new ProfileInfoCollection();
            foreach (var user in users)
                infos.Add(new ProfileInfo(user, false, DateTime.Now, DateTime.Now, 0));
            return infos;
        }

        /// <summary>
        /// The word "now" gives the current local time; other text parses with the invariant
        /// culture and AdjustToUniversal, so a time given with an offset comes back in UTC.
        /// </summary>
        private static DateTime Date(string text) => text == "now" ? DateTime.Now : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);


        public static int Main(string[] args)
        {
            // Command-line mode runs once and reports failure through the exit code;
            // standard-input mode always ends with 0.
            if (args.Length > 0)
                return Run(args) ? 0 : 1;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A word is either a double-quoted run, taken without its quotes and keeping its
                // spaces, or a run of non-space characters: create-role "Power Users" gives
                // create-role and Power Users. Quotes can't be escaped, and "" gives an empty
                // word.
                var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                // Blank lines run nothing and print no "." marker.
                if (words.Length == 0)
                    continue;
                Run(words);
                // The marker follows every job, failed or not, and the flush pushes it out at once
                // so a program reading the pipe can tell where each answer ends.
                Console.WriteLine(".");
                Console.Out.Flush();
            }
            return 0;
        }

        private static bool Run(string[] words)
        {
            // The first word names the job; an unknown name prints every known job and counts as a
            // failure.
            if (!Jobs.TryGetValue(words[0], out var job))
            {
                Console.WriteLine("error: unknown job {0}; jobs: {1}", words[0], string.Join(", ", Jobs.Keys));
                return false;
            }
            try
            {
                Print(job(words.Skip(1).ToArray()));
                return true;
            }
            catch (Exception ex)
            {
                // Shows the inner exception's message when there is one, otherwise the exception's
                // own; no stack trace is printed.
                Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                return false;
            }
        }

        private static void Print(object result)
        {
            // A leading "total=N" line from Page stays first and the other items are sorted with
            // the default string comparer, so a page holding bob then alice prints total=2,
            // alice's line, bob's line; arrays without a total, such as role lists, are sorted
            // whole.
            if (result is string[] list)
            {
                foreach (var item in list.Take(list.Length > 0 && list[0].StartsWith("total=") ? 1 : 0).Concat(list.SkipWhile(l => l.StartsWith("total=")).OrderBy(s => s)))
                    Console.WriteLine(item);
            }
            else
            {
                // Other results print through ToString, so a bool shows as True or False; null
                // prints as (null).
                Console.WriteLine(result ?? "(null)");
            }
        }

        /// <summary>
        /// A missing optional argument comes back as null and is passed on to the provider as null.
        /// </summary>
        private static string At(string[] args, int index) => args.Length > index ? args[index] : null;

        /// <summary>
        /// A user on one line: name, email, comment, approved, locked out, created, password set,
        /// locked out since, key.
        /// </summary>
        private static string Show(MembershipUser user)
        {
            // Fields join with " | ", dates use the "u" pattern and the key prints through its
            // ToString; a null user gives null, which create-user turns into the create status.
            return user == null ? null : string.Join(" | ", user.UserName, user.Email, user.Comment, "approved=" + user.IsApproved, "locked=" + user.IsLockedOut,
                user.CreationDate.ToString("u"), user.LastPasswordChangedDate.ToString("u"), user.LastLockoutDate.ToString("u"), user.ProviderUserKey);
        }

        /// <summary>
        /// Changes email=, comment= and approved= as given.
        /// </summary>
        private static MembershipUser Update(MembershipUser user, IEnumerable<string> changes)
        {
            // Each change is field=value split at the first '=', and an empty value means null;
            // approved= with no value fails in bool.Parse and an unknown field throws, both before
            // UpdateUser runs. A user that is not found gives null and the first change fails with
            // a null reference.
            foreach (var change in changes.Select(c => c.Split(new[] { '=' }, 2)))
            {
                var value = change[1].Length == 0 ? null : change[1];
                switch (change[0])
                {
                    case "email": user.Email = value; break;
                    case "comment": user.Comment = value; break;
                    case "approved": user.IsApproved = bool.Parse(value); break;
                    default: throw new ArgumentException("unknown field " + change[0]);
                }
            }
            return user;
        }

        /// <summary>
        /// "total=N" and the users of the page (pageIndex and pageSize, default 0 and 100).
        /// </summary>
        private static string[] Page(Finder find, IEnumerable<string> page)
        {
            // The first two extra words are pageIndex and pageSize; a word that is not an integer
            // fails with FormatException, and words after the second are parsed but ignored.
            var numbers = page.Select(int.Parse).ToArray();
            var users = find(numbers.Length > 0 ? numbers[0] : 0, numbers.Length > 1 ? numbers[1] : 100, out var total);
            // Membership finders give MembershipUser items, shown through Show; any other item is
            // cast to ProfileInfo and printed as its name and size.
            return new[] { "total=" + total }.Concat(users.Cast<object>().Select(u => u is MembershipUser user ? Show(user) : ((ProfileInfo)u).UserName + " | size=" + ((ProfileInfo)u).Size)).ToArray();
        }

        /// <summary>
        /// Empty entries are dropped, so "a,,b" gives a and b; spaces are kept, so "a, b" gives "a"
        /// and " b".
        /// </summary>
        private static string[] List(string text) => text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Runs a call that returns nothing and gives "done" for Print; an exception passes through
        /// to Run.
        /// </summary>
        private static string Done(Action action)
        {
            action();
            return "done";
        }
    }
}
