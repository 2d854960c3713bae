/*
 * Exposes the .NET DirectorySearcher through IDirectorySearcher, so callers get wrapped entries
 * and results instead of raw System.DirectoryServices types. The explicit interface members pass
 * straight through to the inherited properties. The two find methods first let an optional filter
 * provider rewrite Filter, then run the inherited search and wrap any non-null result. The
 * rewritten filter is stored back into Filter, so each later find call hands the provider the
 * previous output.
 */
using System;
using System.Collections.Specialized;
using System.DirectoryServices;

namespace LightLDAP.ActiveDirectory
{
    public class DefaultSearcher : DirectorySearcher, IDirectorySearcher
    {
        #region Properties
        /// <summary>
        /// Only code in this assembly can set it. When it is null, searches use Filter unchanged.
        /// </summary>
        public virtual IFilterProvider FilterProvider { get; internal set; }

        #region Implementation of IDirectorySearcher

        /// <summary>
        /// Hides the inherited SearchRoot with the wrapped type. Each read builds a new wrapper,
        /// and a set needs a value whose InnerObject is a System.DirectoryServices.DirectoryEntry,
        /// or the cast throws.
        /// </summary>
        public new IDirectoryEntry SearchRoot
        {
            get
            {
                return new DirectoryEntry(base.SearchRoot);
            }
            set
            {
                base.SearchRoot = (System.DirectoryServices.DirectoryEntry) value.InnerObject;
            }
        }
        #endregion

        #endregion // Properties

        #region Public methods
        /// <summary>
        /// Inside these explicit implementations, this.FindAll() and this.FindOne() resolve to the
        /// inherited DirectorySearcher methods, not back to themselves. Explicit interface members
        /// can't be reached through the class type.
        /// </summary>
        ISearchResultCollection IDirectorySearcher.FindAll()
        {
            if (this.FilterProvider != null)
                this.Filter = this.FilterProvider.ApplyTo(this.Filter);
            var resultCollection = this.FindAll();
            return resultCollection != null ? new AdSearchResultCollection(resultCollection) : null;
        }

        ISearchResult IDirectorySearcher.FindOne()
        {
            if (this.FilterProvider != null)
                this.Filter = this.FilterProvider.ApplyTo(this.Filter);
            var result = this.FindOne();
            return result != null ? new SearchResult(result) : null;
        }
        #endregion // Public methods

        #region IDirectorySearcher Members
        /// <summary>
        /// These members forward each get and set to the inherited DirectorySearcher property of
        /// the same name.
        /// </summary>
        TimeSpan IDirectorySearcher.ClientTimeout
        {
            get
            {
                return ClientTimeout;
            }
            set
            {
                ClientTimeout = value;
            }
        }

        string IDirectorySearcher.Filter
        {
            get
            {
                return Filter;
            }
            set
            {
                Filter = value;
            }
        }

        int IDirectorySearcher.PageSize
        {
            get
            {
                return PageSize;
            }
            set
            {
                PageSize = value;
            }
        }

        StringCollection IDirectorySearcher.PropertiesToLoad
        {
            get
            {
                return PropertiesToLoad;
            }
        }

        SearchScope IDirectorySearcher.SearchScope
        {
            get
            {
                return SearchScope;
            }
            set
            {
                SearchScope = value;
            }
        }
        TimeSpan IDirectorySearcher.ServerPageTimeLimit
        {
            get
            {
                return ServerPageTimeLimit;
            }
            set
            {
                ServerPageTimeLimit = value;
            }
        }

        TimeSpan IDirectorySearcher.ServerTimeLimit
        {
            get
            {
                return ServerTimeLimit;
            }
            set
            {
                ServerTimeLimit = value;
            }
        }

        SortOption IDirectorySearcher.Sort
        {
            get
            {
                return Sort;
            }
            set
            {
                Sort = value;
            }
        }
        #endregion
    }
}
