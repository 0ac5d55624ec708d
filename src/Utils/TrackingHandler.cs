using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Hands each object that this process marshals to RemoteObjectsMonitor, and tells it when the
    /// object is disconnected.
    /// </summary>
    internal class TrackingHandler : ITrackingHandler
    {
        static readonly TrackingHandler _handler = new TrackingHandler();

        /// <summary>
        /// Always the one shared handler, so registering it again raises a RemotingException.
        /// </summary>
        internal static ITrackingHandler CreateTrackingHandler()
        {
            return _handler;
        }

        public void MarshaledObject(object obj, ObjRef or)
        {
            RemoteObjectsMonitor.Add(obj as MarshalByRefObject);
        }

        public void UnmarshaledObject(object obj, ObjRef or)
        {
        }

        public void DisconnectedObject(object obj)
        {
            RemoteObjectsMonitor.Remove(obj as MarshalByRefObject);
        }
    }
}
