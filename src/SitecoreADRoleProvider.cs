using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;
using System.Web.Security;
using LightLDAP.ActiveDirectory;
using LightLDAP.Caching;
using LightLDAP.Configurations;
using LightLDAP.Diagnostic;
using LightLDAP.Helpers;
using LightLDAP.Notification.Events;
using LightLDAP.Pipelines.InitializeAdEntry;
using LightLDAP.Resources;
using LightLDAP.Utility;

using Sitecore;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.StringExtensions;
using System;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Reflection;
using System.Text;
using DirectoryEntry = System.DirectoryServices.DirectoryEntry;

namespace LightLDAP
{
  /// <summary>
  /// Represents a connection to the Active Directory roles provider.
  /// </summary>
  public class SitecoreADRoleProvider : RoleProvider
  {
    /// <summary>Full OU entry path of this provider, in lower case.</summary>
    private string fullOUEntryPath;

    /// <summary>
    /// Value indicating whether provider initalization was successful.
    /// </summary>
    private bool isInitialized;

    #region Fields

    /// <summary>
    /// Resolver for this provider.
    /// </summary>
    private MembershipResolver resolver;

    /// <summary>
    /// Role cache.
    /// </summary>
    private RolesCache cache;

    /// <summary>
    /// Value indicating whether GetAllRoles has loaded every role into the cache.
    /// </summary>
    private bool allRolesCached;

    #endregion Fields

    public override string ApplicationName { get; set; }

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the SitecoreADRoleProvider class.
    /// </summary>
    public SitecoreADRoleProvider() : this(new MembershipResolver())
    {
    }

    /// <summary>
    /// Initializes a new instance of the SitecoreADRoleProvider class.
    /// </summary>
    /// <param name="resolver">The active directory resolver service for this provider.</param>
    public SitecoreADRoleProvider(MembershipResolver resolver)
    {
      this.resolver = resolver;
    }

    #endregion Constructors

    #region Overriden Methods

    /// <summary>
    /// Initializes this role provider.
    /// </summary>
    /// <param name="name">The friendly name of the provider.</param>
    /// <param name="config">A collection of the name/value pairs representing the provider-specific attributes specified in the configuration for this provider.</param>
    public override void Initialize(string name, NameValueCollection config)
    {
      // Any failure during setup is logged and swallowed, so isInitialized stays false and every
      // public member then returns null, false or nothing instead of throwing.
      try
      {
        // Initialize values from web.config
        base.Initialize(name, config);

        // Initialize resolver
        this.resolver.Initialize(name, config);
        ApplicationName = config["applicationName"];

        // This replaces only the local copy of the name after base.Initialize has already run, so
        // the provider's Name property keeps whatever was passed in.
        if (string.IsNullOrEmpty(name))
        {
          name = "ad";
          ConditionLog.Debug(SR.GetString(SR.ROLE_PROVIDER_SET_NAME), name);
        }

        // Subscribing to events
        // To handle AD notifications for Roles
        if (this.resolver.Source.NotificationProvider != null)
        {
          this.resolver.Source.NotificationProvider.ObjectCategoryAdded += new EventHandler<ObjectCategoryAddedEventArgs>(OnRoleAdded);
          this.resolver.Source.NotificationProvider.ObjectCategoryModified += new EventHandler<ObjectCategoryModifiedEventArgs>(OnRoleModified);
          this.resolver.Source.NotificationProvider.ObjectCategoryDeleted += new EventHandler<ObjectCategoryDeletedEventArgs>(OnRoleDeleted);
        }

        // The path is stored in lower case so that the notification handlers can compare it by
        // suffix against lower-cased event paths.
        this.fullOUEntryPath = LDAPPathUtil.GetFullOUName(this.resolver.ConnectionString).ToLower();

        // Without a configured cacheSize the default is "2MB". A size that parses to zero disables
        // the role cache, and GetAllRoles checks for that.
        var cacheSize = Sitecore.StringUtil.ParseSizeString(config["cacheSize"] ?? "2MB");

        // The cache key has the form "roles:<unique key>", built from the connection string and
        // the configured user name, so providers with different connections get separate caches.
        this.cache = new RolesCache(string.Join(":", new[] { "roles", LDAPPathUtil.GetUniqueKey(this.resolver.ConnectionString, config["username"], true) }), cacheSize);

        this.isInitialized = true;
      }
      catch (Exception ex)
      {
        Log.Error("The AD membership provider couldn't be initialized: " + ex.Message, ex, this);
      }
    }

