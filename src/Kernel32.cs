/*
 * Imports LoadLibrary and GetProcAddress so BtilManager can load the BTIL DLLs by path at runtime
 * and bind their exports.
 */
using System;
using System.Runtime.InteropServices;

namespace Btil.Interop
{
    public class Kernel32
    {
        [DllImport("kernel32.dll")]
        internal static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetProcAddress(
            IntPtr hModule,
            string procName);
    }
}
