/*
 * Read-only values of one result property, supporting search, copy-out and indexing but no setter
 * or Clear.
 */
namespace LightLDAP.ActiveDirectory
{
    using System.Collections;

    public interface IResultPropertyValueCollection : ICollection, IEnumerable
    {
        bool Contains(object value);

        void CopyTo(object[] values, int index);

        int IndexOf(object value);

        object this[int index] { get; }
    }
}
