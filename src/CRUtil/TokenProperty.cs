/*
 * Reads the key container name from a certificate supplied as raw bytes. The bytes are copied into
 * unmanaged memory and described by a blob. CryptQueryObject turns the blob into a certificate
 * context. One property of that context is then read in two calls and parsed as key provider info.
 * Errors are printed to the console and the container name is returned, or an empty string if none
 * was read. The unmanaged buffers and the context are released in finally blocks.
 */
using System;
using System.Runtime.InteropServices;

namespace CRUtil
{
    class TokenProperty
    {
        //GetKeyName properties for token based certificates
        public static string GetTokenProperty(byte[] tokendata, string tokentype)
        {
            IntPtr convertcert = IntPtr.Zero;
            IntPtr result = IntPtr.Zero;
            string container = string.Empty;

            Win32.CRYPTOAPI_BLOB certblob;
            certblob.cbData = tokendata.Length;
            // The blob must point at unmanaged memory, so the managed bytes are copied there; the
            // outer finally frees this buffer.
            IntPtr allocBlob = Marshal.AllocHGlobal(tokendata.Length);
            Marshal.Copy(tokendata, 0, allocBlob, tokendata.Length);
            certblob.pbData = allocBlob;

            try
            {
                if (!Win32.CryptQueryObject(
                    2,
                    certblob,
                    1 << 5,
                    2,
                    0,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref convertcert))
                {
                    throw new Exception("CryptQueryObject error: " + Marshal.GetLastWin32Error());
                }
                Win32.CERT_CONTEXT certcontext = (Win32.CERT_CONTEXT)
                      Marshal.PtrToStructure(convertcert, typeof(Win32.CERT_CONTEXT));

                try
                {
                    uint lpcbCData = 0;
                    // With a null buffer the call only reports the needed size in lpcbCData; if it
                    // fails, for example when the property is absent, the method returns an empty
                    // string.
                    if (!Win32.CertGetCertificateContextProperty(convertcert, 2, IntPtr.Zero, ref lpcbCData))
                    {
                        return string.Empty;
                    }
                    result = Marshal.AllocHGlobal((int)lpcbCData);
                    bool success = Win32.CertGetCertificateContextProperty(convertcert, 2, result, ref lpcbCData);
                    if (success)
                    {
                        Win32.CryptKeyProviderInfo structure = (Win32.CryptKeyProviderInfo)Marshal.PtrToStructure(result, typeof(Win32.CryptKeyProviderInfo));
                        container = structure.pwszContainerName;
                    }
                    // Freeing here and zeroing the pointer keeps the finally block from freeing
                    // the same buffer twice.
                    if (result != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(result);
                        result = IntPtr.Zero;
                    }
                } 
                finally
                {
                    if (result != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(result);
                    }
                }
                return container;
            }
            catch (Exception ex)
            {
                // Any failure, including the CryptQueryObject error thrown above, ends here, so
                // callers get an empty string rather than an exception.
                Console.WriteLine(ex.Message);
                return container;
            }
            finally
            {
                if (!convertcert.Equals(IntPtr.Zero))
                {
                    Win32.CertFreeCertificateContext(convertcert);
                }
                Marshal.FreeHGlobal(allocBlob);
            }
        }
    }

}
