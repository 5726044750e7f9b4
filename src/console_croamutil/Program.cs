// Roaming Utility for debugging roaming data stored in AD
//     - Reads the users roaming attributes and their replication meta data from AD

using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Runtime.InteropServices.ComTypes;
using System.DirectoryServices.AccountManagement;

using croam_util_helper_addata;

namespace console_croamutil
{
    public class Program
    {
       //  AccountManagement Requires the .NET framework version 3.5

        public static Principal global_Principal;

        static String dcToUse;
        static string domainToUse;

        public static List<String> emailAddresses;

        public static RoamingTimeStamp rts;

        public static Dictionary<string, List<AttrReplicationMetaData>> AttrReplicationMetaDataDictionary;

        public static List<ObjReplicationMetaData> ObjReplicationMetaDataList;

        static List<String> msPKIAttributeValues = null;

        public static string msDPAPI;
        public static string msPKIAC;
        public static string msPKITime;
        static string pwdLastSet;
        static string emailAttr;

        public static DateTime pwdLastSetDateTime;

        public static ulong dpapiPresentSize = 0;
        public static ulong dpapiAbsentSize = 0;
        public static ulong mspkiacPresentSize = 0;
        public static ulong mspkiacAbsentSize = 0;
        
        // ======================================================================
        //  The dll import to get the AD meta data
       [DllImport("ntdsapi.dll", EntryPoint = "DsBind", CharSet = CharSet.Auto)]
        public static extern uint DsBind(
        string DomainControllerName, // in, optional
        string DnsDomainName, // in, optional
        out IntPtr phDS // out
        );

        // Get attributes from object in the Active Directory
        public static SearchResultEntryCollection getAttributeData(string[] attributeList)
        {
            // Base scope reads only the principal's own object, so the collection holds at most
            // one entry; an empty result means the filter did not match that object.
            SearchRequest userDataRequest = new SearchRequest(global_Principal.DistinguishedName, "(objectclass=user)", System.DirectoryServices.Protocols.SearchScope.Base, attributeList);
            // A new connection is opened per call and never disposed; the request is sent to the
            // DC in dcToUse, so doTheWork must set it first.
            LdapConnection myLdapConnection = new LdapConnection(dcToUse);
            SearchResponse myUserAttributeData = (SearchResponse)myLdapConnection.SendRequest(userDataRequest);
            return myUserAttributeData.Entries;
        }


