/*
 * Adds a directory entry to a named group while it is being initialized, as one step of the
 * InitializeAdEntry pipeline. Process looks up the group under args.Root by its account name,
 * calls the group's Add method with the entry's path and commits the change. An empty RoleName
 * turns the step off. Any failure ends in a logged warning instead of an exception, so later steps
 * still run.
 */
using System;
using System.DirectoryServices;
using LightLDAP.Configurations;
using LightLDAP.Helpers;
using Sitecore.StringExtensions;
using Sitecore.Diagnostics;

namespace LightLDAP.Pipelines.InitializeAdEntry
{
  public class AddToRole
  {
    public string RoleName { get; set; }

    public void Process(InitializeAdEntryArgs args)
    {
      Assert.ArgumentNotNull(args, nameof (args));
      // Leaving RoleName empty in configuration skips this step for every entry.
      if (string.IsNullOrEmpty(this.RoleName))
        return;
      try
      {
        // When GetRole finds no group it returns null. The Invoke call then throws, and the catch
        // below logs that as a warning like any other failure.
        using (DirectoryEntry role = this.GetRole(args.Root))
        {
          // Calls the group's Add method through the directory's automation interface, passing the
          // member's full ADsPath. The membership is only stored by CommitChanges on the next
          // line.
          role.Invoke("Add", args.DirectoryEntry.Path);
          role.CommitChanges();
        }
      }
      catch (Exception ex)
      {
        Log.Warn("LDAP: can't add the {0} entry to the {1} role.".FormatWith(args.DirectoryEntry.Path, this.RoleName), ex, this);
      }
    }

    private DirectoryEntry GetRole(DirectoryEntry root)
    {
      // The searcher is disposed after use; the entry returned from it is disposed by the caller.
      using (DirectorySearcher directorySearcher = new DirectorySearcher(root))
      {
        // The role name is escaped so that LDAP filter characters in it match literally. Only
        // objects of category group can match.
        directorySearcher.Filter = "(&(objectCategory=group)({0}={1}))".FormatWith(ObjectAttribute.SAMAccountName, EscapeHelper.EscapeCharacters(this.RoleName));
        SearchResult searchResult = directorySearcher.FindOne();
        if (searchResult != null)
          return searchResult.GetDirectoryEntry();
      }
      return null;
    }
  }
}
