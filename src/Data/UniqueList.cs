/*
 * A list of distinct strings that Sitecore caches can size. It keeps the total character count of
 * its items in dataLength, returns it from GetDataLength, and raises DataLengthChanged whenever
 * that total changes. The hiding add and insert methods skip strings already present, and the
 * remove methods subtract the lengths they take out. These are new members, not overrides, so
 * calls made through List<string> or IList<string> reach the base methods and skip both the
 * uniqueness check and the length tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Caching;
using Sitecore.Diagnostics;

namespace LightLDAP.Data
{
    public class UniqueList : List<string>, ICacheable
    {
        #region Field
        private int dataLength;
        #endregion

        #region Constructor
        /// <summary>
        /// The base constructor copies the collection as it is, duplicates included. ["a","a"]
        /// holds two entries with dataLength 2, and the collection is enumerated several times.
        /// </summary>
        public UniqueList(IEnumerable<string> collection)
            : base(collection)
        {
            Cacheable = true;
            // An empty collection skips the check and leaves dataLength at 0.
            if (collection.Count() > 0)
            {
                Assert.IsNull(collection.FirstOrDefault(s => string.IsNullOrEmpty(s)), "the list contains null or empty value");
                // For example, ["ab","cde"] gives 5.
                this.dataLength = collection.Sum(s => s.Length);
            }
        }
        #endregion

        #region ICacheable Members
        public event DataLengthChangedDelegate DataLengthChanged;
        private void InvokeDataLengthChanged(ICacheable obj)
        {
            DataLengthChangedDelegate handler = this.DataLengthChanged;
            if (handler != null)
                handler(obj);
        }
        public long GetDataLength()
        {
            return dataLength;
        }
        public bool Cacheable { get; set; }
        /// <summary>
        /// False tells the cache that this object can change after it has been stored.
        /// </summary>
        public bool Immutable
        {
            get
            {
                return false;
            }
        }
        #endregion

        public new void Add(string item)
        {
            Assert.ArgumentNotNullOrEmpty(item, "item");
            // Contains is a linear scan, so each Add costs time in proportion to the list's
            // length.
            if (Contains(item) == false)
            {
                base.Add(item);
                this.dataLength += item.Length;
                this.InvokeDataLengthChanged(this);
            }
        }
        public new void AddRange(IEnumerable<string> collection)
        {
            if (collection.Count() > 0)
            {
                Assert.IsNull(collection.FirstOrDefault(s => string.IsNullOrEmpty(s)), "the list contains null or empty value");
                // Where drops strings already in the list and Distinct drops repeats within the
                // input. With ["a"] and input ["a","b","b"], only "b" is added and dataLength
                // grows by 1.
                var items = collection.Where(s => Contains(s) == false)
                                .Distinct()
                                .ToArray();
                if (items.Count() > 0)
                {
                    base.AddRange(items);
                    this.dataLength += items.Sum(s => s.Length);
                    this.InvokeDataLengthChanged(this);
                }
            }
        }
        public new bool Remove(string item)
        {
            Assert.ArgumentNotNullOrEmpty(item, "item");
            // The base method removes only the first match. The length is subtracted only when
            // something was removed.
            var result = base.Remove(item);
            if (result)
            {
                this.dataLength -= item.Length;
                this.InvokeDataLengthChanged(this);
            }
            return result;
        }
        public new int RemoveAll(Predicate<string> match)
        {
            // Matching items are collected first so their lengths can be subtracted after
            // base.RemoveAll. The predicate therefore runs twice per item.
            var items = this.Where(s => match(s))
                            .ToArray();
            int result = 0;
            if (items.Count() > 0)
            {
                result = base.RemoveAll(match);
                this.dataLength -= items.Sum(s => s.Length);
                this.InvokeDataLengthChanged(this);
            }
            return result;
        }
        public new void RemoveAt(int index)
        {
            // The item is read before it is removed so its length is known. An out-of-range index
            // throws here, before anything changes.
            var item = this.ElementAt(index);
            base.RemoveAt(index);
            this.dataLength -= item.Length;
            this.InvokeDataLengthChanged(this);
        }
        public new void RemoveRange(int index, int count)
        {
            var top = index + count;
            // Takes a snapshot of the positions from index up to index+count. RemoveRange(1,2) on
            // ["a","bb","ccc","d"] removes "bb" and "ccc" and subtracts 5.
            var items = this.Where((s, i) => i >= index && i < top).ToArray();
            base.RemoveRange(index, count);
            this.dataLength -= items.Sum(s => s.Length);
            this.InvokeDataLengthChanged(this);
        }
        public new void Insert(int index, string item)
        {
            Assert.ArgumentNotNullOrEmpty(item, "item");
            if (Contains(item) == false)
            {
                base.Insert(index, item);
                this.dataLength += item.Length;
                this.InvokeDataLengthChanged(this);
            }
        }
        public new void InsertRange(int index, IEnumerable<string> collection)
        {
            // Unlike AddRange, there is no empty-collection guard here. An empty input just
            // inserts nothing and raises no event.
            Assert.IsNull(collection.FirstOrDefault(s => string.IsNullOrEmpty(s)), "the list contains null or empty value");
            var items = collection.Where(s => Contains(s) == false).Distinct().ToArray();
            if (items.Count() > 0)
            {
                base.InsertRange(index, items);
                this.dataLength += items.Sum(s => s.Length);
                this.InvokeDataLengthChanged(this);
            }
        }
    }
}
