/*
 * Wraps a directory entry's property collection and the values of each property behind the
 * project's interfaces. The string indexer hands out a PropertyValueCollection wrapper, while the
 * IDictionary members pass straight to the platform collection and return its raw objects.
 */
using System;
using System.Collections;

namespace LightLDAP.ActiveDirectory
{
    /// <summary>
    /// Wraps the properties of a System.DirectoryServices entry; the indexer hands out value
    /// collections that write through to the entry.
    /// </summary>
    public class PropertyCollection : IPropertyCollection
    {
        #region Fields
        private readonly System.DirectoryServices.PropertyCollection properties;
        #endregion // Fields

        #region Constructors
        public PropertyCollection(System.DirectoryServices.PropertyCollection properties)
        {
            this.properties = properties;
        }
        #endregion // Constructors

        #region Properties
        /// <summary>
        /// A new wrapper on each call over the platform's value collection for that name; two
        /// wrappers for one name act on the same values.
        /// </summary>
        public IPropertyValueCollection this[string propertyName]
        {
            get
            {
                return new PropertyValueCollection(properties[propertyName]);
            }
        }

        /// <summary>
        /// The platform collection seen through its IDictionary implementation, which the
        /// dictionary members below forward to.
        /// </summary>
        private IDictionary Dictionary
        {
            get
            {
                return properties;
            }
        }

        /// <summary>
        /// Unlike the string indexer, this gives the platform's own value collection, unwrapped.
        /// </summary>
        object IDictionary.this[object key]
        {
            get
            {
                return Dictionary[key];
            }
            set
            {
                Dictionary[key] = value;
            }
        }

        public ICollection Keys => Dictionary.Keys;
        public ICollection Values => Dictionary.Values;
        public bool IsReadOnly => Dictionary.IsReadOnly;
        public bool IsFixedSize => Dictionary.IsFixedSize;
        public int Count => Dictionary.Count;
        public object SyncRoot => Dictionary.SyncRoot;
        public bool IsSynchronized => Dictionary.IsSynchronized;
        #endregion // Properties

        #region Public methods
        public bool Contains(object key) => Dictionary.Contains(key);
        public void Add(object key, object value) => Dictionary.Add(key, value);
        public void Clear() => Dictionary.Clear();
        public IDictionaryEnumerator GetEnumerator() => Dictionary.GetEnumerator();
        public void Remove(object key) => Dictionary.Remove(key);
        public void CopyTo(Array array, int index) => Dictionary.CopyTo(array, index);
        IEnumerator IEnumerable.GetEnumerator() => Dictionary.GetEnumerator();
        #endregion // Public methods
    }

    /// <summary>
    /// Wraps the values of one property of a System.DirectoryServices entry.
    /// </summary>
    public class PropertyValueCollection : IPropertyValueCollection
    {
        #region Fields
        private readonly System.DirectoryServices.PropertyValueCollection values;
        #endregion // Fields

        #region Constructors
        public PropertyValueCollection(System.DirectoryServices.PropertyValueCollection values)
        {
            this.values = values;
        }
        #endregion // Constructors

        #region Public methods
        public void Clear() => values.Clear();
        public bool Contains(object value) => values.Contains(value);
        public void CopyTo(object[] array, int index) => values.CopyTo(array, index);
        public int IndexOf(object value) => values.IndexOf(value);
        public IEnumerator GetEnumerator() => values.GetEnumerator();
        #endregion // Public methods

        #region Properties
        public int Count => values.Count;

        /// <summary>
        /// Writes change the entry's property cache; they reach the directory when the entry
        /// commits its changes.
        /// </summary>
        public object this[int index]
        {
            get
            {
                return values[index];
            }
            set
            {
                values[index] = value;
            }
        }

        public string PropertyName => values.PropertyName;

        /// <summary>
        /// Getting gives null for no values, the single value for one, and an object array for
        /// more; setting replaces all values, and null clears them.
        /// </summary>
        public object Value
        {
            get
            {
                return values.Value;
            }
            set
            {
                values.Value = value;
            }
        }
        #endregion // Properties
    }
}
