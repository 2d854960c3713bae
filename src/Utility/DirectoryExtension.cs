/*
 * Wraps IDirectorySearcher so that each lookup becomes one call: set the search root and filter,
 * add any requested attributes, then run FindOne or FindAll. The higher-level helpers build
 * filters for groups and users from escaped values. FindLargeAttributeRange repeats searches with
 * ranged attribute names to gather multi-valued attributes that the server returns in chunks.
 * SafeFindAll turns two exception types into a logged error and a null result.
 */
using LightLDAP.ActiveDirectory;
using LightLDAP.Configurations;
using LightLDAP.Helpers;
using Sitecore.StringExtensions;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Sitecore.Diagnostics;

namespace LightLDAP.Utility
{
  /// <summary>
  /// Extension helpers that point an IDirectorySearcher at a root and filter, then run one search.
  /// Each call adds to PropertiesToLoad and never clears it, so a searcher reused across calls
  /// keeps loading earlier attributes too; FindLargeAttributeRange alone asks for one window a time.
  /// </summary>
  public static class DirectoryExtension
  {
    public static ISearchResultCollection FindAll(this IDirectorySearcher searcher, IDirectoryEntry root, string filter)
    {
      // An empty attribute list adds nothing to PropertiesToLoad. An empty PropertiesToLoad makes
      // the search return the server's default attributes.
      return searcher.FindAll(root, filter, new string[0]);
    }

    public static ISearchResultCollection FindAll(this IDirectorySearcher searcher, IDirectoryEntry root, string filter, string[] attributes)
    {
      searcher.SearchRoot = root;
      searcher.Filter = filter;
      // A non-zero PageSize makes the search paged, so results beyond the server's size limit are
      // still returned, fetched 512 at a time. SearchScope is not set here. A searcher previously
      // used with FindOne keeps the scope that call set.
      searcher.PageSize = 512;
      foreach (string attribute in attributes)
        searcher.PropertiesToLoad.Add(attribute);
      return searcher.FindAll();
    }

    public static ISearchResult FindOne(this IDirectorySearcher searcher, IDirectoryEntry root, string filter)
    {
      return searcher.FindOne(root, filter, new string[0]);
    }

    public static IDirectoryEntry FindOneEntry(this IDirectorySearcher searcher, IDirectoryEntry root, string filter)
    {
      return searcher.FindOneEntry(root, filter, SearchScope.Subtree);
    }

    /// <summary>
    /// Returns null when nothing matches. Otherwise returns the full entry for the first hit, which
    /// the caller then owns.
    /// </summary>
    public static IDirectoryEntry FindOneEntry(this IDirectorySearcher searcher, IDirectoryEntry root, string filter, SearchScope scope)
    {
      ISearchResult result = searcher.FindOne(root, filter, new string[0], scope);
      if (result == null)
        return null;
      return result.GetDirectoryEntry();
    }

    public static ISearchResult FindOne(this IDirectorySearcher searcher, IDirectoryEntry root, string filter, params string[] attributes)
    {
      return searcher.FindOne(root, filter, attributes, SearchScope.Subtree);
    }

    public static ISearchResult FindOne(this IDirectorySearcher searcher, IDirectoryEntry root, string filter, string[] attributes, SearchScope scope)
    {
      searcher.SearchRoot = root;
      searcher.Filter = filter;
      // Unlike FindAll, this sets the scope on every call. The shorter overloads pass Subtree,
      // which searches the root and everything below it.
      searcher.SearchScope = scope;
      foreach (string attribute in attributes)
        searcher.PropertiesToLoad.Add(attribute);
      return searcher.FindOne();
    }

