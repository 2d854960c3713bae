/*
 * Looks up localized message text by key in the embedded resource set named
 * "LightLDAP.Properties.Resources" of this assembly. Each static field holds the text of its own
 * name, so SR.X is the key for resource entry X. The GetString overloads assert that the key is
 * non-empty, fetch the text for the current UI culture and, when arguments are given, run it
 * through string.Format.
 */
using System.Reflection;
using System.Resources;
using Sitecore.Diagnostics;

namespace LightLDAP.Resources
{
  public class SR
  {
    /// <summary>
    /// Built once per AppDomain and shared by all lookups. ResourceManager looks up the current UI
    /// culture first and falls back to the neutral resources. For a key present in neither,
    /// GetString returns null rather than throwing.
    /// </summary>
    private static readonly ResourceManager _rm = new ResourceManager("LightLDAP.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
    /// <summary>
    /// Each value comes from nameof, so FIND_USERS_BY_EMAIL_START holds exactly
    /// "FIND_USERS_BY_EMAIL_START". Renaming a field therefore also renames the key it looks up,
    /// and the resource file needs an entry with that same text. The fields are internal, so only
    /// this assembly refers to them, while GetString stays public.
    /// </summary>
    internal static readonly string FIND_USERS_BY_EMAIL_START = nameof (FIND_USERS_BY_EMAIL_START);
    internal static readonly string FIND_USERS_BY_EMAIL_END = nameof (FIND_USERS_BY_EMAIL_END);
    internal static readonly string FIND_USERS_BY_NAME_START = nameof (FIND_USERS_BY_NAME_START);
    internal static readonly string FIND_USERS_BY_NAME_END = nameof (FIND_USERS_BY_NAME_END);
    internal static readonly string SEARCH_NOT_SUPPORTED = nameof (SEARCH_NOT_SUPPORTED);
    internal static readonly string PAGE_INDEX_INVALID = nameof (PAGE_INDEX_INVALID);
    internal static readonly string PAGE_SIZE_INVALID = nameof (PAGE_SIZE_INVALID);
    internal static readonly string PAGE_INVALID = nameof (PAGE_INVALID);
    internal static readonly string GET_ALL_USERS_START = nameof (GET_ALL_USERS_START);
    internal static readonly string GET_ALL_USERS_END = nameof (GET_ALL_USERS_END);
    internal static readonly string GET_USER_START = nameof (GET_USER_START);
    internal static readonly string GET_USER_FOUND = nameof (GET_USER_FOUND);
    internal static readonly string GET_USER_NOT_FOUND = nameof (GET_USER_NOT_FOUND);
    internal static readonly string GET_USER_PK_START = nameof (GET_USER_PK_START);
    internal static readonly string GET_USER_PK_FOUND = nameof (GET_USER_PK_FOUND);
    internal static readonly string GET_USER_PK_NOT_FOUND = nameof (GET_USER_PK_NOT_FOUND);
    internal static readonly string CREATE_USER_START = nameof (CREATE_USER_START);
    internal static readonly string CREATE_USER_DONE = nameof (CREATE_USER_DONE);
    internal static readonly string CREATE_USER_FAILED = nameof (CREATE_USER_FAILED);
    internal static readonly string UPDATE_USER_START = nameof (UPDATE_USER_START);
    internal static readonly string UPDATE_USER_COMMENT = nameof (UPDATE_USER_COMMENT);
    internal static readonly string UPDATE_USER_DONE = nameof (UPDATE_USER_DONE);
    internal static readonly string ROLE_PROVIDER_SET_NAME = nameof (ROLE_PROVIDER_SET_NAME);
    /// <summary>
    /// LDAPPathUtil passes "INVALIDE_CONNECTION_STRING" and "MISSING_CONNECTION_STRING" as literal
    /// strings rather than through these fields. The field names, those literals and the resource
    /// entries must therefore keep identical spelling, character for character.
    /// </summary>
    internal static readonly string INVALIDE_CONNECTION_STRING = nameof (INVALIDE_CONNECTION_STRING);
    internal static readonly string MISSING_CONNECTION_STRING = nameof (MISSING_CONNECTION_STRING);
    internal static readonly string EMPTY_CONNECTION_STRING = nameof (EMPTY_CONNECTION_STRING);
    internal static readonly string ROLES_FOUND = nameof (ROLES_FOUND);
    internal static readonly string ROLE_FOUND = nameof (ROLE_FOUND);
    internal static readonly string ROLE_EXIST = nameof (ROLE_EXIST);
    internal static readonly string ROLE_NOT_EXIST = nameof (ROLE_NOT_EXIST);
    internal static readonly string BLANK_NAME = nameof (BLANK_NAME);
    internal static readonly string CREATE_ROLE_START = nameof (CREATE_ROLE_START);
    internal static readonly string ROLE_CREATED = nameof (ROLE_CREATED);
    internal static readonly string ROLE_ALREADY_EXIST = nameof (ROLE_ALREADY_EXIST);
    internal static readonly string ROLE_CREATE_FAILED = nameof (ROLE_CREATE_FAILED);
    internal static readonly string CAN_NOT_DELETE_ROLE = nameof (CAN_NOT_DELETE_ROLE);
    internal static readonly string DELETE_ROLE_START = nameof (DELETE_ROLE_START);
    internal static readonly string ROLE_DELETED = nameof (ROLE_DELETED);
    internal static readonly string ROLE_NOT_DELETED = nameof (ROLE_NOT_DELETED);
    internal static readonly string ROLE_DELETE_FATAL = nameof (ROLE_DELETE_FATAL);
    internal static readonly string ROLE_CANT_BE_BLANK = nameof (ROLE_CANT_BE_BLANK);
    internal static readonly string REMOVE_FROM_ROLE = nameof (REMOVE_FROM_ROLE);
    internal static readonly string USER_CANT_BE_BLANK = nameof (USER_CANT_BE_BLANK);
    internal static readonly string USER_NOT_IN_ROLE = nameof (USER_NOT_IN_ROLE);
    internal static readonly string REMOVE_USERS_FROM_ROLE_START = nameof (REMOVE_USERS_FROM_ROLE_START);
    internal static readonly string REMOVE_USERS_FROM_ROLE_FOUND = nameof (REMOVE_USERS_FROM_ROLE_FOUND);
    internal static readonly string REMOVE_USER_FROM_ROLE_START = nameof (REMOVE_USER_FROM_ROLE_START);
    internal static readonly string USER_CENT_BE_ROMOVED_FROM_ROLE = nameof (USER_CENT_BE_ROMOVED_FROM_ROLE);
    internal static readonly string COM_EXCEPTION = nameof (COM_EXCEPTION);
    internal static readonly string REMOVE_USERS_FROM_ROLE_FATAL = nameof (REMOVE_USERS_FROM_ROLE_FATAL);
    internal static readonly string USERS_TO_ROLE_UNEXISTED = nameof (USERS_TO_ROLE_UNEXISTED);
    internal static readonly string ADD_USER_TO_ROLE_NUMBER = nameof (ADD_USER_TO_ROLE_NUMBER);
    internal static readonly string ADD_USERS_TO_ROLE_USERS_NUMBER = nameof (ADD_USERS_TO_ROLE_USERS_NUMBER);
    internal static readonly string ADD_USERS_TO_ROLE_USER_ADD = nameof (ADD_USERS_TO_ROLE_USER_ADD);
    internal static readonly string ADD_USERS_TO_ROLE_FATAL = nameof (ADD_USERS_TO_ROLE_FATAL);
    internal static readonly string UNKNOWN_ERROR = nameof (UNKNOWN_ERROR);
    internal static readonly string USER_IN_ROLE_NOT_FOUND = nameof (USER_IN_ROLE_NOT_FOUND);
    internal static readonly string USER_IN_ROLE_USER_NOT_FOUND = nameof (USER_IN_ROLE_USER_NOT_FOUND);
    internal static readonly string USER_IN_ROLE_INDIRECT = nameof (USER_IN_ROLE_INDIRECT);
    internal static readonly string USER_MEMBEROF_FOUND = nameof (USER_MEMBEROF_FOUND);
    internal static readonly string USER_PRIMARY_GROUP_START = nameof (USER_PRIMARY_GROUP_START);
    internal static readonly string USER_PRIMARY_GROUP_FOUND = nameof (USER_PRIMARY_GROUP_FOUND);
    internal static readonly string USER_PRIMARY_GROUP_FOUND_USER = nameof (USER_PRIMARY_GROUP_FOUND_USER);
    internal static readonly string GET_ROLE_MEMBERS = nameof (GET_ROLE_MEMBERS);
    internal static readonly string GET_ROLE_MEMBERS_CONTAINS = nameof (GET_ROLE_MEMBERS_CONTAINS);
    internal static readonly string GET_ROLE_MEMBERS_SEARCH = nameof (GET_ROLE_MEMBERS_SEARCH);
    internal static readonly string GET_USER_MEMBERSHIP_PRIMARY = nameof (GET_USER_MEMBERSHIP_PRIMARY);
    internal static readonly string GET_USER_MEMBERSHIP_INDIRECT = nameof (GET_USER_MEMBERSHIP_INDIRECT);
    internal static readonly string GET_USER_MEMBERSHIP_NESTED = nameof (GET_USER_MEMBERSHIP_NESTED);
    internal static readonly string NOT_INITIALIZED = nameof (NOT_INITIALIZED);
    internal static readonly string PARAM_CANT_BE_EMPTY = nameof (PARAM_CANT_BE_EMPTY);
    internal static readonly string PARAM_IS_TOO_LONG = nameof (PARAM_IS_TOO_LONG);
    internal static readonly string DUPLICATED_EMAIL = nameof (DUPLICATED_EMAIL);
    internal static readonly string DELETE_INACTIVE_PROFILES = nameof (DELETE_INACTIVE_PROFILES);
    internal static readonly string DELETED_INACTIVE_NUMBER = nameof (DELETED_INACTIVE_NUMBER);
    internal static readonly string DELETE_PROFILES_START = nameof (DELETE_PROFILES_START);
    internal static readonly string DELETE_PROFILES_END = nameof (DELETE_PROFILES_END);
    internal static readonly string FIND_INACTIVE_BY_NAME_START = nameof (FIND_INACTIVE_BY_NAME_START);
    internal static readonly string FIND_INACTIVE_BY_NAME_END = nameof (FIND_INACTIVE_BY_NAME_END);
    internal static readonly string FIND_INACTIVE_BY_NAME_NUMBER = nameof (FIND_INACTIVE_BY_NAME_NUMBER);
    internal static readonly string FIND_PROFILE_BY_NAME = nameof (FIND_PROFILE_BY_NAME);
    internal static readonly string FIND_PROFILE_BY_NAME_FOUND = nameof (FIND_PROFILE_BY_NAME_FOUND);
    internal static readonly string FIND_PROFILE_BY_NAME_NUMBER = nameof (FIND_PROFILE_BY_NAME_NUMBER);
    internal static readonly string PAGE_INDEX_NEGATIVE = nameof (PAGE_INDEX_NEGATIVE);
    internal static readonly string PAGE_SIZE_LESS_THAN_1 = nameof (PAGE_SIZE_LESS_THAN_1);
    internal static readonly string PAGE_UPPER_LIMIT = nameof (PAGE_UPPER_LIMIT);
    internal static readonly string NOT_AD_CUSTOM_PROPERTY = nameof (NOT_AD_CUSTOM_PROPERTY);
    internal static readonly string AD_CUSTOM_PROPERTY = nameof (AD_CUSTOM_PROPERTY);
    internal static readonly string GET_ALL_INACTIVE_PROFILE_START = nameof (GET_ALL_INACTIVE_PROFILE_START);
    internal static readonly string GET_ALL_INACTIVE_PROFILE_FOUND = nameof (GET_ALL_INACTIVE_PROFILE_FOUND);
    internal static readonly string GET_ALL_INACTIVE_PROFILE_NUMBER = nameof (GET_ALL_INACTIVE_PROFILE_NUMBER);
    internal static readonly string GET_ALL_PROFILES_START = nameof (GET_ALL_PROFILES_START);
    internal static readonly string GET_ALL_PROFILES_FOUND = nameof (GET_ALL_PROFILES_FOUND);
    internal static readonly string GET_ALL_PROFILES_NUMBER = nameof (GET_ALL_PROFILES_NUMBER);
    internal static readonly string GET_PROPERTY_VALUES_USER = nameof (GET_PROPERTY_VALUES_USER);
    internal static readonly string GET_PROPERTY_VALUES_PROPERTY = nameof (GET_PROPERTY_VALUES_PROPERTY);
    internal static readonly string SET_PROPERTY_VALUES_PROPERTY = nameof (SET_PROPERTY_VALUES_PROPERTY);
    internal static readonly string DELETE_PROFILE_START = nameof (DELETE_PROFILE_START);
    internal static readonly string DELETE_PROFILE_PROPERTY = nameof (DELETE_PROFILE_PROPERTY);
    internal static readonly string USER_CONTAINS_BACKSLASH = nameof (USER_CONTAINS_BACKSLASH);
    internal static readonly string ACCESS_DENIED = nameof (ACCESS_DENIED);
    internal static readonly string ROLE_IS_NOT_EMPTY = nameof (ROLE_IS_NOT_EMPTY);
    internal static readonly string ROLE_OR_USERS_NOT_FOUND = nameof (ROLE_OR_USERS_NOT_FOUND);
    internal static readonly string ROLE_OR_USER_LIST_IS_EMPTY = nameof (ROLE_OR_USER_LIST_IS_EMPTY);
    internal static readonly string USER_NOT_IN_ROLE_FRENDLY = nameof (USER_NOT_IN_ROLE_FRENDLY);
    internal static readonly string USER_NOT_FOUND = nameof (USER_NOT_FOUND);
    internal static readonly string THERE_IS_A_NAMIG_VIOLATION = nameof (THERE_IS_A_NAMIG_VIOLATION);
    internal static readonly string READ_ONLY_MODE_ENABLED = nameof (READ_ONLY_MODE_ENABLED);
    /// <summary>
    /// These are static readonly fields, not const. They are set when the type initializes, so they
    /// cannot be used as switch case labels or attribute arguments, where a compile-time constant
    /// is required.
    /// </summary>
    internal static readonly string ROLE_CACHE_IS_DISABLED = nameof (ROLE_CACHE_IS_DISABLED);

    /// <summary>
    /// Returns the raw text without formatting, so any {0}-style placeholders come back unchanged.
    /// A key with no resource entry yields null.
    /// </summary>
    public static string GetString(string name)
    {
      Assert.IsNotNullOrEmpty(name, nameof (name));
      return SR._rm.GetString(name);
    }

    /// <summary>
    /// Overload resolution picks this method for a call with exactly one string argument; the
    /// string fills {0}. If the key has no entry, string.Format gets a null format and throws
    /// ArgumentNullException. A placeholder above {0} in the text throws FormatException.
    /// </summary>
    public static string GetString(string name, string param)
    {
      Assert.IsNotNullOrEmpty(name, nameof (name));
      return string.Format(SR._rm.GetString(name), param);
    }

    /// <summary>
    /// Used for non-string or multiple arguments. For example, text "Found {0} of {1}" with (3, 10)
    /// gives "Found 3 of 10". Text that references more placeholders than there are parameters
    /// throws FormatException. A missing key throws ArgumentNullException, because the format
    /// passed to string.Format is null.
    /// </summary>
    public static string GetString(string name, params object[] parameters)
    {
      Assert.IsNotNullOrEmpty(name, nameof (name));
      return string.Format(SR._rm.GetString(name), parameters);
    }
  }
}
