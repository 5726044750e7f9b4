/*
 * Collects a user's credential-roaming data from Active Directory and writes it out as four
 * tab-separated report files. DoTheJob drives the run. It records the user, domain and output
 * folder in static fields, then settles on a domain controller, either by an anonymous LDAP bind
 * to the one given or by locating one in the current domain. It then clears earlier reports,
 * builds the two data classes and runs the four report writers. The writers read FormCRUtil's
 * static collections, not the objects built here, and take turns using the static fsreport stream.
 * ParseToken4Cert turns certificate tokens into subject, issuer and template columns.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace CRUtil
{
    public class PKIADClass
    {
        /// <summary>
        /// Domain controller used for data collection; it is set from the caller's choice in
        /// DoTheJob or by GetDC, and passed to both data classes.
        /// </summary>
        public static string dcSelected;
        public static string crUserName;
        public static string crDomainName;
        /// <summary>
        /// Output folder; each writer builds its report path as Apppath, a backslash, then the file
        /// name.
        /// </summary>
        public static string Apppath;
        /// <summary>
        /// Copy of Apppath taken by prepareDataFolder; only the deletion and folder creation steps
        /// use it.
        /// </summary>
        static string datapath;
        /// <summary>
        /// Shared by the four writers in turn; each replaces it with a new stream, which is closed
        /// when that writer's StreamWriter is closed.
        /// </summary>
        static FileStream fsreport;

        /// <summary>
        /// Details of the controller found by GetDC; dcForest holds the forest's ToString text.
        /// </summary>
        public struct DCDetails
        {
            public string dcName;
            public string dcOSVersion;
            public string dcSiteName;
            public string dcForest;
        }

        /// <summary>
        /// Within this class it is filled only by GetDC, so its fields stay null when the caller
        /// names a DC.
        /// </summary>
        public static DCDetails TargetDC;

        /// <summary>
        /// The writers read their results back through FormCRUtil's collections rather than through
        /// these locals.
        /// </summary>
        static void getUserData()
        {
            CredRoamLVRDataClass lvrData = new CredRoamLVRDataClass(dcSelected, crUserName, crDomainName);
            CredRoamADDataClass  adData  = new CredRoamADDataClass(dcSelected, crUserName, crDomainName);
        }

        /// <summary>
        /// Returns false after showing a message when the folder cannot be cleared or created, and
        /// DoTheJob then stops.
        /// </summary>
        public static bool prepareDataFolder()
        {

            // prepare to get new data
            datapath = Apppath;
            // remove earlier reports if the folder exists
            try
            {
                // Only the four earlier reports are deleted, never the folder or other files in it;
                // a report held open elsewhere makes this throw and stops the run before new data
                // is written.
                foreach (string report in new string[] { "UserCredRoamLVRAttrData.csv", "UserCredRoamLVRObjData.csv",
                                                         "UserCredRoamADAttrData.csv", "UserCredRoamADObjData.csv" })
                {
                    // File.Delete does nothing for an absent file, so only a missing folder, a
                    // locked file or denied access reaches the catch.
                    File.Delete(datapath + @"\" + report);
                }
            }
            catch (Exception eNoDir)
            {
                // A missing folder is tolerated because the next step creates it; any other
                // failure shows the message and stops with false.
                if (eNoDir.HResult != -2147024893) // no directory
                {
                    MessageBox.Show("Something went wrong with preparing the folder for the data output. " +
                            "Please check if the target folder exists, if you have sufficieint permissions " +
                                "and if all open files in the target folder are closed." + " \n" + eNoDir.ToString(),
                                                "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);

                    return false;
                }
            }
            // create data folder structure
            try
            {
                // Runs on every success path, so the report writers can assume the folder exists
                // and holds no earlier report.
                Directory.CreateDirectory(datapath.ToString());
            }
            catch (Exception e)
            {
                MessageBox.Show("The data output folder structure creation failed. " +
                                "Please check the target folder path and permissions\n" + e.ToString(),
                    "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Locates a controller in the domain of the current user context, copies its details into
        /// TargetDC and dcSelected, and disposes both directory objects; no LDAP check follows on
        /// this path.
        /// </summary>
        static void GetDC()
        {

            Domain d = Domain.GetCurrentDomain();

            using (DomainController dcd = DomainController.FindOne(new DirectoryContext(
                                                DirectoryContextType.Domain,
                                                d.Name)))
            {
                TargetDC.dcName = dcd.Name;
                TargetDC.dcOSVersion = dcd.OSVersion;
                TargetDC.dcSiteName = dcd.SiteName;
                TargetDC.dcForest = dcd.Forest.ToString();
                dcSelected = dcd.Name;
            }
            d.Dispose();
        }
        /// <summary>
        /// Tests reachability with an anonymous bind and AutoBind off, so Bind is the only call
        /// that contacts the server. An LdapException shows a message and returns false, while
        /// other exception types propagate to the caller.
        /// </summary>
        static bool LdapOK (string ldapserver, string port)
        {
            // The identifier is server:port, for example server:389 as passed by DoTheJob.
            var connection = new LdapConnection(new LdapDirectoryIdentifier(ldapserver + ":" + port));
            try
            {
                connection.AuthType = AuthType.Anonymous;
                connection.AutoBind = false;
                
                // TimeSpan(days, hours, minutes, seconds) with (0, 0, 1, 1) gives a 61-second
                // limit for the bind.
                connection.Timeout = new TimeSpan(0, 0, 1, 1);
                
                connection.Bind();
                connection.Dispose();
                return true;
            }
            catch (LdapException e)
            {
                connection.Dispose();
                MessageBox.Show("Error with ldap server " + ldapserver + 
                                "\nPlease verify availilbility of selected domain controller." + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// The three static fields are set first because prepareDataFolder, getUserData and the
        /// writers read them instead of taking parameters.
        /// </summary>
        public static void DoTheJob(string dc, string userdefinedapppath, string user, string domain)
        {
            crUserName = user;
            crDomainName = domain;
            Apppath = userdefinedapppath;

            // An empty dc means automatic selection; a named dc is checked on port 389 and the run
            // stops if the bind fails.
            if (dc != "")
            {
                dcSelected = dc;
                if (!LdapOK(dcSelected, "389")) {  return; }
            }
            else
            {
                GetDC();
            }

            // Earlier reports are deleted only after a DC is chosen, so a failed LDAP check
            // or DC lookup leaves the previous reports untouched.
            if (!prepareDataFolder()) { return; }
            try
            {
                // Any failure while collecting data ends the run before any report file is
                // written, so the folder holds no report.
                getUserData();
            }
            catch (Exception e)
            {
                MessageBox.Show("General Error occured: " + e.ToString());
                return;
            }
            
            // The writers run in sequence because they share fsreport; each one overwrites its
            // file through FileMode.Create.
            CreateLVRAttrCSVFile();
            CreateLVRObjCSVFile();
            CreateADAttrCSVFile();
            CreateADObjCSVFile();
        }
        /// <summary>
        /// Writes one header line and one line per collected attribute entry. Each field is wrapped
        /// in double quotes and fields are tab-separated. The file is UTF-16 with a byte-order mark
        /// despite the .csv name.
        /// </summary>
        public static void CreateLVRAttrCSVFile()
        {
            fsreport = new FileStream(Apppath.ToString() + @"\UserCredRoamLVRAttrData.csv", FileMode.Create);
            StreamWriter sr = new StreamWriter(fsreport, Encoding.Unicode);
            string currentEntry = "";
            string tempEntry = "";

            // The header's 17 columns must stay in the same order as the fields joined below, with
            // the last three coming from ParseToken4Cert.
            currentEntry = "\"DataType\"\t\"AD_Status\"\t\"DIMS_Roaming_Status\"\t\"Token_Type\"\t\"Token_ID\"\t\"Token_Size\"" +
                "\t\"Last_Roamed\"\t\"Local_USN\"\t\"Original_USN\"\t\"Time_Created\"\t\"Time_Deleted\"" +
                "\t\"Time_LastOrigChange\"\t\"Size_bytes\"\t\"Key_Info\"\t\"Cert_Subject\"\t\"Cert_Issuer\"\t\"Cert_Template\"";
            sr.WriteLine(currentEntry);

            foreach (CredRoamLVRDataClass.CAttrReplMetaData currentItem in FormCRUtil.currentAttribute)
            {
                // Token_Data itself is not written; it only feeds the three certificate columns.
                string [] tokenparse = ParseToken4Cert(currentItem.Token_Type, currentItem.Token_Data);
                string tokenCertSubject = tokenparse[0];
                string tokenCertIssuer = tokenparse[1];
                string tokenCertTemplate = tokenparse[2];

                tempEntry =         "\"" + currentItem.DataType + "\"\t\"" +
                                        currentItem.AD_Status + "\"\t\"" +
                                        currentItem.DIMS_Roaming_Status + "\"\t\"" +
                                        currentItem.Token_Type + "\"\t\"" +
                                        currentItem.Token_ID + "\"\t\"" +
                                        currentItem.Token_Size + "\"\t\"" +
                                        currentItem.Last_Roamed + "\"\t\"" +
                                        currentItem.Local_USN + "\"\t\"" +
                                        currentItem.Original_USN + "\"\t\"" +
                                        currentItem.Time_Created + "\"\t\"" +
                                        currentItem.Time_Deleted + "\"\t\"" +
                                        currentItem.Time_LastOrigChange + "\"\t\"" +
                                        currentItem.Size_bytes + "\"\t\"" +
                                        currentItem.Key_Info + "\"\t\"" +
                                        tokenCertSubject + "\"\t\"" +
                                        tokenCertIssuer + "\"\t\"" +
                                        tokenCertTemplate + "\"";

                sr.WriteLine(tempEntry);
            }

            // Closing the writer flushes the buffered lines and closes fsreport with it.
            sr.Close();
        }

        /// <summary>
        /// Uses the same layout as the attribute report, with one line per entry in
        /// FormCRUtil.currentObject.
        /// </summary>
        public static void CreateLVRObjCSVFile()
        {
            fsreport = new FileStream(Apppath.ToString() + @"\UserCredRoamLVRObjData.csv", FileMode.Create);
            StreamWriter sr = new StreamWriter(fsreport, Encoding.Unicode);
            string currentEntry = "";
            string tempEntry = "";

            // The eight header columns line up in order with the fields below; the Version column
            // carries MsPKITime_dwVersion.
            currentEntry = "\"DataType\"\t\"User_Name\"\t\"User_Email_Addresses\"\t\"User_DN\"\t\"Version\"\t\"Time_LastOrigChange\"" +
                "\t\"USN_Local_Change\"\t\"USN_Originating_Change\"";
            sr.WriteLine(currentEntry);

            foreach (CredRoamLVRDataClass.CObjReplMetaData currentItem in FormCRUtil.currentObject)
            {
                tempEntry = "\"" + currentItem.DataType + "\"\t\"" +
                    currentItem.UserName + "\"\t\"" +
                    currentItem.UserEmailAddresses + "\"\t\"" +
                    currentItem.UserDN + "\"\t\"" +
                    currentItem.MsPKITime_dwVersion + "\"\t\"" +
                    currentItem.MsPKITime_fttimeLastOriginating + "\"\t\"" +
                    currentItem.MsPKITime_usnLocalChange + "\"\t\"" +
                    currentItem.MsPKITime_usnOriginatingChange + "\"";

                sr.WriteLine(tempEntry);
            }

            sr.Close();
        }
        /// <summary>
        /// The AD-side counterpart of the attribute report has 10 columns, without the USN,
        /// creation, deletion and size columns.
        /// </summary>
        public static void CreateADAttrCSVFile()
        {

            fsreport = new FileStream(Apppath.ToString() + @"\UserCredRoamADAttrData.csv", FileMode.Create);
            StreamWriter sr = new StreamWriter(fsreport, Encoding.Unicode);
            string currentEntry = "";
            string tempEntry = "";


            currentEntry = "\"DataType\"\t\"DIMS_Roaming_Status\"\t\"Token_Type\"\t\"Token_ID\"\t\"Token_Size\"" +
                "\t\"Last_Roamed\"\t\"Key_Info\"\t\"Cert_Subject\"\t\"Cert_Issuer\"\t\"Cert_Template\"";
            sr.WriteLine(currentEntry);

            foreach (CredRoamADDataClass.CAttrADData currentItem in FormCRUtil.currentADAttribute)
            {
                string[] tokenparse = ParseToken4Cert(currentItem.Token_Type, currentItem.Token_Data);
                string tokenCertSubject  = tokenparse[0];
                string tokenCertIssuer   = tokenparse[1];
                string tokenCertTemplate = tokenparse[2];

                tempEntry = "\"" + currentItem.DataType + "\"\t\"" +
                                      currentItem.DIMS_Roaming_Status + "\"\t\"" +
                                      currentItem.Token_Type + "\"\t\"" +
                                      currentItem.Token_ID + "\"\t\"" +
                                      currentItem.Token_Size + "\"\t\"" +
                                       currentItem.Last_Roamed + "\"\t\"" +
                                       currentItem.Key_Info + "\"\t\"" +
                                       tokenCertSubject + "\"\t\"" +
                                       tokenCertIssuer + "\"\t\"" +
                                       tokenCertTemplate + "\"";
                sr.WriteLine(tempEntry);

            }

            sr.Close();
        }
        /// <summary>
        /// Writes seven columns per user object entry; the MsPKITime and PwdLastSet values are
        /// written in their string form.
        /// </summary>
        public static void CreateADObjCSVFile()
        {
            fsreport = new FileStream(Apppath.ToString() + @"\UserCredRoamADObjData.csv", FileMode.Create);
            StreamWriter sr = new StreamWriter(fsreport, Encoding.Unicode);
            string currentEntry = "";
            string tempEntry = "";

            currentEntry = "\"DataType\"\t\"User_Name\"\t\"User_Email_Addresses\"\t\"User_DN\"\t\"MsPKITimeCreationDate\"\t\"MsPKITimeModifiedDate\"" +
                "\t\"PwdLastSetDateTime\"";

            sr.WriteLine(currentEntry);

            foreach (CredRoamADDataClass.CObjADData currentItem in FormCRUtil.currentADObject)
            {
                tempEntry = "\"" + currentItem.DataType + "\"\t\"" +
                                      currentItem.UserName + "\"\t\"" +
                                      currentItem.UserEmailAddresses + "\"\t\"" +
                                      currentItem.UserDN + "\"\t\"" +
                                      currentItem.MsPKITimeCreationDate + "\"\t\"" +
                                      currentItem.MsPKITimeModifiedDate + "\"\t\"" +
                                      currentItem.PwdLastSetDateTime + "\"";

                sr.WriteLine(tempEntry);
            }

            sr.Close();
        }

        /// <summary>
        /// Returns exactly three strings in the order subject, issuer, template, which the
        /// attribute writers read as indexes 0, 1 and 2.
        /// </summary>
        static string[] ParseToken4Cert(string tokentype, byte[] tokendata)
        {
            string tokenCertTemplate = "";
            string tokenCertIssuer = "";
            string tokenCertSubject = "";

            // Only these two token types are treated as certificates; any other type gets not
            // applicable in all three columns.
            if (tokentype == "TYPE_MY_STORE" || tokentype == "TYPE_CNG_MY_STORE")
            {
                // If parsing throws, a message is shown and any field not yet set stays an empty
                // string, so the row is still written.
                try
                {
                    X509Certificate2 newCert = new X509Certificate2(tokendata);
                    if (newCert != null)
                    {
                        tokenCertTemplate = "not applicable";
                        string templateValue = "not applicable";
                        tokenCertIssuer = newCert.Issuer;
                        // Example: a certificate whose Issuer and Subject are both CN=A and that
                        // has neither listed extension yields {CN=A, self signed, not applicable}.
                        if (newCert.Issuer == newCert.Subject)
                        {
                            tokenCertIssuer = "self signed";
                        }
                        tokenCertSubject = newCert.Subject;

                        foreach (X509Extension extension in newCert.Extensions)
                        {

                            // If both listed extensions are present, the one enumerated last wins,
                            // since each match overwrites templateValue.
                            if (extension.Oid.Value == "1.3.6.1.4.1.311.20.2" ||
                                extension.Oid.Value == "1.3.6.1.4.1.311.21.7")
                            {
                                // Format(false) gives the extension's single-line text, which
                                // becomes the template column.
                                templateValue = extension.Format(false);
                            }
                        }
                        tokenCertTemplate = templateValue;
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("The data output folder structure creation failed. " +
                                    "Please check the target folder path and permissions\n" + e.ToString(),
                        "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return new string[] { tokenCertSubject, tokenCertIssuer, tokenCertTemplate };
            }
            // nonmy credential
            return new string[] { "not applicable","not applicable", "not applicable" };
        }
    }  // PKIADClass class ends here
}  // CRUtil namespace ends here
