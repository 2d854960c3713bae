/*
 * Wraps one search result, giving its path, its loaded properties and a directory entry for the
 * object found.
 */
namespace LightLDAP.ActiveDirectory
{
    /// <summary>
    /// Wraps one System.DirectoryServices search result behind ISearchResult.
    /// </summary>
    public class SearchResult : ISearchResult
    {
        #region Fields
        private readonly System.DirectoryServices.SearchResult result;
        #endregion // Fields

        #region Constructors
        public SearchResult(System.DirectoryServices.SearchResult result)
        {
            this.result = result;
        }
        #endregion // Constructors

        #region Public methods
        public IDirectoryEntry GetDirectoryEntry()
        {
            // Each call wraps a new platform DirectoryEntry for the result's object; the caller
            // owns it and disposes it.
            return new DirectoryEntry(result.GetDirectoryEntry());
        }
        #endregion // Public methods

        #region Properties
        public string Path
        {
            get
            {
                return result.Path;
            }
        }

        public IResultPropertyCollection Properties
        {
            get
            {
                // A new wrapper on each read over the result's loaded properties.
                return new ResultPropertyCollection(result.Properties);
            }
        }
        #endregion // Properties
    }
}
