// Stand-in for System.Web.Security.ActiveDirectoryMembershipUser, which Mono's System.Web lacks:
// a membership user whose key is the account's security identifier.
using System;
using System.Security.Principal;

namespace System.Web.Security
{
    public class ActiveDirectoryMembershipUser : MembershipUser
    {
        public ActiveDirectoryMembershipUser(string providerName, string name, object providerUserKey, string email, string passwordQuestion, string comment, bool isApproved, bool isLockedOut, DateTime creationDate, DateTime lastLoginDate, DateTime lastActivityDate, DateTime lastPasswordChangedDate, DateTime lastLockoutDate)
            : base(providerName, name, (SecurityIdentifier)providerUserKey, email, passwordQuestion, comment, isApproved, isLockedOut, creationDate, lastLoginDate, lastActivityDate, lastPasswordChangedDate, lastLockoutDate)
        {
        }
    }
}
