/*
 * Redeclares the same three enums in a second namespace with identical numeric values, with the
 * flag values written in hexadecimal.
 */
using System.Security.Principal;
using System.DirectoryServices;
using ActiveDs;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Win32;

namespace croam_util_helper_addata
{  
    public enum PRINCIPAL_SEARCH_RESULTS {
	    STRING_USERNOTFOUND,
	    STRING_AMBIGUOUS_SEARCH
    }

    public enum ROAMING_TOKEN_FLAG
    {
	    TOKEN_FLAG_TOMBSTONE	    = 0x00000001,
	    TOKEN_FLAG_UNREADABLE	    = 0x00000002,
	    TOKEN_FLAG_UNWRITEABLE	    = 0x00000004,
	    TOKEN_FLAG_UNROAMABLE	    = 0x00000008,
	    TOKEN_FLAG_TYPED		    = 0x00000010,
	    TOKEN_FLAG_TYPE_ENCRYPT     = 0x00000020,
	    /// <summary>
	    /// Bit 28, apart from the six low flag bits.
	    /// </summary>
	    TOKEN_UNKNOWN_FLAG          = 0x10000000
    }

    public enum ROAMING_CREDENTIAL_TYPE
    {
	    /// <summary>
	    /// Implicit numbering from 0 matches the other copy member for member, and inserting a
	    /// member shifts every later value.
	    /// </summary>
	    TYPE_DPAPI,
	    TYPE_RSA_KEY,
	    TYPE_DSS_KEY,
	    TYPE_MY_STORE,
	    TYPE_REQUEST,
	    TYPE_CREDMAN,
	    TYPE_FILE_MAX,
	    TYPE_CNG_MY_STORE,
	    TYPE_CNG_REQUEST,
	    TYPE_CNG_KEY,
	    TYPE_UNDEFINED
    }
    
}
