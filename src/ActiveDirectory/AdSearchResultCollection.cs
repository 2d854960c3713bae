/*
 * Exposes a System.DirectoryServices search result collection as ISearchResult items, with its
 * count and disposal read from the wrapped collection.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LightLDAP.ActiveDirectory
{
    /// <summary>
    /// Wraps a System.DirectoryServices result collection behind ISearchResultCollection.
    /// </summary>
    public class AdSearchResultCollection : ISearchResultCollection
    {
        #region Fields
        private readonly System.DirectoryServices.SearchResultCollection collection;
        #endregion // Fields

        #region Constructors
        public AdSearchResultCollection(System.DirectoryServices.SearchResultCollection collection)
        {
            this.collection = collection;
        }
        #endregion // Constructors

        #region Public methods
        public IEnumerator<ISearchResult> GetEnumerator()
        {
            // Lazy: each enumeration walks the platform results again and wraps every one in a new
            // SearchResult.
            return collection.Cast<System.DirectoryServices.SearchResult>().Select(r => (ISearchResult)new SearchResult(r)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Disposes the wrapped platform collection, which releases its search handle.
        /// </summary>
        public void Dispose()
        {
            collection.Dispose();
        }
        #endregion // Public methods

        #region Properties
        public int Count
        {
            get
            {
                return collection.Count;
            }
        }
        #endregion // Properties
    }
}
