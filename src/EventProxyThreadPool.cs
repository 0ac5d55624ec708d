using Intel.DAL.ResourcePools;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// Thread pool used to deliver events when enabled by the "UseClientThreadPoolOnEvent" setting.
    /// </summary>
    internal static class EventProxyThreadPool
    {
        /// <summary>
        /// Set to true by the in-proc adapter when the "UseClientThreadPoolOnEvent" setting
        /// contains TRUE; nothing shown here sets it back to false.
        /// </summary>
        internal static bool Enabled;
        internal static NamedThreadPool EventThreadPool = ThreadManager.GetNamedThreadPool("EventProxy");
    }
}
