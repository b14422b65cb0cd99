/*
 * Wraps the advapi32 calls BtilManager uses to read the BMPBTILPath value under
 * HKEY_LOCAL_MACHINE, plus root-key and access-mask constants.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace Btil.Interop
{
    internal class RegistryUtil
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyEx(
        UIntPtr hKey,
        string subKey,
        uint options,
        int sam,
        out UIntPtr phkResult);
        
        /// <summary>
        /// lpcbData is a byte count in both directions, so the 2048 BtilManager passes covers 1024
        /// UTF-16 characters of its 2048-character StringBuilder.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueEx(
        UIntPtr hKey,
        string lpValueName,
        int lpReserved,
        out uint lpType,
        StringBuilder lpData,
        ref int lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(UIntPtr hKey);

        public static UIntPtr HKEY_CURRENT_USER = (UIntPtr)0x80000001u;
        public static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002u;
        public static int KEY_QUERY_VALUE = 1;
        public static int KEY_SET_VALUE = 2;
        public static int KEY_CREATE_SUB_KEY = 4;
        public static int KEY_ENUMERATE_SUB_KEYS = 8;
        /// <summary>
        /// These bits are OR-ed into the access mask to pick a registry view, and BtilManager tries
        /// the 64-bit view before the 32-bit one.
        /// </summary>
        public static int KEY_WOW64_64KEY = 256;
        public static int KEY_WOW64_32KEY = 512;
    }
}
