using System;
using System.IO;
using System.Linq;
using System.Text;
using CRUtil;
using croam_util_helper_addata;
using Xunit;
using Program = console_croamutil.Program;

// PKIADClass and Program keep their state in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Run against stubs/directory.ldif (CRUTIL_DIRECTORY), as the README's test command sets it.
public class CRUtilTests
{
    const string Dc = "dc01.example.test";
    const string Domain = "example.test";
    const string UserDn = "CN=Alice Roamer,CN=Users,DC=example,DC=test";

    static string NewFolder() => Path.Combine(Path.GetTempPath(), "crutil-test-" + Guid.NewGuid().ToString("N"));

    static string[][] Report(string folder, string name) =>
        File.ReadAllLines(Path.Combine(folder, name), Encoding.Unicode)
            .Select(line => line.Split('\t').Select(value => value.Trim('"')).ToArray()).ToArray();

    static string ReportDate(int month, int day, int hour, int minute) => new DateTime(2026, month, day, hour, minute, 0).ToString();

    [Fact]
    public void DoTheJobWritesTheFourReportsFromTheDirectory()
    {
        string folder = NewFolder();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a report");
        PKIADClass.DoTheJob(Dc, folder, "aroamer", Domain);

        Assert.Equal("not a report", File.ReadAllText(Path.Combine(folder, "notes.txt")));
        string[][] lvrAttributes = Report(folder, "UserCredRoamLVRAttrData.csv");
        Assert.Equal(5, lvrAttributes.Length);
        string[] deleted = lvrAttributes.Single(row => row[1] == "Absent");
        Assert.Equal(new[] { "msPKIAccountCredentials", "TOKEN_FLAG_TOMBSTONE", "TYPE_RSA_KEY" }, new[] { deleted[0], deleted[2], deleted[3] });
        Assert.Equal(ReportDate(11, 20, 8, 30), deleted[10]);
        Assert.Equal("20731", deleted[7]);

        string[][] adAttributes = Report(folder, "UserCredRoamADAttrData.csv");
        Assert.Equal(4, adAttributes.Length);
        string[] certificate = adAttributes.Single(row => row[2] == "TYPE_MY_STORE");
        Assert.Equal("O=Example, CN=Alice Roamer", certificate[7]);
        Assert.Equal("CN=Example Issuing CA, DC=example, DC=test", certificate[8]);
        Assert.Equal("1e 08 00 55 00 73 00 65 00 72", certificate[9]);   // BMPString "User"

        string[] lvrObject = Report(folder, "UserCredRoamLVRObjData.csv")[1];
        Assert.Equal(new[] { "Alice Roamer", "alice.roamer@example.test; a.roamer@example.test", UserDn, "4" }, lvrObject.Skip(1).Take(4));
        Assert.Equal("20730", lvrObject[6]);

        string[] adObject = Report(folder, "UserCredRoamADObjData.csv")[1];
        Assert.Equal(new[] { ReportDate(10, 15, 14, 30), ReportDate(11, 20, 8, 30), ReportDate(10, 1, 12, 0) }, adObject.Skip(4));
        Assert.Equal(lvrAttributes.Length - 1, FormCRUtil.currentAttribute.Count);
    }

    [Fact]
    public void DoTheJobWithoutADcFindsTheDomainController()
    {
        string folder = NewFolder();
        PKIADClass.DoTheJob("", folder, UserDn, Domain);

        Assert.Equal(Dc, PKIADClass.dcSelected);
        Assert.Equal("Default-First-Site-Name", PKIADClass.TargetDC.dcSiteName);
        Assert.Equal(5, Report(folder, "UserCredRoamLVRAttrData.csv").Length);
    }

