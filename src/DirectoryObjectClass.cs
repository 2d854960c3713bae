using LightLDAP.Data;

namespace LightLDAP
{
  /// <summary>
  /// Object classes of the accounts, as the directory type the inner provider reports: Active
  /// Directory keeps users as user objects.
  /// </summary>
  public static class DirectoryObjectClass
  {
    public const int User = (int)DirectoryType.AD;
  }
}