    #endregion Overriden Methods

    #region Event Handlers

    /// <summary>
    /// Handles the ObjectCategoryModified event of the Resolver control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The ObjectCategoryModifiedEventArgs instance containing the event data.</param>
    private void OnRoleModified(object sender, ObjectCategoryModifiedEventArgs e)
    {
      // Only group objects under this provider's OU are handled. A group is recognized by a
      // non-empty GroupType, and the suffix match is done on lower-cased paths.
      if (e.FullOUEntryPath.ToLower().EndsWith(this.fullOUEntryPath.ToLower()) && !string.IsNullOrEmpty(e.GroupType))
      {
        SecurityIdentifier roleId = new SecurityIdentifier((byte[])e.ObjectSID, 0);

        // Only an entry that is already cached is refreshed, so a modify event never adds a role
        // that GetAllRoles has not loaded.
        if (this.cache.Contains(roleId))
        {
          this.cache.SetObject(roleId, e.UserName);
        }

        // Both membership caches are cleared in full, because the event does not say which users
        // were affected.
        this.resolver.Source.ClearMembers();
        this.resolver.Source.ClearMemberOf();
      }
    }

    /// <summary>
    /// Handles the ObjectCategoryDeleted event of the Resolver control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The ObjectCategoryDeletedEventArgs instance containing the event data.</param>
    private void OnRoleDeleted(object sender, ObjectCategoryDeletedEventArgs e)
    {
      // A deleted object no longer has its own path, so the match uses the last known parent
      // instead.
      if (e.LastKnownParent.ToLower().EndsWith(this.fullOUEntryPath.ToLower()) && !string.IsNullOrEmpty(e.GroupType))
      {
        SecurityIdentifier roleId = new SecurityIdentifier((byte[])e.ObjectSID, 0);

        if (this.cache.Contains(roleId))
        {
          this.cache.Remove(roleId);
        }

        this.resolver.Source.ClearMembers();
        this.resolver.Source.ClearMemberOf();
      }
    }

    /// <summary>
    /// Handles the ObjectCategoryAdded event of the Resolver control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The ObjectCategoryAddedEventArgs instance containing the event data.</param>
    private void OnRoleAdded(object sender, ObjectCategoryAddedEventArgs e)
    {
      if (e.FullOUEntryPath.ToLower().EndsWith(this.fullOUEntryPath.ToLower()) && !string.IsNullOrEmpty(e.GroupType))
      {
        SecurityIdentifier roleId = new SecurityIdentifier((byte[])e.ObjectSID, 0);
        // Unlike a modify event, an add event always inserts the role into the cache.
        this.cache.SetObject(roleId, e.UserName);
      }
    }

    #endregion Event Handlers

    #region Public methods

    /// <summary>
    /// Finds all users who are in the specified role and match the specified username (Wilcard usernames are supported).
    /// </summary>
    /// <param name="roleName">The role the search is based upon.</param>
    /// <param name="usernameToMatch">The username to search for (Wilcard usernames are supported).</param>
    /// <returns>
    /// An array of ALL users in the specified role.
    /// </returns>
    public override string[] FindUsersInRole(string roleName, string usernameToMatch)
    {
      if (!this.isInitialized)
      {
        return null;
      }

      return this.resolver.GetRoleMembers(roleName, usernameToMatch).ToArray();
    }

