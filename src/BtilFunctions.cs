/*
 * Declares the Cdecl signatures of the native BTIL and SYSTEM extension exports and holds static
 * slots for them. BtilManager's static constructor fills these slots from GetProcAddress results,
 * so they stay null until both DLLs load. Status-returning delegates give a UInt16 that
 * BtilManager treats as success only when it is zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Btil.Interop
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate UInt16 Initialize();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate UInt16 Terminate();

    /// <summary>
    /// The handle comes back through the ref argument, and BtilManager returns it whatever status
    /// comes back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate UInt16 GetBtilHandle(string targetId, ref UInt32 btilHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate UInt16 ReleaseBtilHandle(UInt32 btilHandle);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate UInt16 InitializeSystemExtension();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void TerminateSystemExtension();

    /// <summary>
    /// The pointer is a 20-byte buffer that BtilManager allocates and later reads as an ANSI
    /// string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate UInt16 GetImei(UInt32 btilHandle, IntPtr imei);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate UInt16 GetMeid(UInt32 btilHandle, IntPtr meid);

    public class BtilFunctions
    {
        public static Initialize Initialize;
        public static Terminate Terminate;
        public static GetBtilHandle GetBtilHandle;
        public static ReleaseBtilHandle ReleaseBtilHandle;
 
        public static InitializeSystemExtension InitializeSystemExtension;
        public static TerminateSystemExtension TerminateSystemExtension;
        public static GetImei GetImei;
        public static GetMeid GetMeid;
    }
}
