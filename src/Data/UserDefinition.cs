/*
 * Copies a MembershipUser's fields into a read-only snapshot that the Sitecore cache can hold and
 * size, and turns such a snapshot back into a SitecoreADMembershipUser. Both explicit conversions
 * pass null through, so a user that is not found stays null either way. Only the values travel:
 * the user built back has none of its tracked fields marked as changed.
 */
using System;
using System.Web.Security;
using LightLDAP.Configurations;
using Sitecore.Caching;

namespace LightLDAP.Data
{
    /// <summary>
    /// The values of a membership user as the user cache keeps them, sized for the cache.
    /// </summary>
    public class UserDefinition : ICacheable
    {
        #region Constructors
        public UserDefinition(MembershipUser user)
        {
            ProviderName = user.ProviderName;
            UserName = user.UserName;
            ProviderUserKey = user.ProviderUserKey;
            Email = user.Email;
            PasswordQuestion = user.PasswordQuestion;
            Comment = user.Comment;
            IsApproved = user.IsApproved;
            IsLockedOut = user.IsLockedOut;
            CreationDate = user.CreationDate;
            LastLoginDate = user.LastLoginDate;
            LastActivityDate = user.LastActivityDate;
            LastPasswordChangedDate = user.LastPasswordChangedDate;
            LastLockoutDate = user.LastLockoutDate;
            // Starts true; the public setter lets it be switched off.
            Cacheable = true;
        }
        #endregion // Constructors

        #region Conversions
        public static explicit operator UserDefinition(MembershipUser user)
        {
            return user == null ? null : new UserDefinition(user);
        }

        public static explicit operator SitecoreADMembershipUser(UserDefinition user)
        {
            // valuesAreUpdated is false, so email, comment and approval count as unchanged until
            // they are set again.
            return user == null ? null : new SitecoreADMembershipUser(user.ProviderName, user.UserName, user.ProviderUserKey, user.Email, user.PasswordQuestion, user.Comment, user.IsApproved, user.IsLockedOut, user.CreationDate, user.LastLoginDate, user.LastActivityDate, user.LastPasswordChangedDate, user.LastLockoutDate, false);
        }
        #endregion // Conversions

        #region ICacheable Members
        public event DataLengthChangedDelegate DataLengthChanged;

        /// <summary>
        /// Two bytes per character of the texts, plus the fixed sizes of the key, flags and dates.
        /// </summary>
        public long GetDataLength()
        {
            // Concatenation treats null as empty: ProviderName "ad", UserName "bob", Comment "x"
            // and no email or question give "adbobx", 6 characters, 12 bytes, before the fixed
            // sizes are added.
            var textLength = (ProviderName + UserName + Email + PasswordQuestion + Comment).Length * 2;
            return textLength + Size.SecurityIdentifierSize + 2 * Size.BoolSize + 5 * Size.DateTimeSize;
        }

        public bool Cacheable { get; set; }

        /// <summary>
        /// True because every value property has a private setter that only the constructor uses.
        /// </summary>
        public bool Immutable => true;
        #endregion

        #region Properties
        public string ProviderName { get; private set; }
        public string UserName { get; private set; }
        public object ProviderUserKey { get; private set; }
        public string Email { get; private set; }
        public string PasswordQuestion { get; private set; }
        public string Comment { get; private set; }
        public bool IsApproved { get; private set; }
        public bool IsLockedOut { get; private set; }
        public DateTime CreationDate { get; private set; }
        public DateTime LastLoginDate { get; private set; }
        public DateTime LastActivityDate { get; private set; }
        public DateTime LastPasswordChangedDate { get; private set; }
        public DateTime LastLockoutDate { get; private set; }
        #endregion // Properties
    }
}
