using System;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// The host's identity, its heartbeat and its remoting lifetime settings.
    /// </summary>
    public interface ILifetimeManagement
    {
        int ServerPid { get; }
        string ServerId { get; }
        string ServerProcName { get; }

        /// <summary>
        /// Heartbeat period in ms that clients should use; zero or less means no heartbeats.
        /// </summary>
        int HeartBeatPeriod { get; }
        TimeSpan LeaseTime { get; }
        TimeSpan PostponeRemotingSponsorRegistrationBy { get; }
        bool EnableRemotingLifetimeAutomation { get; }

        void KeepAlive(string clientIdentification, bool debuggerAttached);
    }
}
