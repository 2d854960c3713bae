// Stand-in for System.Web.Security.ActiveDirectoryMembershipProvider, whose Mono copy throws from
// every member: it reads the platform provider's attributes, keeps the private settings that
// MembershipProviderSettings.InitializeHidden reads, and does the platform's user operations over
// LDAP against the directory.
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Security;
using LightLDAP;
using LightLDAP.Utility;
using LdapConnection = System.DirectoryServices.Protocols.LdapConnection;
using AuthType = System.DirectoryServices.Protocols.AuthType;

namespace AdMembership.Platform
{
    public class PlatformAdMembershipProvider : AdMembershipProvider
    {
        private const int UserAccountDisabled = 2;
        private const int NormalAccount = 512;
        private const int LockedOut = 16;

        // Read by MembershipProviderSettings.InitializeHidden.
        private DirectoryInformation directoryInfo;
        private bool initialized;
        private LdapConnection connection;
        private AuthType authTypeForValidation = AuthType.Basic;
        private int maxEmailLength = 256;
        private int maxCommentLength = 1024;
        private int maxUsernameLength;
        private bool usernameIsUPN;

        private string providerName;
        private string attributeMapUsername;
        private string attributeMapEmail;
        private string attributeMapPasswordQuestion;
        private string attributeMapPasswordAnswer;
        private bool enablePasswordReset;
        private bool requiresQuestionAndAnswer;
        private bool requiresUniqueEmail;
        private int minRequiredPasswordLength;
        private int minRequiredNonAlphanumericCharacters;
        private string passwordStrengthRegularExpression;
        private int maxInvalidPasswordAttempts;
        private int passwordAttemptWindow;

        public override Type HiddenSettingsInType => typeof(PlatformAdMembershipProvider);

        public override bool EnablePasswordReset => enablePasswordReset;
        public override bool EnablePasswordRetrieval => false;
        public override bool RequiresQuestionAndAnswer => requiresQuestionAndAnswer;
        public override bool RequiresUniqueEmail => requiresUniqueEmail;
        public override int MinRequiredPasswordLength => minRequiredPasswordLength;
        public override int MinRequiredNonAlphanumericCharacters => minRequiredNonAlphanumericCharacters;
        public override string PasswordStrengthRegularExpression => passwordStrengthRegularExpression;
        public override int MaxInvalidPasswordAttempts => maxInvalidPasswordAttempts;
        public override int PasswordAttemptWindow => passwordAttemptWindow;
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Hashed;

        /// <summary>
        /// Reads the platform provider's attributes and the domain's lockout duration, then hands on
        /// to AdMembershipProvider for its custom filter; Mono's platform base then throws, as it does
        /// from every member, and SitecoreADMembershipProvider records the failure.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            providerName = name;
            var path = LDAPPathUtil.GetConnectionString(config["connectionStringName"]);
            attributeMapUsername = config["attributeMapUsername"] ?? "userPrincipalName";
            attributeMapEmail = config["attributeMapEmail"] ?? "mail";
            attributeMapPasswordQuestion = config["attributeMapPasswordQuestion"];
            attributeMapPasswordAnswer = config["attributeMapPasswordAnswer"];
            usernameIsUPN = attributeMapUsername == "userPrincipalName";
            maxUsernameLength = usernameIsUPN ? 64 : 20;
            enablePasswordReset = StringUtil.GetBool(config["enablePasswordReset"], false);
            requiresQuestionAndAnswer = StringUtil.GetBool(config["requiresQuestionAndAnswer"], false);
            requiresUniqueEmail = StringUtil.GetBool(config["requiresUniqueEmail"], false);
            minRequiredPasswordLength = StringUtil.GetIntValue(config["minRequiredPasswordLength"], 7, true, 0);
            minRequiredNonAlphanumericCharacters = StringUtil.GetIntValue(config["minRequiredNonalphanumericCharacters"], 1, true, 0);
            passwordStrengthRegularExpression = config["passwordStrengthRegularExpression"] ?? string.Empty;
            maxInvalidPasswordAttempts = StringUtil.GetIntValue(config["maxInvalidPasswordAttempts"], 5, true, 0);
            passwordAttemptWindow = StringUtil.GetIntValue(config["passwordAttemptWindow"], 10, true, 0);
            if (requiresQuestionAndAnswer && (attributeMapPasswordQuestion == null || attributeMapPasswordAnswer == null))
                throw new ProviderException("requiresQuestionAndAnswer needs attributeMapPasswordQuestion and attributeMapPasswordAnswer.");
            directoryInfo = new DirectoryInformation(path, config["connectionUsername"], config["connectionPassword"], StringUtil.GetIntValue(config["clientSearchTimeout"], -1, true, 0), StringUtil.GetIntValue(config["serverSearchTimeout"], -1, true, 0));
            base.Initialize(name, config);
        }

