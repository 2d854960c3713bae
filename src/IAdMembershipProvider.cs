/*
 * Lists the MembershipProvider settings and user operations that the outer provider calls on its
 * inner one, plus Initialize and the type holding the hidden settings. Through IAdProvider it also
 * hands out the searchers and entries used for directory work.
 */
using System;
using System.Collections.Specialized;
using System.Web.Security;

namespace LightLDAP
{
  /// <summary>
  /// The inner membership provider that SitecoreADMembershipProvider delegates to, with the type
  /// that holds its hidden settings.
  /// </summary>
  public interface IAdMembershipProvider : IAdProvider
  {
    /// <summary>
    /// The stub returns its own type, whose private fields
    /// MembershipProviderSettings.InitializeHidden reads.
    /// </summary>
    Type HiddenSettingsInType { get; }

    /// <summary>
    /// In the stub every setting below is read from config here, so before Initialize they hold
    /// default values.
    /// </summary>
    void Initialize(string name, NameValueCollection config);

    bool EnableSearchMethods { get; }
    int PasswordAnswerAttemptLockoutDuration { get; }
    bool EnablePasswordReset { get; }
    bool EnablePasswordRetrieval { get; }
    int MaxInvalidPasswordAttempts { get; }
    int MinRequiredNonAlphanumericCharacters { get; }
    int MinRequiredPasswordLength { get; }
    int PasswordAttemptWindow { get; }
    MembershipPasswordFormat PasswordFormat { get; }
    string PasswordStrengthRegularExpression { get; }
    bool RequiresQuestionAndAnswer { get; }
    bool RequiresUniqueEmail { get; }

    bool ChangePassword(string username, string oldPassword, string newPassword);
    bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer);
    /// <summary>
    /// Gives null on failure, with the reason in status.
    /// </summary>
    MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status);
    int GetNumberOfUsersOnline();
    string GetPassword(string username, string answer);
    MembershipUser GetUser(string username, bool userIsOnline);
    /// <summary>
    /// The stub accepts only a SecurityIdentifier as the key and throws ArgumentException for
    /// anything else.
    /// </summary>
    MembershipUser GetUser(object providerUserKey, bool userIsOnline);
    string GetUserNameByEmail(string email);
    string ResetPassword(string username, string answer);
    bool UnlockUser(string userName);
    bool ValidateUser(string username, string password);
  }
}
