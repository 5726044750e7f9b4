using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using croam_util_helper_addata;

namespace CRUtil
{
    // The user's roaming data as the domain controller's replication meta data shows it: every
    // value the two roaming attributes held (linked value replication), deleted ones too, and the
    // meta data of the user's roaming time stamp.
    public class CredRoamLVRDataClass
    {
        public class CAttrReplMetaData : CredRoamADDataClass.CAttrADData
        {
            public string AD_Status { get; set; }
            public ulong Local_USN { get; set; }
            public ulong Original_USN { get; set; }
            public DateTime Time_Created { get; set; }
            public DateTime Time_Deleted { get; set; }
            public DateTime Time_LastOrigChange { get; set; }
            public uint Size_bytes { get; set; }

            public CAttrReplMetaData(string dataType, AttrReplicationMetaData value) : base(dataType, new RoamingCredential(value.pbData))
            {
                // A value the attribute still holds has no time of deletion.
                AD_Status = value.ftimeDeleted.dwHighDateTime == 0 && value.ftimeDeleted.dwLowDateTime == 0 ? "Present" : "Absent";
                Local_USN = value.usnLocalChange;
                Original_USN = value.usnOriginatingChange;
                Time_Created = datetime_helper.getDateTimeFromFileTime(value.ftimeCreated);
                Time_Deleted = datetime_helper.getDateTimeFromFileTime(value.ftimeDeleted);
                Time_LastOrigChange = datetime_helper.getDateTimeFromFileTime(value.ftimeLastOriginatingChange);
                Size_bytes = value.cbData;
            }
        }

        public class CObjReplMetaData
        {
            public string DataType { get; set; }
            public string UserName { get; set; }
            public string UserEmailAddresses { get; set; }
            public string UserDN { get; set; }
            public uint MsPKITime_dwVersion { get; set; }
            public DateTime MsPKITime_fttimeLastOriginating { get; set; }
            public ulong MsPKITime_usnLocalChange { get; set; }
            public ulong MsPKITime_usnOriginatingChange { get; set; }
        }

        public CredRoamLVRDataClass(string dc, string user, string domain)
        {
            FormCRUtil.currentAttribute.Clear();
            FormCRUtil.currentObject.Clear();
            console_croamutil.Program.doTheWork(dc, user, domain);
            // Rows come only from the principal this run found.
            Principal principal = console_croamutil.Program.global_Principal;
            if (principal == null) { return; }

            foreach (KeyValuePair<string, List<AttrReplicationMetaData>> attribute in console_croamutil.Program.AttrReplicationMetaDataDictionary)
            {
                foreach (AttrReplicationMetaData value in attribute.Value)
                {
                    FormCRUtil.currentAttribute.Add(new CAttrReplMetaData(attribute.Key, value));
                }
            }

            ObjReplicationMetaData timeStamp = console_croamutil.Program.ObjReplicationMetaDataList.Find(
                m => m.pszAttributeName == console_croamutil.Program.msPKITime) ?? new ObjReplicationMetaData();
            FormCRUtil.currentObject.Add(new CObjReplMetaData
            {
                DataType = "User",
                UserName = principal.Name,
                UserEmailAddresses = string.Join("; ", console_croamutil.Program.emailAddresses),
                UserDN = principal.DistinguishedName,
                MsPKITime_dwVersion = timeStamp.dwVersion,
                MsPKITime_fttimeLastOriginating = datetime_helper.getDateTimeFromFileTime(timeStamp.ftimeLastOriginatingChange),
                MsPKITime_usnLocalChange = timeStamp.usnLocalChange,
                MsPKITime_usnOriginatingChange = timeStamp.usnOriginatingChange
            });
        }
    }
}
