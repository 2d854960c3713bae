namespace LightLDAP
{
  using System;
  using System.Collections.Specialized;
  using System.Configuration.Provider;
  using System.DirectoryServices;
  using System.Security.Principal;
  using System.Web.Security;
  using LightLDAP.ActiveDirectory;
  using LightLDAP.Common;
  using LightLDAP.Configurations;
  using LightLDAP.Data;
  using LightLDAP.DataSource;
  using LightLDAP.Helpers;
  using LightLDAP.Pipelines.InitializeAdEntry;
  using LightLDAP.Resources;
  using LightLDAP.Utility;
  using Sitecore.Diagnostics;
  using Sitecore.Pipelines;
  using Sitecore.StringExtensions;
  using static LightLDAP.Configurations.Settings;
  using static LightLDAP.Configurations.ObjectAttribute;

  using ConditionLog = LightLDAP.Diagnostic.ConditionLog;
  using DirectoryEntry = System.DirectoryServices.DirectoryEntry;

  /// <summary>
  /// Переопределяем AD провайдер для более тесной интеграции с Sitecore.
  /// Именно тут мы вмешиваемся в работу провайдера. Если необходима
  /// какая то модификация, ее вполне удобно вносить тут.
  /// </summary>
  public class SitecoreADMembershipProvider : MembershipProvider
    {
        /// <summary>
        /// The initialized.
        /// </summary>
        protected bool initialized;

        /// <summary>
        /// The settings.
        /// </summary>
        protected MembershipProviderSettings settings;

        /// <summary>
        /// The source.
        /// </summary>
        protected PartialDataSource source;

        /// <summary>
        /// Initializes a new instance of the <see cref="SitecoreADMembershipProvider" /> class.
        /// </summary>
        public SitecoreADMembershipProvider() : this(new AdMembershipProvider())
        {
        }

        /// <summary>
        /// The inner provider is injectable, so all password policy and credential operations can
        /// be replaced. The settings object is created empty and filled in Initialize.
        /// </summary>
        public SitecoreADMembershipProvider(IAdMembershipProvider innerProvider)
        {
            this.InnerProvider = innerProvider;
            this.settings = new MembershipProviderSettings();
        }

        #region Properties

        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        /// <value>Имя приложения.</value>
        public override string ApplicationName { get; set; }

        /// <summary>
        /// Gets a value indicating whether [enable password reset].
        /// </summary>
        /// <value><c>true</c> if [enable password reset]; otherwise, <c>false</c>.</value>
        public override bool EnablePasswordReset
        {
            get
            {
                return this.InnerProvider.EnablePasswordReset;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [enable password retrieval].
        /// </summary>
        /// <value><c>true</c> if [enable password retrieval]; otherwise, <c>false</c>.</value>
        public override bool EnablePasswordRetrieval
        {
            get
            {
                return this.InnerProvider.EnablePasswordRetrieval;
            }
        }

        /// <summary>
        /// Gets the max invalid password attempts.
        /// </summary>
        /// <value>The max invalid password attempts.</value>
        public override int MaxInvalidPasswordAttempts
        {
            get
            {
                return this.InnerProvider.MaxInvalidPasswordAttempts;
            }
        }

        /// <summary>
        /// Gets the min required non alphanumeric characters.
        /// </summary>
        /// <value>The min required non alphanumeric characters.</value>
        public override int MinRequiredNonAlphanumericCharacters
        {
            get
            {
                return this.InnerProvider.MinRequiredNonAlphanumericCharacters;
            }
        }

        /// <summary>
        /// Gets the min required password length.
        /// </summary>
        /// <value>The min required password length.</value>
        public override int MinRequiredPasswordLength
        {
            get
            {
                return this.InnerProvider.MinRequiredPasswordLength;
            }
        }

        public IAdMembershipProvider InnerProvider { get; private set; }

        /// <summary>
        /// Gets the password attempt window.
        /// </summary>
        /// <value>The password attempt window.</value>
        public override int PasswordAttemptWindow
        {
            get
            {
                return this.InnerProvider.PasswordAttemptWindow;
            }
        }

        /// <summary>
        /// Gets the format of the password.
        /// </summary>
        /// <value>The format of the password.</value>
        public override MembershipPasswordFormat PasswordFormat
        {
            get
            {
                return this.InnerProvider.PasswordFormat;
            }
        }

        /// <summary>
        /// Gets the password strength regular expression.
        /// </summary>
        /// <value>The password strength regular expression.</value>
        public override string PasswordStrengthRegularExpression
        {
            get
            {
                return this.InnerProvider.PasswordStrengthRegularExpression;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [requires question and answer].
        /// </summary>
        /// <value><c>true</c> if [requires question and answer]; otherwise, <c>false</c>.</value>
        public override bool RequiresQuestionAndAnswer
        {
            get
            {
                return this.InnerProvider.RequiresQuestionAndAnswer;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [requires unique email].
        /// </summary>
        /// <value><c>true</c> if [requires unique email]; otherwise, <c>false</c>.</value>
        public override bool RequiresUniqueEmail
        {
            get
            {
                return this.InnerProvider.RequiresUniqueEmail;
            }
        }
        #endregion

        /// <summary>
        /// Processes a request to update the <see cref="T:System.Web.Security.MembershipProvider"/> password for a membership user.
        /// </summary>
        /// <param name="username">The user to update the password for.</param>
        /// <param name="oldPassword">The current password for the specified user.</param>
        /// <param name="newPassword">The new password for the specified user.</param>
        /// <returns>
        /// true if the password was updated successfully; otherwise, false.
        /// </returns>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            if (!this.initialized)
            {
                return false;
            }

            return this.ValidateGlobalFilter(username) && this.InnerProvider.ChangePassword(username, oldPassword, newPassword);
        }

        /// <summary>
        /// Processes a request to update the password question and answer for a <see cref="T:System.Web.Security.MembershipUser"/> object.
        /// </summary>
        /// <param name="username">The user to change the password question and answer for.</param>
        /// <param name="password">The password for the specified user.</param>
        /// <param name="newPasswordQuestion">The new password question for the specified user.</param>
        /// <param name="newPasswordAnswer">The new password answer for the specified user.</param>
        /// <returns>
        /// true if the password question and answer are updated successfully; otherwise, false.
        /// </returns>
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            if (!this.initialized)
            {
                return false;
            }

            return this.ValidateGlobalFilter(username) && this.InnerProvider.ChangePasswordQuestionAndAnswer(username, password, newPasswordQuestion, newPasswordAnswer);
        }

        /// <summary>
        /// Sitecore create user method
        /// </summary>
        /// <param name="username">Login with domain name</param>
        /// <param name="password">User password</param>
        /// <param name="email">User email</param>
        /// <param name="passwordQuestion">User password question</param>
        /// <param name="passwordAnswer">User password answer question</param>
        /// <param name="isApproved">User approved status</param>
        /// <param name="providerUserKey">User provider</param>
        /// <param name="status">User create status</param>
        /// <returns>Return Sitecore user</returns>
        public override MembershipUser CreateUser(
            string username,
            string password,
            string email,
            string passwordQuestion,
            string passwordAnswer,
            bool isApproved,
            object providerUserKey,
            out MembershipCreateStatus status)
        {
            ConditionLog.Debug(SR.GetString(SR.CREATE_USER_START), username, "******");
            if (!this.initialized)
            {
                status = MembershipCreateStatus.ProviderError;
                return null;
            }

            // When question and answer are required, empty values are replaced with a placeholder
            // so the inner provider accepts the call. The placeholder is stored as the real
            // question and answer.
            if (RequiresQuestionAndAnswer)
            {
                if (string.IsNullOrEmpty(passwordQuestion))
                {
                    passwordQuestion = "undefined";
                }

                if (string.IsNullOrEmpty(passwordAnswer))
                {
                    passwordAnswer = "undefined";
                }
            }

            var membershipUser = this.InnerProvider.CreateUser(
                username,
                password,
                email,
                passwordQuestion,
                passwordAnswer,
                isApproved,
                providerUserKey,
                out status);
            if (membershipUser != null)
            {
                // The setup pipeline runs before the user is wrapped and returned, so any
                // attributes it writes are already in the directory when the caller sees the user.
                // No global filter check applies to creation.
                this.SetCustomProperties(username);
                membershipUser = new SitecoreADMembershipUser(membershipUser, false);
                ConditionLog.Debug(SR.GetString(SR.CREATE_USER_DONE), membershipUser.UserName);
                return membershipUser;
            }
            else
            {
                ConditionLog.Debug(SR.GetString(SR.CREATE_USER_FAILED));
                return null;
            }
        }

        /// <summary>
        /// Removes a user from the membership data source.
        /// </summary>
        /// <param name="username">The name of the user to delete.</param>
        /// <param name="deleteAllRelatedData">true to delete data related to the user from the database; false to leave data related to the user in the database.</param>
        /// <returns>
        /// true if the user was successfully deleted; otherwise, false.
        /// </returns>
        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            if (!this.initialized)
            {
                return false;
            }

            // Both flags passed as true here are checks for null and empty input. A name that is
            // too long also fails here, before any directory lookup runs.
            CheckUtil.CheckParameter(ref username, true, true, this.settings.MaxUsernameLength, "username");
            // With UPN-style names, a name containing a backslash is rejected with an exception
            // rather than looked up.
            if (this.settings.UserNameIsUpn && username.IndexOf('\\') != -1)
            {
                throw new ArgumentException(SR.GetString(SR.USER_CONTAINS_BACKSLASH, username));
            }

            // ignoreCustomFilter is false, so a user outside the global filter is not found and
            // the method returns false.
            var userEntry = this.GetUserEntryByUserName(username, false);
            if (userEntry == null)
            {
                return false;
            }

            try
            {
                var parentDirectoryEntry = userEntry.Parent;
                if (parentDirectoryEntry == null)
                {
                    return false;
                }

                parentDirectoryEntry.Children.Remove(userEntry);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only this one COM error code is turned into a false result. Every other
                // directory failure propagates to the caller. The finally block below still
                // disposes the entry in both cases.
                if (ex.ErrorCode != unchecked((int)0x80072030))
                {
                    throw;
                }

                return false;
            }
            finally
            {
                userEntry.Dispose();
            }

            // The cached entry is dropped only after a successful removal. Early returns and
            // exceptions leave the cache untouched.
            this.source.RemoveUser(username);

            return true;
        }

        /// <summary>
        /// Gets a collection of membership users where the e-mail address contains the specified e-mail address to match
        /// </summary>
        /// <param name="emailToMatch">The e-mail address to search for.</param>
        /// <param name="pageIndex">The index of the page of results to return. <paramref name="pageIndex"/> is zero-based.</param>
        /// <param name="pageSize">The size of the page of results to return.</param>
        /// <param name="totalRecords">The total number of matched users.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Security.MembershipUserCollection"/> collection that contains a page of <paramref name="pageSize"/><see cref="T:System.Web.Security.MembershipUser"/> objects beginning at the page specified by <paramref name="pageIndex"/>.
        /// </returns>
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            ConditionLog.Debug(SR.GetString(SR.FIND_USERS_BY_EMAIL_START), emailToMatch, pageIndex, pageSize);
            if (!this.initialized)
            {
                totalRecords = 0;
                return new MembershipUserCollection();
            }

            this.ValidateSearchParameters(pageIndex, pageSize);

            string filter;
            if (emailToMatch != null)
            {
                // The same escape switch as in FindUsersByName applies here. A null email instead
                // searches for accounts that have no email attribute at all.
                var escapeBitHolder = Switcher<EscapeBitHolder, EscapeBitHolder>.CurrentValue;
                if (escapeBitHolder == null || escapeBitHolder.EscapeBit)
                {
                    emailToMatch = EscapeHelper.EscapeCharacters(emailToMatch, false);
                }

                // The two parenthesised terms are not wrapped in an operator here. FindUsers wraps
                // them in an (&...) together with the person and user class terms.
                filter = "({0}=*)({1}={2})".FormatWith(this.settings.AttributeMapUsername, this.settings.AttributeMapEmail, emailToMatch);
            }
            else
            {
                filter = "(" + this.settings.AttributeMapUsername + "=*)(!(" + this.settings.AttributeMapEmail + "=*))";
            }

            var usernameCollection = this.FindUsers(filter, DefaultSortKey, pageIndex, pageSize, out totalRecords, true);
            ConditionLog.Debug(SR.GetString(SR.FIND_USERS_BY_EMAIL_END), usernameCollection.Count);

            return this.GetFormattedUsers(usernameCollection);
        }

        /// <summary>
        /// Gets a collection of membership users where the user name contains the specified user name to match.
        /// </summary>
        /// <param name="usernameToMatch">The user name to search for.</param>
        /// <param name="pageIndex">The index of the page of results to return. <paramref name="pageIndex"/> is zero-based.</param>
        /// <param name="pageSize">The size of the page of results to return.</param>
        /// <param name="totalRecords">The total number of matched users.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Security.MembershipUserCollection"/> collection that contains a page of <paramref name="pageSize"/><see cref="T:System.Web.Security.MembershipUser"/> objects beginning at the page specified by <paramref name="pageIndex"/>.
        /// </returns>
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            ConditionLog.Debug(SR.GetString(SR.FIND_USERS_BY_NAME_START), usernameToMatch, pageIndex, pageSize);
            if (!this.initialized)
            {
                totalRecords = 0;
                return new MembershipUserCollection();
            }

            this.ValidateSearchParameters(pageIndex, pageSize);

            // Escaping is on unless a Switcher value explicitly turns it off. When it is off,
            // wildcards and other filter characters in the input reach the LDAP filter unchanged.
            // GetAllUsers depends on that for "*".
            var escapeBitHolder = Switcher<EscapeBitHolder, EscapeBitHolder>.CurrentValue;
            var searchUsername = usernameToMatch;
            if (escapeBitHolder == null || escapeBitHolder.EscapeBit)
            {
                searchUsername = EscapeHelper.EscapeCharacters(usernameToMatch, false);
            }

            var filter = "({0}={1})".FormatWith(this.settings.AttributeMapUsername, searchUsername);

            // narrowSearch is false only for the literal "*" that GetAllUsers passes. That selects
            // SizeLimit instead of FindSizeLimit. The comparison uses the unescaped input on
            // purpose, because escaping would change "*".
            var usernameCollection = this.FindUsers(filter, DefaultSortKey, pageIndex, pageSize, out totalRecords, usernameToMatch != "*");
            ConditionLog.Debug(SR.GetString(SR.FIND_USERS_BY_NAME_END), usernameCollection.Count);

            return this.GetFormattedUsers(usernameCollection);
        }

        /// <summary>
        /// Gets a collection of all the users in the data source in pages of data.
        /// </summary>
        /// <param name="pageIndex">The index of the page of results to return. <paramref name="pageIndex"/> is zero-based.</param>
        /// <param name="pageSize">The size of the page of results to return.</param>
        /// <param name="totalRecords">The total number of users.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Security.MembershipUserCollection"/> collection that contains a page of <paramref name="pageSize"/><see cref="T:System.Web.Security.MembershipUser"/> objects beginning at the page specified by <paramref name="pageIndex"/>.
        /// </returns>
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            ConditionLog.Debug(SR.GetString(SR.GET_ALL_USERS_START), pageIndex, pageSize);
            if (!this.initialized)
            {
                totalRecords = 0;
                return new MembershipUserCollection();
            }

            var usernameCollection = this.FindUsersByName("*", pageIndex, pageSize, out totalRecords);
            ConditionLog.Debug(SR.GetString(SR.GET_ALL_USERS_END), usernameCollection.Count);

            return this.GetFormattedUsers(usernameCollection);
        }

        /// <summary>
        /// Gets the number of users currently accessing the application.
        /// </summary>
        /// <returns>
        /// The number of users currently accessing the application.
        /// </returns>
        public override int GetNumberOfUsersOnline()
        {
            if (this.initialized)
            {
                return this.InnerProvider.GetNumberOfUsersOnline();
            }

            return 0;
        }

        /// <summary>
        /// Gets the password for the specified user name from the data source.
        /// </summary>
        /// <param name="username">The user to retrieve the password for.</param>
        /// <param name="answer">The password answer for the user.</param>
        /// <returns>
        /// The password for the specified user name.
        /// </returns>
        public override string GetPassword(string username, string answer)
        {
            if (this.initialized)
            {
                return this.InnerProvider.GetPassword(username, answer);
            }

            return null;
        }

        /// <summary>
        /// Gets information from the data source for a user. Provides an option to update the last-activity date/time stamp for the user.
        /// </summary>
        /// <param name="username">The name of the user to get information for.</param>
        /// <param name="userIsOnline">true to update the last-activity date/time stamp for the user; false to return user information without updating the last-activity date/time stamp for the user.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Security.MembershipUser"/> object populated with the specified user's information from the data source.
        /// </returns>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            ConditionLog.Debug(SR.GetString(SR.GET_USER_START), username, userIsOnline);

            if (!this.initialized)
            {
                return null;
            }

            if (string.IsNullOrEmpty(username))
            {
                return null;
            }

            // The cache is consulted before the global filter, so a cached user is returned
            // without a filter check and without userIsOnline reaching the inner provider.
            var membershipUser = this.source.GetUser(username);
            if (membershipUser != null)
            {
                return membershipUser;
            }

            // A name outside the global filter leaves membershipUser null and falls through to the
            // not-found path.
            if (this.ValidateGlobalFilter(username))
            {
                membershipUser = this.InnerProvider.GetUser(username, userIsOnline);
            }

            if (membershipUser != null)
            {
                ConditionLog.Debug(SR.GetString(SR.GET_USER_FOUND), membershipUser.UserName);
                membershipUser = new SitecoreADMembershipUser(membershipUser, false);
                // Found users are cached under the name as passed in, not under the name returned
                // by the directory.
                this.source.UpdateUser(username, membershipUser);
                return membershipUser;
            }

            ConditionLog.Debug(SR.GetString(SR.GET_USER_NOT_FOUND));
            return null;
        }

        /// <summary>
        /// Gets user information from the data source based on the unique identifier for the membership user. Provides an option to update the last-activity date/time stamp for the user.
        /// </summary>
        /// <param name="providerUserKey">The unique identifier for the membership user to get information for.</param>
        /// <param name="userIsOnline">true to update the last-activity date/time stamp for the user; false to return user information without updating the last-activity date/time stamp for the user.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Security.MembershipUser"/> object populated with the specified user's information from the data source.
        /// </returns>
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            ConditionLog.Debug(SR.GetString(SR.GET_USER_PK_START), providerUserKey, userIsOnline);
            if (!this.initialized)
            {
                return null;
            }

            // Lookup by key skips the global filter and the cache read, but it still writes the
            // result into the cache, keyed by the directory's user name.
            var membershipUser = this.InnerProvider.GetUser(providerUserKey, userIsOnline);
            if (membershipUser != null)
            {
                ConditionLog.Debug(SR.GetString(SR.GET_USER_PK_FOUND), membershipUser.UserName);
                membershipUser = new SitecoreADMembershipUser(membershipUser, false);
                this.source.UpdateUser(membershipUser.UserName, membershipUser);
                return membershipUser;
            }

            ConditionLog.Debug(SR.GetString(SR.GET_USER_PK_NOT_FOUND));
            return null;
        }

        /// <summary>
        /// Gets the user name associated with the specified e-mail address.
        /// </summary>
        /// <param name="email">The e-mail address to search for.</param>
        /// <returns>
        /// The user name associated with the specified e-mail address. If no match is found, return null.
        /// </returns>
        public override string GetUserNameByEmail(string email)
        {
            if (!this.initialized)
            {
                return null;
            }

            // With a custom filter set, an empty or null email returns null without calling the
            // inner provider.
            if (this.ValidateGlobalFilterWithEmail(email))
            {
                return this.InnerProvider.GetUserNameByEmail(email);
            }

            return null;
        }

        /// <summary>
        /// Initializes the provider.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="config">The config.</param>
        /// <exception cref="System.Exception">AD:.</exception>
        public override void Initialize(string name, NameValueCollection config)
        {
            try
            {
                this.ApplicationName = config["applicationName"];
                this.settings.Initialize(config);

                // These two keys are read by settings.Initialize above. They are removed before
                // the inner provider sees the config, which would otherwise reject them as
                // unrecognised attributes.
                config.Remove("serverPageTimeLimit");
                config.Remove("useNotification");

                try
                {
                    var hasException = false;

                    try
                    {
                        // A failure in the inner provider does not stop setup. It is recorded and
                        // passed to InitializeHidden, which decides how to recover the hidden
                        // settings.
                        this.InnerProvider.Initialize(name, config);
                    }
                    catch (Exception)
                    {
                        hasException = true;
                    }

                    // Inialize settings hidden in inner provider
                    try
                    {
                        this.settings.InitializeHidden(this.InnerProvider, hasException);
                        this.source = DataStorageContainer.GetPartialSource(this.settings.AdsPath, this.settings.UserName, this.settings.Password, this.settings.AttributeMapUsername, this.settings.UseNotification);
                        // initialized is set only if both the hidden settings and the cache source
                        // were created. Otherwise every public method behaves as if uninitialized:
                        // returning false, null or empty, or for ValidateSearchParameters,
                        // throwing.
                        this.initialized = true;
                    }
                    catch (Exception ex)
                    {
                        Sitecore.Diagnostics.Log.Error("The AD membership provider couldn't be initialized: " + ex.Message, ex, this);
                    }

                    // Call base initialize after admembershipprovider because we need application name first
                    base.Initialize(name, config);
                }
                catch (Exception ex)
                {
                    Sitecore.Diagnostics.Log.Error("The AD membership provider couldn't be initialized: " + ex.Message, ex, this);
                }
            }
            catch (Exception ex)
            {
                Sitecore.Diagnostics.Log.Error("AD:", ex, this);
                throw;
            }
        }

        /// <summary>
        /// Resets a user's password to a new, automatically generated password.
        /// </summary>
        /// <param name="username">Login with domain name.</param>
        /// <param name="answer">User secret key.</param>
        /// <returns>
        /// The new password for the specified user.
        /// </returns>
        public override string ResetPassword(string username, string answer)
        {
            // An empty name throws here even when the provider is not initialized, unlike most
            // members, which just return null.
            Assert.ArgumentNotNullOrEmpty(username, "username");
            if (!this.initialized)
            {
                return null;
            }

            if (this.ValidateGlobalFilter(username))
            {
                return this.InnerProvider.ResetPassword(username, answer);
            }

            return null;
        }

        /// <summary>
        /// Clears a lock so that the membership user can be validated.
        /// </summary>
        /// <param name="username">The membership user to clear the lock status for.</param>
        /// <returns>
        /// true if the membership user was successfully unlocked; otherwise, false.
        /// </returns>
        public override bool UnlockUser(string username)
        {
            if (!this.initialized)
            {
                return false;
            }

            if (this.ValidateGlobalFilter(username))
            {
                var result = this.InnerProvider.UnlockUser(username);
                // The cache entry is removed whatever the unlock result, so the next read fetches
                // fresh lockout state.
                this.source.RemoveUser(username);

                return result;
            }

            return false;
        }

        /// <summary>
        /// Updates the user.
        /// </summary>
        /// <param name="user">The user.</param>
        public override void UpdateUser(MembershipUser user)
        {
            Assert.ArgumentCondition(user != null, "user", "user is null");

            ConditionLog.Debug(SR.GetString(SR.UPDATE_USER_START), user.UserName);

            if (!this.initialized)
            {
                return;
            }

            var adUser = user as SitecoreADMembershipUser;
            // Sitecore may hand over its wrapper type, so the underlying user is unwrapped. A user
            // of any other type is silently ignored.
            if (adUser == null && user is Sitecore.Security.Accounts.MembershipUserWrapper)
            {
                adUser = (user as Sitecore.Security.Accounts.MembershipUserWrapper).InnerUser as SitecoreADMembershipUser;
            }

            if (adUser != null)
            {
                // An empty comment is replaced with a fixed text, which marks commentModified and
                // is then written to the directory.
                if (string.IsNullOrEmpty(adUser.Comment))
                {
                    ConditionLog.Debug(SR.GetString(SR.UPDATE_USER_COMMENT), Constants.DefaultComment);
                    adUser.Comment = Constants.DefaultComment;
                }
                
                // The cache is invalidated only when a directory write happened. UpdateUser
                // returns false when no tracked field was modified.
                if (this.UpdateUser(adUser))
                {
                    this.source.RemoveUser(user.UserName);
                }
                ConditionLog.Debug(SR.GetString(SR.UPDATE_USER_DONE), adUser.UserName);
            }
        }

        /// <summary>
        /// Validate the user using username + domain and password
        /// </summary>
        /// <param name="username">User name</param>
        /// <param name="password">User password</param>
        /// <returns>If success the return true else return false</returns>
        [DirectoryServicesPermission(System.Security.Permissions.SecurityAction.LinkDemand, Unrestricted = true)]
        [DirectoryServicesPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, Unrestricted = true)]
        public override bool ValidateUser(string username, string password)
        {
            if (!this.initialized)
            {
                return false;
            }
            if (this.ValidateGlobalFilter(username))
            {
                var result = this.InnerProvider.ValidateUser(username, password);
                if (result)
                {
                    // When user validate is true and the user is unapproved the function return false, else return true
                    var user = this.source.GetUser(username);
                    if (user == null)
                    {
                        user = this.GetUser(username, false);
                    }

                    if (user != null && !user.IsApproved)
                    {
                        return user.IsApproved;
                    }
                }
                else
                {
                    // A failed validation evicts the user, so lockout changes caused by the
                    // failure are seen on the next read.
                    this.source.RemoveUser(username);
                }

                return result;
            }

            return false;
        }

        #region Private function

        private IDirectoryEntry GetUserEntry(string filter, bool ignoreCustomFilter = false)
        {
            IDirectoryEntry userEntry;
            using (var searcher = this.InnerProvider.GetAdSearcher())
            {
                // Clearing FilterProvider applies only to DefaultSearcher instances. Other
                // searcher types always keep the custom filter, whatever the flag says.
                if (searcher is DefaultSearcher && ignoreCustomFilter)
                {
                    ((DefaultSearcher)searcher).FilterProvider = null;
                }

                userEntry = searcher.FindOneEntry(this.settings.Root, filter, DeleteUserScope);
            }

            return userEntry;
        }

        private IDirectoryEntry GetUserEntryByEmail(string email)
        {
            var filter = "(&(objectCategory=person)(objectClass=user)(" + this.settings.AttributeMapUsername + "=*)(" + this.settings.AttributeMapEmail + "=" + EscapeHelper.EscapeCharacters(email, false) + "))";
            return this.GetUserEntry(filter);
        }

        private IDirectoryEntry GetUserEntryByUserName(string username, bool ignoreCustomFilter = false)
        {
            var filter = "(&(objectCategory=person)(objectClass=user)({0}={1}))".FormatWith(this.settings.AttributeMapUsername, EscapeHelper.EscapeCharacters(username));
            return this.GetUserEntry(filter, ignoreCustomFilter);
        }

        /// <summary>
        /// Set All Sitecore user properties
        /// </summary>
        /// <param name="username">Ads user name</param>
        private void SetCustomProperties(string username)
        {
            // The lookup ignores the custom filter so that a newly created account that the global
            // filter does not yet match still gets its setup pipeline run.
            using (var userEntry = this.GetUserEntryByUserName(username, true))
            {
                if (userEntry != null)
                {
                    var args = new InitializeAdEntryArgs((DirectoryEntry)userEntry.InnerObject, (DirectoryEntry)this.settings.Root.InnerObject);
                    // The pipeline receives the raw DirectoryEntry objects of the user and of the
                    // root. This cast requires InnerObject to be a DirectoryEntry.
                    CorePipeline.Run("initializeAdUserEntry", args);
                }
            }
        }

        /// <summary>
        /// When no custom filter is configured, every name passes, including a null or empty one.
        /// When a filter is configured, a name passes only if a directory search with that filter
        /// applied finds the user. This costs one directory round trip per call.
        /// </summary>
        private bool ValidateGlobalFilter(string userName)
        {
            return !this.HasCustomFilter() || (!string.IsNullOrEmpty(userName) && Found(this.GetUserEntryByUserName(userName, false)));
        }

        /// <summary>
        /// Same rule as ValidateGlobalFilter, but the user is matched by email address.
        /// </summary>
        private bool ValidateGlobalFilterWithEmail(string email)
        {
            return !this.HasCustomFilter() || (!string.IsNullOrEmpty(email) && Found(this.GetUserEntryByEmail(email)));
        }

        /// <summary>
        /// Whether the inner provider's searchers carry a custom filter.
        /// </summary>
        private bool HasCustomFilter()
        {
            using (var searcher = this.InnerProvider.GetAdSearcher())
            {
                return !string.IsNullOrEmpty(searcher.FilterProvider.CustomFilter);
            }
        }

        /// <summary>
        /// Whether a user entry was found; the entry is disposed.
        /// </summary>
        private static bool Found(IDirectoryEntry userEntry)
        {
            using (userEntry)
            {
                return userEntry != null;
            }
        }

        private MembershipUserCollection FindUsers(string filter, string sortKey, int pageIndex, int pageSize, out int totalRecords, bool narrowSearch)
        {
            var users = new MembershipUserCollection();

            using (var searcher = this.InnerProvider.GetAdSearcher())
            {
                searcher.SearchRoot = this.settings.Root;
                this.SetProperties(searcher);

                var searchFilter = "(&(objectCategory=person)(objectClass=user)" + filter + ")";

                // Calculate index of user taking into consideration that pageIndex is 0-based while
                // index of the first user is 1-based.
                var upperBound = (pageIndex + 1) * pageSize;
                var lowerBound = upperBound - pageSize + 1;

                searcher.Filter = searchFilter;
                if (EnableSorting)
                {
                    searcher.Sort = new SortOption(sortKey, SortDirection.Ascending);
                }

                // Setting a non-zero page size makes the directory return results in pages, so a
                // search is not cut off by a single-page server limit.
                searcher.PageSize = 512;

                using (var results = searcher.FindAll())
                {
                    var index = 0;
                    totalRecords = 0;

                    // Get size limit
                    // First, check "SizeLimit" Switcher value.
                    var sizeLimitHolder = Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue;
                    var sizeLimit = -1;
                    if (sizeLimitHolder != null)
                    {
                        sizeLimit = sizeLimitHolder.SizeLimit;
                    }
                    else
                    {
                        sizeLimit = narrowSearch ? FindSizeLimit : SizeLimit;
                    }

                    // Iterate over the results to find the appropriate users and find the total count
                    try
                    {
                        // Every result is counted, not only the ones on the requested page,
                        // because totalRecords is the final index value. When a positive sizeLimit
                        // is reached, the loop stops, so totalRecords is capped at that limit
                        // rather than being the true match count.
                        foreach (ISearchResult result in results)
                        {
                            index++;

                            if (index >= lowerBound && index <= upperBound)
                            {
                                var user = this.GetMembershipUserFromSearchResult(result);

                                users.Add(user);
                            }

                            // The check runs after the page test, so the result at the limit
                            // itself can still be added to the page.
                            if (index >= sizeLimit && sizeLimit > 0)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Sitecore.Diagnostics.Log.Error("AD:", ex, this);
                        throw;
                    }

                    totalRecords = index;

                    return users;
                }
            }
        }

        private MembershipUserCollection GetFormattedUsers(MembershipUserCollection users)
        {
            var finalUsers = new MembershipUserCollection();
            foreach (MembershipUser user in users)
            {
                var newUser = new SitecoreADMembershipUser(user.ProviderName,
                    user.UserName,
                    user.ProviderUserKey,
                    user.Email,
                    user.PasswordQuestion,
                    user.Comment,
                    user.IsApproved,
                    user.IsLockedOut,
                    user.CreationDate,
                    DateTime.MinValue,
                    DateTime.MinValue,
                    user.LastPasswordChangedDate,
                    user.LastLockoutDate, false);

                finalUsers.Add(newUser);

                // Users are cached from search results only when no change notification provider
                // is attached. Activity dates are reset to MinValue because the directory does not
                // supply them.
                if (this.source.NotificationProvider == null)
                {
                    this.source.UpdateUser(newUser.UserName, newUser);
                }
            }

            return finalUsers;
        }

        private MembershipUser GetMembershipUserFromSearchResult(ISearchResult res)
        {
            var userName = DataHelper.GetString(res, this.settings.AttributeMapUsername);
            // objectSid is cast directly to a byte array. An entry without that attribute cannot
            // be turned into a user here.
            var sid = new SecurityIdentifier((byte[])DataHelper.GetPropertyValue(res, "objectSid"), 0);
            var email = DataHelper.GetString(res, this.settings.AttributeMapEmail, false);
            var comment = DataHelper.GetString(res, Comment, false);
            string passwordQuestion = null;
            if (this.settings.AttributeMapPasswordQuestion != null)
            {
                passwordQuestion = DataHelper.GetString(res, this.settings.AttributeMapPasswordQuestion, false);
            }

            var isLockedOut = false;

            bool isApproved;
            if (this.settings.DirectoryType == DirectoryObjectClass.User)
            {
                // For User objects
                isApproved = (DataHelper.GetInt(res, UserAccountControl) & (int)UserAccountControlBits.ADS_UF_ACCOUNTDISABLE) == 0;

                // There are two ways to check whether account is locked. First, check AD object computed attribute if it is present.
                // If it is not present use another way: check if the difference between LockoutTime attribute and the current time is less
                // than or equal to lockout duration.
                if (res.Properties.Contains(UserAccountControlComputed))
                {
                    // The LOCKOUT bit of the computed attribute marks the account as locked.
                    if ((DataHelper.GetInt(res, UserAccountControlComputed) & (int)ComputedBit.LOCKOUT) != 0)
                    {
                        isLockedOut = true;
                    }
                }
                else if (res.Properties.Contains(LockoutTime))
                {
                    // If the difference between LockoutTime and the current time is less than lockout duration, account is considered locked.
                    var lockoutTime = DataHelper.GetDateTimeUtc(res, LockoutTime);
                    // The lockout counts as active when no more than AdLockoutDuration has passed
                    // since lockoutTime, the boundary included.
                    isLockedOut = (DateTime.UtcNow.Subtract(lockoutTime) <= this.settings.AdLockoutDuration);
                }
            }
            else
            {
                // For inetOrgPerson objects
                isApproved = true;

                if (res.Properties.Contains(MsDSUserAccountDisabled))
                {
                    isApproved = !DataHelper.GetBool(res, MsDSUserAccountDisabled);
                }

                // For inetOrgPerson objects the computed attribute is read without a Contains
                // check, unlike the User branch.
                if ((DataHelper.GetInt(res, UserAccountControlComputed) & (int)ComputedBit.LOCKOUT) != 0)
                {
                    isLockedOut = true;
                }
            }

            var lastLockoutDate = this.settings.DefaultLastLockoutDate;
            if (isLockedOut)
            {
                lastLockoutDate = DataHelper.GetDateTimeUtc(res, LockoutTime);
            }

            // If password reset is enabled and the password answer lockout has not expired yet, the account is considered locked.
            var lockoutTimeResult = DataHelper.GetDateTimeUtc(res, LockoutTime);
            var failedPasswordAnswerWindowStartResult = DataHelper.GetDateTimeUtc(res, this.settings.AttributeMapFailedPasswordAnswerLockoutTime);
            // This applies only if reset is enabled and the answer lockout attribute is both
            // mapped and present. An active answer lockout locks the account on its own. If the
            // account is already locked, the later of the two times becomes lastLockoutDate.
            if (this.EnablePasswordReset && !string.IsNullOrEmpty(this.settings.AttributeMapFailedPasswordAnswerLockoutTime) && res.Properties.Contains(this.settings.AttributeMapFailedPasswordAnswerLockoutTime))
            {
                var windowStart = DataHelper.GetDateTimeUtc(res, this.settings.AttributeMapFailedPasswordAnswerLockoutTime);
                if (DateTime.UtcNow.Subtract(windowStart) <= new TimeSpan(0, this.settings.PasswordAnswerAttemptLockoutDuration, 0))
                {
                    if (isLockedOut)
                    {
                        if (DateTime.Compare(windowStart, lockoutTimeResult) > 0)
                        {
                            lastLockoutDate = failedPasswordAnswerWindowStartResult;
                        }
                    }
                    else
                    {
                        isLockedOut = true;
                        lastLockoutDate = failedPasswordAnswerWindowStartResult;
                    }
                }
            }

            // whenCreated is converted to local time, while the lockout comparisons above work in
            // UTC.
            var creationDate = DataHelper.GetDateTime(res, WhenCreated).ToLocalTime();

            return new ActiveDirectoryMembershipUser(
                                               this.Name,
                                               userName,
                                              sid,
                                               email,
                                               passwordQuestion,
                                               comment,
                                               isApproved,
                                               isLockedOut,
                                               creationDate,
                                               DateTime.MinValue,
                                               DateTime.MinValue,
                                               DataHelper.GetDateTimeUtc(res, PwdLastSet),
                                               lastLockoutDate);
        }

        /// <summary>
        /// The is email unique.
        /// </summary>
        /// <param name="username">
        /// The username.
        /// </param>
        /// <param name="email">
        /// The email.
        /// </param>
        /// <param name="existing">
        /// The existing.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool IsEmailUnique(string username, string email, bool existing)
        {
            // if this is not an existing user, i.e. a new user, then search for email with any username using *
            var searchUserName = existing ? username : "*";

            // An existing user is left out, so only another user with the email makes it not unique.
            var filter = ("(&(objectCategory=person)(objectClass=user)" + (existing ? "(!({0}={1}))" : "({0}={1})") + "({2}={3}))").FormatWith(this.settings.AttributeMapUsername, searchUserName, this.settings.AttributeMapEmail, EscapeHelper.EscapeCharacters(email));
            using (var searcher = this.InnerProvider.GetAdSearcher())
            {
                return searcher.FindOne(this.settings.Root, filter) == null;
            }
        }

        /// <summary>
        /// Sets the properties.
        /// </summary>
        /// <param name="searcher">The searcher.</param>
        private void SetProperties(IDirectorySearcher searcher)
        {
            Assert.ArgumentNotNull(searcher, "searcher");

            searcher.PropertiesToLoad.Add(this.settings.AttributeMapUsername);
            searcher.PropertiesToLoad.Add("objectSid");
            searcher.PropertiesToLoad.Add(this.settings.AttributeMapEmail);
            searcher.PropertiesToLoad.Add("comment");
            searcher.PropertiesToLoad.Add("whenCreated");
            searcher.PropertiesToLoad.Add("pwdLastSet");
            searcher.PropertiesToLoad.Add("msDS-User-Account-Control-Computed");
            searcher.PropertiesToLoad.Add("lockoutTime");
            if (this.settings.DirectoryType == DirectoryObjectClass.User)
            {
                searcher.PropertiesToLoad.Add("userAccountControl");
            }
            else
            {
                searcher.PropertiesToLoad.Add("msDS-UserAccountDisabled");
            }

            if (this.EnablePasswordReset)
            {
                searcher.PropertiesToLoad.Add(this.settings.AttributeMapFailedPasswordAnswerCount);
                searcher.PropertiesToLoad.Add(this.settings.AttributeMapFailedPasswordAnswerTime);
                searcher.PropertiesToLoad.Add(this.settings.AttributeMapFailedPasswordAnswerLockoutTime);
            }

            // A value of -1 means the setting is not set and the searcher default is kept. The
            // client and server timeouts are in minutes, while the page time limit is in seconds.
            if (this.settings.ClientSearchTimeout != -1)
            {
                searcher.ClientTimeout = new TimeSpan(0, this.settings.ClientSearchTimeout, 0);
            }

            if (this.settings.ServerSearchTimeout != -1)
            {
                searcher.ServerTimeLimit = new TimeSpan(0, this.settings.ServerSearchTimeout, 0);
            }

            if (this.settings.ServerPageTimeLimit != -1)
            {
                searcher.ServerPageTimeLimit = new TimeSpan(0, 0, this.settings.ServerPageTimeLimit);
            }

            if (this.settings.AttributeMapPasswordQuestion != null)
            {
                searcher.PropertiesToLoad.Add(this.settings.AttributeMapPasswordQuestion);
            }
        }

        /// <summary>
        /// Update AD user.
        /// </summary>
        /// <param name="adUser">AD user</param>
        /// <returns>If success return true else return false</returns>
        private bool UpdateUser(SitecoreADMembershipUser adUser)
        {
            var providedEmail = adUser.Email;

            // if email checking is required, check the length does not exceed the max length and that it is not in use already
            if (adUser.emailModified)
            {
                // The email check runs before any directory access, so an invalid email throws
                // without a lookup. Whether the email may be null depends on RequiresUniqueEmail.
                CheckUtil.CheckParameter(ref providedEmail, this.RequiresUniqueEmail, true, this.settings.MaxEmailLength, "Email");
            }

            // Validate comment property irrespective of security settings
            string comment;
            if (adUser.commentModified)
            {
                comment = adUser.Comment;
                CheckUtil.CheckParameter(ref comment, false, false, this.settings.MaxCommentLength, "Comment");
            }

            // Nothing is written unless a tracked field changed, and then the method returns
            // false.
            if (adUser.emailModified || adUser.commentModified || adUser.isApprovedModified)
            {
                IDirectoryEntry userEntry = null;
                try
                {
                    var filter = "(&(objectCategory=person)(objectClass=user)({0}={1}))".FormatWith(this.settings.AttributeMapUsername, EscapeHelper.EscapeCharacters(adUser.UserName));

                    using (var searcher = this.InnerProvider.GetAdSearcher())
                    {
                        // This search uses the searcher as returned, with whatever custom filter
                        // it carries. A user outside the filter therefore causes a
                        // ProviderException.
                        userEntry = searcher.FindOneEntry(this.settings.Root, filter);
                    }
                    
                    if (userEntry == null)
                    {
                        throw new ProviderException(SR.GetString("Membership_UserNotFound"));
                    }

                    if (adUser.emailModified)
                    {
                        // A null email clears the attribute instead of writing null. The
                        // uniqueness check runs only when a value is being set.
                        if (providedEmail == null)
                        {
                            if (userEntry.Properties.Contains(this.settings.AttributeMapEmail))
                            {
                                userEntry.Properties[this.settings.AttributeMapEmail].Clear();
                            }
                        }
                        else
                        {
                            if (this.RequiresUniqueEmail && !this.IsEmailUnique(adUser.UserName, providedEmail, true))
                            {
                                throw new ProviderException(SR.GetString(SR.DUPLICATED_EMAIL));
                            }

                            userEntry.Properties[this.settings.AttributeMapEmail].Value = providedEmail;
                        }
                    }

                    if (adUser.commentModified)
                    {
                        if (adUser.Comment == null)
                        {
                            if (userEntry.Properties.Contains(Comment))
                            {
                                userEntry.Properties[Comment].Clear();
                            }
                        }
                        else
                        {
                            userEntry.Properties[Comment].Value = adUser.Comment;
                        }
                    }

                    if (adUser.isApprovedModified)
                    {
                        if (this.settings.DirectoryType == DirectoryObjectClass.User)
                        {
                            // Only the disable flag is toggled, and every other bit of
                            // userAccountControl is preserved.
                            var userAccountControl = DataHelper.GetInt(userEntry, UserAccountControl);
                            if (adUser.IsApproved)
                            {
                                userAccountControl &= ~(int)UserAccountControlBits.ADS_UF_ACCOUNTDISABLE;
                            }
                            else
                            {
                                userAccountControl |= (int)UserAccountControlBits.ADS_UF_ACCOUNTDISABLE;
                            }

                            userEntry.Properties[UserAccountControl].Value = userAccountControl;
                        }
                        else
                        {
                            userEntry.Properties[MsDSUserAccountDisabled].Value = !adUser.IsApproved;
                        }
                    }

                    // The modified flags are reset only after a successful commit. If the commit
                    // throws, they stay set, so a retry writes the same fields again.
                    userEntry.CommitChanges();
                    adUser.emailModified = false;
                    adUser.commentModified = false;
                    adUser.isApprovedModified = false;
                    return true;
                }
                finally
                {
                    if (userEntry != null)
                    {
                        userEntry.Dispose();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Validate search parameters
        /// </summary>
        /// <param name="pageIndex">Current page</param>
        /// <param name="pageSize">Page size</param>
        private void ValidateSearchParameters(int pageIndex, int pageSize)
        {
            // The initialized check repeats the one in the callers, so this method can also be
            // called safely from other paths.
            if (!this.initialized)
            {
                throw new InvalidOperationException(SR.GetString(SR.NOT_INITIALIZED));
            }

            if (!this.settings.EnableSearchMethods)
            {
                throw new NotSupportedException(SR.GetString(SR.SEARCH_NOT_SUPPORTED));
            }

            if (pageIndex < 0)
            {
                throw new ArgumentException(SR.GetString(SR.PAGE_INDEX_INVALID), "pageIndex");
            }

            if (pageSize < 1)
            {
                throw new ArgumentException(SR.GetString(SR.PAGE_SIZE_INVALID), "pageSize");
            }

            // pageIndex (0-based) * pageSize + pageSize - 1 should not be greater than integer.MaxValue
            if ((((long)pageIndex * pageSize) + pageSize - 1L) > int.MaxValue)
            {
                throw new ArgumentException(SR.GetString(SR.PAGE_INVALID), "pageIndex and pageSize");
            }
        }

        #endregion
    }
}
