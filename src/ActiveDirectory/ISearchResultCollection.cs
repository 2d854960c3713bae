namespace LightLDAP.ActiveDirectory
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The results of FindAll; dispose it to release them.
    /// </summary>
    public interface ISearchResultCollection : IEnumerable<ISearchResult>, IDisposable
    {
        int Count { get; }
    }
}