        // Get the user data from AD
        private static void getUserData(Principal myPrincipal)
        {

            msDPAPI = "msPKIDPAPIMasterKeys";
            msPKIAC = "msPKIAccountCredentials";
            msPKITime = "msPKIRoamingTimeStamp";
            emailAttr = "mail";
            pwdLastSet = "pwdLastSet";

            List<string> attributeList = new List<string> { emailAttr, msPKITime, pwdLastSet, msPKIAC, msDPAPI};

            string distinguishedName = myPrincipal.DistinguishedName;
            System.DirectoryServices.Protocols.SearchResultEntryCollection userWithAttributes = getAttributeData(attributeList.ToArray());

            // Prefer the DN returned by the directory over the one from the principal, since it is
            // the one the replication metadata calls will look up. With no entry the principal's
            // DN is kept.
            if (userWithAttributes.Count > 0) { distinguishedName = userWithAttributes[0].DistinguishedName; }

            // All result fields are reset here, so data from a previous user never survives into a
            // new lookup, even if this user lacks some attributes.
            emailAddresses = new List<String>();
            pwdLastSetDateTime = new DateTime();

            msPKIAttributeValues = new List<string>();

            rts = new RoamingTimeStamp();
            
            foreach (SearchResultEntry entry in userWithAttributes)
            {

                // Email Address
                if (entry.Attributes.Contains(emailAttr))
                {
                    for (int emailCounter = 0; emailCounter < entry.Attributes[emailAttr].Count; emailCounter++)
                    {
                        String myEmailAddress = entry.Attributes[emailAttr][emailCounter].ToString();
                        emailAddresses.Add(myEmailAddress);
                    }
                }

                // Password Last Set
                if (entry.Attributes.Contains(pwdLastSet))
                {
                    // pwdLastSet comes back over LDAP as a decimal string, which Convert.ToInt64
                    // parses; only the first value is read.
                    long pwdLastSetValue = Convert.ToInt64(entry.Attributes[pwdLastSet][0]);

                    // getDateTimeFromFileTime of a zeroed FILETIME is the FILETIME epoch
                    // (1601-01-01 UTC), so adding the raw pwdLastSet value as ticks gives the UTC
                    // time it counts from that epoch. A value of 0 (password must change) yields
                    // that epoch itself.
                    pwdLastSetDateTime = new DateTime(datetime_helper.getDateTimeFromFileTime(new System.Runtime.InteropServices.ComTypes.FILETIME()).Ticks + pwdLastSetValue, DateTimeKind.Utc);
                }

                // RoamingTimeStamp
                if (entry.Attributes.Contains(msPKITime))
                {
                    // Only a warning; the first value is still used and any others are ignored.
                    if (entry.Attributes[msPKITime].Count != 1)
                    {
                        Console.WriteLine("There is more then one time value?");
                    }

                    // The timestamp value is read as at least 16 bytes: bytes 0-7 are the creation
                    // FILETIME and bytes 8-15 the modified FILETIME, both little-endian. A shorter
                    // value throws IndexOutOfRangeException, which doTheWork shows in its message
                    // box.
                    byte[] fileTimeBytes = (byte[])(entry.Attributes[msPKITime][0]);
                    byte[] myFileTime = new byte[8];

                    for (int i = 0; i < 8; i++)
                    {
                        myFileTime[i] = fileTimeBytes[i];
                    }
                    rts.CreationDate = datetime_helper.getFileTime(myFileTime);

                    myFileTime = new byte[8];

                    for (int i = 8; i < 16; i++)
                    {
                        myFileTime[i-8] = fileTimeBytes[i];
                    }
                    rts.ModifiedDate = datetime_helper.getFileTime(myFileTime);
                }

                // The Account Credentials
                if (entry.Attributes.Contains(msPKIAC))  { msPKIAttributeValues.Add(msPKIAC); }

                // The DPAPI Package
                if (entry.Attributes.Contains(msDPAPI))  { msPKIAttributeValues.Add(msDPAPI); }
            }

            AttrReplicationMetaDataDictionary = new Dictionary<string, List<AttrReplicationMetaData>>();
            IntPtr hds = IntPtr.Zero;
            
            // The return code of DsBind is ignored; if binding fails hds stays IntPtr.Zero and is
            // still passed on. The handle is never released here.
            DsBind(dcToUse, domainToUse, out hds);

            foreach (string s in msPKIAttributeValues)
            {
                List<AttrReplicationMetaData> myARMDList = croam_util_helper_addata.ad_data_helper.getAttributeReplicationMetaData(distinguishedName, s, hds);

                // Attributes with no replication entries are left out of the dictionary, so
                // callers must use ContainsKey rather than assume both names are present.
                if (myARMDList.Count > 0) 
                    { AttrReplicationMetaDataDictionary.Add(s, myARMDList); }
            }

            ObjReplicationMetaDataList = croam_util_helper_addata.ad_data_helper.getObjectReplicationMetaData(distinguishedName, hds);
        }

        public static void doTheWork(String dc, string user, string domain)
        {
            dcToUse = dc;
            domainToUse = domain;

            try
            {
                // Cleared on every call so a principal from an earlier run is never reused; this
                // makes the null test below always true.
                global_Principal = null;
                // An empty user or domain skips the lookup silently, leaving all results from the
                // previous run in place.
                if ((global_Principal == null) && (domain != "") && (user != ""))
                {
                    global_Principal = croam_util_helper_addata.ad_data_helper.getPrincipal(user, domain);

                    if (global_Principal != null)
                    {
                        getUserData(global_Principal);
                    }
                    else
                    {
                        Console.WriteLine("Trouble with the principle");
}
                }
            }
            catch (Exception ex)
            {
                // Any failure, including LDAP, bind and parsing errors from getUserData, ends up
                // here as a single message box.
                MessageBox.Show("Check the user name and domain name. \n" + ex.ToString(), "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        
            return;
        }

    }
}


    //
    // Class to wrap up all the code to support reading masterkeys for the dpapi and roambeacons stored in the actove directory
    //
    namespace croam_util_helper_addata
    {

        public class datetime_helper
        {

            /*
             * returns FILETIME value from strings of the form 'ff ff ff 7f 00 00 00 00'
             * 
             * Format:   a0      a1       a2      a3      a4      a5      a6      a7
             *         ff  ff   ff  7f   00  00   00  00   18  df   03  65   3c  02
             * 
             * FILETIME = (a4 << 32) + (a3 << 24) + (a2 << 16) + (a1 << 8) + a0
             * 
             * Windows FILETIME to C# DateTime
             * DateTime dt=DateTime.FromFileTimeUtc(long.Parse(s, System.Globalization.NumberStyles.HexNumber));
             * .Net DateTime to Windows FILETIME
             * dt.ToFileTime().ToString("X2")
             */