    /// <summary>
    /// Gets all roles from the Active Directory.
    /// </summary>
    /// <returns>An array of all roles in the Active Directory.</returns>
    public override string[] GetAllRoles()
    {
      if (!this.isInitialized)
      {
        return null;
      }

      // A non-empty cache is returned as it is once it has been loaded in full. The directory is
      // searched when the cache is empty or holds only roles created or reported before that load.
      var roles = this.GetRoles();

      if (this.allRolesCached && roles.Length > 0)
      {
        return roles;
      }

      using (var searcher = this.resolver.GetAdSearcher())
      {
        using (var fullList = searcher.FindAll(this.resolver.Root, "(objectCategory=group)"))
        {
          // MaxSize 0 means caching is disabled, so names are returned straight from the search
          // and nothing is stored.
          if (cache.InnerCache.MaxSize == 0)
          {
            ConditionLog.Debug(SR.GetString(SR.ROLE_CACHE_IS_DISABLED), this);
            return fullList.Select(x => DataHelper.GetString(x, ObjectAttribute.SAMAccountName)).ToArray();
          }

          foreach (var result in fullList)
          {
            var roleName = DataHelper.GetString(result, ObjectAttribute.SAMAccountName);
            // Roles are keyed by their objectSid, which is the same key the notification handlers
            // build, so later events can find these entries.
            var roleId = new SecurityIdentifier((byte[])DataHelper.GetPropertyValue(result, ObjectAttribute.ObjectSID), 0);
            this.cache.SetObject(roleId, roleName);
            ConditionLog.Debug(SR.GetString(SR.ROLE_FOUND), roleName);
          }

          ConditionLog.Debug(SR.GetString(SR.ROLES_FOUND), this.cache.InnerCache.Count);
          this.allRolesCached = true;
          // The result is read back from the cache, so entries evicted during the loop because of
          // the size limit are missing from it.
          return this.GetRoles();
        }
      }
    }

    /// <summary>
    /// Gets the roles for the user.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <returns>An array of roles.</returns>
    public override string[] GetRolesForUser(string username)
    {
      if (!this.isInitialized)
      {
        return null;
      }

      return this.resolver.GetRolesForUser(username).ToArray();
    }

    /// <summary>
    /// Gets a list of all users in the specified role for the configured applicationName.
    /// </summary>
    /// <param name="roleName">The name of the role.</param>
    /// <returns>An array of user names in the role <paramref name="roleName"/>.</returns>
    public override string[] GetUsersInRole(string roleName)
    {
      if (!this.isInitialized)
      {
        return null;
      }

      return this.resolver.GetRoleMembers(roleName).ToArray();
    }

    /// <summary>
    /// Gets a value indicating whether the specified username is in the specified role for the configured applicationName.
    /// </summary>
    /// <param name="username">The user name.</param>
    /// <param name="roleName">The name of the role.</param>
    /// <returns>Returns true if the user is in a role, else false</returns>
    public override bool IsUserInRole(string username, string roleName)
    {
      if (!this.isInitialized)
      {
        return false;
      }

      return this.resolver.IsUserInRole(username, roleName);
    }

    /// <summary>
    /// Determines whether the specified role exists.
    /// </summary>
    /// <param name="roleName">The role to search the Active Directory for.</param>
    /// <returns>Boolean result.</returns>
    public override bool RoleExists(string roleName)
    {
      if (!this.isInitialized)
      {
        return false;
      }

      // The role name is escaped before it goes into the LDAP filter, so that special characters
      // in it cannot change the query.
      var searchFilter = "(&(objectCategory=group)({0}={1}))".FormatWith(ObjectAttribute.SAMAccountName, EscapeHelper.EscapeCharacters(roleName));
      ISearchResult result;

      using (var searcher = this.resolver.GetAdSearcher())
      {
        result = searcher.FindOne(this.resolver.Root, searchFilter);
      }

      if (result != null)
      {
        ConditionLog.Debug(SR.GetString(SR.ROLE_EXIST), roleName);
        return true;
      }

      ConditionLog.Debug(SR.GetString(SR.ROLE_NOT_EXIST), roleName);
      return false;
    }

