/*
 * Answers role questions for a membership and role provider by searching an Active Directory tree.
 * Initialize must run before anything else: it sets the connection string, the bound Root entry,
 * the attribute that names users, and the partial data Source used as a cache. The public lookups
 * first ask Source. On a miss they run LDAP searches, each through a new searcher from
 * GetAdSearcher that carries the custom filter. GetRoleMembers and GetRolesForUser then write
 * their results back to Source; IsUserInRole does not. A user belongs to a group either through
 * memberOf or through a primaryGroupID equal to the group's primaryGroupToken, and nested groups
 * are walked recursively.
 */
namespace LightLDAP
{
    using System;
    using System.Collections.Generic;
    using System.Configuration.Provider;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Web.Security;

    using Diagnostic;
    using ActiveDirectory;
    using Helpers;
    using Resources;
    using Configurations;
    using Utility;
    using Filtering;
    using DirectoryEntry = ActiveDirectory.DirectoryEntry;


    using System.DirectoryServices;
    using System.Collections.Specialized;

    using DataSource;
    using global::Sitecore.Diagnostics;
    using global::Sitecore;
    using global::Sitecore.StringExtensions;

    public class MembershipResolver : IAdProvider
    {
        /// <summary>
        /// Built in Initialize from the customFilter setting and null before that. Every searcher
        /// from the parameterless GetAdSearcher receives it.
        /// </summary>
        private FilterProvider customFilterProvider;

        /// <summary>
        /// Instances are only created within the assembly or by subclasses, and none of the members
        /// work until Initialize has set Root and Source.
        /// </summary>
        protected internal MembershipResolver()
        {
        }

        public string ConnectionString { get; private set; }

        /// <summary>
        /// The attribute matched against a username in user filters and read back as each member's
        /// name. It comes from attributeMapUsername and defaults to sAMAccountName.
        /// </summary>
        public string AttributeMapRoleName { get; internal set; }

        public IDirectoryEntry Root { get; internal set; }

        public PartialDataSource Source { get; internal set; }

        /// <summary>
        /// Every search in this class goes through this overload, so every query gets the custom
        /// filter provider.
        /// </summary>
        public virtual IDirectorySearcher GetAdSearcher()
        {
            return this.GetAdSearcher(true);
        }

        public virtual IDirectorySearcher GetAdSearcher(bool applyFilterProvider)
        {
            // A fresh searcher on each call. Callers wrap it in a using block, so each searcher
            // lives for a single query.
            var searcher = new DefaultSearcher();
            if (applyFilterProvider)
            {
                searcher.FilterProvider = this.customFilterProvider;
            }

            return searcher;
        }

        /// <summary>
        /// Probes the path with these credentials before building the wrapper entry. If the probe
        /// returns false, a bare Exception with no message is thrown, which is how Initialize fails
        /// when the directory cannot be reached.
        /// </summary>
        public virtual IDirectoryEntry GetDirectoryEntry(
          string connectionString,
          string user,
          string password,
          AuthenticationTypes types)
        {
            if (this.DirectoryEntryExists(connectionString, user, password, types))
            {
                return new DirectoryEntry(connectionString, user, password, types);
            }

            throw new Exception();
        }

