/*
 * Property set of a search result, looked up by name, exposing name and value collections and
 * copy-out.
 */
namespace LightLDAP.ActiveDirectory
{
    using System.Collections;

    public interface IResultPropertyCollection
    {
        bool Contains(string propertyName);

        void CopyTo(IResultPropertyValueCollection[] array, int index);

        IResultPropertyValueCollection this[string name] { get; }

        ICollection PropertyNames { get; }
        ICollection Values { get; }
    }
}
