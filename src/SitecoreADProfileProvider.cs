namespace LightLDAP
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.DirectoryServices;
    using System.DirectoryServices.ActiveDirectory;
    using System.Text;
    using System.Web.Configuration;
    using System.Web.Profile;
    using System.Web.Security;
    using Diagnostic;
    using Sitecore.Caching;
    using Sitecore.Configuration;
    using Sitecore.Diagnostics;
    using Sitecore.Security.Domains;
    using Sitecore.StringExtensions;
    using Configurations;
    using static Configurations.Settings;
    using Utility;
    using DataSource;
    using Filtering;
    using Resources;
    using ActiveDirectory;
    using Common;
    using LightLDAP.Notification.Events;

    /// <summary>
    /// A Sitecore-specefic AD Profile provider implementation
    /// </summary>
    public class SitecoreADProfileProvider : ProfileProvider, IAdProvider
    {
        private string attributeMapUsername;
        private bool isInitialized;
        private List<string> propertyNames;
        private IDirectoryEntry root;
        private ActiveDirectorySchema directorySchema;
        private IFilterProvider customFilter;
        private PartialDataSource source;
        private string sitecoreMapDomainName;

        public override string ApplicationName
        {
            get;
            set;
        }

        protected virtual PartialDataSource Source
        {
            get
            {
                return this.source;
            }
        }

        /// <summary>
        /// Delete profiles that are inactive from a data source that are older than the specified userInactiveSinceDate parameter and whose authentication method matches the authenticationOption parameter.
        /// </summary>
        /// <param name="authenticationOption">One of the <see cref="T:System.Web.Profile.ProfileAuthenticationOption"/> values, specifying whether anonymous, authenticated, or both types of profiles are deleted.</param>
        /// <param name="userInactiveSinceDate">A <see cref="T:System.DateTime"/> that identifies which user profiles are considered inactive. If the <see cref="P:System.Web.Profile.ProfileInfo.LastActivityDate"/> value of a user profile occurs on or before this date and time, the profile is considered inactive.</param>
        /// <returns>
        /// The number of profiles deleted from the data source.
        /// </returns>
        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            var profileObjectsCount = 0;
            int totalRecords;
            // The value is not a complete filter. It has no outer parentheses and carries a ")("
            // in the middle, so it only yields a valid filter once the membership provider wraps
            // it as (attribute=value). The result is a name clause matching "*" followed by a
            // whenChanged clause. The date is turned into UTC and written as directory generalized
            // time, which is why it ends in ".0Z".
            var filter = "*)(whenChanged<={0}".FormatWith(userInactiveSinceDate.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z"));
            MembershipUserCollection users;
            // A size-limit switcher is created only when none is active, so an outer caller's
            // limit is kept. The null from the other branch is allowed in a using statement and
            // nothing is disposed for it.
            using (var sizeLimitSwitcher = Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue == null ? new SizeLimitSwitcher(int.MaxValue) : null)
            using (new EscapeBitSwitcher(false))
            {
                // Page 0 with int.MaxValue as the size asks for every matching user in one pass.
                // Each one is then cleared by DeleteProfile.
                users = Membership.Providers[this.Name].FindUsersByName(filter, 0, int.MaxValue, out totalRecords);
            }

            foreach (MembershipUser user in users)
            {
                ConditionLog.Debug(SR.GetString(SR.DELETE_INACTIVE_PROFILES), user.UserName);
                profileObjectsCount += this.DeleteProfile(user.UserName);
            }
            ConditionLog.Debug(SR.GetString(SR.DELETED_INACTIVE_NUMBER), profileObjectsCount);

            return profileObjectsCount;
        }

        /// <summary>
        /// Removes the Sitecore.Security.UserProfile profiles for each user that matches an element in the specified username string array <paramref name="usernames" /> from a data source.
        /// </summary>
        /// <param name="usernames">A string array of user names for profiles to be deleted.</param>
        /// <returns>
        /// The number of profiles deleted from the data source.
        /// </returns>
        public override int DeleteProfiles(string[] usernames)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            var profileObjectsCount = 0;
            foreach (var username in usernames)
            {
                ConditionLog.Debug(SR.GetString(SR.DELETE_PROFILES_START), username);
                profileObjectsCount += this.DeleteProfile(username);
            }
            ConditionLog.Debug(SR.GetString(SR.DELETE_PROFILES_END), profileObjectsCount);

            return profileObjectsCount;
        }

        /// <summary>
        /// Deletes profiles for each user in the specified <see cref="T:System.Web.Profile.ProfileInfoCollection"/> collection from a data source.
        /// </summary>
        /// <param name="profiles">A <see cref="T:System.Web.Profile.ProfileInfoCollection"/> of <see cref="T:System.Web.Profile.ProfileInfo"/> objects for profiles to be deleted.</param>
        /// <returns>
        /// The number of profiles deleted from the data source.
        /// </returns>
        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            var profileObjectsCount = 0;
            foreach (ProfileInfo profile in profiles)
            {
                ConditionLog.Debug(SR.GetString(SR.DELETE_PROFILES_START), profile.UserName);
                profileObjectsCount += this.DeleteProfile(profile.UserName);
            }
            ConditionLog.Debug(SR.GetString(SR.DELETE_PROFILES_END), profileObjectsCount);

            return profileObjectsCount;
        }

        /// <summary>
        /// Retrieve a collection of <see cref="T:System.Web.Profile.ProfileInfo"/> objects matching user names for inactive profiles in a data source.
        /// </summary>
        /// <param name="authenticationOption">One of the <see cref="T:System.Web.Profile.ProfileAuthenticationOption"/> values, specifying whether anonymous, authenticated, or both types of profiles are returned.</param>
        /// <param name="usernameToMatch">The user name to search for.</param>
        /// <param name="userInactiveSinceDate">A <see cref="T:System.DateTime"/> that identifies which user profiles are considered inactive. If the <see cref="P:System.Web.Profile.ProfileInfo.LastActivityDate"/> value of a user profile occurs on or before this date and time, the profile is considered inactive.</param>
        /// <param name="pageIndex">The index of the page of results to return. pageIndex is zero-based.</param>
        /// <param name="pageSize">The size of the page of results to return.</param>
        /// <param name="totalRecords">When this method returns, contains the total number of profiles.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Profile.ProfileInfoCollection"/> containing user information for inactive profiles where the user name matches the <paramref name="usernameToMatch" /> parameter. This collection contains a page of <paramref name="pageSize" /> <see cref="T:System.Web.Profile.ProfileInfo" /> objects beginning at the page specified by <paramref name="pageIndex" />.
        /// </returns>
        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            CheckPageArguments(pageIndex, pageSize);
            var result = new ProfileInfoCollection();
            // Only the user-supplied name is escaped. The whenChanged clause is appended after
            // escaping, so its parentheses stay filter syntax even though escaping is switched off
            // below.
            var filter = "{0})(whenChanged<={1}".FormatWith(EscapeHelper.EscapeCharacters(usernameToMatch, false), userInactiveSinceDate.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z"));
            MembershipUserCollection users;
            using (var sizeLimitSwitcher = Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue == null ? new SizeLimitSwitcher(int.MaxValue) : null)
            using (new EscapeBitSwitcher(false))
            {
                users = Membership.Providers[this.Name].FindUsersByName(filter, pageIndex, pageSize, out totalRecords);
            }
            foreach (MembershipUser user in users)
            {
                ConditionLog.Debug(SR.GetString(SR.FIND_INACTIVE_BY_NAME_START), user.UserName);
                // Profiles are always reported as authenticated, whatever authenticationOption
                // asks for.
                var profile = new ProfileInfo(user.UserName, false, user.LastActivityDate, GetLastUpdatedDate(user), this.GetProfileSize());
                ConditionLog.Debug(SR.GetString(SR.FIND_INACTIVE_BY_NAME_END), user.UserName);
                result.Add(profile);
            }
            ConditionLog.Debug(SR.GetString(SR.FIND_INACTIVE_BY_NAME_NUMBER), totalRecords);

            return result;
        }

        /// <summary>
        /// Retrieve a collection of <see cref="T:System.Web.Profile.ProfileInfo"/> objects matching user names in a data source.
        /// </summary>
        /// <param name="authenticationOption">One of the <see cref="T:System.Web.Profile.ProfileAuthenticationOption"/> values, specifying whether anonymous, authenticated, or both types of profiles are returned.</param>
        /// <param name="usernameToMatch">The user name to search for.</param>
        /// <param name="pageIndex">The index of the page of results to return. pageIndex is zero-based.</param>
        /// <param name="pageSize">The size of the page of results to return.</param>
        /// <param name="totalRecords">When this method returns, contains the total number of profiles.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Profile.ProfileInfoCollection"/> containing user information for profiles where the user name matches the <paramref name="usernameToMatch" /> parameter. This collection contains a page of <paramref name="pageSize" /> <see cref="T:System.Web.Profile.ProfileInfo" /> objects beginning at the page specified by <paramref name="pageIndex" />.
        /// </returns>
        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            CheckPageArguments(pageIndex, pageSize);
            totalRecords = 0;
            var result = new ProfileInfoCollection();
            MembershipUserCollection users;
            using (var sizeLimitSwitcher = Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue == null ? new SizeLimitSwitcher(int.MaxValue) : null)
            {
                // No escape switch is used here, so usernameToMatch goes to the membership
                // provider unchanged, with whatever escaping that provider applies by default.
                users = Membership.Providers[this.Name].FindUsersByName(usernameToMatch, pageIndex, pageSize, out totalRecords);
            }
            foreach (MembershipUser user in users)
            {
                ConditionLog.Debug(SR.GetString(SR.FIND_PROFILE_BY_NAME), user.UserName);
                var profile = new ProfileInfo(user.UserName, false, user.LastActivityDate, GetLastUpdatedDate(user), this.GetProfileSize());
                ConditionLog.Debug(SR.GetString(SR.FIND_PROFILE_BY_NAME_FOUND), user.UserName);
                result.Add(profile);
            }
            ConditionLog.Debug(SR.GetString(SR.FIND_PROFILE_BY_NAME_NUMBER), totalRecords);

            return result;
        }

        /// <summary>
        /// Creates an instance of the DefaultSearcher class
        /// </summary>
        /// <returns>
        /// A DefaultSearcher implementation
        /// </returns>
        public virtual IDirectorySearcher GetAdSearcher()
        {
            // Each call returns a new searcher that carries the custom filter read from
            // configuration. Callers dispose it.
            return new DefaultSearcher
            {
                FilterProvider = this.customFilter
            };
        }

        /// <summary>
        /// Retrieve a <see cref="T:System.Web.Profile.ProfileInfoCollection"/> collection for inactive profiles managed by the provider and the number of inactive profiles.
        /// </summary>
        /// <param name="authenticationOption">One of the <see cref="T:System.Web.Profile.ProfileAuthenticationOption"/> values, specifying whether anonymous, authenticated, or both types of profiles are returned.</param>
        /// <param name="userInactiveSinceDate">A <see cref="T:System.DateTime"/> that identifies which user profiles are considered inactive. If the <see cref="P:System.Web.Profile.ProfileInfo.LastActivityDate"/> value of a user profile occurs on or before this date and time, the profile is considered inactive.</param>
        /// <param name="pageIndex">The index of the page of results to return. pageIndex is zero-based.</param>
        /// <param name="pageSize">The size of the page of results to return.</param>
        /// <param name="totalRecords">When this method returns, contains the total number of profiles.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Profile.ProfileInfoCollection"/> containing user information for inactive profiles. This collection contains a page of <paramref name="pageSize" /> <see cref="T:System.Web.Profile.ProfileInfo" /> objects beginning at the page specified by <paramref name="pageIndex" />.
        /// </returns>
        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            CheckPageArguments(pageIndex, pageSize);
            var result = new ProfileInfoCollection();
            var filter = "*)(whenChanged<={0}".FormatWith(userInactiveSinceDate.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z"));
            MembershipUserCollection users;
            using (var sizeLimitSwitcher = Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue == null ? new SizeLimitSwitcher(int.MaxValue) : null)
            using (new EscapeBitSwitcher(false))
            {
                users = Membership.Providers[this.Name].FindUsersByName(filter, pageIndex, pageSize, out totalRecords);
            }

            foreach (MembershipUser user in users)
            {
                ConditionLog.Debug(SR.GetString(SR.GET_ALL_INACTIVE_PROFILE_START), user.UserName);
                var profile = new ProfileInfo(user.UserName, false, user.LastActivityDate, GetLastUpdatedDate(user), this.GetProfileSize());
                ConditionLog.Debug(SR.GetString(SR.GET_ALL_INACTIVE_PROFILE_FOUND), user.UserName);
                result.Add(profile);
            }
            ConditionLog.Debug(SR.GetString(SR.GET_ALL_INACTIVE_PROFILE_NUMBER), totalRecords);

            return result;
        }

        /// <summary>
        /// Retrieve a <see cref="T:System.Web.Profile.ProfileInfoCollection"/> collection for all profiles managed by a data source.
        /// </summary>
        /// <param name="authenticationOption">One of the <see cref="T:System.Web.Profile.ProfileAuthenticationOption"/> values, specifying whether anonymous, authenticated, or both types of profiles are returned.</param>
        /// <param name="pageIndex">The index of the page of results to return. pageIndex is zero-based.</param>
        /// <param name="pageSize">The size of the page of results to return.</param>
        /// <param name="totalRecords">When this method returns, contains the total number of profiles.</param>
        /// <returns>
        /// A <see cref="T:System.Web.Profile.ProfileInfoCollection"/> collection that contains information for all profiles. This collection contains a page of <paramref name="pageSize" /> <see cref="T:System.Web.Profile.ProfileInfo" /> objects beginning at the page specified by <paramref name="pageIndex" />.
        /// </returns>
        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            CheckPageArguments(pageIndex, pageSize);
            var result = new ProfileInfoCollection();
            MembershipUserCollection users;
            using (var sizeLimitSwitcher = Switcher<SizeLimitHolder, SizeLimitHolder>.CurrentValue == null ? new SizeLimitSwitcher(int.MaxValue) : null)
            {
                users = Membership.Providers[this.Name].GetAllUsers(pageIndex, pageSize, out totalRecords);
            }

            foreach (MembershipUser user in users)
            {
                ConditionLog.Debug(SR.GetString(SR.GET_ALL_PROFILES_START), user.UserName);
                var profile = new ProfileInfo(user.UserName, false, user.LastActivityDate, GetLastUpdatedDate(user), this.GetProfileSize());
                ConditionLog.Debug(SR.GetString(SR.GET_ALL_PROFILES_FOUND), user.UserName);
                result.Add(profile);
            }
            ConditionLog.Debug(SR.GetString(SR.GET_ALL_PROFILES_NUMBER), totalRecords);

            return result;
        }

        /// <summary>
        /// Creates an instance of the DirectoryEntry class.
        /// </summary>
        /// <returns>
        /// A DirectoryEntry implementation of the <see cref="IDirectoryEntry"/>
        /// </returns>
        public virtual IDirectoryEntry GetDirectoryEntry(string connectionString, string user, string password, AuthenticationTypes types)
        {
            // This is virtual, so a subclass can supply another IDirectoryEntry in place of a live
            // directory binding.
            return new ActiveDirectory.DirectoryEntry(connectionString, user, password, types);
        }

        /// <summary>
        /// Returns the total number of inactive user profiles in the data source.
        /// </summary>
        /// <param name="authenticationOption">One of the <see cref="T:System.Web.Profile.ProfileAuthenticationOption"/> values, specifying whether anonymous, authenticated, or both types of profiles are counted.</param>
        /// <param name="userInactiveSinceDate">A <see cref="T:System.DateTime"/> that identifies which user profiles are considered inactive. If the <see cref="P:System.Web.Profile.ProfileInfo.LastActivityDate"/> value of a user profile occurs on or before this date and time, the profile is considered inactive.</param>
        /// <returns>
        /// The number of profiles in the data source where the <see cref="P:System.Web.Profile.ProfileInfo.LastActivityDate"/> occurs on or before <paramref name="userInactiveSinceDate" /> and match the <paramref name="authenticationOption" /> setting.
        /// </returns>
        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            var dummy = 0;
            // With page 0 and int.MaxValue as the size, CheckPageArguments accepts the call,
            // because the last index is 0 + int.MaxValue - 1. The count returned is the size of
            // that single page, not totalRecords.
            return this.GetAllInactiveProfiles(authenticationOption, userInactiveSinceDate, 0, int.MaxValue, out dummy).Count;
        }

        /// <summary>
        /// Returns the collection of settings property values for the specified application instance and settings property group.
        /// </summary>
        /// <param name="context">A <see cref="T:System.Configuration.SettingsContext"/> describing the current application use.</param>
        /// <param name="collection">A <see cref="T:System.Configuration.SettingsPropertyCollection"/> containing the settings property group whose values are to be retrieved.</param>
        /// <returns>
        /// A <see cref="T:System.Configuration.SettingsPropertyValueCollection"/> containing the values for the specified settings property group.
        /// </returns>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            SettingsPropertyValueCollection settingsCollection = new SettingsPropertyValueCollection();
            // Without a user name there is nothing to look up, and an empty collection is
            // returned.
            var username = context["UserName"] as string;
            if (string.IsNullOrEmpty(username))
            {
                return settingsCollection;
            }
            // The lookup is limited to person objects whose mapped name attribute equals the
            // escaped user name.
            var filter = "(&(objectCategory=person)({0}={1}))".FormatWith(this.attributeMapUsername, EscapeFilterValue(username));
            IDirectoryEntry user;
            using (IDirectorySearcher extSearcher = this.GetAdSearcher())
            {
                user = extSearcher.FindOneEntry(this.root, filter);
            }

            if (user == null)
            {
                return settingsCollection;
            }
            foreach (ADSettingsProperty settingsProperty in collection.GetRelevantProperties(this.Name))
            {
                try
                {
                    ConditionLog.Debug(SR.GetString(SR.GET_PROPERTY_VALUES_PROPERTY), settingsProperty.Name, settingsProperty.ADName);
                    var settingsPropertyValue = SettingsPropertyValueInstance.GetSettingsPropertyValue(settingsProperty);
                    var objValue = user.GetPropertyValue(settingsProperty.ADName);
                    // A multi-valued attribute comes back as an array and is flattened into one
                    // string, with every value followed by "\n", including the last.
                    // SetPropertyValues splits on "\n" to turn that string back into values.
                    var values = objValue as object[];
                    if (values != null)
                    {
                        var joined = string.Empty;
                        foreach (var value in values)
                        {
                            joined += value + "\n";
                        }
                        objValue = joined;
                    }
                    // A missing attribute falls back to the property's configured default.
                    settingsPropertyValue.PropertyValue = objValue ?? settingsPropertyValue.DefaultValue;
                    // Values loaded from the directory are marked clean, so they are written back
                    // only when the caller changes them.
                    settingsPropertyValue.IsDirty = false;
                    settingsCollection.Add(settingsPropertyValue);
                    // Properties served here are removed from the caller's collection, so it is
                    // left holding only the ones this provider did not load.
                    collection.Remove(settingsProperty.Name);
                }
                catch
                {
                    // A failure on one property is logged and the loop goes on with the rest. The
                    // entry is still closed afterwards.
                    Log.Fatal($"Failed to get a property {settingsProperty.Name}", this);
                }
            }
            user.Close();

            return settingsCollection;
        }

        /// <summary>
        /// Initializes the provider.
        /// </summary>
        /// <param name="name">The friendly name of the provider.</param><param name="config">A collection of the name/value pairs representing the provider-specific attributes specified in the configuration for this provider.</param><exception cref="System.InvalidOperationException">An attempt is made to call <see cref="M:System.Configuration.Provider.ProviderBase.Initialize(System.String,System.Collections.Specialized.NameValueCollection)" /> on a provider after the provider has already been initialized. </exception><exception cref="System.ArgumentNullException">The <paramref name="name" /> parameter is null. </exception><exception cref="System.ArgumentException">The name of the provider is null or empty. -or- The length of the <paramref name="name" /> parameter is greater than 255 characters.</exception>
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // An empty provider name is replaced with "ad" before it is used as the fallback
            // domain name and passed to the base class.
            if (string.IsNullOrEmpty(name))
            {
                name = "ad";
                ConditionLog.Debug("SitecoreADProfileProvider.Initialize - Name has been changed: {0}", name);
            }

            // Users are matched on sAMAccountName unless the configuration maps another attribute.
            this.attributeMapUsername = config["attributeMapUsername"] ?? ObjectAttribute.SAMAccountName;
            var connectionString = LDAPPathUtil.GetConnectionString(config["connectionStringName"]);
            this.customFilter = new FilterProvider(config["customFilter"]);
            // The connection string name is removed once it has been resolved, so it is not handed
            // on to base.Initialize.
            config.Remove("connectionStringName");

            var username = config["username"];
            var password = config["password"];
            try
            {
                // The schema is read from the server named in the connection string with the same
                // credentials. SetPropertyValues relies on it to tell single-valued attributes
                // from multi-valued ones.
                this.directorySchema = ActiveDirectorySchema.GetSchema(new DirectoryContext(DirectoryContextType.DirectoryServer, LDAPPathUtil.GetServerFQDN(connectionString), username, password));

                // The root entry binds with Kerberos or NTLM and asks for signed and encrypted
                // traffic.
                this.root = this.GetDirectoryEntry(connectionString, username, password, AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);

                // Change notification is on unless the configuration turns it off.
                var useNotification = Sitecore.MainUtil.GetBool(config["useNotification"] ?? "1", true);

                this.sitecoreMapDomainName = config["sitecoreMapDomainName"] ?? name;
                // An unknown Sitecore domain falls back to the provider name, so cache keys built
                // in OnUserChanged always use some domain prefix.
                if (Sitecore.Security.Domains.Domain.GetDomain(this.sitecoreMapDomainName) == null)
                {
                    Log.Warn("The domain \"{0}\" specified as sitecoreMapDomainName for \"{1}\" profile provider is not found.".FormatWith(this.sitecoreMapDomainName, name), this);
                    this.sitecoreMapDomainName = name;
                }
                ConditionLog.Debug("SitecoreADProfileProvider.Initialize - sitecoreMapDomainName for \"{0}\" provider is set to: {1}", name, this.sitecoreMapDomainName);

                this.InitializeSource(connectionString, username, password, useNotification);

                // The credentials are removed only after every use above, so they are not passed
                // on in the configuration that base.Initialize receives.
                config.Remove("username");
                config.Remove("password");

                this.ApplicationName = config["applicationName"];

                // Call the base class's Initialize method
                base.Initialize(name, config);

                // This must run after base.Initialize, because DeleteProfile and GetProfileSize
                // iterate the property list it builds.
                this.SetupCustomPropertyNames();

                // This flag is set only after every step has succeeded. Any exception above is
                // logged and swallowed and leaves it false, and every public operation then stops
                // through CheckUtil.StopIfNotInitialized.
                this.isInitialized = true;
            }
            catch (Exception e)
            {
                Log.Error("The AD membership provider couldn't be initialized: " + e.Message, e, this);
            }
        }

        /// <summary>
        /// The source is shared through DataStorageContainer. Its notifications clear the profile
        /// cache of the changed user.
        /// </summary>
        protected virtual void InitializeSource(string connectionString, string userName, string password, bool useNotification)
        {
            this.source = DataStorageContainer.GetPartialSource(connectionString, userName, password, this.attributeMapUsername, useNotification);
            // A data source may come without a notification provider. In that case profile caches
            // are not cleared when the directory reports a change.
            if (this.source.NotificationProvider != null)
            {
                this.source.NotificationProvider.ObjectCategoryModified += this.OnUserChanged;
            }
        }

        private void OnUserChanged(object sender, ADObjectEventArgs e)
        {
            var userName = $@"{this.sitecoreMapDomainName}\{e.UserName}";
            CacheManager.ClearUserProfileCache(userName);
            ConditionLog.Debug("SitecoreADProfileProvider.OnUserChanged - UserProfileCache is cleared for user: '{0}'", userName);
        }

        /// <summary>
        /// Sets the values of the specified group of property settings.
        /// </summary>
        /// <param name="context">A <see cref="T:System.Configuration.SettingsContext"/> describing the current application usage.</param>
        /// <param name="collection">A <see cref="T:System.Configuration.SettingsPropertyValueCollection"/> representing the group of property settings to set.</param>
        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            CheckUtil.StopIfNotInitialized(this.isInitialized);
            var username = context["UserName"] as string;
            if (string.IsNullOrEmpty(username))
            {
                return;
            }
            var filter = "(&(objectCategory=person)({0}={1}))".FormatWith(this.attributeMapUsername, EscapeFilterValue(username));
            IDirectoryEntry user;
            using (var searcher = this.GetAdSearcher())
            {
                user = searcher.FindOneEntry(this.root, filter);
            }
            if (user == null)
            {
                return;
            }
            foreach (ADSettingsPropertyValue settingsPropertyValue in collection.GetRelevantPropertyValues(this.Name))
            {
                try
                {
                    // Only changed values are written. Clean ones are still removed from the
                    // collection below.
                    if (settingsPropertyValue.IsDirty)
                    {
                        ConditionLog.Debug(SR.GetString(SR.SET_PROPERTY_VALUES_PROPERTY), settingsPropertyValue.Property.Name, ((ADSettingsProperty)settingsPropertyValue.Property).ADName);
                        // The directory schema decides whether the attribute takes one value or
                        // many. This uses the schema loaded in Initialize.
                        var isSingleValued = this.directorySchema.FindProperty(((ADSettingsProperty)settingsPropertyValue.Property).ADName).IsSingleValued;
                        if (!isSingleValued)
                        {
                            // Empty lines are dropped and each line loses a trailing "\r", so text
                            // with Windows line endings and the trailing "\n" produced by
                            // GetPropertyValues do not create empty or "\r"-suffixed values.
                            var lines = settingsPropertyValue.PropertyValue.ToString().Split(new [] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
                            var values = new List<object>();
                            foreach (var line in lines)
                            {
                                values.Add(line.Trim('\r'));
                            }
                            if (values.Count != 0)
                            {
                                // The values are written in reverse of their line order. An empty
                                // list is left as is and written as an empty array.
                                values.Reverse();
                            }

                            user.SetPropertyMultilineValue(((ADSettingsProperty)settingsPropertyValue.Property).ADName, values.ToArray());
                        }
                        else
                        {
                            user.SetPropertyValue(((ADSettingsProperty)settingsPropertyValue.Property).ADName, settingsPropertyValue.ToParamArray());
                        }
                    }
                    // This is reached for clean and written values alike, but not when an
                    // exception is thrown. A failed property therefore stays in the caller's
                    // collection.
                    collection.Remove(settingsPropertyValue.Name);
                }
                catch
                {
                    Log.Fatal($"Failed to set property {settingsPropertyValue.Property.Name}", this);
                }
            }
            user.Close();
        }

        /// <summary>
        /// Sets the custom profile properties for the Sitecore security provider
        /// </summary>
        protected virtual void SetupCustomPropertyNames()
        {
            var profileSection = (ProfileSection)WebConfigurationManager.GetSection("system.web/profile");
            this.SetProfileProperties(profileSection.PropertySettings);
        }

        /// <summary>
        /// Checks the page arguments.
        /// </summary>
        /// <param name="pageIndex">Index of the page.</param>
        /// <param name="pageSize">Size of the page.</param>
        /// <exception cref="System.ArgumentException">
        /// </exception>
        private static void CheckPageArguments(int pageIndex, int pageSize)
        {
            if (pageIndex < 0)
            {
                throw new ArgumentException(SR.GetString(SR.PAGE_INDEX_NEGATIVE));
            }
            if (pageSize < 1)
            {
                throw new ArgumentException(SR.GetString(SR.PAGE_SIZE_LESS_THAN_1));
            }
            // This rejects a page whose last zero-based index would pass int.MaxValue. For
            // example, pageIndex 2 and pageSize 10 cover indexes 20 to 29.
            if (((long)pageIndex * pageSize) + pageSize - 1L > int.MaxValue)
            {
                throw new ArgumentException(SR.GetString(SR.PAGE_UPPER_LIMIT));
            }
        }

        /// <summary>
        /// Gets the last updated date.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        private static DateTime GetLastUpdatedDate(MembershipUser user)
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Backslash, asterisk, both parentheses and NUL are replaced by a backslash and two hex
        /// digits, so a user name can only match literally and cannot change the filter's
        /// structure. For example, "a*b" becomes "a\2ab". The backslash is listed first in the
        /// switch, but each character is handled once, so escapes that were already added are never
        /// escaped again.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deletes the profile.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns></returns>
        private int DeleteProfile(string username)
        {
            var profileIsDeleted = 0;
            ConditionLog.Debug(SR.GetString(SR.DELETE_PROFILE_START), username);
            var filter = "(&(objectCategory=person)({0}={1}))".FormatWith(this.attributeMapUsername, EscapeFilterValue(username));
            IDirectoryEntry user;
            using (var searcher = this.GetAdSearcher())
            {
                user = searcher.FindOneEntry(this.root, filter);
            }
            if (user == null)
            {
                // A user who is missing from the directory counts as not deleted rather than as an
                // error.
                Log.Warn("The {0} user is no longer present in a storage".FormatWith(username), this);
                return 0;
            }

            // Every AD-mapped profile property is cleared on the entry and committed one at a
            // time, so a failure on one property leaves the others already cleared.
            foreach (var propName in this.propertyNames)
            {
                var settingsProperty = ProfileBase.Properties[propName];
                if (settingsProperty != null)
                {
                    var adSettingsProperty = new ADSettingsProperty(settingsProperty);
                    try
                    {
                        ConditionLog.Debug(SR.GetString(SR.DELETE_PROFILE_PROPERTY), propName, username);
                        // Assigning null removes the attribute's values from the entry.
                        user.Properties[adSettingsProperty.ADName].Value = null;
                        user.CommitChanges();
                        // The result is 1 if at least one property was cleared and 0 otherwise, so
                        // callers count users, not attributes.
                        profileIsDeleted = 1;
                    }
                    catch
                    {
                        Log.Fatal($"Failed to set property {propName}", this);
                    }
                }
                else
                {
                    // The name came from the profile section but is not defined on ProfileBase, so
                    // it is skipped.
                    Log.Warn("The {0} property was not found".FormatWith(propName), this);
                }
            }
            user.Close();

            return profileIsDeleted;
        }

        /// <summary>
        /// The size is the sum of the configured sizes of the AD-mapped properties, so it is the
        /// same for every user.
        /// </summary>
        private int GetProfileSize()
        {
            var size = 0;
            foreach (var value in this.propertyNames)
            {
                var settingsProperty = new ADSettingsProperty(ProfileBase.Properties[value]);
                size += settingsProperty.Size;
            }
            ConditionLog.Debug("SitecoreADProfileProvider.GetProfileSize - size: {0}", size);

            return size;
        }

        protected internal void SetProfileProperties(ProfilePropertySettingsCollection settings)
        {
            // The list is rebuilt on each call, so properties from an earlier configuration do not
            // carry over.
            this.propertyNames = new List<string>();
            foreach (ProfilePropertySettings perPropSettings in settings)
            {
                // Only properties whose customProviderData starts with "ad|" are handled by this
                // provider. All others are left to other providers.
                if (string.IsNullOrEmpty(perPropSettings.CustomProviderData) || !perPropSettings.CustomProviderData.StartsWith("ad|"))
                {
                    ConditionLog.Debug(SR.GetString(SR.NOT_AD_CUSTOM_PROPERTY), perPropSettings.Name);
                    continue;
                }

                ConditionLog.Debug(SR.GetString(SR.AD_CUSTOM_PROPERTY), perPropSettings.Name);
                this.propertyNames.Add(perPropSettings.Name);
            }
        }
    }
}
