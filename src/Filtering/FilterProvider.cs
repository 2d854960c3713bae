using LightLDAP.ActiveDirectory;
using Sitecore.StringExtensions;

namespace LightLDAP.Filtering
{
  /// <summary>
  /// Narrows every search to the configured custom filter.
  /// </summary>
  public class FilterProvider : IFilterProvider
  {
    public FilterProvider(string customFilter)
    {
      CustomFilter = customFilter;
    }

    public string CustomFilter { get; }

    /// <summary>
    /// "(cn=a)" with the custom filter "(ou=b)" gives "(&amp;(cn=a)(ou=b))"; without a custom
    /// filter the request is returned as it is.
    /// </summary>
    public string ApplyTo(string request)
    {
      if (string.IsNullOrEmpty(CustomFilter))
        return request;
      return "(&{0}{1})".FormatWith(request, CustomFilter);
    }
  }
}
