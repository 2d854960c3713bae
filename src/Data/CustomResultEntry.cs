/*
 * Base class that stores the SearchResultEntry passed to its constructor, which must not be null.
 * It exposes that entry's distinguished name, its attributes and the entry itself to subclasses
 * such as ADResultEntry.
 */
using Sitecore.Diagnostics;
using System.DirectoryServices.Protocols;

namespace LightLDAP.Data
{

    public abstract class CustomResultEntry
    {
        private SearchResultEntry entry;

        protected CustomResultEntry(SearchResultEntry entry)
        {
            Assert.ArgumentNotNull(entry, "entry");

            this.entry = entry;
        }

        public string DistinguishedName => this.entry.DistinguishedName;

        public SearchResultAttributeCollection Attributes => this.entry.Attributes;

        public SearchResultEntry InnerEntry => this.entry;

    }
}
