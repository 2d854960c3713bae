using System.DirectoryServices;
using LightLDAP.ActiveDirectory;

namespace LightLDAP
{
  /// <summary>
  /// Hands out the searchers and entries a provider works through.
  /// </summary>
  public interface IAdProvider
  {
    IDirectorySearcher GetAdSearcher();

    IDirectoryEntry GetDirectoryEntry(string connectionString, string user, string password, AuthenticationTypes types);
  }
}
