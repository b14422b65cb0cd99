using System;
using Btil.Interop;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Btil.Interop
{
    /// <summary>
    /// Keeps process-wide state only. All members are static, and the native libraries are bound
    /// once per AppDomain.
    /// </summary>
    public class BtilManager
    {
        //There is only one actual instance of this class
        //Use a ref-count to track when anyone is actually using this class instance
        static int _refCount;
        static bool _foundDll;
        static string _btilDllName;
        static string _btilDllLegacyName;
        static string _systemDllName;
        static string _systemDllLegacyName;

        static BtilManager()
        {
            _refCount = 0;
            _foundDll = false;
            _btilDllName = "BrewMPBTILExtension.dll";
            _btilDllLegacyName = "BTILExtension.dll";
            _systemDllName = "BrewMPSYSTEMExtension.dll";
            _systemDllLegacyName = "SYSTEMExtension.dll";

            //First check to see if there's a BmpBtil registry value and see if
            //the DLL is there
            var btilDir = FindBMPBTILPathRegistryValue(RegistryUtil.KEY_WOW64_64KEY);
            // Search order is the registry 64-bit view, then the 32-bit view, then BREWMP_TOOLSET,
            // then BTILDIR. The first directory that passes TryFindDll wins.
            if (!TryFindDll(btilDir))
            {
                //try WOW64
                btilDir = FindBMPBTILPathRegistryValue(RegistryUtil.KEY_WOW64_32KEY);
            }
            if (!TryFindDll(btilDir))
            {
                //check if there's a Brew MP Toolset environment variable directory
                var brewmptoolDir = System.Environment.GetEnvironmentVariable("BREWMP_TOOLSET", System.EnvironmentVariableTarget.Machine);
                //assume a new BTIL is located there
                if (!String.IsNullOrEmpty(brewmptoolDir))
                    btilDir = Path.Combine(brewmptoolDir, "bin\\deprecated\\BTIL\\Host\\bin");
            }
            if (!TryFindDll(btilDir))
            {
                //check if there's a BTILDIR environment variable
                btilDir = System.Environment.GetEnvironmentVariable("BTILDIR", System.EnvironmentVariableTarget.Machine);
            }
            //We couldn't find any BTIL DLLs. Give up
            if (!TryFindDll(btilDir))
                return;

            //Make sure we're pointing to the right path.
            //Sometimes there is a Host\bin directory under the given BTIL install dir
            if (!btilDir.ToLower().EndsWith("host\\bin"))
                btilDir = Path.Combine(btilDir, "Host\\bin");

            var btilDllPath = Path.Combine(btilDir, _btilDllName);
            IntPtr pDll = IntPtr.Zero;
            if (System.IO.File.Exists(btilDllPath))
                pDll = Kernel32.LoadLibrary(btilDllPath);

            //try legacy name if BrewMPBTILExtension.dll load failed
            if(pDll == IntPtr.Zero)
            {
                btilDllPath = Path.Combine(btilDir, _btilDllLegacyName);
                if (System.IO.File.Exists(btilDllPath))
                    pDll = Kernel32.LoadLibrary(btilDllPath);
                if (pDll == IntPtr.Zero)
                    return;
            }
            
            IntPtr calladdress;

            // GetProcAddress is not checked for IntPtr.Zero, and GetDelegateForFunctionPointer
            // throws on a null pointer. A missing export therefore fails the whole type
            // initializer.
            calladdress = Kernel32.GetProcAddress(pDll, "BTIL_Initialize");
            BtilFunctions.Initialize = (Initialize)Marshal.GetDelegateForFunctionPointer(
                calladdress,
                typeof(Initialize));

            calladdress = Kernel32.GetProcAddress(pDll, "BTIL_Terminate");
            BtilFunctions.Terminate = (Terminate)Marshal.GetDelegateForFunctionPointer(
           calladdress,
           typeof(Terminate));

            calladdress = Kernel32.GetProcAddress(pDll, "BTIL_InitDevice");
            BtilFunctions.GetBtilHandle = (GetBtilHandle)Marshal.GetDelegateForFunctionPointer(
           calladdress,
           typeof(GetBtilHandle));

            calladdress = Kernel32.GetProcAddress(pDll, "BTIL_ReleaseDevice");
            BtilFunctions.ReleaseBtilHandle = (ReleaseBtilHandle)Marshal.GetDelegateForFunctionPointer(
           calladdress,
           typeof(ReleaseBtilHandle));

            var systemDllPath = Path.Combine(btilDir, _systemDllName);
            IntPtr pSystemDll = IntPtr.Zero;
            if (System.IO.File.Exists(systemDllPath))
                pSystemDll = Kernel32.LoadLibrary(systemDllPath);

            // The legacy system DLL is loaded only after TxnLayer.dll, which is loaded first from
            // the same directory.
            if (pSystemDll == IntPtr.Zero)
            {
                systemDllPath = Path.Combine(btilDir, _systemDllLegacyName);
                var txnLayerDllPath = Path.Combine(btilDir, "TxnLayer.dll");
                if (System.IO.File.Exists(systemDllPath) && System.IO.File.Exists(txnLayerDllPath))
                {
                    var pTxnLayerDll = Kernel32.LoadLibrary(txnLayerDllPath);
                    if (pTxnLayerDll == IntPtr.Zero)
                        return;

                    pSystemDll = Kernel32.LoadLibrary(systemDllPath);
                }

                if (pSystemDll == IntPtr.Zero)
                    return;
            }

            calladdress = Kernel32.GetProcAddress(pSystemDll, "SYSTEM_Initialize");
            BtilFunctions.InitializeSystemExtension = (InitializeSystemExtension)Marshal.GetDelegateForFunctionPointer(
           calladdress,
           typeof(InitializeSystemExtension));

            calladdress = Kernel32.GetProcAddress(pSystemDll, "SYSTEM_Terminate");
            BtilFunctions.TerminateSystemExtension = (TerminateSystemExtension)Marshal.GetDelegateForFunctionPointer(
           calladdress,
           typeof(TerminateSystemExtension));

            calladdress = Kernel32.GetProcAddress(pSystemDll, "SYSTEM_GetIMEI");
            BtilFunctions.GetImei = (GetImei)Marshal.GetDelegateForFunctionPointer(
           calladdress,
           typeof(GetImei));

            calladdress = Kernel32.GetProcAddress(pSystemDll, "SYSTEM_GetMEID");
            BtilFunctions.GetMeid = (GetMeid)Marshal.GetDelegateForFunctionPointer(
           calladdress,
           typeof(GetMeid));
            // This is set only after every delegate is bound. Every public method checks it, so a
            // partial load leaves the class inert.
            _foundDll = true;
        }

        private static bool TryFindDll(string bmpBtilPath)
        {
            //make sure we have a Path
            if (String.IsNullOrEmpty(bmpBtilPath))
                return false;

            //make sure the path exists
            if (!Directory.Exists(bmpBtilPath))
                return false;

            //make sure we're pointing to the right path.
            //Sometimes there is a Host\bin directory under the given BTIL install dir
            if (!bmpBtilPath.ToLower().EndsWith("host\\bin"))
            {
                // The Host\bin subfolder is used only if it exists; otherwise the directory is
                // rejected.
                bmpBtilPath = Path.Combine(bmpBtilPath, "Host\\bin");
                if (!Directory.Exists(bmpBtilPath))
                    return false;
            }

            //make sure BrewMPBTILExtension.dll or BTILExtension.dll exists in the path
            var btilDllPath = Path.Combine(bmpBtilPath, _btilDllName);
            var btilDllLegacyPath = Path.Combine(bmpBtilPath, _btilDllLegacyName);
            if (!File.Exists(btilDllPath) && !File.Exists(btilDllLegacyPath))
                return false;

            return true;
        }

        /// <summary>
        /// How the registry query will go for getting Brew MP BTIL DLL paths
        /// 32-bit - LOCAL MACHINE\Software\Qualcomm\BTIL
        /// 64-bit - LOCAL MACHINE\Software\Wow6432Node\Qualcomm\BTIL
        /// </summary>
        private static string FindBMPBTILPathRegistryValue(int registryView)
        {
            var bmpBtilPath = String.Empty;
            UIntPtr hKey;
            // This is 2048 bytes, which gives room for about 1024 UTF-16 characters. A longer
            // value fails the query and yields an empty path.
            int bufferSize = 2048;
            StringBuilder stringBuilder = new StringBuilder(bufferSize);
            uint lpType;
            int BTILhKeyError = RegistryUtil.RegOpenKeyEx(RegistryUtil.HKEY_LOCAL_MACHINE,
                        "SOFTWARE\\Qualcomm\\BTIL",
                        0,
                        RegistryUtil.KEY_QUERY_VALUE | registryView,
                        out hKey);
            if (BTILhKeyError == 0)
            {
                int BmpBtilPathError = RegistryUtil.RegQueryValueEx(hKey,
                            "BMPBTILPath",
                            0,
                            out lpType,
                            stringBuilder,
                            ref bufferSize);
                // Any failure, including a missing key or value, returns String.Empty, which
                // TryFindDll treats as not found.
                if (BmpBtilPathError == 0 && stringBuilder != null && stringBuilder.Length > 0)
                {
                    bmpBtilPath = stringBuilder.ToString();
                }
                RegistryUtil.RegCloseKey(hKey);
            }

            return bmpBtilPath;
        }

        //you must call this first from your UI
        public static bool Initialize()
        {
            //just do nothing cause we couldn't find the system DLL
            if (!_foundDll)
                return false;

            // The native Initialize functions run only for the first user. Later calls only bump
            // the count.
            if (_refCount == 0)
            {
                try
                {
                    //reinitializes the BTIL.
                    var btilInitRet = BtilFunctions.Initialize();
                    if (btilInitRet != 0)
                    {
                        return false;
                    }
                    var systemInitRet = BtilFunctions.InitializeSystemExtension();
                    if (systemInitRet != 0)
                    {
                        return false;
                    }
                }
                catch (System.Exception) //eg Object reference not set to an instance of an object.
                {
                    // If either native init fails, the method returns before incrementing, so
                    // _refCount stays 0 and the next call retries the full init.
                    return false;
                }
            }
            _refCount++;
            return true;
        }

        public static uint GetBtilHandle(string uniqueId, bool isSimTarget, string comPort)
        {
            //just do nothing cause we couldn't find the system DLL
            if (!_foundDll)
                return 0;

            // Runs the native Initialize on every call, regardless of _refCount.
            BtilFunctions.Initialize();

            uint btilHandle = 0;
            string targetId;
            // A simulator takes priority over a COM port. A device without a COM port is named by
            // its unique ID.
            if (isSimTarget)
                targetId = "BREW MP simulator: " + uniqueId;
            else if (comPort == string.Empty)
                targetId = "BREW MP device: " + uniqueId;
            else
                targetId = comPort;

            //btilHandle is an out parameter. BtilManager should not change the default or the value will be incorrectly assigned
            BtilFunctions.GetBtilHandle(targetId, ref btilHandle);
            // Returns 0 when the DLL is not loaded or when the native call left the handle
            // unchanged.
            return btilHandle;
        }

        public static void ReleaseBtilHandle(uint handle)
        {
            //just do nothing cause we couldn't find the system DLL
            if (!_foundDll)
                return;
            BtilFunctions.ReleaseBtilHandle(handle);

        }

        //returns the IMEI from the BREW device or an empty string if for some reason the IMEI cannot be retrieved
        public static string GetImei(uint handle)
        {
            //just do nothing cause we couldn't find the system DLL
            if (!_foundDll)
                return string.Empty;

            // The 20 bytes hold a null-terminated ANSI string of up to 19 characters.
            IntPtr pImei = Marshal.AllocHGlobal(20);
            string imei = string.Empty;

            try
            {
                //mimic Brew IDE here; try for an IMEI first and then fall back to an MEID if IMEI is not found
                int btilReturnCode = BtilFunctions.GetImei(handle, pImei);
                if (btilReturnCode == 0 && pImei != IntPtr.Zero)
                {
                    imei = Marshal.PtrToStringAnsi(pImei);
                }
                else
                {
                    //get MEID if IMEI fetch failed
                    btilReturnCode = BtilFunctions.GetMeid(handle, pImei);
                    if (btilReturnCode == 0 && pImei != IntPtr.Zero)
                    {
                        imei = Marshal.PtrToStringAnsi(pImei);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pImei);
            }
            return imei;
        }

        //you should call this from the UI when your done
        public static void Dispose()
        {
            //just do nothing cause we couldn't find the system DLL
            if (!_foundDll)
                return;

            --_refCount;

            // Native terminate runs when the count reaches zero or below. A Dispose without a
            // matching Initialize drives the count negative and terminates again. The system
            // extension is shut down before BTIL, which is the reverse of the init order.
            if (_refCount <= 0)
            {
                BtilFunctions.TerminateSystemExtension();
                BtilFunctions.Terminate();
            }
        }
    }
}
