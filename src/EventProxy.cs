/*
 * Collects handlers in one multicast delegate; Publish runs them inline, or queues them with the
 * payload on the shared pool when EventProxyThreadPool.Enabled is set.
 */
using System;

namespace Intel.DAL.MasterFrame
{
    public class EventProxy<TPayload> : MarshalByRefObject
    {
        internal object RemoteEventTopic;

        event Action<TPayload> _eventTopic;

        public void Subscribe(Action<TPayload> handler)
        {
            _eventTopic += handler;
        }

        public void Unsubscribe(Action<TPayload> handler)
        {
            _eventTopic -= handler;
        }

        public void Publish(TPayload payload)
        {
            // Reading the field once keeps the null check and the call on the same delegate if
            // another thread unsubscribes between them.
            Action<TPayload> eventTopic = _eventTopic;
            if (eventTopic != null)
            {
                if (EventProxyThreadPool.Enabled)
                {
                    // Queue work item and return
                    EventProxyThreadPool.EventThreadPool.QueueWorkItem<TPayload>(eventTopic, payload);
                }
                else
                {
                    eventTopic(payload);
                }
            }
        }

    }
}
