/*
 * Wraps one System.DirectoryServices.DirectoryEntry behind IDirectoryEntry, built either around an
 * existing entry or opened from a path and credentials. Group and membership operations go through
 * ADSI Invoke calls, and every mutating method commits at once, so each call is its own write to
 * the directory. Children, Parent and Properties build a new wrapper on every read. InnerObject
 * hands out the raw entry, which the other wrappers cast back to reach the native object.
 */
using System;
using System.DirectoryServices;

using Sitecore.Diagnostics;

using LightLDAP.Configurations;

namespace LightLDAP.ActiveDirectory
{
    public class DirectoryEntry : IDirectoryEntry
    {
        #region Fields
        private readonly System.DirectoryServices.DirectoryEntry entry;
        #endregion // Fields

        #region Constructors
        /// <summary>
        /// Internal so that only this assembly wraps existing native entries, such as a search
        /// root, a parent or a newly created group.
        /// </summary>
        internal DirectoryEntry(System.DirectoryServices.DirectoryEntry entry)
        {
            this.entry = entry;
        }
        public DirectoryEntry(string connectionString, string name, string password, AuthenticationTypes types)
        {
            entry = new System.DirectoryServices.DirectoryEntry(connectionString, name, password, types);
        }
        #endregion // Constructors

        #region Public methods
        public void RefreshCache(string[] strings)
        {
            entry.RefreshCache(strings);
        }
        public void RemoveGroup(string filter)
        {
            // ADSI Delete removes this container's child of class "group" whose relative name is
            // filter, and the commit follows immediately.
            entry.Invoke("Delete", new object[] { "group", filter });
            entry.CommitChanges();
        }

        public IDirectoryEntry CreateGroup(string filter, string groupName)
        {
            // An empty or null name fails here, before any directory call is made.
            Assert.ArgumentNotNullOrEmpty(groupName, "groupName");
            // ADSI Create adds the group under this container. Its sAMAccountName is set before
            // the first commit writes the new object, and then this container is committed too.
            var newgroup = (System.DirectoryServices.DirectoryEntry)entry.Invoke("Create", new object[] { "group", filter });
            newgroup.InvokeSet(ObjectAttribute.SAMAccountName, new object[] { groupName });
            newgroup.CommitChanges();
            this.CommitChanges();
            return new DirectoryEntry(newgroup);
        }
        public void AddToMembers(string userPath)
        {
            // The ADSI group Add and Remove methods take the member's ADsPath, so this entry has
            // to be a group.
            entry.Invoke("Add", new object[] { userPath });
            entry.CommitChanges();
        }
        public void RemoveFromMembers(string userPath)
        {
            entry.Invoke("Remove", new object[] { userPath });
            entry.CommitChanges();
        }

        #region Property methods
        public object GetPropertyValue(string propertyName)
        {
            return entry.InvokeGet(propertyName);
        }
        public void SetPropertyValue(string propertyName, object[] propertyValue)
        {
            // InvokeSet goes through the ADSI property setter rather than the Properties
            // collection, and the change is committed straight away.
            entry.InvokeSet(propertyName, propertyValue);
            entry.CommitChanges();
        }
        public void SetPropertyMultilineValue(string propertyName, object[] propertyValue)
        {
            // Clearing and then adding replaces every value of a multi-valued attribute in one
            // commit. For example, ["a","b"] replaces whatever values were there before.
            entry.Properties[propertyName].Clear();
            entry.Properties[propertyName].AddRange(propertyValue);
            entry.CommitChanges();
        }
        #endregion // Property methods

        public void CommitChanges()
        {
            entry.CommitChanges();
        }
        #region IDisposable Members
        public void Dispose()
        {
            entry.Dispose();
        }
        #endregion
        #region ICloseable Members
        public void Close()
        {
            entry.Close();
        }
        #endregion
        #endregion // Public methods

        #region Properties
        public IDirectoryEntries Children
        {
            get
            {
                return new DirectoryEntries(entry.Children);
            }
        }
        public IDirectoryEntry Parent
        {
            get
            {
                return new DirectoryEntry(entry.Parent);
            }
        }
        public object InnerObject
        {
            get
            {
                // Other wrappers cast this back to System.DirectoryServices.DirectoryEntry, so it
                // has to stay the native object.
                return entry;
            }
        }
        public IPropertyCollection Properties
        {
            get
            {
                return new PropertyCollection(entry.Properties);
            }
        }
        public string Name
        {
            get
            {
                return entry.Name;
            }
        }
        #endregion // Properties
    }
}
