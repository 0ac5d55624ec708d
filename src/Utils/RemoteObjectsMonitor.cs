/*
 * TrackingHandler calls Add when this process marshals an object and Remove when the object is
 * disconnected. SetParameters supplies the postpone delay, the renewal time and the logger that
 * the other members read. The fields are static, so one set of values holds for the whole app
 * domain.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading.Tasks;
using log4net;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Keeps the objects that this process hands to other processes alive: each one is sponsored,
    /// after the postpone time, for the lease time, and dropped when it is disconnected.
    /// </summary>
    internal static class RemoteObjectsMonitor
    {
        static readonly HashSet<MarshalByRefObject> _objects = new HashSet<MarshalByRefObject>();
        /// <summary>
        /// One sponsor instance serves every lease, so Remove can unregister the same object that
        /// Sponsor registered.
        /// </summary>
        static readonly LeaseSponsor _sponsor = new LeaseSponsor();
        static TimeSpan _postpone;
        static TimeSpan _leaseTime;
        static ILog _logger;

        internal static void SetParameters(TimeSpan postponeSponsorRegistrationBy, TimeSpan leaseTime, ILog logger)
        {
            _postpone = postponeSponsorRegistrationBy;
            _leaseTime = leaseTime;
            _logger = logger;
        }

        internal static void Add(MarshalByRefObject obj)
        {
            lock (_objects)
            {
                // An object is marshaled again each time it is handed over; it is sponsored once.
                if (obj == null || !_objects.Add(obj))
                {
                    return;
                }
            }
            // After the delay, Sponsor runs as a thread-pool continuation. The object may have
            // been removed by then, which Sponsor checks.
            Task.Delay(_postpone).ContinueWith(t => Sponsor(obj));
        }

        internal static void Remove(MarshalByRefObject obj)
        {
            lock (_objects)
            {
                if (obj == null || !_objects.Remove(obj))
                {
                    return;
                }
            }
            // The as-cast gives null when the object has no ILease lifetime service, and then
            // there is nothing to unregister.
            ILease lease = RemotingServices.GetLifetimeService(obj) as ILease;
            if (lease != null)
            {
                lease.Unregister(_sponsor);
            }
        }

        static void Sponsor(MarshalByRefObject obj)
        {
            try
            {
                ILease lease = RemotingServices.GetLifetimeService(obj) as ILease;
                lock (_objects)
                {
                    // Contains is checked under the same lock that Remove takes. An object removed
                    // before its delay ends is therefore never registered.
                    if (lease != null && _objects.Contains(obj))
                    {
                        lease.Register(_sponsor);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.DebugFormat("RemoteObjectsMonitor: could not sponsor {0}: {1}", obj.GetType(), ex.Message);
            }
        }

        class LeaseSponsor : ISponsor
        {
            /// <summary>
            /// The runtime asks the sponsor each time a registered lease is about to expire, and
            /// the lease is extended by the returned time. With _leaseTime of 5 minutes, for
            /// example, the object stays connected in 5-minute steps until Remove unregisters it.
            /// The value is read at each renewal, so a later SetParameters applies to the next
            /// renewal.
            /// </summary>
            public TimeSpan Renewal(ILease lease)
            {
                return _leaseTime;
            }
        }
    }
}
