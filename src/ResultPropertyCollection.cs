/*
 * Wraps a System.DirectoryServices.ResultPropertyCollection behind the library's interface,
 * handing out each value collection inside an ActiveDirectory.ResultPropertyValueCollection
 * wrapper.
 */
using System.Collections;
using IResultPropertyValueCollection = LightLDAP.ActiveDirectory.IResultPropertyValueCollection;

namespace LightLDAP
{
  public class ResultPropertyCollection : ActiveDirectory.IResultPropertyCollection
  {
    private readonly System.DirectoryServices.ResultPropertyCollection collection;

    internal ResultPropertyCollection(System.DirectoryServices.ResultPropertyCollection collection)
    {
      this.collection = collection;
    }

    public bool Contains(string propertyName)
    {
      return collection.Contains(propertyName);
    }

    public void CopyTo(IResultPropertyValueCollection[] array, int index)
    {
      // Copies into a temporary framework array first, then wraps each item; the target needs room
      // for collection.Count entries from index onward.
      var values = new System.DirectoryServices.ResultPropertyValueCollection[collection.Count];
      collection.CopyTo(values, 0);
      for (var i = 0; i < values.Length; i++)
        array[index + i] = new ActiveDirectory.ResultPropertyValueCollection(values[i]);
    }

    /// <summary>
    /// Creates a new wrapper on every access.
    /// </summary>
    public IResultPropertyValueCollection this[string name] => new ActiveDirectory.ResultPropertyValueCollection(collection[name]);

    /// <summary>
    /// Names and values are passed through as the framework's own collections, not wrapped.
    /// </summary>
    public ICollection PropertyNames => collection.PropertyNames;

    public ICollection Values => collection.Values;
  }
}
