using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Btil.Interop.Tests
{
    /// <summary>
    /// The phones of the device stand-in, and BTIL installs of it (btil.so, beside the tests).
    /// </summary>
    static class StandIns
    {
        /// <summary>
        /// Each line has three fields split by '|'. GetImeiFallsBackToTheMeid expects the second
        /// field for 1001, the third for 2002 (whose second field is empty), and "" for 4004, where
        /// both are empty.
        /// </summary>
        public const string Devices =
            "BREW MP device: 1001|356938035643809|\n" +
            "BREW MP simulator: 2002||A0000012345678\n" +
            "COM3|490154203237518|\n" +
            "BREW MP device: 4004||\n";

        /// <summary>
        /// Makes a new folder with the stand-in under each name in its 'Host\bin', and returns it.
        /// </summary>
        public static string Install(params string[] dlls)
        {
            // CreateTempSubdirectory gives every call its own uniquely named folder, so installs
            // never share DLLs.
            var folder = Directory.CreateTempSubdirectory("btil").FullName;
            var hostBin = Directory.CreateDirectory(Path.Combine(folder, "Host\\bin")).FullName;
            foreach (var dll in dlls)
                File.Copy(Path.Combine(AppContext.BaseDirectory, "btil.so"), Path.Combine(hostBin, dll));
            return folder;
        }
    }

    /// <summary>
    /// BtilManager's static constructor searches once a process, so each layout runs the example.
    /// </summary>
    public class SearchTests
    {
        /// <summary>
        /// The fifth row omits TxnLayer.dll from the non-BrewMP set, and the last row writes an
        /// empty registry; both expect the search to fail.
        /// </summary>
        [Theory]
        [InlineData("SOFTWARE\\Qualcomm\\BTIL", "", "BrewMPBTILExtension.dll,BrewMPSYSTEMExtension.dll", true)]
        [InlineData("SOFTWARE\\Wow6432Node\\Qualcomm\\BTIL", "", "BrewMPBTILExtension.dll,BrewMPSYSTEMExtension.dll", true)]
        [InlineData("SOFTWARE\\Qualcomm\\BTIL", "/Host\\bin", "BrewMPBTILExtension.dll,BrewMPSYSTEMExtension.dll", true)]
        [InlineData("SOFTWARE\\Qualcomm\\BTIL", "", "BTILExtension.dll,SYSTEMExtension.dll,TxnLayer.dll", true)]
        [InlineData("SOFTWARE\\Qualcomm\\BTIL", "", "BTILExtension.dll,SYSTEMExtension.dll", false)]
        [InlineData(null, "", "BrewMPBTILExtension.dll,BrewMPSYSTEMExtension.dll", false)]
        public void FindsTheDllsThatTheRegistryNames(string key, string pathEnd, string dlls, bool found)
        {
            var folder = StandIns.Install(dlls.Split(','));
            var registry = Path.Combine(folder, "registry.txt");
            // The third row's pathEnd makes the value name Host\bin itself, and the test still
            // expects the DLLs to be found.
            File.WriteAllText(registry, key == null ? "" : $"HKEY_LOCAL_MACHINE\\{key}\\BMPBTILPath={folder}{pathEnd}\n");
            var devices = Path.Combine(folder, "devices.txt");
            File.WriteAllText(devices, StandIns.Devices);

            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "1001" })
            {
                RedirectStandardOutput = true
            };
            start.Environment["STUB_REGISTRY"] = registry;
            start.Environment["STUB_DEVICES"] = devices;
            using var example = Process.Start(start);
            // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
            // pipe.
            var output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            // The folder is deleted before the asserts, so a failing assert does not leave it
            // behind.
            Directory.Delete(folder, true);

            // When nothing is found, the example still runs: Initialize prints False, the handle
            // is 0, the IMEI is "", and the exit code stays 0.
            Assert.Equal(found
                ? "Initialize: True\n1001: handle 1, GetImei \"356938035643809\"\n"
                : "Initialize: False\n1001: handle 0, GetImei \"\"\n", output);
            Assert.Equal(0, example.ExitCode);
        }
    }

    /// <summary>
    /// Runs BtilManager in the test host, whose environment names the stand-ins' files from its
    /// start (tests.runsettings); the registry is written before BtilManager's static constructor.
    /// </summary>
    public class BtilManagerTests
    {
        /// <summary>
        /// This runs before any test method touches BtilManager, so its static constructor sees
        /// these files; the variables must already be set, or WriteAllText gets a null path.
        /// </summary>
        static BtilManagerTests()
        {
            var folder = StandIns.Install("BrewMPBTILExtension.dll", "BrewMPSYSTEMExtension.dll");
            File.WriteAllText(Environment.GetEnvironmentVariable("STUB_REGISTRY"),
                $"HKEY_LOCAL_MACHINE\\SOFTWARE\\Qualcomm\\BTIL\\BMPBTILPath={folder}\n");
            File.WriteAllText(Environment.GetEnvironmentVariable("STUB_DEVICES"), StandIns.Devices);
        }

        [Fact]
        public void GetBtilHandleNamesTheTarget()
        {
            Assert.True(BtilManager.Initialize());
            Assert.Equal(1u, BtilManager.GetBtilHandle("1001", false, string.Empty));
            Assert.Equal(2u, BtilManager.GetBtilHandle("2002", true, string.Empty));
            // Naming COM3 alongside the simulator flag still yields 2, the same handle as without
            // a port.
            Assert.Equal(2u, BtilManager.GetBtilHandle("2002", true, "COM3"));
            Assert.Equal(3u, BtilManager.GetBtilHandle("3003", false, "COM3"));
            // An id that matches no line yields handle 0.
            Assert.Equal(0u, BtilManager.GetBtilHandle("9999", false, string.Empty));
            BtilManager.Dispose();
        }

        [Fact]
        public void GetImeiFallsBackToTheMeid()
        {
            Assert.True(BtilManager.Initialize());
            Assert.Equal("356938035643809", BtilManager.GetImei(BtilManager.GetBtilHandle("1001", false, string.Empty)));
            Assert.Equal("A0000012345678", BtilManager.GetImei(BtilManager.GetBtilHandle("2002", true, string.Empty)));
            Assert.Equal("", BtilManager.GetImei(BtilManager.GetBtilHandle("4004", false, string.Empty)));
            BtilManager.Dispose();
        }

        [Fact]
        public void OnlyTheLastDisposeTerminates()
        {
            Assert.True(BtilManager.Initialize());
            Assert.True(BtilManager.Initialize());
            uint handle = BtilManager.GetBtilHandle("1001", false, string.Empty);
            // After two Initialize calls, one Dispose leaves the handle usable; only the second
            // Dispose makes GetImei return "".
            BtilManager.Dispose();
            Assert.Equal("356938035643809", BtilManager.GetImei(handle));
            BtilManager.Dispose();
            Assert.Equal("", BtilManager.GetImei(handle));
        }
    }

    public class BtilExceptionTests
    {
        [Fact]
        public void MessageEndsWithTheReturnCodeInDecimalAndHex()
        {
            // -1 read as an unsigned 32-bit value is 0xFFFFFFFF, so the message shows both forms
            // after the text.
            Assert.Equal("failed - -1 (0xFFFFFFFF)", new BtilException("failed", -1).Message);
        }
    }
}
