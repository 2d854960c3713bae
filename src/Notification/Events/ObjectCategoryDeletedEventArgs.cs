/*
 * Event data for a deleted directory object. It adds the lastKnownParent value, which the
 * constructor asserts is present and non-empty.
 */
using LightLDAP.Data;
using Sitecore.Diagnostics;

namespace LightLDAP.Notification.Events
{

    public class ObjectCategoryDeletedEventArgs : ADObjectEventArgs
    {

        public ObjectCategoryDeletedEventArgs(string name, ADResultEntry entry) : base(name, entry)
        {
            Assert.IsNotNullOrEmpty(entry.LastKnowParent, "lastKnownParent");

            LastKnownParent = entry.LastKnowParent;
        }

        public string LastKnownParent { get; private set; }

    }
}
