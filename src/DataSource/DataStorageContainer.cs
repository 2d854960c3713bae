/*
 * Keeps one PartialDataSource per server, domain part and user. It is created on first request and
 * then shared through a static hashtable. Each PartialDataSource owns three caches: user objects,
 * the roles each name belongs to, and each role's members. It offers read, store and eviction
 * methods over them. Reads give null when a cache is disabled, and callers then query the
 * directory and store what they find. When notification is on and a provider is found, a deleted
 * or modified object evicts every key containing its user name from all three caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Web.Security;

using Sitecore;
using Sitecore.Diagnostics;

using LightLDAP.Caching;
using LightLDAP.Data;
using LightLDAP.Notification;
using LightLDAP.Notification.Events;
using LightLDAP.Utility;

namespace LightLDAP.DataSource
{
    public class DataStorageContainer
    {
        #region Static fields
        private readonly static object lockObject = new object();
        private readonly static Hashtable storages = new Hashtable();
        #endregion

        #region Static methods
        public static PartialDataSource GetPartialSource(string path, string user, string password, string attributeMapName, bool useNotification)
        {
            Assert.ArgumentNotNullOrEmpty(path, "path");

            // The key joins the lowercased server, the domain part as returned, and the lowercased
            // user, with a null user counted as empty. Password and attribute map name are left
            // out, so a call that differs only in those gets the existing instance.
            var key = LDAPPathUtil.GetServer(path).ToLower()
                    + LDAPPathUtil.GetDC(path)
                    + (user ?? string.Empty).ToLower();
            // The unlocked check serves the common hit. The second check inside the lock ensures
            // that two threads missing together create only one instance.
            if (storages.Contains(key))
                return (PartialDataSource)storages[key];
            lock (lockObject)
            {
                if (storages.Contains(key))
                    return (PartialDataSource)storages[key];
                var result = new PartialDataSource(path, user, password, attributeMapName, useNotification);
                storages.Add(key, result);
                return result;
            }
        }
        #endregion // Static methods
    }
    public class PartialDataSource
    {
        #region Fields
        private readonly MemberOfCache memberOfCache;
        private readonly MembersCache membersCache;
        private readonly DirectoryNotificationProvider notificationProvider;
        private readonly UserCache userCache;
        #endregion // Fields

        #region Constructors
        /// <summary>
        /// Internal, so instances come from GetPartialSource and are shared by key.
        /// </summary>
        internal PartialDataSource(string path, string user, string password, string attributeMapName, bool useNotification)
        {
            UseNotification = useNotification;

            // All three caches get the same base name from GetUniqueKey. Their own prefixes
            // ("user", "memberOf", "members") keep the cache names distinct.
            userCache = new UserCache(LDAPPathUtil.GetUniqueKey(path, user, true), Configurations.Settings.UserCacheSize);
            memberOfCache = new MemberOfCache(LDAPPathUtil.GetUniqueKey(path, user, true), Configurations.Settings.MemberOfCacheSize);
            membersCache = new MembersCache(LDAPPathUtil.GetUniqueKey(path, user, true), Configurations.Settings.MembersCacheSize);

            if (useNotification)
            {
                // The provider can be null. Then no handlers are attached and FullOUPath stays
                // null.
                notificationProvider = DirectoryNotificationManager.GetProvider(path, user, password, attributeMapName);
                if (notificationProvider != null)
                {
                    notificationProvider.ObjectCategoryAdded += OnObjectCategoryAdded;
                    notificationProvider.ObjectCategoryDeleted += OnObjectCategoryDeleted;
                    notificationProvider.ObjectCategoryModified += OnObjectCategoryModified;
                    FullOUPath = LDAPPathUtil.GetFullOUName(path).ToLower();
                }
            }
        }
        #endregion // Constructors

        #region Public methods
        public IEnumerable<string> GetMembers(string role)
        {
            Assert.ArgumentNotNullOrEmpty(role, "role");
            return membersCache.GetMembers(role);
        }
        public IEnumerable<string> GetParentsRoles(string key)
        {
            Assert.ArgumentNotNullOrEmpty(key, "key");
            return memberOfCache.GetParentRoles(key);
        }
        /// <summary>
        /// A cached UserDefinition is converted to SitecoreADMembershipUser by the cast. Null means
        /// the cache gave nothing back.
        /// </summary>
        public MembershipUser GetUser(string name)
        {
            var user = userCache.GetObject(name);
            if (user != null)
                return (SitecoreADMembershipUser)user;
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Returns true or false only when a role list is cached for the name. Null means the
        /// answer is unknown and the directory has to be asked. The match is exact and
        /// case-sensitive, so "Editors" doesn't match "editors".
        /// </summary>
        public bool? IsInRole(string name, string role)
        {
            Assert.ArgumentNotNullOrEmpty(role, "role");
            var roles = memberOfCache.GetParentRoles(name);
            if (roles != null)
                return roles.FirstOrDefault(s => s == role) != null;
            else
                return null;
        }

        /// <summary>
        /// RemoveKeysContaining removes every key that contains name, so removing "bob" also evicts
        /// a key such as "bobby".
        /// </summary>
        public void RemoveMemberOf(string name)
        {
            memberOfCache.RemoveKeysContaining(name);
        }
        public void ClearMemberOf()
        {
            memberOfCache.Clear();
        }
        public void ClearMembers()
        {
            membersCache.Clear();
        }
        public void RemoveRole(string name)
        {
            membersCache.RemoveKeysContaining(name);
        }
        /// <summary>
        /// Drops the user and memberOf entries for the name, but leaves the role member lists
        /// alone.
        /// </summary>
        public void RemoveUser(string name)
        {
            userCache.RemoveKeysContaining(name);
            memberOfCache.RemoveKeysContaining(name);
        }
        /// <summary>
        /// The sequence is wrapped in a new UniqueList, which keeps any duplicates already in it.
        /// </summary>
        public void SetMembers(string role, IEnumerable<string> members)
        {
            membersCache.SetMembers(role, new UniqueList(members));
        }
        public void SetParentsRoles(string key, IEnumerable<string> roles)
        {
            memberOfCache.SetParentRoles(key, new UniqueList(roles));
        }
        public void UpdateUser(string name, MembershipUser user)
        {
            userCache.SetObject(name, (UserDefinition)user);
        }
        #endregion // Public methods

        #region Event handlers
        private void OnObjectCategoryAdded(object sender, ObjectCategoryAddedEventArgs e)
        {

        }
        /// <summary>
        /// Deletion and modification are handled the same way: every key containing the user name
        /// is evicted from all three caches. For the members cache, that only hits role keys that
        /// contain the name.
        /// </summary>
        private void OnObjectCategoryDeleted(object sender, ObjectCategoryDeletedEventArgs e)
        {
            userCache.RemoveKeysContaining(e.UserName);
            memberOfCache.RemoveKeysContaining(e.UserName);
            membersCache.RemoveKeysContaining(e.UserName);
        }
        private void OnObjectCategoryModified(object sender, ObjectCategoryModifiedEventArgs e)
        {
            userCache.RemoveKeysContaining(e.UserName);
            memberOfCache.RemoveKeysContaining(e.UserName);
            membersCache.RemoveKeysContaining(e.UserName);
        }
        #endregion // Event handlers

        #region Properties
        public string FullOUPath { get; private set; }
        public bool UseNotification { get; set; }
        internal DirectoryNotificationProvider NotificationProvider
        {
            get { return notificationProvider; }
        }
        #endregion // Properties
    }
}
