namespace LightLDAP.ActiveDirectory
{
    /// <summary>
    /// The children of a directory entry.
    /// </summary>
    public interface IDirectoryEntries
    {
        void Remove(IDirectoryEntry entry);
    }
}