        public override bool ValidateUser(string username, string password)
        {
            var dn = Dn(username);
            if (dn == null || string.IsNullOrEmpty(password))
                return false;
            using (var userConnection = new LdapConnection(new System.DirectoryServices.Protocols.LdapDirectoryIdentifier(directoryInfo.Server), new NetworkCredential(dn, password), authTypeForValidation))
            {
                try
                {
                    userConnection.Bind();
                    return true;
                }
                catch (System.DirectoryServices.Protocols.LdapException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds the user under the container, sets its password and enables it when approved.
        /// </summary>
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            if (string.IsNullOrEmpty(username) || username.Length > maxUsernameLength)
                status = MembershipCreateStatus.InvalidUserName;
            else if (!IsStrong(password))
                status = MembershipCreateStatus.InvalidPassword;
            else if (requiresUniqueEmail && string.IsNullOrEmpty(email))
                status = MembershipCreateStatus.InvalidEmail;
            else if (requiresQuestionAndAnswer && (string.IsNullOrEmpty(passwordQuestion) || string.IsNullOrEmpty(passwordAnswer)))
                status = string.IsNullOrEmpty(passwordQuestion) ? MembershipCreateStatus.InvalidQuestion : MembershipCreateStatus.InvalidAnswer;
            else if (Dn(username) != null)
                status = MembershipCreateStatus.DuplicateUserName;
            else if (requiresUniqueEmail && GetUserNameByEmail(email) != null)
                status = MembershipCreateStatus.DuplicateEmail;
            else
                status = MembershipCreateStatus.Success;
            if (status != MembershipCreateStatus.Success)
                return null;

            var container = directoryInfo.Entry(directoryInfo.ContainerDn);
            var user = (DirectoryEntry)container.Invoke("Create", "user", "CN=" + username.Split('@')[0]);
            user.InvokeSet("sAMAccountName", username.Split('@')[0]);
            if (usernameIsUPN)
                user.InvokeSet("userPrincipalName", username);
            if (!string.IsNullOrEmpty(email))
                user.InvokeSet(attributeMapEmail, email);
            if (attributeMapPasswordQuestion != null && !string.IsNullOrEmpty(passwordQuestion))
                user.InvokeSet(attributeMapPasswordQuestion, passwordQuestion);
            if (attributeMapPasswordAnswer != null && !string.IsNullOrEmpty(passwordAnswer))
                user.InvokeSet(attributeMapPasswordAnswer, Hash(passwordAnswer));
            user.CommitChanges();
            try
            {
                SetPassword(user, password);
                user.InvokeSet("userAccountControl", isApproved ? NormalAccount : NormalAccount | UserAccountDisabled);
                user.CommitChanges();
            }
            catch (Exception)
            {
                container.Children.Remove(user);
                status = MembershipCreateStatus.InvalidPassword;
                return null;
            }
            return GetUser(username, false);
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            if (!ValidateUser(username, oldPassword))
                return false;
            if (!IsStrong(newPassword))
                throw new ArgumentException("The new password does not meet the password policy.", nameof(newPassword));
            SetPassword(directoryInfo.Entry(Dn(username)), newPassword);
            return true;
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            if (attributeMapPasswordQuestion == null || attributeMapPasswordAnswer == null)
                throw new ProviderException("The password question and answer are not mapped to attributes.");
            if (!ValidateUser(username, password))
                return false;
            var user = directoryInfo.Entry(Dn(username));
            user.InvokeSet(attributeMapPasswordQuestion, newPasswordQuestion);
            user.InvokeSet(attributeMapPasswordAnswer, Hash(newPasswordAnswer));
            user.CommitChanges();
            return true;
        }

        /// <summary>
        /// Sets a generated password for a user not locked out; the answer must match when question and
        /// answer are required.
        /// </summary>
        public override string ResetPassword(string username, string passwordAnswer)
        {
            if (!enablePasswordReset)
                throw new NotSupportedException("Password reset is not enabled.");
            var dn = Dn(username);
            if (dn == null)
                throw new ProviderException("The user was not found.");
            if (GetUser(username, false).IsLockedOut)
                throw new MembershipPasswordException("The user is locked out.");
            var user = directoryInfo.Entry(dn);
            // This stub only compares the answer; the platform provider also counts wrong answers
            // in its failed-answer attributes and locks the user out after too many.
            if (requiresQuestionAndAnswer && (string)user.Properties[attributeMapPasswordAnswer].Value != Hash(passwordAnswer ?? string.Empty))
                throw new MembershipPasswordException("The password answer is wrong.");
            string password;
            do
                password = Membership.GeneratePassword(Math.Max(14, minRequiredPasswordLength), Math.Max(1, minRequiredNonAlphanumericCharacters));
            while (!Regex.IsMatch(password, "[0-9]") || !Regex.IsMatch(password, "[a-z]") || !Regex.IsMatch(password, "[A-Z]"));
            SetPassword(user, password);
            return password;
        }

        public override bool UnlockUser(string username)
        {
            var dn = Dn(username);
            if (dn == null)
                return false;
            var user = directoryInfo.Entry(dn);
            user.InvokeSet("lockoutTime", 0);
            user.CommitChanges();
            return true;
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            return string.IsNullOrEmpty(username) ? null : Find("(" + attributeMapUsername + "=" + Escape(username) + ")");
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            var sid = providerUserKey as SecurityIdentifier ?? throw new ArgumentException("The key must be a SecurityIdentifier.", nameof(providerUserKey));
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            return Find("(objectSid=" + string.Concat(bytes.Select(b => "\\" + b.ToString("x2"))) + ")");
        }

        public override string GetUserNameByEmail(string email)
        {
            var result = Search("(" + attributeMapEmail + "=" + Escape(email) + ")", attributeMapUsername);
            return result == null ? null : (string)result.Properties[attributeMapUsername][0];
        }

        public override string GetPassword(string username, string passwordAnswer)
        {
            throw new NotSupportedException("The Active Directory membership provider does not support password retrieval.");
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException("The Active Directory membership provider does not support GetNumberOfUsersOnline.");
        }

        private MembershipUser Find(string filter)
        {
            var r = Search(filter, attributeMapUsername, attributeMapEmail, "objectSid", "comment", "whenCreated", "pwdLastSet", "lockoutTime", "userAccountControl", "msDS-User-Account-Control-Computed", attributeMapPasswordQuestion);
            if (r == null)
                return null;
            object Value(string attribute) => attribute != null && r.Properties[attribute].Count > 0 ? r.Properties[attribute][0] : null;
            var lockedOut = ((int?)Value("msDS-User-Account-Control-Computed") & LockedOut) != 0;
            var lockoutTime = (long?)Value("lockoutTime") ?? 0;
            return new ActiveDirectoryMembershipUser(providerName, (string)Value(attributeMapUsername), new SecurityIdentifier((byte[])Value("objectSid"), 0), (string)Value(attributeMapEmail), (string)Value(attributeMapPasswordQuestion), (string)Value("comment"),
                ((int)Value("userAccountControl") & UserAccountDisabled) == 0, lockedOut, ((DateTime)Value("whenCreated")).ToLocalTime(), DateTime.MinValue, DateTime.MinValue,
                DateTime.FromFileTimeUtc((long?)Value("pwdLastSet") ?? 0), lockedOut && lockoutTime > 0 ? DateTime.FromFileTimeUtc(lockoutTime) : new DateTime(1754, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        }

        private SearchResult Search(string filter, params string[] attributes)
        {
            using (var searcher = new DirectorySearcher(directoryInfo.Entry(directoryInfo.ContainerDn)))
            {
                searcher.Filter = "(&(objectCategory=person)(objectClass=user)" + filter + ")";
                foreach (var attribute in attributes.Where(a => a != null))
                    searcher.PropertiesToLoad.Add(attribute);
                return searcher.FindOne();
            }
        }

        private string Dn(string username)
        {
            var result = string.IsNullOrEmpty(username) ? null : Search("(" + attributeMapUsername + "=" + Escape(username) + ")", "distinguishedName");
            return result == null ? null : (string)result.Properties["distinguishedName"][0];
        }

        private static void SetPassword(DirectoryEntry user, string password)
        {
            user.InvokeSet("unicodePwd", Encoding.Unicode.GetBytes("\"" + password + "\""));
            user.CommitChanges();
        }

        private bool IsStrong(string password)
        {
            return !string.IsNullOrEmpty(password) && password.Length >= minRequiredPasswordLength
                && password.Count(c => !char.IsLetterOrDigit(c)) >= minRequiredNonAlphanumericCharacters
                && (passwordStrengthRegularExpression.Length == 0 || Regex.IsMatch(password, passwordStrengthRegularExpression));
        }

        private static string Hash(string answer)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(answer.Trim().ToLowerInvariant())));
        }

        private static string Escape(string value) => Regex.Replace(value ?? string.Empty, "[\\\\*()\0]", m => "\\" + ((int)m.Value[0]).ToString("x2"));

        /// <summary>
        /// The connection settings, as the platform keeps them beside the provider.
        /// </summary>
        private sealed class DirectoryInformation
        {
            /// <summary>
            /// Fixed at 0 in this stub; the platform's DirectoryInformation learns the directory
            /// type from the server.
            /// </summary>
            private readonly int directoryType = 0;
            private readonly TimeSpan adLockoutDuration;
            private readonly int clientSearchTimeout;
            private readonly int serverSearchTimeout;
            private readonly string containerDN;
            private readonly AuthenticationTypes authenticationType = AuthenticationTypes.Secure;
            private readonly string server;
            private readonly string username;
            private readonly string password;

            public DirectoryInformation(string path, string username, string password, int clientSearchTimeout, int serverSearchTimeout)
            {
                server = LDAPPathUtil.GetServer(path);
                containerDN = path.Substring(path.IndexOf('/', "LDAP://".Length) + 1);
                this.username = username;
                this.password = password;
                this.clientSearchTimeout = clientSearchTimeout;
                this.serverSearchTimeout = serverSearchTimeout;
                var domain = Entry(containerDN.Substring(containerDN.IndexOf("DC=", StringComparison.OrdinalIgnoreCase)));
                adLockoutDuration = TimeSpan.FromTicks(-(long)domain.Properties["lockoutDuration"].Value);
            }

            public string Server => server;
            public string ContainerDn => containerDN;

            public DirectoryEntry Entry(string dn) => new DirectoryEntry(GetADsPath(dn), username, password, authenticationType);

            private string GetADsPath(string dn) => "LDAP://" + server + "/" + dn;

            private string GetUsername() => username;

            private string GetPassword() => password;

            private LdapConnection CreateNewLdapConnection(AuthType authType)
            {
                var connection = new LdapConnection(new System.DirectoryServices.Protocols.LdapDirectoryIdentifier(server), new NetworkCredential(username, password), authType);
                connection.Bind();
                return connection;
            }
        }
    }

    /// <summary>
    /// The membership provider as configuration names it, handing the stand-in to the injectable
    /// constructor.
    /// </summary>
    public class PlatformSitecoreADMembershipProvider : SitecoreADMembershipProvider
    {
        public PlatformSitecoreADMembershipProvider() : base(new PlatformAdMembershipProvider()) { }
    }
}