        private bool DirectoryEntryExists(string path, string username, string password, AuthenticationTypes types)
        {
            // A raw System.DirectoryServices entry is used only for the probe and is disposed
            // before returning.
            using (System.DirectoryServices.DirectoryEntry directoryEntry = new System.DirectoryServices.DirectoryEntry(path, username, password, types))
            {
                try
                {
                    // Reading NativeObject forces the actual bind, so bad credentials or an
                    // unreachable server surface here as a COMException.
                    return directoryEntry.NativeObject != null;
                }
                catch (COMException ex)
                {
                    Log.Error("Active Directory existing checking exception: " + ex, this);
                    // Every COMException is logged. Three specific error codes turn into a false
                    // result; any other code is rethrown with its stack intact.
                    if (ex.ErrorCode != -2147016656 && ex.ErrorCode != -2147024893 && ex.ErrorCode != -2147022676)
                    {
                        throw;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the role members.
        /// </summary>
        /// <param name="roleName">Name of the role.</param>
        /// <returns></returns>
        public IEnumerable<string> GetRoleMembers(string roleName)
        {
            // A null from the cache means a miss, while an empty cached list counts as a hit. On a
            // miss only direct members are read, and a missing role throws ProviderException
            // before anything is cached.
            IEnumerable<string> cache = this.Source.GetMembers(roleName);
            if (cache != null)
            {
                return cache;
            }

            cache = this.GetRoleMembers(roleName, "*", false, true);
            this.Source.SetMembers(roleName, cache);
            return cache;
        }


        /// <summary>
        /// Gets the role members.
        /// </summary>
        /// <param name="roleName">Name of the role.</param>
        /// <param name="userPattern">The user pattern.</param>
        /// <returns></returns>
        public IEnumerable<string> GetRoleMembers(string roleName, string userPattern)
        {
            // The cache is keyed by role name alone, so only the "*" pattern, meaning all members,
            // may be read from it or stored in it. Any other pattern always queries the directory.
            if (userPattern == "*")
            {
                IEnumerable<string> cache = this.Source.GetMembers(roleName);
                if (cache != null)
                {
                    return cache;
                }
            }

            IEnumerable<string> result = this.GetRoleMembers(roleName, userPattern, false, true);
            if (userPattern == "*")
            {
                this.Source.SetMembers(roleName, result);
            }

            return result;
        }

        /// <summary>
        /// Selects the roles for user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns></returns>
        public IEnumerable<string> GetRolesForUser(string username)
        {
            IEnumerable<string> userRoles = this.Source.GetParentsRoles(username);
            if (userRoles != null)
            {
                // ToArray hands the caller a materialized copy of the cached sequence.
                return userRoles.ToArray();
            }

            // The primary group is resolved first because GetUserMembership appends it to the
            // memberOf results.
            string primaryGroupName = this.GetUserPrimaryGroup(username);
            bool includeIndirectMemberships = Settings.IndirectMembership;
            userRoles = this.GetUserMembership(username, primaryGroupName, includeIndirectMemberships);
            this.Source.SetParentsRoles(username, userRoles);

            return userRoles;
        }

        /// <summary>
        /// Initializes the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="config">The config.</param>
        public virtual void Initialize(string name, NameValueCollection config)
        {           
            // ConnectionString must be set before Root and Source, since both are built from it.
            // The connectionStringName key is removed from the caller's collection after it is
            // read.
            this.customFilterProvider = new FilterProvider(config["customFilter"]);

            this.ConnectionString = LDAPPathUtil.GetConnectionString(config["connectionStringName"]);
            config.Remove("connectionStringName");

            var user = config["username"];
            var password = config["password"];
            // A missing useNotification setting defaults to "1"; a value GetBool cannot parse
            // falls back to true.
            bool useNotification = MainUtil.GetBool(config["useNotification"] ?? "1", true);

            // The root is bound with secure, signed and sealed authentication. An unreachable
            // directory makes Initialize throw here.
            this.Root = this.GetDirectoryEntry(this.ConnectionString, user, password, AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
            this.AttributeMapRoleName = config["attributeMapUsername"] ?? ObjectAttribute.SAMAccountName;

            this.Source = DataStorageContainer.GetPartialSource(this.ConnectionString, user, password, this.AttributeMapRoleName, useNotification);
        }

        /// <summary>
        /// Determine whether a user is in role.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="roleName">Name of the role.</param>
        /// <returns></returns>
        public bool IsUserInRole(string username, string roleName)
        {
            return this.IsUserInRole(username, roleName, Settings.IndirectMembership);
        }

        /// <summary>
        /// Determine whether a user is in role.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="roleName">Name of the role.</param>
        /// <param name="assumeIndirectMembership">True if indirect membership</param>
        /// <param name="visited">The groups already walked, so groups nested in a cycle are walked once</param>
        /// <returns></returns>
        public bool IsUserInRole(string username, string roleName, bool assumeIndirectMembership, HashSet<string> visited = null)
        {
            // The cache is three-valued: true or false is returned directly, and null means
            // unknown. On null the directory is queried, and that answer is not stored.
            bool? isInCache = this.Source.IsInRole(username, roleName);
            if (isInCache.HasValue)
            {
                if (isInCache == true)
                {
                    return true;
                }

                return false;
            }

            // Finds the role by its escaped sAMAccountName and loads only primaryGroupToken, which
            // is needed for the primary-group test below.
            string filter = "(&(objectCategory=group)({0}={1}))".FormatWith(ObjectAttribute.SAMAccountName, EscapeHelper.EscapeCharacters(roleName));
            ISearchResult roleRow;
            using (var searcher = this.GetAdSearcher())
            {
                roleRow = searcher.FindOne(this.Root, filter, ObjectAttribute.PrimaryGroupToken);
            }

            if (roleRow == null)
            {
                ConditionLog.Debug(SR.GetString(SR.USER_IN_ROLE_NOT_FOUND), roleName);
                return false;
            }

            int gidRole = DataHelper.GetInt(roleRow, ObjectAttribute.PrimaryGroupToken);
            var groupDn = DNParser.Parse(roleRow.Path);

            // One query covers both ways of belonging. For example, with a role token of 1105, a
            // user whose primaryGroupID is 1105 matches even if its memberOf does not list the
            // role's DN.
            filter = "(&(objectCategory=person)({0}={1})(|(primaryGroupID={2})(memberOf={3})))".FormatWith(
              this.AttributeMapRoleName,
              EscapeHelper.EscapeCharacters(username),
              gidRole,
              EscapeHelper.EscapeCharacters(groupDn.ToString()));
            ISearchResult userRow;
            using (var searcher = this.GetAdSearcher())
            {
                userRow = searcher.FindOne(this.Root, filter);
            }

            if (userRow != null)
            {
                ConditionLog.Debug(SR.GetString(SR.USER_IN_ROLE_USER_NOT_FOUND), userRow, roleRow);
                return true;
            }

            if (assumeIndirectMembership)
            {
                ConditionLog.Debug(SR.GetString(SR.USER_IN_ROLE_INDIRECT));
                // The memberOf=role filter returns groups nested inside the role. Each one's DN is
                // mapped back to a sAMAccountName so the recursive call can look it up by name.
                string indirectFilter = "(&(objectCategory=group)(memberOf={0}))".FormatWith(EscapeHelper.EscapeCharacters(groupDn.ToString()));
                ISearchResultCollection parentRoles = null;
                using (var searcher = this.GetAdSearcher())
                {
                    parentRoles = searcher.SafeFindAll(this.Root, indirectFilter);
                }
                if (parentRoles != null)
                {
                    // The set is created once, at the top level, and seeded with the starting
                    // role. It compares names case-insensitively, so a nested group that leads
                    // back to any walked name is not entered again. Each recursive call still
                    // checks the cache first.
                    visited = visited ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { roleName };
                    foreach (ISearchResult parentRole in parentRoles)
                    {
                        var parentDn = DNParser.Parse(parentRole.Path);
                        string parentName;
                        using(var searcher = this.GetAdSearcher())
                        {
                            parentName = searcher.GetSAMAccountNameByDN(this.Root, parentDn.ToString());    
                        }
                        
                        // Recurses through each group that is itself a member of this one, always
                        // with indirect membership on. The first positive answer stops the walk; a
                        // nested group yielding an empty name or already walked is skipped.
                        if (!string.IsNullOrEmpty(parentName) && visited.Add(parentName) && this.IsUserInRole(username, parentName, true, visited))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Shared worker for the public GetRoleMembers overloads. throwIfRoleNotExist decides
        /// whether a missing role throws ProviderException or gives an empty list. Members are
        /// matched by primaryGroupID or memberOf in the same way as in IsUserInRole.
        /// </summary>
        private IEnumerable<string> GetRoleMembers(string roleName, string userPattern, bool includeIndirectMembers, bool throwIfRoleNotExist)
        {
            var result = new List<string>();
            string filter = "(&(objectCategory=group)({0}={1}))".FormatWith(ObjectAttribute.SAMAccountName, EscapeHelper.EscapeCharacters(roleName));
            ISearchResult roleRow;
            using (var searcher = this.GetAdSearcher())
            {
                roleRow = searcher.FindOne(this.Root, filter, ObjectAttribute.PrimaryGroupToken);
            }

            if (roleRow == null)
            {
                ConditionLog.Debug(SR.GetString(SR.GET_ROLE_MEMBERS), roleName);
                if (throwIfRoleNotExist)
                {
                    throw new ProviderException(SR.GetString(SR.ROLE_NOT_EXIST, roleName));
                }

                return result;
            }

            var roleDn = DNParser.Parse(roleRow.Path);
            int gidRole = DataHelper.GetInt(roleRow,ObjectAttribute.PrimaryGroupToken);
            // The user pattern is escaped with the false flag, unlike the other filter values, and
            // is placed where the username goes in IsUserInRole.
            filter = "(&(objectCategory=person)({0}={1})(|(primaryGroupID={2})(memberOf={3})))".FormatWith(this.AttributeMapRoleName, EscapeHelper.EscapeCharacters(userPattern, false), gidRole, EscapeHelper.EscapeCharacters(roleDn.ToString()));
            ISearchResultCollection members = null;
            using (var searcher = this.GetAdSearcher())
            {
                members = searcher.SafeFindAll(this.Root, filter);    
            }
           
            if (members != null)
            {
                ConditionLog.Debug(SR.GetString(SR.GET_ROLE_MEMBERS_CONTAINS), roleName, userPattern);
                foreach (ISearchResult member in members)
                {
                    // A member without the mapped attribute yields an empty or null name, which
                    // the final Where removes.
                    result.Add(DataHelper.GetString(member, this.AttributeMapRoleName));
                }

                if (includeIndirectMembers)
                {
                    ConditionLog.Debug(SR.GetString(SR.GET_ROLE_MEMBERS_SEARCH));
                    string nestedFilter = "(&(objectCategory=group)(memberOf={0}))".FormatWith(EscapeHelper.EscapeCharacters(roleDn.ToString()));
                    ISearchResultCollection results = null;
                    using (var searcher = this.GetAdSearcher())
                    {
                        results = searcher.SafeFindAll(this.Root, nestedFilter);    
                    }
                    
                    if (results != null)
                    {
                        foreach (ISearchResult roleRowItem in results)
                        {
                            string sAMAccountName;
                            var rowDNParser = DNParser.Parse(roleRowItem.Path);
                            using (var searcher = this.GetAdSearcher())
                            {
                                sAMAccountName = searcher.GetSAMAccountNameByDN(this.Root, rowDNParser.ToString());    
                            }
                            
                            if (!string.IsNullOrEmpty(sAMAccountName))
                            {
                                // Nested groups are read with throwIfRoleNotExist false, so a
                                // group that cannot be found adds nothing instead of aborting the
                                // whole listing.
                                result.AddRange(this.GetRoleMembers(sAMAccountName, userPattern, true, false));
                            }
                        }
                    }
                }
            }

            // Duplicates arise when a user is reached through both primaryGroupID and memberOf, or
            // through several nested groups. Distinct runs with the default case-sensitive
            // comparer.
            return result.Distinct().Where(s => !string.IsNullOrEmpty(s));
        }

        /// <summary>
        /// Walks upward from the given groups. For each group it reads memberOf, maps each DN to a
        /// sAMAccountName, and adds those parent groups. For example, if A is a member of B and B
        /// of C, starting from A returns B and C.
        /// </summary>
        private IEnumerable<string> GetUserMembership(IEnumerable<string> roleNames, HashSet<string> visited = null)
        {
            var roles = new List<string>();
            visited = visited ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string roleName in roleNames)
            {
                // A group already walked is skipped, so groups nested in a cycle end the walk.
                if (!visited.Add(roleName))
                {
                    continue;
                }

                string filter = "(&(objectCategory=group)({0}={1}))".FormatWith(ObjectAttribute.SAMAccountName, EscapeHelper.EscapeCharacters(roleName));
                ISearchResult row;
                using (var searcher = this.GetAdSearcher())
                {
                    // Only memberOf is loaded; a group with no memberOf values contributes nothing
                    // and ends its branch.
                    row = searcher.FindOne(this.Root, filter, ObjectAttribute.MemberOf);
                }
                if (row != null)
                {
                    ConditionLog.Debug(SR.GetString(SR.GET_USER_MEMBERSHIP_NESTED), roleName);
                    IEnumerable<string> sequence;
                    using (var searcher = this.GetAdSearcher())
                    {
                        // The lookups by DN run here, while the searcher in this using block is
                        // still open, and once for both AddRange calls below.
                        sequence = DataHelper.GetStrings(row, ObjectAttribute.MemberOf).Select(s => searcher.GetSAMAccountNameByDN(this.Root, s)).Distinct().Where(s => !string.IsNullOrEmpty(s)).ToList();    
                    }
                   
                    roles.AddRange(sequence);
                    // Recurses into the parents of the groups just found until a group has no
                    // memberOf or was walked already; the result is deduplicated only at the end of
                    // each level.
                    roles.AddRange(this.GetUserMembership(sequence, visited));
                }
            }

            return roles.Distinct();
        }

        /// <summary>
        /// Calculates the user membership.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="primaryGroupName">Name of the primary group.</param>
        /// <param name="includeIndirectMembership">if set to <c>true</c> [include indirect membership].</param>
        /// <returns></returns>
        private IEnumerable<string> GetUserMembership(string username, string primaryGroupName, bool includeIndirectMembership)
        {
            // The user is matched by the mapped attribute, and memberOf comes back as DN strings
            // that are mapped to group names one by one.
            string filter = "(&(objectCategory=person)({0}={1}))".FormatWith(this.AttributeMapRoleName, EscapeHelper.EscapeCharacters(username));
            var roles = new List<string>();
            IEnumerable<object> rows;
            using (var searcher = this.GetAdSearcher())
            {
                rows = searcher.FindLargeAttributeRange(this.Root, filter, ObjectAttribute.MemberOf);    
            }
            
            // When the search returns null, the result is empty, and the primary group is not
            // added even if one was found.
            if (rows != null)
            {
                ConditionLog.Debug(SR.GetString(SR.USER_MEMBEROF_FOUND), username);
                // The foreach casts each returned object to string, so a non-string value would
                // throw InvalidCastException.
                foreach (string row in rows)
                {
                    string sAMAccountName;
                    using (var searcher = this.GetAdSearcher())
                    {
                        sAMAccountName = searcher.GetSAMAccountNameByDN(this.Root, row);    
                    }
                    
                    if (!string.IsNullOrEmpty(sAMAccountName))
                    {
                        roles.Add(sAMAccountName);
                    }
                }

                // In Active Directory the primary group is not listed in memberOf, so it is
                // appended here from GetUserPrimaryGroup.
                if (!string.IsNullOrEmpty(primaryGroupName))
                {
                    ConditionLog.Debug(SR.GetString(SR.GET_USER_MEMBERSHIP_PRIMARY), primaryGroupName, username);
                    roles.Add(primaryGroupName);
                }

                if (includeIndirectMembership)
                {
                    ConditionLog.Debug(SR.GetString(SR.GET_USER_MEMBERSHIP_INDIRECT), username);
                    // The indirect walk starts from all direct groups, including the primary
                    // group, with a new visited set. Its parents are appended to the same list.
                    roles.AddRange(this.GetUserMembership(roles));
                }
            }

            // Deduplicated case-sensitively and sorted with the default string comparer before
            // being returned and cached.
            return roles.Distinct().OrderBy(s => s);
        }

        /// <summary>
        /// Gets the user primary group.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <returns></returns>
        private string GetUserPrimaryGroup(string userName)
        {
            // Stays null when the user is not found or when no group's token matches, and
            // GetUserMembership then skips the primary group.
            string primaryGroupName = null;
            string filter = "(&(objectCategory=person)({0}={1}))".FormatWith(this.AttributeMapRoleName, EscapeHelper.EscapeCharacters(userName));
            
            ISearchResult result;
            using (var searcher = this.GetAdSearcher())
            {
                result = searcher.FindOne(this.Root, filter, ObjectAttribute.PrimaryGroupID);    
            }
            
            if (result != null)
            {
                ConditionLog.Debug(SR.GetString(SR.USER_PRIMARY_GROUP_FOUND_USER), userName);
                // primaryGroupID holds only a number, so the group is found by comparing it
                // against the primaryGroupToken of each group in the user's token groups.
                int gidUser = DataHelper.GetInt(result,ObjectAttribute.PrimaryGroupID);
                IDirectoryEntry entry = result.GetDirectoryEntry();
                // tokenGroups is a constructed attribute, so it must be loaded explicitly through
                // RefreshCache before Properties can return it.
                entry.RefreshCache(new[] { ObjectAttribute.TokenGroups });
                var tokenGroup = new StringBuilder();
                tokenGroup.Append("(|");
                foreach (byte[] data in entry.Properties[ObjectAttribute.TokenGroups])
                {
                    // Each SID in the token is turned into an octet string and ORed into one
                    // filter. For three SIDs the filter is
                    // (|(objectSid=…)(objectSid=…)(objectSid=…)).
                    tokenGroup.AppendFormat("(objectSid={0})", Utility.StringUtil.BuildOctetString(data));
                }

                tokenGroup.Append(")");
                ConditionLog.Debug(SR.GetString(SR.USER_PRIMARY_GROUP_START), userName);
                ISearchResultCollection roleRowData;
                using (var searcher = this.GetAdSearcher())
                {
                    roleRowData = searcher.SafeFindAll(this.Root, tokenGroup.ToString(), new[] { ObjectAttribute.PrimaryGroupToken, ObjectAttribute.SAMAccountName });    
                }
                
                if (roleRowData != null)
                {
                    foreach (ISearchResult roleRow in roleRowData)
                    {
                        int gidRole = DataHelper.GetInt(roleRow, ObjectAttribute.PrimaryGroupToken);
                        // Example: a user with primaryGroupID 1105 takes the sAMAccountName of the
                        // group whose primaryGroupToken is 1105. The break keeps the first match.
                        if (gidUser == gidRole)
                        {
                            primaryGroupName = DataHelper.GetString(roleRow, ObjectAttribute.SAMAccountName);
                            ConditionLog.Debug(SR.GetString(SR.USER_PRIMARY_GROUP_FOUND), primaryGroupName, userName);
                            break;
                        }
                    }
                }
            }

            return primaryGroupName;
        }
    }
}
