/*
 * Declares a COM interface for reading and writing values keyed by PKey, in typed forms from
 * integers and floats to GUIDs, buffers and nested value sets, plus the PVar struct that carries
 * an untyped value across the boundary.
 */
using System;
using System.Runtime.InteropServices;

namespace CanonFreeShutterCount
{
    /// <summary>
    /// ComImport with an IUnknown layout means each call goes to a vtable slot fixed by declaration
    /// order, so reordering or inserting methods would call the wrong native entry.
    /// </summary>
    [ComImport, Guid("6848F6F2-3155-4F86-B6F5-263EEEAB3143")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IValues
    {
        void GetCount(ref uint c);
        void GetAt(uint i, ref PKey k, ref PVar v);
        void SetValue(ref PKey k, ref PVar v);
        void GetValue(ref PKey k, out PVar v);
        void SetStringValue(ref PKey k, [MarshalAs(UnmanagedType.LPWStr)] string v);
        /// <summary>
        /// The string comes back as a raw pointer, so converting it is left to the caller.
        /// </summary>
        void GetStringValue(ref PKey k, out IntPtr v);
        void SetUnsignedIntegerValue(ref PKey k, UInt32 v);
        void GetUnsignedIntegerValue(ref PKey k, out UInt32 v);
        void SetSignedIntegerValue(ref PKey k, int v);
        void GetSignedIntegerValue(ref PKey k, out int v);
        void SetUnsignedLargeIntegerValue(ref PKey k, ulong v);
        void GetUnsignedLargeIntegerValue(ref PKey k, out ulong v);
        void SetSignedLargeIntegerValue(ref PKey k, long v);
        void GetSignedLargeIntegerValue(ref PKey k, out long v);
        void SetFloatValue(ref PKey k, float v);
        void GetFloatValue(ref PKey k, out float v);
        void SetErrorValue(ref PKey k, Int32 v);
        void GetErrorValue(ref PKey k, out Int32 v);
        void SetKeyValue(ref PKey k, ref PKey v);
        void GetKeyValue(ref PKey k, out PKey v);
        /// <summary>
        /// Booleans travel as a 32-bit int rather than a one-byte bool.
        /// </summary>
        void SetBoolValue(ref PKey k, int v);
        void GetBoolValue(ref PKey k, out int v);
        void SetIUnknownValue(ref PKey k, [MarshalAs(UnmanagedType.IUnknown )] object v);
        void GetIUnknownValue(ref PKey k, [MarshalAs(UnmanagedType.IUnknown )] out object v);
        void SetGuidValue(ref PKey k, ref Guid v);
        void GetGuidValue(ref PKey k, out Guid v);
        void SetBufferValue(ref PKey k, [MarshalAs(UnmanagedType.LPArray), In] byte[] v, UInt32 len);
        void GetBufferValue(ref PKey k, out IntPtr v, out UInt32 len);
        void SetIPortableDeviceValuesValue(ref PKey k, IValues v);
        void GetIPortableDeviceValuesValue(ref PKey k, out IValues v);
        void SetIPortableDevicePropVariantCollectionValue(ref PKey k, IPvColl v);
    }
    /// <summary>
    /// Sequential fields give four 16-bit words then two pointer-sized fields: 8+4+4 = 16 bytes in
    /// a 32-bit process, 8+8+8 = 24 in a 64-bit one.
    /// </summary>
    public struct PVar
    {
        public UInt16 vt;
        public UInt16 r1;
        public UInt16 r2;
        public UInt16 r3;
        public IntPtr p1;
        public IntPtr p2;
    }
}
