/*
 * Extends the framework's Active Directory membership provider so that directory searches run
 * through a DefaultSearcher carrying a filter provider built from the "customFilter" configuration
 * attribute. Initialize must run before GetAdSearcher for that filter to be set. The explicit
 * IAdMembershipProvider members forward to the inherited members.
 */
using System;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Web.Security;
using LightLDAP.ActiveDirectory;
using LightLDAP.Filtering;

namespace LightLDAP
{
  public class AdMembershipProvider : ActiveDirectoryMembershipProvider, IAdProvider, IAdMembershipProvider
  {
    private IFilterProvider customFilterProvider;

    /// <summary>
    /// Names the type whose private fields MembershipProviderSettings.InitializeHidden reads by
    /// reflection; that type declares those fields, not this subclass.
    /// </summary>
    public virtual Type HiddenSettingsInType => typeof(ActiveDirectoryMembershipProvider);

    public virtual IDirectorySearcher GetAdSearcher()
    {
      // Each call builds a new searcher; before Initialize, customFilterProvider is still null.
      return new DefaultSearcher {FilterProvider = customFilterProvider};
    }

    public virtual IDirectoryEntry GetDirectoryEntry(string connectionString, string user, string password, AuthenticationTypes types)
    {
      throw new NotSupportedException();
    }

    public override void Initialize(string name, NameValueCollection config)
    {
      // The filter provider is built before base.Initialize, which may remove recognized keys from
      // config. The key is then removed, as base.Initialize rejects attributes it does not know.
      customFilterProvider = new FilterProvider(config["customFilter"]);
      config.Remove("customFilter");

      base.Initialize(name, config);
    }

    void IAdMembershipProvider.Initialize(string name, NameValueCollection config)
    {
      // Calls the virtual Initialize, so an override in a subclass also runs through the
      // interface.
      Initialize(name, config);
    }

    bool IAdMembershipProvider.EnableSearchMethods => EnableSearchMethods;
    int IAdMembershipProvider.PasswordAnswerAttemptLockoutDuration => PasswordAnswerAttemptLockoutDuration;
  }
}
