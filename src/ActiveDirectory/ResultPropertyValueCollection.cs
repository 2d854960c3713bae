/*
 * Wraps the loaded values of one search result property, read-only, forwarding each member to the
 * platform collection.
 */
using System;
using System.Collections;

namespace LightLDAP.ActiveDirectory
{
    /// <summary>
    /// Wraps the values of one System.DirectoryServices result property.
    /// </summary>
    public class ResultPropertyValueCollection : IResultPropertyValueCollection
    {
        #region Fields
        private readonly System.DirectoryServices.ResultPropertyValueCollection values;
        #endregion // Fields

        #region Constructors
        public ResultPropertyValueCollection(System.DirectoryServices.ResultPropertyValueCollection values)
        {
            this.values = values;
        }
        #endregion // Constructors

        #region Public methods
        public bool Contains(object value)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// Copies into any array type, so a string[] target takes string values.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            ((ICollection)values).CopyTo(array, index);
        }

        /// <summary>
        /// Typed copy through the platform's own method, while the Array overload above goes
        /// through ICollection.
        /// </summary>
        public void CopyTo(object[] array, int index)
        {
            values.CopyTo(array, index);
        }

        public int IndexOf(object value)
        {
            return values.IndexOf(value);
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
        #endregion // Public methods

        #region Properties
        /// <summary>
        /// Getter only, as the platform result collection offers no setter.
        /// </summary>
        public object this[int index]
        {
            get
            {
                return values[index];
            }
        }

        public int Count
        {
            get
            {
                return values.Count;
            }
        }

        /// <summary>
        /// Read through ICollection because the platform collection, a ReadOnlyCollectionBase,
        /// implements IsSynchronized and SyncRoot only explicitly.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return ((ICollection)values).IsSynchronized;
            }
        }

        public object SyncRoot
        {
            get
            {
                return ((ICollection)values).SyncRoot;
            }
        }
        #endregion // Properties
    }
}