            // String to FILETIME
            public static System.Runtime.InteropServices.ComTypes.FILETIME getFileTime(String fileTimeString)
            {
                // Make sure string is even length 
                if (((fileTimeString.Length + 1) / 2) != (fileTimeString.Length / 2)) { fileTimeString = "0" + fileTimeString; }

                // Parse the String to a byte array
                byte[] fileTimeBytes = new Byte[8];
                // Bytes are filled from the end of the string backwards, so byte 0 is the last two
                // hex digits. For "1A2B" byte 0 is 0x2B and byte 1 is 0x1A. More than 16 digits
                // overflows the 8-byte array.
                for (int i = 0; i < (fileTimeString.Length + 1) / 2; i++)
                {
                    Int32 val = int.Parse(fileTimeString.Substring(fileTimeString.Length - (2 * (i + 1)), 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    fileTimeBytes[i] = Convert.ToByte(val.ToString(), 10);
                }

                System.Runtime.InteropServices.ComTypes.FILETIME myFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
                // Always false, since the array is created with length 8.
                if (fileTimeBytes.Length != 8)
                {
                    return (myFileTime);
                }

                // Bytes are assembled little-endian; shifting a byte of 0x80 or more left by 24
                // sets the sign bit of the int field, which still keeps the right bit pattern.
                myFileTime.dwLowDateTime = (fileTimeBytes[3] << 24) + (fileTimeBytes[2] << 16) + (fileTimeBytes[1] << 8) + fileTimeBytes[0];
                myFileTime.dwHighDateTime = (fileTimeBytes[7] << 24) + (fileTimeBytes[6] << 16) + (fileTimeBytes[5] << 8) + fileTimeBytes[4];

                return (myFileTime);
            }

            // Byte Array to FileTime
            public static System.Runtime.InteropServices.ComTypes.FILETIME getFileTime(byte[] fileTimeBytes)
            {
                System.Runtime.InteropServices.ComTypes.FILETIME myFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

                // Any array not exactly 8 bytes gives a zeroed FILETIME instead of an error.
                if (fileTimeBytes.Length != 8)
                {
                    return (myFileTime);
                }

                myFileTime.dwLowDateTime = (fileTimeBytes[3] << 24) + (fileTimeBytes[2] << 16) + (fileTimeBytes[1] << 8) + fileTimeBytes[0];
                myFileTime.dwHighDateTime = (fileTimeBytes[7] << 24) + (fileTimeBytes[6] << 16) + (fileTimeBytes[5] << 8) + fileTimeBytes[4];

                return (myFileTime);
            }

            // Ulong to long
            public static long IntFromLong(ulong longIntVal)
            {
                System.Runtime.InteropServices.ComTypes.FILETIME myFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

                // Splits the 64-bit value into 16 hex digits, the first 8 being the high half. For
                // 0x0000000100000002 the high part is 1 and the low part is 2, giving 4294967298.
                String lValueString = String.Format("{0:X16}", longIntVal);
                String highVal = lValueString.Substring(0, lValueString.Length - 8);
                String lowVal = lValueString.Substring(lValueString.Length - 8, 8);

                myFileTime.dwLowDateTime = int.Parse(lowVal, System.Globalization.NumberStyles.HexNumber);
                myFileTime.dwHighDateTime = int.Parse(highVal, System.Globalization.NumberStyles.HexNumber);

                // The cast to uint stops a low half with the top bit set from sign-extending into
                // the high half.
                return (uint)myFileTime.dwLowDateTime + (((long)myFileTime.dwHighDateTime) << 32);
            }
            
            // Large integer object to long
            public static long GetInt64(object largeIntVal)
            {
                if (largeIntVal == null) { throw new ArgumentNullException("longInt"); }
                
                ActiveDs.IADsLargeInteger longInt = (ActiveDs.IADsLargeInteger)largeIntVal;
                // LowPart is cast to uint for the same reason, so it does not sign-extend and
                // overwrite HighPart in the OR.
                return ((long)longInt.HighPart << 32) | (uint)longInt.LowPart;
            }

            // FileTime to DateTime
            public static DateTime getDateTimeFromFileTime(System.Runtime.InteropServices.ComTypes.FILETIME ft)
            {
                long highBits = ft.dwHighDateTime;
                // The low half must be read as unsigned; as a signed int, values of 0x80000000 and
                // above would subtract from the result.
                long lowBits = (uint)ft.dwLowDateTime;

                highBits = highBits << 32;

                // Throws ArgumentOutOfRangeException for negative values or values past
                // DateTime.MaxValue.
                DateTime myDateTime = DateTime.FromFileTimeUtc(highBits + lowBits);

                return (myDateTime);
            }
        }   // End of date_time_helper

        //
        // Helper class to deal with getting data from AD ands some oter intricies
        //
        public class ad_data_helper
        {
            // Get attributes from object in the Active Directory
            public static SearchResultEntryCollection getAttributeData(string dcToUse, string userDN, string[] attributeList)
            {
                // Unlike Program.getAttributeData, this searches the subtree below userDN, so it
                // can return more than one entry.
                SearchRequest userDataRequest = new SearchRequest(userDN, "(objectclass=user)", System.DirectoryServices.Protocols.SearchScope.Subtree, attributeList);
                LdapConnection myLdapConnection = new LdapConnection(dcToUse);
                SearchResponse myUserAttributeData = (SearchResponse)myLdapConnection.SendRequest(userDataRequest);
                return myUserAttributeData.Entries;
            }

            // Get the Principal using their username & domain
            public static Principal getPrincipal(string myUsername, string myDomain)
            {
                // The context is never disposed.
                PrincipalContext myPrincipalContext = new PrincipalContext(ContextType.Domain, myDomain);

                Principal myPrincipal;
                // Any name with an '=' is taken as a distinguished name; otherwise it is looked up
                // as a sAMAccountName. FindByIdentity returns null when nothing matches.
                if (myUsername.Contains("="))
                {
                    myPrincipal = Principal.FindByIdentity(myPrincipalContext, IdentityType.DistinguishedName, myUsername);
                }
                else
                {
                    myPrincipal = Principal.FindByIdentity(myPrincipalContext, IdentityType.SamAccountName, myUsername);
                }

                return (myPrincipal);
            }

            // ======================================================================
            //  The dll imports to read the replication meta data from the DC bound with DsBind
            [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
            static extern uint DsReplicaGetInfo2W(IntPtr hDS, int InfoType, string pszObject, IntPtr puuidForSourceDsaObjGuid,
                string pszAttributeName, string pszValue, uint dwFlags, uint dwEnumerationContext, out IntPtr ppInfo);

            [DllImport("ntdsapi.dll", ExactSpelling = true)]
            static extern void DsReplicaFreeInfo(int InfoType, IntPtr pInfo);

            const int DS_REPL_INFO_METADATA_2_FOR_OBJ = 9;
            const int DS_REPL_INFO_METADATA_2_FOR_ATTR_VALUE = 10;

            [StructLayout(LayoutKind.Sequential)]
            struct DS_REPL_VALUE_META_DATA_2
            {
                [MarshalAs(UnmanagedType.LPWStr)] public string pszAttributeName;
                [MarshalAs(UnmanagedType.LPWStr)] public string pszObjectDn;
                public uint cbData;
                public IntPtr pbData;
                public System.Runtime.InteropServices.ComTypes.FILETIME ftimeDeleted;
                public System.Runtime.InteropServices.ComTypes.FILETIME ftimeCreated;
                public uint dwVersion;
                public System.Runtime.InteropServices.ComTypes.FILETIME ftimeLastOriginatingChange;
                public Guid uuidLastOriginatingDsaInvocationID;
                public long usnOriginatingChange;
                public long usnLocalChange;
                [MarshalAs(UnmanagedType.LPWStr)] public string pszLastOriginatingDsaDN;
            }

            [StructLayout(LayoutKind.Sequential)]
            struct DS_REPL_ATTR_META_DATA_2
            {
                [MarshalAs(UnmanagedType.LPWStr)] public string pszAttributeName;
                public uint dwVersion;
                public System.Runtime.InteropServices.ComTypes.FILETIME ftimeLastOriginatingChange;
                public Guid uuidLastOriginatingDsaInvocationID;
                public long usnOriginatingChange;
                public long usnLocalChange;
                [MarshalAs(UnmanagedType.LPWStr)] public string pszLastOriginatingDsaDN;
            }

            // Converts the entries of a DsReplicaGetInfo2W answer (they follow cNumEntries and a
            // second DWORD) before the answer is freed; the value meta data comes in pages, the last
            // of which sets the context to -1. An error code ends the reading, so a first failing
            // call gives an empty list.
            static List<R> getReplicaInfo<T, R>(IntPtr hDS, int infoType, string objectDn, string attributeName, Func<T, R> convert)
            {
                List<R> entries = new List<R>();
                uint context = 0;
                IntPtr info;
                while (DsReplicaGetInfo2W(hDS, infoType, objectDn, IntPtr.Zero, attributeName, null, 0, context, out info) == 0)
                {
                    int count = Marshal.ReadInt32(info);
                    context = (uint)Marshal.ReadInt32(info, 4);
                    for (int i = 0; i < count; i++)
                    {
                        entries.Add(convert((T)Marshal.PtrToStructure(info + 8 + i * Marshal.SizeOf(typeof(T)), typeof(T))));
                    }
                    DsReplicaFreeInfo(infoType, info);
                    if (infoType != DS_REPL_INFO_METADATA_2_FOR_ATTR_VALUE || context == uint.MaxValue) { break; }
                }
                return entries;
            }

            // Get the replication meta data of every value of a linked attribute, deleted values too
            public static List<AttrReplicationMetaData> getAttributeReplicationMetaData(string objectDn, string attributeName, IntPtr hDS)
            {
                return getReplicaInfo(hDS, DS_REPL_INFO_METADATA_2_FOR_ATTR_VALUE, objectDn, attributeName, (DS_REPL_VALUE_META_DATA_2 value) =>
                {
                    AttrReplicationMetaData armd = new AttrReplicationMetaData();
                    armd.pszAttributeName = value.pszAttributeName;
                    armd.pszObjectDn = value.pszObjectDn;
                    armd.cbData = value.cbData;
                    armd.pbData = new byte[value.cbData];
                    if (value.cbData > 0) { Marshal.Copy(value.pbData, armd.pbData, 0, (int)value.cbData); }
                    armd.ftimeDeleted = value.ftimeDeleted;
                    armd.ftimeCreated = value.ftimeCreated;
                    armd.dwVersion = value.dwVersion;
                    armd.ftimeLastOriginatingChange = value.ftimeLastOriginatingChange;
                    armd.usnOriginatingChange = (ulong)value.usnOriginatingChange;
                    armd.usnLocalChange = (ulong)value.usnLocalChange;
                    armd.pszLastOriginatingDsaDN = value.pszLastOriginatingDsaDN;
                    return armd;
                });
            }

            // Get the replication meta data of the object's attributes
            public static List<ObjReplicationMetaData> getObjectReplicationMetaData(string objectDn, IntPtr hDS)
            {
                return getReplicaInfo(hDS, DS_REPL_INFO_METADATA_2_FOR_OBJ, objectDn, null, (DS_REPL_ATTR_META_DATA_2 attribute) =>
                {
                    ObjReplicationMetaData ormd = new ObjReplicationMetaData();
                    ormd.pszAttributeName = attribute.pszAttributeName;
                    ormd.dwVersion = attribute.dwVersion;
                    ormd.ftimeLastOriginatingChange = attribute.ftimeLastOriginatingChange;
                    ormd.usnOriginatingChange = (ulong)attribute.usnOriginatingChange;
                    ormd.usnLocalChange = (ulong)attribute.usnLocalChange;
                    ormd.pszLastOriginatingDsaDN = attribute.pszLastOriginatingDsaDN;
                    return ormd;
                });
            }
        }   // end of class ad_data

        // Class to turn a string of hex digits into bytes, two digits a byte
        public class HexEncoding
        {
            public static byte[] GetBytes(string hexString)
            {
                byte[] bytes = new byte[hexString.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hexString.Substring(2 * i, 2), 16);
                }
                return bytes;
            }
        }

        // Class to represent a RoamingCredential
        public class RoamingCredential
        {
            ROAMING_CREDENTIAL_TYPE credentialtype;
            string userdn;
            string id;
            System.Runtime.InteropServices.ComTypes.FILETIME tokenfiletime;
            DateTime tokendatetime;
            ROAMING_TOKEN_FLAG flags;
            int extra;
            string tokenhash;
            int tokensize;
            byte[] tokendata;

            // Useful field sizes
            int id_size = 96;
            int tokenhash_size = 20;
            int flag_size = 2;
            int extra_size = 2;
            int filetime_size = 8;
            int size_size = 4;

            public RoamingCredential()
            {
                credentialtype = ROAMING_CREDENTIAL_TYPE.TYPE_UNDEFINED;
                userdn = "";
                id = "";
                tokenfiletime = new System.Runtime.InteropServices.ComTypes.FILETIME();
                flags = ROAMING_TOKEN_FLAG.TOKEN_UNKNOWN_FLAG;
                extra = 0;
                tokenhash = "";
                tokensize = 0;
                tokendata = null;
                tokendatetime = new DateTime();
            }

            public RoamingCredential(string StringValue) : this(HexEncoding.GetBytes(StringValue)) { }

            public RoamingCredential(byte[] binaryvalueBytes)
            {
                // The type is stored as an ASCII digit, so subtracting 0x30 turns '1' into 1.
                credentialtype = (ROAMING_CREDENTIAL_TYPE)(binaryvalueBytes[1] - 0x30);
                // Reads 92 characters starting at offset 3, inside the 96-byte id area.
                id = System.Text.Encoding.ASCII.GetString(binaryvalueBytes, 3, 92);

                // FromFileTime converts to local time, unlike the UTC helpers above.
                tokendatetime = DateTime.FromFileTime(BitConverter.ToInt64(binaryvalueBytes, id_size));

                // The flags are read as a 4-byte integer at offset 104, which covers both
                // flag_size and extra_size; extra itself is never filled in.
                flags = (ROAMING_TOKEN_FLAG)BitConverter.ToInt32(binaryvalueBytes, 104);

                tokenhash = BitConverter.ToString(binaryvalueBytes, 108, tokenhash_size);

                // tokensize comes from the data itself; if it is negative or runs past the end of
                // the array, the allocation or Array.Copy throws.
                tokensize = BitConverter.ToInt32(binaryvalueBytes, 128);
                tokendata = new byte[tokensize];
                Array.Copy(binaryvalueBytes, 132, tokendata, 0, tokensize);
            }

            public ROAMING_CREDENTIAL_TYPE CredentialType { get { return credentialtype; } set { credentialtype = value; } }

            public string UserDN { get { return userdn; } set { userdn = value; } }

            public string TokenID { get { return id; } set { id = value; } }

            public System.Runtime.InteropServices.ComTypes.FILETIME LastModifiedFILETIME { get { return tokenfiletime; } set { tokenfiletime = value; } }

            public DateTime LastModifiedDateTime { get { return tokendatetime; } set { tokendatetime = value; } }

            public ROAMING_TOKEN_FLAG Flags { get { return flags; } set { flags = value; } }

            public int Extra { get { return extra; } set { extra = value; } }

            public string TokenHash { get { return tokenhash; } set { tokenhash = value; } }

            public int TokenSize { get { return tokensize; } set { tokensize = value; } }

            public byte[] TokenData { get { return tokendata; } set { tokendata = value; } }


            public override string ToString()
            {
                string _toString = "";

                _toString += "UserDN: " + userdn.ToString();

                _toString += "\nID: " + id.ToString();
                // FILETIME has no ToString override, so this prints the type name; tokenfiletime
                // is not set by the binary constructor.
                _toString += "\nFile Time: " + tokenfiletime.ToString();
                _toString += "\nFlags: " + flags.ToString();
                _toString += "\nExtra: " + extra.ToString();

                _toString += "\nToken Hash: " + tokenhash.ToString();
                _toString += "\nToken Data Size: " + tokensize.ToString();

                // Prints the array type name, not its contents, and throws if tokendata is null,
                // as it is after the default constructor.
                _toString += "\nToken Data: " + tokendata.ToString();

                return (_toString);
            }

        }   // End of class RoamingCredential

        // Class to represent the Object ReplicationMetaData
        public class ObjReplicationMetaData
        {
            string pszattributename;
            uint dwversion;
            System.Runtime.InteropServices.ComTypes.FILETIME ftimelastoriginatingchange;
            ulong usnoriginatingchange;
            ulong usnlocalchange;
            string pszlastoriginatingdsadn;

            public ObjReplicationMetaData()
            {
                pszattributename = "";
                dwversion = 0;
                ftimelastoriginatingchange = new System.Runtime.InteropServices.ComTypes.FILETIME();
                usnoriginatingchange = 0;
                usnlocalchange = 0;
                pszlastoriginatingdsadn = "";
            }

            public String pszAttributeName { get { return pszattributename; } set { pszattributename = value; } }
            public uint dwVersion { get { return dwversion; } set { dwversion = value; } }
            public System.Runtime.InteropServices.ComTypes.FILETIME ftimeLastOriginatingChange { get { return ftimelastoriginatingchange; } set { ftimelastoriginatingchange = value; } }
            public ulong usnOriginatingChange { get { return usnoriginatingchange; } set { usnoriginatingchange = value; } }
            public ulong usnLocalChange { get { return usnlocalchange; } set { usnlocalchange = value; } }
            public string pszLastOriginatingDsaDN { get { return pszlastoriginatingdsadn; } set { pszlastoriginatingdsadn = value; } }

        }   // End of object ObjReplicationMetaData

        // Class to represent the attribute ReplicationMetaData
        public class AttrReplicationMetaData
        {
            String pszattributename;
            String pszobjectdn;
            uint cbdata;
            byte[] pbdata;
            System.Runtime.InteropServices.ComTypes.FILETIME ftimedeleted;
            System.Runtime.InteropServices.ComTypes.FILETIME ftimecreated;
            uint dwversion;
            System.Runtime.InteropServices.ComTypes.FILETIME ftimelastoriginatingchange;
            ulong usnoriginatingchange;
            ulong usnlocalchange;
            string pszlastoriginatingdsadn;

            public AttrReplicationMetaData()
            {
                pszattributename = "";
                pszobjectdn = "";
                cbdata = 0;
                pbdata = new byte[0]; 
                ftimedeleted = new System.Runtime.InteropServices.ComTypes.FILETIME(); 
                ftimecreated = new System.Runtime.InteropServices.ComTypes.FILETIME();
                dwversion = 0;
                ftimelastoriginatingchange = new System.Runtime.InteropServices.ComTypes.FILETIME();
                usnoriginatingchange = 0;
                usnlocalchange = 0;
                pszlastoriginatingdsadn = "";
            }

            public String pszAttributeName { get { return pszattributename; } set { pszattributename = value; } }
            public String pszObjectDn { get { return pszobjectdn; } set { pszobjectdn = value; } }
            public uint cbData { get { return cbdata; } set { cbdata = value; } }
            public byte[] pbData { get { return pbdata; } set { pbdata = value; } }
            public System.Runtime.InteropServices.ComTypes.FILETIME ftimeDeleted { get { return ftimedeleted; } set { ftimedeleted = value; } }
            public System.Runtime.InteropServices.ComTypes.FILETIME ftimeCreated { get { return ftimecreated; } set { ftimecreated = value; } }
            public uint dwVersion { get { return dwversion; } set { dwversion = value; } }
            public System.Runtime.InteropServices.ComTypes.FILETIME ftimeLastOriginatingChange { get { return ftimelastoriginatingchange; } set { ftimelastoriginatingchange = value; } }
            public ulong usnOriginatingChange { get { return usnoriginatingchange; } set { usnoriginatingchange = value; } }
            public ulong usnLocalChange { get { return usnlocalchange; } set { usnlocalchange = value; } }
            public string pszLastOriginatingDsaDN { get { return pszlastoriginatingdsadn; } set { pszlastoriginatingdsadn = value; } }

        }   // End of object AttrReplicationMetaData

        // Class to represent a RoamingTimeStamp
        public class RoamingTimeStamp
        {
            System.Runtime.InteropServices.ComTypes.FILETIME lastupdate;
            System.Runtime.InteropServices.ComTypes.FILETIME creationdate;

            public RoamingTimeStamp()
            {
                lastupdate = new System.Runtime.InteropServices.ComTypes.FILETIME();
                creationdate = new System.Runtime.InteropServices.ComTypes.FILETIME();
            }

            public RoamingTimeStamp(System.Runtime.InteropServices.ComTypes.FILETIME creationDate, System.Runtime.InteropServices.ComTypes.FILETIME modifiedDate)
            {
                lastupdate = modifiedDate;
                creationdate = creationDate;
            }

            public System.Runtime.InteropServices.ComTypes.FILETIME ModifiedDate { get { return lastupdate; } set { lastupdate = value;  } }
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationDate { get { return creationdate; } set { creationdate = value;  } }

        }   // End of object RoamingTimeStamp

    }   // End of namespace

//----------------------------------------------------------------------
// Helper messages to print out the AD/DS Meta data

namespace croam_util_helper
{
    //
    // Class to wrap up the date and time helpers for the AD data
    //
    public class datetime_helper
    {

