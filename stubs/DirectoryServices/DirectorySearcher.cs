// Stand-in for System.DirectoryServices.DirectorySearcher and its results: an LDAP search under the
// root entry with paging, server-side sorting and time limits, results typed by the schema.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public enum SortDirection
    {
        Ascending = 0,
        Descending = 1
    }

    public class SortOption
    {
        public SortOption()
        {
        }

        public SortOption(string propertyName, SortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        public string PropertyName { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class DirectorySearcher : Component
    {
        private bool disposed;

        public DirectorySearcher()
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            SearchRoot = searchRoot;
        }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; } = "(objectClass=*)";
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public int PageSize { get; set; }
        public SortOption Sort { get; set; } = new SortOption();
        public TimeSpan ClientTimeout { get; set; } = TimeSpan.FromSeconds(-1);
        public TimeSpan ServerTimeLimit { get; set; } = TimeSpan.FromSeconds(-1);
        /// <summary>
        /// ServerPageTimeLimit is kept but never sent to the server in this stub, unlike .NET,
        /// which passes it as the time limit for each page of a paged search.
        /// </summary>
        public TimeSpan ServerPageTimeLimit { get; set; } = TimeSpan.FromSeconds(-1);

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Search(0));
        }

        public SearchResult FindOne()
        {
            return Search(1).FirstOrDefault();
        }

        private List<SearchResult> Search(int sizeLimit)
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);
            // A SearchRoot left null gives a NullReferenceException here, unlike .NET, which then
            // searches the domain of the current user.
            var root = SearchRoot;
            var session = root.Session;
            // A name not given (null or empty) is not asked for.
            var names = PropertiesToLoad.Cast<string>().Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var attributes = names.Length == 0 ? null : names;
            var entries = session.Search(root.Dn, (int)SearchScope, Filter, attributes, PageSize, Sort?.PropertyName, Sort?.Direction == SortDirection.Descending, sizeLimit,
                ServerTimeLimit.Ticks > 0 ? (int)ServerTimeLimit.TotalSeconds : 0, ClientTimeout.Ticks > 0 ? (int)ClientTimeout.TotalMilliseconds : 0);
            var schema = LdapSchema.Get(session);
            return entries.Select(e => new SearchResult(root.Child(e.DN), e, schema)).ToList();
        }

        protected override void Dispose(bool disposing)
        {
            disposed = true;
            base.Dispose(disposing);
        }
    }

    public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
    {
        internal SearchResultCollection(IEnumerable<SearchResult> results)
        {
            InnerList.AddRange(results.ToList());
        }

        /// <summary>
        /// Dispose does nothing in this stub, since every result is already read into memory; in
        /// .NET it releases the search handle behind the collection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry entry;

        internal SearchResult(DirectoryEntry entry, LdapEntry result, LdapSchema schema)
        {
            this.entry = entry;
            Properties = new ResultPropertyCollection();
            foreach (LdapAttribute attribute in result.getAttributeSet())
                Properties.Add(attribute.Name, schema.Values(attribute));
            Properties.Add("adspath", new object[] { entry.Path });
        }

        public string Path => entry.Path;

        public ResultPropertyCollection Properties { get; }

        /// <summary>
        /// A new entry for the result, bound with the searcher's credentials; it stays usable after
        /// the searcher is disposed.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(entry.Path, entry.Username, entry.Password, entry.AuthenticationType);
        }
    }

    public class ResultPropertyCollection : DictionaryBase
    {
        internal ResultPropertyCollection()
        {
        }

        internal void Add(string name, object[] values)
        {
            Dictionary[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);
        }

        /// <summary>
        /// The values of a loaded property, matched without regard to case; empty when the result
        /// has no such property.
        /// </summary>
        public ResultPropertyValueCollection this[string name] => (ResultPropertyValueCollection)Dictionary[name.ToLowerInvariant()] ?? new ResultPropertyValueCollection(new object[0]);

        public ICollection PropertyNames => Dictionary.Keys;

        public ICollection Values => Dictionary.Values;

        public bool Contains(string propertyName) => Dictionary.Contains(propertyName.ToLowerInvariant());

        public void CopyTo(ResultPropertyValueCollection[] array, int index) => Dictionary.Values.CopyTo(array, index);
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index] => InnerList[index];

        public bool Contains(object value) => InnerList.Contains(value);

        public int IndexOf(object value) => InnerList.IndexOf(value);

        public void CopyTo(object[] values, int index) => InnerList.CopyTo(values, index);
    }

    /// <summary>
    /// An ADSI error: ErrorCode holds the ADSI code.
    /// </summary>
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, int errorCode, Exception inner)
            : base(message, inner)
        {
            HResult = errorCode;
        }
    }

    /// <summary>
    /// Declares the directory access a member needs; Mono runs no code access security, so it
    /// grants nothing and checks nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class DirectoryServicesPermissionAttribute : CodeAccessSecurityAttribute
    {
        public DirectoryServicesPermissionAttribute(SecurityAction action)
            : base(action)
        {
        }

        public override IPermission CreatePermission()
        {
            return null;
        }
    }
}
