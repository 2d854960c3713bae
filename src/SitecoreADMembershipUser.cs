/*
 * Extends MembershipUser so that setting Email, Comment or IsApproved also raises a matching
 * internal flag. Both constructors set the flags' starting state from valuesAreUpdated, true
 * marking all three as changed and false as unchanged, and a later set through the overriding
 * properties raises only the flag concerned. Code in the same assembly reads the flags to tell
 * which of these fields to write back.
 */
using System;
using System.Web.Security;

namespace LightLDAP
{
  /// <summary>
  /// Membership user that records which of the fields UpdateUser writes back (email, comment,
  /// approval) have been changed since it was read.
  /// </summary>
  public class SitecoreADMembershipUser : MembershipUser
  {
    /// <summary>
    /// Internal, so only this assembly reads or clears them; nothing here lowers a flag once it is
    /// raised.
    /// </summary>
    internal bool emailModified;
    internal bool commentModified;
    internal bool isApprovedModified;

    /// <summary>
    /// Copies the user; valuesAreUpdated marks every tracked field as changed or unchanged.
    /// </summary>
    public SitecoreADMembershipUser(MembershipUser user, bool valuesAreUpdated)
      : this(user.ProviderName, user.UserName, user.ProviderUserKey, user.Email, user.PasswordQuestion, user.Comment, user.IsApproved, user.IsLockedOut, user.CreationDate, user.LastLoginDate, user.LastActivityDate, user.LastPasswordChangedDate, user.LastLockoutDate, valuesAreUpdated)
    {
    }

    public SitecoreADMembershipUser(string providerName, string name, object providerUserKey, string email, string passwordQuestion, string comment, bool isApproved, bool isLockedOut, DateTime creationDate, DateTime lastLoginDate, DateTime lastActivityDate, DateTime lastPasswordChangedDate, DateTime lastLockoutDate, bool valuesAreUpdated)
      : base(providerName, name, providerUserKey, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockoutDate)
    {
      emailModified = valuesAreUpdated;
      commentModified = valuesAreUpdated;
      isApprovedModified = valuesAreUpdated;
    }

    public override string Email
    {
      get => base.Email;
      set
      {
        // The flag rises on every set, even when the new value equals the old one.
        base.Email = value;
        emailModified = true;
      }
    }

    public override string Comment
    {
      get => base.Comment;
      set
      {
        base.Comment = value;
        commentModified = true;
      }
    }

    public override bool IsApproved
    {
      get => base.IsApproved;
      set
      {
        base.IsApproved = value;
        isApprovedModified = true;
      }
    }
  }
}
