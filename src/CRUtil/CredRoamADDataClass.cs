using System;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using croam_util_helper_addata;

namespace CRUtil
{
    // The user's roaming data as the directory holds it now: the current values of the two
    // roaming attributes and the user's roaming time stamp. It reads the principal that
    // console_croamutil.Program found in this run (CredRoamLVRDataClass runs it first).
    public class CredRoamADDataClass
    {
        public class CAttrADData
        {
            public string DataType { get; set; }
            public string DIMS_Roaming_Status { get; set; }
            public string Token_Type { get; set; }
            public string Token_ID { get; set; }
            public int Token_Size { get; set; }
            public DateTime Last_Roamed { get; set; }
            public string Key_Info { get; set; }
            [Browsable(false)] public byte[] Token_Data { get; set; }

            public CAttrADData(string dataType, RoamingCredential token)
            {
                DataType = dataType;
                DIMS_Roaming_Status = token.Flags.ToString();
                Token_Type = token.CredentialType.ToString();
                Token_ID = token.TokenID.TrimEnd('\0');
                Token_Size = token.TokenSize;
                Last_Roamed = token.LastModifiedDateTime;
                Token_Data = token.TokenData;
                Key_Info = TokenProperty.GetTokenProperty(Token_Data, Token_Type);
            }
        }

        public class CObjADData
        {
            public string DataType { get; set; }
            public string UserName { get; set; }
            public string UserEmailAddresses { get; set; }
            public string UserDN { get; set; }
            public DateTime MsPKITimeCreationDate { get; set; }
            public DateTime MsPKITimeModifiedDate { get; set; }
            public DateTime PwdLastSetDateTime { get; set; }
        }

        public CredRoamADDataClass(string dc, string user, string domain)
        {
            FormCRUtil.currentADAttribute.Clear();
            FormCRUtil.currentADObject.Clear();
            Principal principal = console_croamutil.Program.global_Principal;
            if (principal == null) { return; }

            string[] attributes = { console_croamutil.Program.msPKIAC, console_croamutil.Program.msDPAPI };
            foreach (SearchResultEntry entry in ad_data_helper.getAttributeData(dc, principal.DistinguishedName, attributes))
            {
                foreach (string attribute in attributes)
                {
                    if (!entry.Attributes.Contains(attribute)) { continue; }
                    foreach (object value in entry.Attributes[attribute])
                    {
                        // A DN-binary value: B:<count>:<hex>:<dn>
                        FormCRUtil.currentADAttribute.Add(new CAttrADData(attribute, new RoamingCredential(value.ToString().Split(':')[2])));
                    }
                }
            }

            FormCRUtil.currentADObject.Add(new CObjADData
            {
                DataType = "User",
                UserName = principal.Name,
                UserEmailAddresses = string.Join("; ", console_croamutil.Program.emailAddresses),
                UserDN = principal.DistinguishedName,
                MsPKITimeCreationDate = datetime_helper.getDateTimeFromFileTime(console_croamutil.Program.rts.CreationDate),
                MsPKITimeModifiedDate = datetime_helper.getDateTimeFromFileTime(console_croamutil.Program.rts.ModifiedDate),
                PwdLastSetDateTime = console_croamutil.Program.pwdLastSetDateTime
            });
        }
    }
}
