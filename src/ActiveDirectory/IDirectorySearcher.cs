/*
 * Declares a disposable search contract that uses System.DirectoryServices scope and sort types:
 * callers set the root entry, filter, scope, paging, time limits and sort, then call FindOne or
 * FindAll for wrapped results.
 */
namespace LightLDAP.ActiveDirectory
{
    using System;
    using System.Collections.Specialized;
    using System.DirectoryServices;

    public interface IDirectorySearcher : IDisposable
    {
        TimeSpan ClientTimeout { get; set; }

        /// <summary>
        /// Callers can only read the filter source through this interface.
        /// </summary>
        IFilterProvider FilterProvider { get; }

        string Filter { get; set; }

        int PageSize { get; set; }

        StringCollection PropertiesToLoad { get; }

        IDirectoryEntry SearchRoot { get; set; }

        SearchScope SearchScope { get; set; }

        TimeSpan ServerPageTimeLimit { get; set; }

        TimeSpan ServerTimeLimit { get; set; }

        SortOption Sort { get; set; }

        ISearchResultCollection FindAll();
        ISearchResult FindOne();
    }
}
