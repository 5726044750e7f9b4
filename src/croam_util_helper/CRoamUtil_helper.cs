/*
 * Numeric codes for principal lookup failures, roaming credential kinds and roaming token flags.
 */
namespace croam_util_helper
{
  public enum PRINCIPAL_SEARCH_RESULTS
  {
    STRING_USERNOTFOUND,
    STRING_AMBIGUOUS_SEARCH,
  }
}

namespace croam_util_helper
{
  public enum ROAMING_CREDENTIAL_TYPE
  {
    TYPE_DPAPI,
    TYPE_RSA_KEY,
    TYPE_DSS_KEY,
    TYPE_MY_STORE,
    TYPE_REQUEST,
    TYPE_CREDMAN,
    /// <summary>
    /// TYPE_FILE_MAX takes 6, so the CNG kinds are 7 to 9 and TYPE_UNDEFINED is 10.
    /// </summary>
    TYPE_FILE_MAX,
    TYPE_CNG_MY_STORE,
    TYPE_CNG_REQUEST,
    TYPE_CNG_KEY,
    TYPE_UNDEFINED,
  }
}

namespace croam_util_helper
{
  public enum ROAMING_TOKEN_FLAG
  {
    /// <summary>
    /// Single-bit values that can be OR-ed together, e.g. TOMBSTONE | UNROAMABLE = 9.
    /// </summary>
    TOKEN_FLAG_TOMBSTONE = 1,
    TOKEN_FLAG_UNREADABLE = 2,
    TOKEN_FLAG_UNWRITEABLE = 4,
    TOKEN_FLAG_UNROAMABLE = 8,
    TOKEN_FLAG_TYPED = 16,
    TOKEN_FLAG_TYPE_ENCRYPT = 32,
    TOKEN_UNKNOWN_FLAG = 268435456,
  }
}