    /// <summary>
    /// Adds the specified user names to the specified roles for the configured applicationName.
    /// </summary>
    /// <param name="usernames">A string array of user names to be added to the specified roles. They must be conformed to the format "user@domain".</param>
    /// <param name="roleNames">A string array of the role names to add the specified user names to. They must be conformed to the format "distinguishedName@provider".</param>
    public override void AddUsersToRoles(string[] usernames, string[] roleNames)
    {
      if (!this.isInitialized)
      {
        return;
      }

      var users = new List<string>(usernames);
      var roles = new List<string>(roleNames);

      // This call throws when a role or user is blank or unknown. It removes from users every user
      // who already belongs to all of the roles, and listDone returns the role and user pairs that
      // already exist.
      CheckCrossOperation(users, roles, out List<string> listDone, false);

      // If decided that nothing to do after check
      // It's already exist no need to add
      if (roles.Count < 1 || users.Count < 1)
      {
        return;
      }

      // Find all directory entries for each role
      var groupFilter = GetEntityListFilter("group", roles.ToArray(), ObjectAttribute.SAMAccountName);
      using (var searcherRole = this.resolver.GetAdSearcher())
      {
        using (var roleEntries = searcherRole.FindAll(this.resolver.Root, groupFilter))
        {
          ConditionLog.Debug(SR.GetString(SR.ADD_USER_TO_ROLE_NUMBER), roleEntries.Count);

          // Find all directory entries for each account
          // If no accounts - return
          var usersFilter = GetEntityListFilter("user", users.ToArray(), this.resolver.AttributeMapRoleName);

          using (var searcher = this.resolver.GetAdSearcher())
          {
            using (var accounts = searcher.FindAll(this.resolver.Root, usersFilter))
            {
              // For each role which was found
              // for each account which was found
              foreach (var role in roleEntries)
              {
                var roleSam = DataHelper.GetString(role, ObjectAttribute.SAMAccountName);

                using (var roleEntry = role.GetDirectoryEntry())
                {
                  ConditionLog.Debug(SR.GetString(SR.USERS_TO_ROLE_UNEXISTED), accounts.Count);

                  foreach (var user in accounts)
                  {
                    var checkProp = DataHelper.GetString(user, this.resolver.AttributeMapRoleName);
                    // The key is the role name and the user value joined with no separator, the
                    // same form CheckCrossOperation used to build listDone.
                    var checkFor = string.Join(string.Empty, roleSam, checkProp);

                    // If not true - go on
                    if (listDone.Contains(checkFor))
                    {
                      continue;
                    }

                    ConditionLog.Debug(SR.GetString(SR.ADD_USERS_TO_ROLE_USER_ADD), roleEntry.Name);

                    // Add to the list
                    // this can throw an exception
                    HandleDirectoryExceptions(
                      () =>
                        {
                          roleEntry.AddToMembers(user.Path);
                          this.resolver.Root.CommitChanges();
                        },
                      roleEntry.Name,
                      SR.GetString(SR.ADD_USERS_TO_ROLE_FATAL, roleEntry.Name));

                    // Dispose all unuseless member of, cos it's changed
                    this.resolver.Source.RemoveMemberOf(checkProp);
                  }

                  // Dispose all unuseless from this role, cos it's changed
                  this.resolver.Source.RemoveRole(roleSam);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Adds a new role to the data source for the configured applicationName.
    /// </summary>
    /// <param name="roleName">The name of the role to create.</param>
    public override void CreateRole(string roleName)
    {
      if (!this.isInitialized)
      {
        return;
      }

      // The check runs only after the initialization check, so an uninitialized provider ignores
      // even a blank name.
      Assert.IsNotNullOrEmpty(roleName, SR.GetString(SR.BLANK_NAME));

      HandleDirectoryExceptions(
        () => this.CreateRoleInternal(roleName),
        roleName,
        SR.GetString(SR.ROLE_CREATE_FAILED));
    }

    /// <summary>
    /// Removes an existing role from the data source for the configured applicationName.
    /// </summary>
    /// <param name="roleName">The name of the role to delete.</param>
    /// <param name="throwOnPopulatedRole">If true, throw a ProviderException if the role being deleted contains users; if false, ignore the role populate check.</param>
    /// <returns>True if the role was successfully deleted; otherwise, false.</returns>
    public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
    {
      if (!this.isInitialized)
      {
        return false;
      }

      try
      {
        var searchFilter = "(&(objectCategory=group)({0}={1}))".FormatWith(ObjectAttribute.SAMAccountName, EscapeHelper.EscapeCharacters(roleName));
        ISearchResult results;

        using (var searcher = this.resolver.GetAdSearcher())
        {
          results = searcher.FindOne(this.resolver.Root, searchFilter);
        }

        if (results != null)
        {
          // The directory object is deleted only after this check, so a role that still has
          // members is left untouched when throwOnPopulatedRole is true.
          if (throwOnPopulatedRole && this.GetUsersInRole(roleName).Length > 0)
          {
            throw new ProviderException(SR.GetString(SR.ROLE_IS_NOT_EMPTY, roleName));
          }

          // The SID is read before the entry is removed, so the cache entry can still be keyed
          // after the object is gone.
          var objSid = DataHelper.GetPropertyValue(results, ObjectAttribute.ObjectSID);

          ConditionLog.Debug(SR.GetString(SR.DELETE_ROLE_START), roleName);

          using (var roleEntry = results.GetDirectoryEntry())
          using (var parent = roleEntry.Parent)
          {
            parent.Children.Remove(roleEntry);
          }

          // Both the membership cache and the role cache are cleared, so neither keeps returning
          // the deleted role.
          this.resolver.Source.RemoveRole(roleName);

          var roleId = new SecurityIdentifier((byte[])objSid, 0);
          this.cache.Remove(roleId);

          ConditionLog.Debug(SR.GetString(SR.ROLE_DELETED), this);

          return true;
        }

        ConditionLog.Debug(SR.GetString(SR.ROLE_NOT_DELETED), roleName);
      }
      catch (ProviderException pex)
      {
        // A ProviderException is logged and rethrown to the caller. Any other error is logged, and
        // the method returns false.
        Log.Warn(SR.GetString(SR.ROLE_DELETE_FATAL), pex, this);
        throw;
      }
      catch (Exception e)
      {
        Log.Fatal(SR.GetString(SR.ROLE_DELETE_FATAL), e, this);
      }

      return false;
    }

    /// <summary>
    /// Removes the specified user names from the specified roles for the configured applicationName.
    /// </summary>
    /// <param name="usernames">A string array of user names to be removed from the specified roles.</param>
    /// <param name="roleNames">A string array of role names to remove the specified user names from.</param>
    public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
    {
      if (!this.isInitialized)
      {
        return;
      }

      // Both should be clear and initialized
      var users = new List<string>(usernames);
      var roles = new List<string>(roleNames);

      // With isRemove set to true, CheckCrossOperation throws when any user is outside any of the
      // roles, and it returns an empty listDone.
      CheckCrossOperation(users, roles, out List<string> listDone, true);

      // If no users or no roles
      if (roles.Count < 1 || users.Count < 1)
      {
        throw new ProviderException(SR.GetString(SR.ROLE_OR_USERS_NOT_FOUND));
      }

      // Find all directory entries for each role
      var groupFilter = GetEntityListFilter("group", roles.ToArray(), ObjectAttribute.SAMAccountName);
      using (var searcherRole = this.resolver.GetAdSearcher())
      {
        using (var roleEntries = searcherRole.FindAll(this.resolver.Root, groupFilter))
        {
          // The count is checked again after the search, because a role can disappear between the
          // existence check and this query.
          if (roleEntries.Count() < 1)
          {
            throw new ProviderException(SR.GetString(SR.ROLE_OR_USERS_NOT_FOUND));
          }

          ConditionLog.Debug(SR.GetString(SR.REMOVE_USERS_FROM_ROLE_START), roleEntries.Count);

          // Find all directory entries for each account
          // If no accounts - return
          var usersFilter = GetEntityListFilter("user", users.ToArray(), this.resolver.AttributeMapRoleName);

          using (var searcher = this.resolver.GetAdSearcher())
          {
            using (var accounts = searcher.FindAll(this.resolver.Root, usersFilter))
            {
              if (accounts.Count() < 1)
              {
                throw new ProviderException(SR.GetString(SR.ROLE_OR_USERS_NOT_FOUND));
              }

              // For each role which was found
              // for each account which was found
              foreach (var role in roleEntries)
              {
                using (var roleEntry = role.GetDirectoryEntry())
                {
                  ConditionLog.Debug(SR.GetString(SR.REMOVE_USERS_FROM_ROLE_FOUND), roleEntry.Name, accounts.Count);
                  var roleSam = DataHelper.GetString(role, ObjectAttribute.SAMAccountName);

                  foreach (var user in accounts)
                  {
                    var checkProp = DataHelper.GetString(user, this.resolver.AttributeMapRoleName);
                    var checkFor = string.Join(string.Empty, roleSam, checkProp);

                    // If "already deleted" - go on
                    if (listDone.Contains(checkFor))
                    {
                      continue;
                    }

                    ConditionLog.Debug(SR.GetString(SR.REMOVE_USER_FROM_ROLE_START), roleEntry.Name);

                    HandleDirectoryExceptions(
                      () =>
                        {
                          roleEntry.RemoveFromMembers(user.Path);
                          this.resolver.Root.CommitChanges();
                        },
                      roleEntry.Name,
                      SR.GetString(SR.REMOVE_USERS_FROM_ROLE_FATAL, roleEntry.Name));

                    // Dispose all unuseless member of, cos it's changed
                    this.resolver.Source.RemoveMemberOf(checkProp);
                  }

                  // Dispose all unuseless from this role, cos it's changed
                  this.resolver.Source.RemoveRole(roleSam);
                }
              }
            }
          }
        }
      }
    }

    #endregion Public methods

    #region Private Methods

    /// <summary>
    /// Creates the role internal.
    /// </summary>
    /// <param name="roleName">Name of the role.</param>
    private void CreateRoleInternal(string roleName)
    {
      ConditionLog.Debug(SR.GetString(SR.CREATE_ROLE_START), roleName);

      var roleFilter = "{0}={1}".FormatWith(ObjectAttribute.CommonName, EscapeHelper.EscapeCharacters(roleName));
      // The group is created under the resolver root, with the escaped common name as its relative
      // name.
      IDirectoryEntry role = this.resolver.Root.CreateGroup(roleFilter, roleName);

      // The initializeAdRoleEntry pipeline runs before the SID is read, so any properties it sets
      // are on the entry first.
      this.SetCustomProperties(role);

      // The new group's objectSid becomes its cache key. This expects the directory to have
      // assigned a SID by the time CreateGroup returns.
      var roleObjectSID = new SecurityIdentifier((byte[])role.GetPropertyValue(ObjectAttribute.ObjectSID), 0);
      this.cache.SetObject(roleObjectSID, roleName);

      ConditionLog.Debug(SR.GetString(SR.ROLE_CREATED), this);
    }

    /// <summary>
    /// Sets the role custom properties as they are defined in the configuration.
    /// </summary>
    /// <param name="role">The role to update.</param>
    private void SetCustomProperties(IDirectoryEntry role)
    {
      if (role != null && role.InnerObject is DirectoryEntry)
      {
        InitializeAdEntryArgs args = new InitializeAdEntryArgs((DirectoryEntry)role.InnerObject, (DirectoryEntry)this.resolver.Root.InnerObject);
        CorePipeline.Run("initializeAdRoleEntry", args);
      }
    }

    // Static

    /// <summary>
    /// Generates entity list filter
    /// </summary>
    /// <param name="category">Category of the entity</param>
    /// <param name="entityNames">Entities</param>
    /// <param name="filterParameter">Search By</param>
    /// <returns>Search string</returns>
    private static string GetEntityListFilter(string category, string[] entityNames, string filterParameter)
    {
      StringBuilder entityFilter = new StringBuilder();
      int counter = 0;
      foreach (string entityName in entityNames)
      {
        entityFilter.AppendFormat("({0}={1})", filterParameter, EscapeHelper.EscapeCharacters(entityName));
        ++counter;
      }

      // Two or more terms are wrapped in an OR, while a single term is appended directly. For
      // example, roles a and b give
      // (&(objectCategory=group)(|(sAMAccountName=a)(sAMAccountName=b))). An empty array gives no
      // name term at all.
      if (counter > 1)
      {
        return string.Format(
          "(&(objectCategory={0})(|{1}))",
          category,
          entityFilter);
      }

      return string.Format(
          "(&(objectCategory={0}){1})",
          category,
          entityFilter);
    }

    /// <summary>
    /// Checks the cross operations on exactness
    /// </summary>
    /// <param name="usernames">The list of users</param>
    /// <param name="roleNames">The list of roles</param>
    /// <param name="listDone">The list of existed</param>
    /// <param name="isRemove">Indicates removal operation</param>
    /// <exception cref="ProviderException">Exception!</exception>
    private void CheckCrossOperation(List<string> usernames, List<string> roleNames, out List<string> listDone, bool isRemove)
    {
      // The usernames list is changed in place, and callers rely on the users removed from it.
      listDone = new List<string>();

      // Before check, need to check if blanks
      foreach (string roleName in roleNames.ToArray())
      {
        if (string.IsNullOrEmpty(roleName))
        {
          throw new ProviderException(SR.GetString(SR.ROLE_CANT_BE_BLANK));
        }

        if (!this.RoleExists(roleName))
        {
          throw new ProviderException(SR.GetString(SR.ROLE_NOT_EXIST, roleName));
        }
      }

      // If at least one Role exist
      // Remove domain part
      for (var i = 0; i < usernames.Count; i++) usernames[i] = DNParser.TrimDomain(usernames[i]);

      // Before check, need to check if blanks
      // and if user does exist
      // If not - remove
      foreach (var sAMAccountName in usernames.ToArray())
      {
        if (string.IsNullOrEmpty(sAMAccountName))
        {
          throw new ProviderException(SR.GetString(SR.USER_CANT_BE_BLANK));
        }

        // A user is looked up by the resolver's AttributeMapRoleName attribute, the same attribute
        // used later in the member filter and in the listDone keys.
        using (var searcher = this.resolver.GetAdSearcher())
        {
          if (!searcher.IsUserExists(this.resolver.Root, sAMAccountName, this.resolver.AttributeMapRoleName))
          {
            throw new ProviderException(SR.GetString(SR.USER_NOT_FOUND, sAMAccountName));
          }
        }

        // for remove operations, all USERS should exist in all ROLES
        var done = true;

        // If this is a remove operation, check if user does belong to all roles
        // if not, it should be removed from a list or should be canceled
        foreach (var roleName in roleNames)
        {
          var result = this.IsUserInRole(sAMAccountName, roleName);

          if (isRemove && !result)
          {
            throw new ProviderException(SR.GetString(SR.USER_NOT_IN_ROLE_FRENDLY, sAMAccountName, roleName));
          }

          // For a remove operation no pair is recorded, so done becomes false and every user stays
          // in the list.
          result = isRemove ? false : result;
          if (result)
          {
            // The role name and the user name are joined with no separator. For example, role
            // "Editors" and user "bob" give "Editorsbob".
            listDone.Add(string.Join(string.Empty, roleName, sAMAccountName));
            ConditionLog.Debug(SR.GetString(SR.USER_NOT_IN_ROLE), sAMAccountName, roleName);
          }
          else
          {
            done = false;
          }
        }

        // The user is dropped only when already in every role. A user who is missing from even one
        // role stays, and the pairs in listDone prevent duplicate adds.
        if (done)
        {
          usernames.Remove(sAMAccountName);
        }
      }
    }

    /// <summary>
    /// Gets the roles.
    /// </summary>
    /// <returns>An array of roles.</returns>
    private string[] GetRoles()
    {
      var list = new List<string>();

      // The order follows the cache's key order, not the directory's order.
      foreach (var item in cache.InnerCache.GetCacheKeys())
      {
        list.Add(cache.GetObject(item));
      }

      return list.ToArray();
    }

    /// <summary>
    /// Handles the directory <exceptions/>.
    /// </summary>
    /// <param name="action">The action to perform inside a try...catch block.</param>
    /// <param name="name">The name of the role to which memeber will be added or removed.</param>
    /// <param name="fatalMessage">The fatal message.</param>
    /// <exception cref="ProviderException">Exception!</exception>
    private void HandleDirectoryExceptions(Action action, string name, string fatalMessage)
    {
      try
      {
        // Only some failures are rethrown. Unknown COM errors, wrapped COM errors other than
        // access denied, and any other exception are logged, and the method then returns normally.
        action.Invoke();
      }
      catch (ProviderException pex)
      {
        Log.Fatal("AD Role Provider:", pex, this);
        throw;
      }
      catch (UnauthorizedAccessException ex)
      {
        Log.Error(fatalMessage, ex, this);
        throw;
      }
      catch (DirectoryServicesCOMException ex)
      {
        // The error code is cast to uint so that it can be compared with the unsigned hexadecimal
        // constants.
        switch ((uint)ex.ErrorCode)
        {
          // Already exists
          case 0x80071392:
            string mex = SR.GetString(SR.ROLE_ALREADY_EXIST, name);
            Log.Error(mex, this);
            throw new ProviderException(mex, ex);

          // Name violation
          case 0x80072037:
            Log.Error(ex.Message, this);
            throw new ProviderException(SR.GetString(SR.THERE_IS_A_NAMIG_VIOLATION), ex);
          default:
            {
              Log.Error("Unknown COM exception: ", ex, this);
            }

            break;
        }
      }
      catch (TargetInvocationException tie)
      {
        // Membership changes made through AddToMembers and RemoveFromMembers fail wrapped in
        // TargetInvocationException, so the inner exception is inspected here.
        if (tie.InnerException is DirectoryServicesCOMException)
        {
          var ex = (DirectoryServicesCOMException)tie.InnerException;

          switch ((uint)ex.ErrorCode)
          {
            // Already member of, violation
            case 0x80072035:
              Log.Error(SR.GetString(SR.USER_CENT_BE_ROMOVED_FROM_ROLE, name), ex, this);
              break;

            default:
              {
                Log.Error(SR.GetString(SR.COM_EXCEPTION), ex, this);
              }

              break;
          }
        }
        else if (tie.InnerException is UnauthorizedAccessException)
        {
          Log.Error(fatalMessage, tie.InnerException, this);
          // Access denied inside a wrapped call is turned into a ProviderException, whereas a
          // direct UnauthorizedAccessException is rethrown as it is.
          throw new ProviderException(SR.GetString(SR.ACCESS_DENIED), tie.InnerException);
        }
        else
        {
          Log.Error(SR.GetString(SR.UNKNOWN_ERROR), tie, this);
        }
      }
      catch (Exception ex)
      {
        Log.Fatal(fatalMessage, ex, this);
      }
    }

    #endregion Private Methods
  }
}
