using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Intel.DAL.MasterFrame.Utils;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// Finds the MasterFrame host at the connection string of sharedinfo.txt, starts it, or starts
    /// a server inside this process.
    /// </summary>
    internal class MasterFrameStarter
    {
        const int _startTimeoutMs = 30000;
        const int _pollPeriodMs = 100;

        /// <summary>
        /// True with the server when a host answers at the connection string. moreInfo stays empty
        /// when simply none answers, and says why when no host could ever answer there.
        /// </summary>
        internal bool GetMasterFrameServer(out IMasterFrameServer server, out string moreInfo)
        {
            server = null;
            moreInfo = string.Empty;
            string connString;
            using (SharedInfo sharedInfo = new SharedInfo(false))
            {
                connString = sharedInfo.MasterFrameClientConnectionString;
            }
            if (string.IsNullOrEmpty(connString))
            {
                moreInfo = string.Format("No MasterFrameClientConnectionString in '{0}'.", MfConfigurationManager.SharedInfoFileName);
                return false;
            }

            try
            {
                IMasterFrameServer candidate = (IMasterFrameServer)Activator.GetObject(typeof(IMasterFrameServer), connString);
                // Activator.GetObject doesn't reach the host; this call does.
                if (candidate.ServiceRegistry != null)
                {
                    server = candidate;
                }
            }
            catch (Exception)
            {
            }
            return server != null;
        }

        internal bool IsMasterFrameAvailable(out IMasterFrameServer server)
        {
            string moreInfo;
            return GetMasterFrameServer(out server, out moreInfo);
        }

        /// <summary>
        /// Launches the host executable that sharedinfo.txt names and waits until it answers.
        /// </summary>
        internal void Start(out IMasterFrameServer server)
        {
            string executable;
            using (SharedInfo sharedInfo = new SharedInfo())
            {
                executable = sharedInfo.MasterFrameExecutable;
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(executable);
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = Path.GetDirectoryName(executable);
            Process.Start(startInfo);

            for (int waited = 0; waited < _startTimeoutMs; waited += _pollPeriodMs)
            {
                if (IsMasterFrameAvailable(out server))
                {
                    return;
                }
                Thread.Sleep(_pollPeriodMs);
            }
            throw new ApplicationException(string.Format("MasterFrame host '{0}' was started but did not answer within {1} s.", executable, _startTimeoutMs / 1000));
        }

        /// <summary>
        /// Opens the host side of the connection string's channel in this process, creates the
        /// server and makes it this process's MasterFrame server.
        /// </summary>
        internal bool StartNewMasterFrameServer(Type mfType)
        {
            using (SharedInfo sharedInfo = new SharedInfo(false))
            {
                RemotingConfigUtility.ConfigureServer(sharedInfo.MasterFrameClientConnectionString);
            }
            MasterFrame.MasterFrameServer = (IMasterFrameServer)Activator.CreateInstance(mfType);
            return true;
        }
    }
}
