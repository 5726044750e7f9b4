using System;
using System.Runtime.InteropServices;

namespace CRUtil
{
    // crypt32.dll declarations, in the form TokenProperty calls them
    class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPTOAPI_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CONTEXT
        {
            public int dwCertEncodingType;
            public IntPtr pbCertEncoded;
            public int cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        // CRYPT_KEY_PROV_INFO, as CERT_KEY_PROV_INFO_PROP_ID (2) gives it
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CryptKeyProviderInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptQueryObject(int dwObjectType, CRYPTOAPI_BLOB pvObject, int dwExpectedContentTypeFlags,
            int dwExpectedFormatTypeFlags, int dwFlags, IntPtr pdwMsgAndCertEncodingType, IntPtr pdwContentType,
            IntPtr pdwFormatType, IntPtr phCertStore, IntPtr phMsg, ref IntPtr ppvContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        [DllImport("crypt32.dll")]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);
    }
}