    /// <summary>
    /// Reads attribute values window by window. With a window of 1000, it asks for
    /// "member;range=0-999". The server names the final chunk "member;range=low-*", so that name is
    /// checked first and ends the loop. A full window is instead returned under the exact requested
    /// name, and the loop moves on to 1000-1999. For 2300 values: windows 0-999 and 1000-1999 each
    /// give 1000 values, then "range=2000-*" gives 300, for 2300 in total. Returns null if any
    /// search finds no entry, even when earlier windows already gave values.
    /// </summary>
    public static IEnumerable<object> FindLargeAttributeRange(this IDirectorySearcher searcher, IDirectoryEntry root, string filter, string attribute)
    {
      List<object> allValues = new List<object>();
      int low = 0;
      int high = Settings.MaxValueRange - 1;
      object[] values = null;
      do
      {
        string rangeName = "{0};range={1}-{2}".FormatWith(attribute, low, high);
        // Only this window is asked for: a server answers just one range of an attribute per search.
        searcher.PropertiesToLoad.Clear();
        ISearchResult result = searcher.FindOne(root, filter, new string[1]
        {
          rangeName
        });
        if (result == null)
          return null;
        string lastRangeName = "{0};range={1}-*".FormatWith(attribute, low);
        values = DataHelper.GetValues(result, lastRangeName);
        // A non-empty final-chunk result means the server has no more values, so the collected
        // list is returned at once.
        if (values.Length != 0)
        {
          allValues.AddRange(values);
          return allValues;
        }
        values = DataHelper.GetValues(result, rangeName);
        allValues.AddRange(values);
        // Both bounds move by the same amount, so high - low stays at window size minus one. The
        // while test therefore repeats only while the last window came back completely full.
        high += Settings.MaxValueRange;
        low += Settings.MaxValueRange;
      }
      while (values.Length - 1 == high - low);
      return allValues;
    }

    public static ISearchResultCollection SafeFindAll(this IDirectorySearcher searcher, IDirectoryEntry root, string filter)
    {
      return searcher.SafeFindAll(root, filter, new string[0]);
    }

	/// <summary>
	/// Returns null after logging when the search throws InvalidOperationException or
	/// NotSupportedException. Callers must check for null. Any other exception, such as a COM error
	/// from the server, still propagates.
	/// </summary>
	public static ISearchResultCollection SafeFindAll(this IDirectorySearcher searcher, IDirectoryEntry root, string filter, string[] attributes)
    {
      ISearchResultCollection allResults = null;
      try
      {
        allResults = searcher.FindAll(root, filter, attributes);
      }
      catch (InvalidOperationException ex)
      {
        Log.Error("Can't get the direct members", ex, new object());
      }
      catch (NotSupportedException ex)
      {
        Log.Error("Can't search the specified directory", ex, new object());
      }
      return allResults;
    }

    /// <summary>
    /// Finds a group whose distinguished name equals dn and reads only its account-name attribute.
    /// Returns null when no group matches.
    /// </summary>
    public static string GetSAMAccountNameByDN(this IDirectorySearcher searcher, IDirectoryEntry root, string dn)
    {
      string filter = string.Format("(&(objectCategory=group)({0}={1}))", ObjectAttribute.DistinguishedName, EscapeHelper.EscapeCharacters(dn));
      ISearchResult searchResult = searcher.FindOne(root, filter, new string[1]
      {
        ObjectAttribute.SAMAccountName
      });
      if (searchResult == null)
        return null;
      return DataHelper.GetString(searchResult, ObjectAttribute.SAMAccountName);
    }

    public static bool IsUserExists(this IDirectorySearcher searcher, IDirectoryEntry root, string userName, string attributeMapUserName)
    {
      Assert.ArgumentNotNullOrEmpty(userName, nameof (userName));
      Assert.ArgumentNotNullOrEmpty(attributeMapUserName, nameof (attributeMapUserName));
      // attributeMapUserName becomes the attribute name in the filter. For example,
      // "sAMAccountName" and "jdoe" give
      // (&(objectCategory=person)(objectClass=user)(sAMAccountName=jdoe)).
      string filter = "(&(objectCategory=person)(objectClass=user)({0}={1}))".FormatWith(attributeMapUserName, EscapeHelper.EscapeCharacters(userName));
      return searcher.FindOne(root, filter) != null;
    }
  }
}
