/*
 * Creates, edits and deletes the tests' own directory entries through ADSI calls on
 * System.DirectoryServices entries, each bound with the administrator's name and password and
 * Secure authentication. Create and Set write to the server through CommitChanges. AddMember
 * leaves no change pending. Delete swallows every failure, so a cleanup can list names that were
 * never created or are already gone.
 */
using System;
using System.DirectoryServices;

namespace LightLDAP.Tests
{
    /// <summary>
    /// The test domain that stubs/samba/dc.sh runs on 127.0.0.1, and helpers that create and remove
    /// the tests' own entries in it.
    /// </summary>
    internal static class Dc
    {
        public const string Container = "CN=Users,DC=lightldap,DC=test";
        public const string Path = "LDAP://127.0.0.1/" + Container;
        public const string User = "Administrator@LIGHTLDAP.TEST";
        public const string Password = "Passw0rd!Admin";

        /// <summary>
        /// The prefix plus the first eight hex digits of a new GUID, so names from separate runs or
        /// tests do not collide.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        public static System.DirectoryServices.DirectoryEntry Root() => new System.DirectoryServices.DirectoryEntry(Path, User, Password, AuthenticationTypes.Secure);

        public static ActiveDirectory.DirectoryEntry Wrapped() => new ActiveDirectory.DirectoryEntry(Path, User, Password, AuthenticationTypes.Secure);

        /// <summary>
        /// The path of an entry directly under Container, addressed by its CN.
        /// </summary>
        public static string EntryPath(string name) => "LDAP://127.0.0.1/CN=" + name + "," + Container;

        /// <summary>
        /// Adds an entry of the class with the name as CN and sAMAccountName.
        /// </summary>
        public static void Create(string objectClass, string name, params (string, object)[] values)
        {
            // ADSI Create on the container gives an entry that reaches the server only at the
            // CommitChanges below.
            var entry = (System.DirectoryServices.DirectoryEntry)Root().Invoke("Create", objectClass, "CN=" + name);
            entry.InvokeSet("sAMAccountName", name);
            foreach (var (attribute, value) in values)
                entry.InvokeSet(attribute, value);
            entry.CommitChanges();
        }

        public static void Delete(string name)
        {
            try
            {
                // Any exception, such as one for an entry that no longer exists, is ignored so a
                // cleanup loop goes on with the next name.
                Root().Invoke("Delete", "user", "CN=" + name);
            }
            catch (Exception)
            {
            }
        }

        public static void Set(string name, string attribute, object value)
        {
            var entry = new System.DirectoryServices.DirectoryEntry(EntryPath(name), User, Password, AuthenticationTypes.Secure);
            entry.InvokeSet(attribute, value);
            entry.CommitChanges();
        }

        /// <summary>
        /// ADSI Add on a group writes the member's path to the group at once, with no CommitChanges
        /// call.
        /// </summary>
        public static void AddMember(string group, string member) => new System.DirectoryServices.DirectoryEntry(EntryPath(group), User, Password, AuthenticationTypes.Secure).Invoke("Add", EntryPath(member));
    }
}
