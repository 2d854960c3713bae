/*
 * One search hit, exposing its path, its properties and its directory entry.
 */
namespace LightLDAP.ActiveDirectory
{
    public interface ISearchResult
    {
        IDirectoryEntry GetDirectoryEntry();

        string Path { get; }

        IResultPropertyCollection Properties { get; }
    }
}