        // Helper functions to deal with some of the AD data

        /*
            * returns FILETIME value from strings of the form 'ff ff ff 7f 00 00 00 00'
            * 
            * Format:   a0      a1       a2      a3      a4      a5      a6      a7
            *         ff  ff   ff  7f   00  00   00  00   18  df   03  65   3c  02
            * 
            * FILETIME = (a4 << 32) + (a3 << 24) + (a2 << 16) + (a1 << 8) + a0
            * 
            * Windows FILETIME to C# DateTime
            * DateTime dt=DateTime.FromFileTimeUtc(long.Parse(s, System.Globalization.NumberStyles.HexNumber));
            * .Net DateTime to Windows FILETIME
            * dt.ToFileTime().ToString("X2")
            */

        // String to FILETIME
        public static System.Runtime.InteropServices.ComTypes.FILETIME getFileTime(String fileTimeString)
        {
            // Make sure string is even length 
            if (((fileTimeString.Length + 1) / 2) != (fileTimeString.Length / 2)) { fileTimeString = "0" + fileTimeString; }

            // Parse the String to a byte array
            byte[] fileTimeBytes = new Byte[8];
            // Same as the helper in croam_util_helper_addata: byte 0 is the last two hex digits,
            // and more than 16 digits overflows the array.
            for (int i = 0; i < (fileTimeString.Length + 1) / 2; i++)
            {
                Int32 val = int.Parse(fileTimeString.Substring(fileTimeString.Length - (2 * (i + 1)), 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                fileTimeBytes[i] = Convert.ToByte(val.ToString(), 10);
            }

            System.Runtime.InteropServices.ComTypes.FILETIME myFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
            // Always false, since the array is created with length 8.
            if (fileTimeBytes.Length != 8)
            {
                return (myFileTime);
            }

            myFileTime.dwLowDateTime = (fileTimeBytes[3] << 24) + (fileTimeBytes[2] << 16) + (fileTimeBytes[1] << 8) + fileTimeBytes[0];
            myFileTime.dwHighDateTime = (fileTimeBytes[7] << 24) + (fileTimeBytes[6] << 16) + (fileTimeBytes[5] << 8) + fileTimeBytes[4];

            return (myFileTime);
        }

        // Byte Array to FileTime
        public static System.Runtime.InteropServices.ComTypes.FILETIME getFileTime(byte[] fileTimeBytes)
        {
            System.Runtime.InteropServices.ComTypes.FILETIME myFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

            // Any array not exactly 8 bytes gives a zeroed FILETIME instead of an error.
            if (fileTimeBytes.Length != 8)
            {
                return (myFileTime);
            }

            myFileTime.dwLowDateTime = (fileTimeBytes[3] << 24) + (fileTimeBytes[2] << 16) + (fileTimeBytes[1] << 8) + fileTimeBytes[0];
            myFileTime.dwHighDateTime = (fileTimeBytes[7] << 24) + (fileTimeBytes[6] << 16) + (fileTimeBytes[5] << 8) + fileTimeBytes[4];

            return (myFileTime);
        }

        // Ulong to long
        public static long IntFromLong(ulong longIntVal)
        {
            System.Runtime.InteropServices.ComTypes.FILETIME myFileTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

            String lValueString = String.Format("{0:X16}", longIntVal);
            String highVal = lValueString.Substring(0, lValueString.Length - 8);
            String lowVal = lValueString.Substring(lValueString.Length - 8, 8);

            myFileTime.dwLowDateTime = int.Parse(lowVal, System.Globalization.NumberStyles.HexNumber);
            myFileTime.dwHighDateTime = int.Parse(highVal, System.Globalization.NumberStyles.HexNumber);

            // The cast to uint stops a low half with the top bit set from sign-extending into the
            // high half.
            return (uint)myFileTime.dwLowDateTime + (((long)myFileTime.dwHighDateTime) << 32);
        }
        
        // Large integer object to long
        public static long GetInt64(object largeIntVal)
        {
            if (largeIntVal == null) { throw new ArgumentNullException("longInt"); }
                
            ActiveDs.IADsLargeInteger longInt = (ActiveDs.IADsLargeInteger)largeIntVal;
            // LowPart is cast to uint so it does not sign-extend and overwrite HighPart.
            return ((long)longInt.HighPart << 32) | (uint)longInt.LowPart;
        }

        // FileTime to DateTime
        public static DateTime getDateTimeFromFileTime(System.Runtime.InteropServices.ComTypes.FILETIME ft)
        {
            long highBits = ft.dwHighDateTime;
            // The low half must be read as unsigned, or values of 0x80000000 and above would
            // subtract from the total.
            long lowBits = (uint)ft.dwLowDateTime;

            highBits = highBits << 32;

            // Throws ArgumentOutOfRangeException for negative values or values past
            // DateTime.MaxValue.
            DateTime myDateTime = DateTime.FromFileTimeUtc(highBits + lowBits);

            return (myDateTime);
        }
    }   // End of date_time_helper

}   // End of namespace

// End of AD/DS Helper Messages
//----------------------------------------------------------------------
