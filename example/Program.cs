using System;

namespace Btil.Interop.Example
{
    /// <summary>
    /// Reads the IMEI of each phone named on the command line:
    /// Example [--sim] [--port NAME] UNIQUEID ..., where --sim and --port name the target of the
    /// unique id that follows them.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("Initialize: {0}", BtilManager.Initialize());

            bool isSimTarget = false;
            string comPort = string.Empty;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--sim")
                    isSimTarget = true;
                else if (args[i] == "--port" && i + 1 < args.Length)
                    comPort = args[++i];
                else
                {
                    uint handle = BtilManager.GetBtilHandle(args[i], isSimTarget, comPort);
                    Console.WriteLine("{0}: handle {1}, GetImei \"{2}\"", args[i], handle, BtilManager.GetImei(handle));
                    BtilManager.ReleaseBtilHandle(handle);
                    isSimTarget = false;
                    comPort = string.Empty;
                }
            }

            BtilManager.Dispose();
        }
    }
}
