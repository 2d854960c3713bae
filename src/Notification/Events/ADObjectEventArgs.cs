/*
 * Event data for a changed directory object. It carries the account name and the full
 * organizational-unit path, and from an ADResultEntry it also takes the group type and the raw
 * object SID. ObjectCategoryAddedEventArgs adds only constructors, and it is also the base of the
 * modified event.
 */
using LightLDAP.Configurations;
using LightLDAP.Data;
using Sitecore.Diagnostics;
using System;

namespace LightLDAP.Notification.Events
{

    public abstract class ADObjectEventArgs : EventArgs
    {
        [Obsolete]
        protected ADObjectEventArgs(string userName, string fullOUEntryPath)
        {
            Assert.ArgumentNotNullOrEmpty(userName, "userName");
            Assert.ArgumentNotNullOrEmpty(fullOUEntryPath, "fullOUEntryPath");

            this.UserName = userName;
            this.FullOUEntryPath = fullOUEntryPath;
        }

        protected ADObjectEventArgs(string userName, ADResultEntry entry) : this(userName, entry.FullOUPath)
        {
            Assert.ArgumentNotNull(entry, "entry");

            // groupType is read without being required, so it is null for objects that have no
            // group type.
            this.GroupType = entry[ObjectAttribute.GroupType];
            // The first objectSid value is read as a byte array. The entry must carry that
            // attribute, which the notification search always requests.
            this.ObjectSID = entry.Attributes[ObjectAttribute.ObjectSID].GetValues(typeof(byte[]))[0];
        }

        public string UserName { get; private set; }

        public string FullOUEntryPath { get; set; }

        public string GroupType { get; private set; }

        public object ObjectSID { get; private set; }

    }

    public class ObjectCategoryAddedEventArgs : ADObjectEventArgs
    {
        /// <summary>Initializes a new instance of the <see cref="T:ObjectCategoryAddedEventArgs" /> class.</summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="fullOUEntryPath">The full entry path.</param>
        [Obsolete]
        public ObjectCategoryAddedEventArgs(string userName, string fullOUEntryPath) : base(userName, fullOUEntryPath)
        {
        }

        public ObjectCategoryAddedEventArgs(string userName, ADResultEntry entry) : base(userName, entry)
        {
        }
    }
}
