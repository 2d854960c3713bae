/*
 * Declares the operations run on one directory object: creating and removing groups, adding and
 * removing members by user path, reading and writing properties, refreshing the cache, committing
 * and closing, plus access to its children, parent, property collection and name.
 */
namespace LightLDAP.ActiveDirectory
{
    using System;

    /// <summary>
    /// A directory object behind an interface; InnerObject is the wrapped platform entry.
    /// </summary>
    public interface IDirectoryEntry : IDisposable
    {
        void RefreshCache(string[] strings);

        void RemoveGroup(string filter);

        IDirectoryEntry CreateGroup(string filter, string groupName);

        void AddToMembers(string userPath);

        void RemoveFromMembers(string userPath);

        object GetPropertyValue(string propertyName);

        void SetPropertyValue(string propertyName, object[] propertyValue);

        void SetPropertyMultilineValue(string propertyName, object[] propertyValue);

        void CommitChanges();

        void Close();

        IDirectoryEntries Children { get; }

        IDirectoryEntry Parent { get; }

        object InnerObject { get; }

        IPropertyCollection Properties { get; }

        string Name { get; }
    }
}
