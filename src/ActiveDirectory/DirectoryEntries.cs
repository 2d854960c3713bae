/*
 * Adapts the .NET DirectoryEntries child collection to IDirectoryEntries and exposes only the
 * removal of a child given as a wrapped entry.
 */
namespace LightLDAP.ActiveDirectory
{
    public class DirectoryEntries : IDirectoryEntries
    {
        #region Fields
        private readonly System.DirectoryServices.DirectoryEntries entries;
        #endregion // Fields

        #region Constructors
        public DirectoryEntries(System.DirectoryServices.DirectoryEntries entries)
        {
            this.entries = entries;
        }
        #endregion // Constructors

        #region Public methods
        public void Remove(IDirectoryEntry entry)
        {
            // The entry's InnerObject must be the underlying
            // System.DirectoryServices.DirectoryEntry, or this cast throws.
            entries.Remove((System.DirectoryServices.DirectoryEntry)entry.InnerObject);
        }
        #endregion // Public methods
    }
}
