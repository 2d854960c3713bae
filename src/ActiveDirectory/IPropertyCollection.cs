/*
 * Dictionary of directory properties whose string indexer returns value collections.
 */
namespace LightLDAP.ActiveDirectory
{
    using System.Collections;

    public interface IPropertyCollection : IDictionary
    {
        IPropertyValueCollection this[string propertyName] { get; }
    }
}
