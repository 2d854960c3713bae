/*
 * Collects membership provider settings in two steps: Initialize reads attribute names and options
 * from the provider configuration, while InitializeHidden uses reflection to read private fields
 * of the framework provider and of its internal directory-info object. InitializeHidden needs that
 * provider to have populated directoryInfo already, and it ends by wrapping a DirectoryEntry for
 * the container path with the configured credentials. Being a struct, these methods change only
 * the instance they are called on, so calling them on a copy leaves the original unchanged.
 */
using System;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using IDirectoryEntry = LightLDAP.ActiveDirectory.IDirectoryEntry;
using DirectoryEntry = LightLDAP.ActiveDirectory.DirectoryEntry;
using PartialDataSource = LightLDAP.DataSource.PartialDataSource;
using ReflectionUtil = LightLDAP.Utility.ReflectionUtil;
using StringUtil = LightLDAP.Utility.StringUtil;

namespace LightLDAP
{
  public struct MembershipProviderSettings
  {
    internal void InitializeHidden(IAdMembershipProvider provider,bool isInnerFailed)
    {
      var providerType = provider.HiddenSettingsInType;
      // Private fields are looked up on the declaring type, which HiddenSettingsInType supplies.
      directoryInfo = ReflectionUtil.GetField<object>(providerType, "directoryInfo", provider);

      var directoryInfoType = directoryInfo.GetType();

      // When the caller reports that inner initialization failed, the provider is forced into its
      // initialized state and given a new LdapConnection built with its own validation auth type,
      // so its members that read those fields can run.
      if (isInnerFailed)
      {
        ReflectionUtil.SetField(providerType, "initialized", provider, true);

        var connection = ReflectionUtil.ExecuteMethod<LdapConnection>(directoryInfoType, "CreateNewLdapConnection",
          directoryInfo,
          ReflectionUtil.GetField<AuthType>(providerType, "authTypeForValidation", provider));

        ReflectionUtil.SetField(providerType, "connection", provider, connection);
      }


      MaxEmailLength = ReflectionUtil.GetField<int>(providerType, "maxEmailLength", provider);
      MaxCommentLength = ReflectionUtil.GetField<int>(providerType, "maxCommentLength", provider);
      MaxUsernameLength = ReflectionUtil.GetField<int>(providerType, "maxUsernameLength", provider);

      UserNameIsUpn = ReflectionUtil.GetField<bool>(providerType, "usernameIsUPN", provider);

      // These values live on the directory-info object, not on the provider.
      DirectoryType = ReflectionUtil.GetField<int>(directoryInfoType, "directoryType", directoryInfo);
      AdLockoutDuration = ReflectionUtil.GetField<TimeSpan>(directoryInfoType, "adLockoutDuration", directoryInfo);
      ClientSearchTimeout = ReflectionUtil.GetField<int>(directoryInfoType, "clientSearchTimeout", directoryInfo);
      ServerSearchTimeout = ReflectionUtil.GetField<int>(directoryInfoType, "serverSearchTimeout", directoryInfo);

      containerDn = ReflectionUtil.GetField<string>(directoryInfoType, "containerDN", directoryInfo);

      AuthType = ReflectionUtil.GetField<AuthenticationTypes>(directoryInfoType, "authenticationType", directoryInfo);


      // Needs containerDn, read just above, to build the ADsPath.
      AdsPath = ReflectionUtil.ExecuteMethod<string>(directoryInfoType, "GetADsPath", directoryInfo, containerDn);
      UserName = ReflectionUtil.ExecuteMethod<string>(directoryInfoType, "GetUsername", directoryInfo);
      Password = ReflectionUtil.ExecuteMethod<string>(directoryInfoType, "GetPassword", directoryInfo);

      // Constructing a DirectoryEntry does not contact the server; binding happens on first use.
      Root = new DirectoryEntry(new System.DirectoryServices.DirectoryEntry(AdsPath, UserName, Password, AuthType));
    }


    /// <summary>
    /// Unlike the other members, these two have public setters and can be changed after
    /// initialization.
    /// </summary>
    public string containerDn { get; set; }
    public object directoryInfo { get; set; }

    internal void Initialize(NameValueCollection config)
    {
      // Username and email maps fall back to "userPrincipalName" and "mail"; the other attribute
      // maps stay null when their key is absent.
      AttributeMapUsername = config["attributeMapUsername"] ?? "userPrincipalName";
      AttributeMapEmail = config["attributeMapEmail"] ?? "mail";
      AttributeMapPasswordQuestion = config["attributeMapPasswordQuestion"];
      AttributeMapFailedPasswordAnswerLockoutTime = config["attributeMapFailedPasswordAnswerLockoutTime"];
      AttributeMapFailedPasswordAnswerCount = config["attributeMapFailedPasswordAnswerCount"];
      AttributeMapFailedPasswordAnswerTime = config["attributeMapFailedPasswordAnswerTime"];

      EnableSearchMethods = StringUtil.GetBool(config["enableSearchMethods"], false);
      PasswordAnswerAttemptLockoutDuration =
        StringUtil.GetIntValue(config["passwordAnswerAttemptLockoutDuration"], 30, false, 0);

      // int.TryParse writes 0 when parsing fails, so a missing or non-numeric serverPageTimeLimit
      // gives 0, not -1; "120" gives 120.
      var intValue = -1;
      int.TryParse(config["serverPageTimeLimit"], out intValue);
      ServerPageTimeLimit = intValue;
      ApplicationName = config["applicationName"];

      // A fixed UTC constant, set whatever the configuration says.
      DefaultLastLockoutDate = new DateTime(1754, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      UseNotification = StringUtil.GetBool(config["useNotification"], true);
    }




    public bool EnableSearchMethods { get; private set; }
    public bool UseNotification { get; private set; }
    public DateTime DefaultLastLockoutDate { get; private set; }
    public string ApplicationName { get; private set; }
    public int ServerPageTimeLimit { get; private set; }
    public string AttributeMapFailedPasswordAnswerTime { get; private set; }
    public string AttributeMapFailedPasswordAnswerCount { get; private set; }
    public string AttributeMapFailedPasswordAnswerLockoutTime { get; private set; }
    public string AttributeMapPasswordQuestion { get; private set; }
    public string AttributeMapEmail { get; private set; }
    public string AttributeMapUsername { get; private set; }
    public int MaxEmailLength { get; private set; }
    public int MaxCommentLength { get; private set; }
    public int MaxUsernameLength { get; private set; }
    public int ServerSearchTimeout { get; private set; }
    public int ClientSearchTimeout { get; private set; }
    public TimeSpan AdLockoutDuration { get; private set; }
    public int DirectoryType { get; private set; }
    public IDirectoryEntry Root { get; private set; }
    public PartialDataSource Source { get; private set; }
    public bool UserNameIsUpn { get; private set; }
    public AuthenticationTypes AuthType { get; private set; }
    public string AdsPath { get; private set; }
    public string UserName { get; private set; }
    public string Password { get; private set; }
    public int PasswordAnswerAttemptLockoutDuration { get; private set; }
  }
}
