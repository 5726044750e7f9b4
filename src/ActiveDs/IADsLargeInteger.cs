/*
 * Declares the dispatch interface for a 64-bit directory integer held as two signed 32-bit halves.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ActiveDs
{
  [Guid("9068270B-0939-11D1-8BE1-00C04FD8D503")]
  [ComImport]
  [TypeIdentifier]
  public interface IADsLargeInteger
  {
      [DispId(2)]
      int HighPart { [MethodImpl(MethodImplOptions.InternalCall), DispId(2)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(2)] [param: In] set; }

      /// <summary>
      /// Combine as ((long)HighPart &lt;&lt; 32) | (uint)LowPart, since a negative LowPart would
      /// otherwise sign-extend.
      /// </summary>
      [DispId(3)]
      int LowPart { [MethodImpl(MethodImplOptions.InternalCall), DispId(3)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(3)] [param: In] set; }
  }
}
