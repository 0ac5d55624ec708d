using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using Xunit;

namespace Intel.DAL.MasterFrame.Tests
{
    /// <summary>
    /// A MasterFrame registration in a folder of the test's own, with the stand-in host in a copy
    /// of the output folder, and the hosts the tests start, ended when the tests are done.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public const string Config = "<configuration><appSettings>"
            + "<add key=\"HeartBeatPeriod\" value=\"200\"/>"
            + "<add key=\"LeaseTime\" value=\"00:00:02\"/>"
            + "<add key=\"PostponeRemotingSponsorRegistrationBy\" value=\"00:00:00.5\"/>"
            + "<add key=\"EnableRemotingLifetimeAutomation\" value=\"true\"/>"
            + "<add key=\"UseClientThreadPoolOnEvent\" value=\"true\"/>"
            + "</appSettings></configuration>";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "masterframe-test-" + Process.GetCurrentProcess().Id);
        public readonly string Registration;
        public readonly string HostExecutable;
        public readonly string ConnString = "ipc://mftest" + Process.GetCurrentProcess().Id + "/MasterFrameServer";
        readonly List<string> _hostOutput = new List<string>();

        public HostFixture()
        {
            // Lets a lease that nobody sponsors run out within a test's time.
            LifetimeServices.LeaseManagerPollTime = TimeSpan.FromSeconds(1);
            Registration = Path.Combine(Root, "registration");
            string hostFolder = Path.Combine(Root, "host");
            Directory.CreateDirectory(hostFolder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(hostFolder, Path.GetFileName(file)), true);
            }
            HostExecutable = Path.Combine(hostFolder, "MasterFrame.HostApplication.exe");
            Register(Registration, HostExecutable, ConnString);
            Environment.SetEnvironmentVariable("MASTERFRAME_REGISTERED_LOCATION", Registration);
        }

        public static void Register(string folder, string executable, string connString)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "sharedinfo.txt"), string.Format("MasterFrameExecutable={0}\nMasterFrameClientConnectionString={1}\n", executable, connString));
            File.WriteAllText(Path.Combine(folder, "MasterFrame.config"), Config);
        }

        /// <summary>
        /// The test's own host at ConnString, started when it isn't running, and the MasterFrame
        /// this process reaches.
        /// </summary>
        public IMasterFrame Connect()
        {
            if (!Answers(ConnString))
            {
                StartHost(Registration, ConnString, _hostOutput);
            }
            return MasterFrame.GetMasterFrame();
        }

        /// <summary>
        /// Starts the stand-in host for the registration in folder and waits until it answers.
        /// </summary>
        public Process StartHost(string folder, string connString, List<string> output)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + HostExecutable + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.EnvironmentVariables["MASTERFRAME_REGISTERED_LOCATION"] = folder;
            Process host = Process.Start(startInfo);
            host.OutputDataReceived += (sender, e) => { lock (output) output.Add(e.Data); };
            host.BeginOutputReadLine();
            // Calls on connections to a host that has died fail until this process drops them.
            Assert.True(WaitFor(() => Answers(connString)), "the host did not start");
            return host;
        }

        public List<string> HostOutput()
        {
            lock (_hostOutput)
            {
                return new List<string>(_hostOutput);
            }
        }

        public static bool Answers(string connString)
        {
            try
            {
                HostPid(connString);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static int HostPid(string connString)
        {
            return ((ILifetimeManagement)Activator.GetObject(typeof(ILifetimeManagement), connString)).ServerPid;
        }

        /// <summary>
        /// Ends the host that answers at connString.
        /// </summary>
        public static void KillHost(string connString)
        {
            Process host = Process.GetProcessById(HostPid(connString));
            host.Kill();
            host.WaitForExit();
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int waited = 0; waited < 30000; waited += 50)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public void Dispose()
        {
            try
            {
                KillHost(ConnString);
            }
            catch (Exception)
            {
            }
            Directory.Delete(Root, true);
        }
    }
}
