/*
 * Editable, indexable values of one named property, with search, copy-out, Clear and a single
 * Value accessor.
 */
namespace LightLDAP.ActiveDirectory
{
    using System.Collections;

    public interface IPropertyValueCollection : IEnumerable
    {
        void Clear();

        bool Contains(object value);

        void CopyTo(object[] values, int index);

        int IndexOf(object value);

        int Count { get; }

        object this[int index] { get; set; }

        string PropertyName { get; }
        object Value { get; set; }
    }
}
