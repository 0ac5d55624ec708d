/*
 * Undoes a subscription that the out-of-process proxy made. The proxy under the key is taken out
 * of _proxies. Then the remote topic stops calling that proxy's Publish, and the handler is
 * removed from the proxy. Both discriminator overloads ignore the discriminator and forward to the
 * two-type version, so only the key picks the proxy.
 */
using System;
using Intel.Composite.Interface;

namespace Intel.DAL.MasterFrame
{
    public partial class MasterFrameProxyOutOfProc
    {
        /// <summary>
        /// Removes the proxy stored under the key, unsubscribes it from the remote topic it keeps,
        /// and the handler from it.
        /// </summary>
        private void UnsubscribeEventProxy<TEventTopic, TPayload>(Action<TPayload> handler, EventProxyKey eventKey)
            where TEventTopic : CompositeEvent<TPayload>
        {
            object stored;
            // Lookup and removal share one lock, so only one of two concurrent calls with the same
            // key gets the proxy. The remote calls then run outside the lock.
            lock (_proxies)
            {
                if (!_proxies.TryGetValue(eventKey, out stored))
                {
                    // An unknown key, including one already unsubscribed, leaves the remote topic
                    // untouched.
                    return;
                }
                _proxies.Remove(eventKey);
            }
            EventProxy<TPayload> proxy = (EventProxy<TPayload>)stored;
            ((TEventTopic)proxy.RemoteEventTopic).Unsubscribe(proxy.Publish);
            proxy.Unsubscribe(handler);
        }

        private void UnsubscribeEventProxy<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, EventProxyKey eventKey)
            where TEventTopic : CompositeEvent<TPayload>
        {
            UnsubscribeEventProxy<TEventTopic, TPayload>(handler, eventKey);
        }

        private void UnsubscribeEventProxy<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, EventProxyKey eventKey, TDiscriminator discriminator)
            where TEventTopic : CompositeEvent<TPayload>
        {
            UnsubscribeEventProxy<TEventTopic, TPayload>(handler, eventKey);
        }
    }
}