    [Fact]
    public void AnUnknownUserGivesHeaderRowsOnlyAfterAKnownOne()
    {
        string folder = NewFolder();
        PKIADClass.DoTheJob(Dc, folder, "aroamer", Domain);
        PKIADClass.DoTheJob(Dc, folder, "nobody", Domain);

        foreach (string report in Directory.GetFiles(folder))
        {
            Assert.Single(File.ReadAllLines(report, Encoding.Unicode));
        }
        Assert.Equal(4, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void DoTheWorkReadsTheUserAndItsReplicationMetaData()
    {
        Program.doTheWork(Dc, "aroamer", Domain);

        Assert.Equal(UserDn, Program.global_Principal.DistinguishedName);
        Assert.Equal(new[] { "alice.roamer@example.test", "a.roamer@example.test" }, Program.emailAddresses);
        Assert.Equal(new DateTime(2026, 10, 15, 14, 30, 0), datetime_helper.getDateTimeFromFileTime(Program.rts.CreationDate));
        Assert.Equal(new DateTime(2026, 11, 20, 8, 30, 0), datetime_helper.getDateTimeFromFileTime(Program.rts.ModifiedDate));
        Assert.Equal(new DateTime(2026, 10, 1, 12, 0, 0, DateTimeKind.Utc), Program.pwdLastSetDateTime);

        Assert.Equal(3, Program.AttrReplicationMetaDataDictionary[Program.msPKIAC].Count);
        AttrReplicationMetaData deleted = Program.AttrReplicationMetaDataDictionary[Program.msPKIAC].Single(value => value.dwVersion == 2);
        Assert.Equal(new DateTime(2026, 11, 20, 8, 30, 0), datetime_helper.getDateTimeFromFileTime(deleted.ftimeDeleted));
        Assert.Equal(new DateTime(2026, 10, 15, 14, 30, 0), datetime_helper.getDateTimeFromFileTime(deleted.ftimeCreated));
        Assert.Equal(UserDn, deleted.pszObjectDn);
        Assert.Equal(164u, deleted.cbData);
        Assert.Equal(32, new RoamingCredential(deleted.pbData).TokenSize);
        Assert.Single(Program.AttrReplicationMetaDataDictionary[Program.msDPAPI]);

        ObjReplicationMetaData timeStamp = Program.ObjReplicationMetaDataList.Single(attribute => attribute.pszAttributeName == Program.msPKITime);
        Assert.Equal(4u, timeStamp.dwVersion);
        Assert.Equal(20730ul, timeStamp.usnLocalChange);
        Assert.Equal(4, Program.ObjReplicationMetaDataList.Count);
    }

    [Fact]
    public void AUserWithoutRoamingDataHasNoValueMetaData()
    {
        Program.doTheWork(Dc, "bplain", Domain);

        Assert.Empty(Program.AttrReplicationMetaDataDictionary);
        Assert.Equal(new System.Runtime.InteropServices.ComTypes.FILETIME(), Program.rts.CreationDate);
        Assert.Equal("cn", Program.ObjReplicationMetaDataList.Single().pszAttributeName);
    }

    [Fact]
    public void GetPrincipalFindsTheUserBySamAccountNameAndByDn()
    {
        Assert.Equal(UserDn, ad_data_helper.getPrincipal("aroamer", Domain).DistinguishedName);
        Assert.Equal("Alice Roamer", ad_data_helper.getPrincipal(UserDn, Domain).Name);
        Assert.Null(ad_data_helper.getPrincipal("nobody", Domain));
    }

    [Fact]
    public void GetAttributeDataSearchesTheSubtree()
    {
        var entries = ad_data_helper.getAttributeData(Dc, "CN=Users,DC=example,DC=test", new[] { "mail", Program.msDPAPI });

        Assert.Equal(new[] { UserDn, "CN=Bob Plain,CN=Users,DC=example,DC=test" }, entries.Cast<System.DirectoryServices.Protocols.SearchResultEntry>().Select(entry => entry.DistinguishedName));
        Assert.StartsWith("B:360:", (string)entries[0].Attributes[Program.msDPAPI][0]);
        Assert.False(entries[1].Attributes.Contains(Program.msDPAPI));
    }

    // A serialized certificate: property elements { id, encoding, length, value }, the key
    // provider info (2) as seven DWORDs and the names, the certificate itself (32).
    static byte[] Element(int id, byte[] value) =>
        BitConverter.GetBytes(id).Concat(BitConverter.GetBytes(1)).Concat(BitConverter.GetBytes(value.Length)).Concat(value).ToArray();

    static readonly byte[] Der = { 0x30, 0x03, 0x02, 0x01, 0x01 };

    static byte[] SerializedCertificate(bool withKey)
    {
        byte[] container = Encoding.Unicode.GetBytes("alice-roaming-key\0");
        byte[] provider = Encoding.Unicode.GetBytes("Microsoft Software Key Storage Provider\0");
        byte[] keyInfo = new[] { 28, 28 + container.Length, 1, 0, 0, 0, 1 }.SelectMany(BitConverter.GetBytes).Concat(container).Concat(provider).ToArray();
        byte[] certificate = Element(32, Der);
        return withKey ? Element(2, keyInfo).Concat(certificate).ToArray() : certificate;
    }

    [Fact]
    public void GetTokenPropertyGivesTheKeyContainer()
    {
        Assert.Equal("alice-roaming-key", TokenProperty.GetTokenProperty(SerializedCertificate(true), "TYPE_MY_STORE"));
    }

    [Fact]
    public void GetTokenPropertyIsEmptyWithoutAKeyOrASerializedCertificate()
    {
        Assert.Equal("", TokenProperty.GetTokenProperty(SerializedCertificate(false), "TYPE_MY_STORE"));
        Assert.Equal("", TokenProperty.GetTokenProperty(Der, "TYPE_MY_STORE"));
    }

    [Fact]
    public void RoamingCredentialReadsBytesAndTheirHexString()
    {
        byte[] token = new byte[135];
        Encoding.ASCII.GetBytes("%3%token-id").CopyTo(token, 0);
        BitConverter.GetBytes(new DateTime(2026, 11, 2, 10, 0, 0, DateTimeKind.Utc).ToFileTimeUtc()).CopyTo(token, 96);
        BitConverter.GetBytes(17).CopyTo(token, 104);
        BitConverter.GetBytes(3).CopyTo(token, 128);
        new byte[] { 0xAA, 0xBB, 0xCC }.CopyTo(token, 132);

        foreach (RoamingCredential credential in new[] { new RoamingCredential(token), new RoamingCredential(BitConverter.ToString(token).Replace("-", "")) })
        {
            Assert.Equal(ROAMING_CREDENTIAL_TYPE.TYPE_MY_STORE, credential.CredentialType);
            Assert.Equal("token-id", credential.TokenID.TrimEnd('\0'));
            Assert.Equal(new DateTime(2026, 11, 2, 10, 0, 0, DateTimeKind.Utc), credential.LastModifiedDateTime.ToUniversalTime());
            Assert.Equal(ROAMING_TOKEN_FLAG.TOKEN_FLAG_TOMBSTONE | ROAMING_TOKEN_FLAG.TOKEN_FLAG_TYPED, credential.Flags);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, credential.TokenData);
        }
    }

    [Fact]
    public void DateTimeHelperConvertsFileTimes()
    {
        // 0x01DD5CB1A8AF2400 has the top bit of its low half set.
        long ticks = new DateTime(2026, 11, 20, 8, 30, 0, DateTimeKind.Utc).ToFileTimeUtc();
        var fromString = datetime_helper.getFileTime(ticks.ToString("X"));
        var fromBytes = datetime_helper.getFileTime(BitConverter.GetBytes(ticks));

        Assert.Equal(fromString, fromBytes);
        Assert.Equal(new DateTime(2026, 11, 20, 8, 30, 0), datetime_helper.getDateTimeFromFileTime(fromBytes));
        Assert.Equal(ticks, datetime_helper.IntFromLong((ulong)ticks));
        Assert.Equal(4294967298L, datetime_helper.IntFromLong(0x0000000100000002));
        Assert.Equal(new System.Runtime.InteropServices.ComTypes.FILETIME(), datetime_helper.getFileTime(new byte[7]));
    }
}
