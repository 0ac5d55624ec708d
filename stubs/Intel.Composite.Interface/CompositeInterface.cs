// Stand-in for the Intel.Composite.Interface library, which can't be had: the service registry
// and event broker interfaces and the composite event that the MasterFrame client calls, with only
// the members it calls plus RegisterService, which the stand-in host, tests and example use.
using System;
using System.Collections.Generic;

namespace Intel.Composite.Interface
{
    /// <summary>
    /// Services are keyed by the service type's full name, the discriminator type's full name and
    /// the discriminator instance; an unknown service gives null.
    /// </summary>
    public interface IServiceRegistry
    {
        TService GetService<TService>(params object[] initArgs) where TService : class;
        TService GetServiceByDiscriminator<TService, TDiscriminator>(params object[] initArgs) where TService : class where TDiscriminator : class;
        TService GetServiceByDiscriminatorInstance<TService, TDiscriminator>(TDiscriminator discriminatorInstance, params object[] initArgs) where TService : class where TDiscriminator : class;
        object GetServiceByName(string TService, params object[] initArgs);
        object GetServiceByNameAndDiscriminatorType(string TService, string TDiscriminator, params object[] initArgs);
        object GetServiceByNameAndDiscriminatorInstance(string TService, string TDiscriminator, object discriminatorInstance, params object[] initArgs);
        void RegisterService(object service, string TService, string TDiscriminator = null, object discriminatorInstance = null);
    }

    /// <summary>
    /// One event object a topic type, discriminator type and discriminator instance.
    /// </summary>
    public interface IEventBroker
    {
        TEventTopic GetEvent<TEventTopic>() where TEventTopic : class;
        TEventTopic GetEventByDiscriminator<TEventTopic, TDiscriminator>() where TEventTopic : class;
        TEventTopic GetEventByDiscriminatorInstance<TEventTopic, TDiscriminator>(TDiscriminator discriminator) where TEventTopic : class;
    }

    /// <summary>
    /// Delivers each published payload to every subscriber, in subscription order. It lives as long
    /// as the process that holds it.
    /// </summary>
    public class CompositeEvent<TPayload> : MarshalByRefObject
    {
        readonly List<Action<TPayload>> _subscribers = new List<Action<TPayload>>();

        public void Subscribe(Action<TPayload> action)
        {
            Subscribe(action, true);
        }

        public void Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
        {
            lock (_subscribers)
            {
                _subscribers.Add(action);
            }
        }

        public void Unsubscribe(Action<TPayload> action)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(action);
            }
        }

        public void Publish(TPayload payload)
        {
            Action<TPayload>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (Action<TPayload> subscriber in subscribers)
            {
                subscriber(payload);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
