/*
 * Event data for a modified object. It has the same fields as the added event plus the
 * ADResultEntry itself, so handlers can read any returned attribute.
 */
using LightLDAP.Data;
using Sitecore.Diagnostics;

namespace LightLDAP.Notification.Events
{

    public class ObjectCategoryModifiedEventArgs : ObjectCategoryAddedEventArgs
    {
        public ObjectCategoryModifiedEventArgs(string name, ADResultEntry entry) : base(name, entry)
        {
            Assert.ArgumentNotNull(entry, "entry");

            Entry = entry;
        }

        public ADResultEntry Entry { get; private set; }
    }
}
