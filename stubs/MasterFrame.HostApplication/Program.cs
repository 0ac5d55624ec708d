// Stand-in for the MasterFrame host application, which can't be had. "register [connection
// string]" writes sharedinfo.txt; with no argument it hosts the MasterFrame server in its own
// process, at the connection string of sharedinfo.txt, until it is ended.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Intel.DAL.MasterFrame.Utils;

namespace Intel.DAL.MasterFrame.HostApplication
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "register")
            {
                Directory.CreateDirectory(MfConfigurationManager.MasterFrameRegisteredLocation);
                File.WriteAllLines(MfConfigurationManager.SharedInfoFileName, new string[]
                {
                    "MasterFrameExecutable=" + Assembly.GetEntryAssembly().Location,
                    "MasterFrameClientConnectionString=" + (args.Length > 1 ? args[1] : "ipc://MasterFrame/MasterFrameServer"),
                });
                Console.WriteLine("MasterFrame registered in {0}", MfConfigurationManager.MasterFrameRegisteredLocation);
                return 0;
            }

            IMasterFrame mf;
            string procName;
            int procId;
            if (!MasterFrame.TryGetInProcMasterFrame(out mf, out procName, out procId))
            {
                Console.Error.WriteLine("MasterFrame could not be hosted here; a host may already run: '{0}' pid {1}", procName, procId);
                return 1;
            }
            Console.WriteLine("MasterFrame hosted by '{0}' pid {1}", procName, procId);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
