/*
 * Declares how an application reaches MasterFrame: by service lookup and by event subscription.
 * Services are looked up in three ways: by service type alone, with a discriminator type, or with
 * a discriminator instance. Each way has a generic form and a form that takes type names as
 * strings. Events have the same three ways for both Subscribe and Unsubscribe.
 */
using System;
using Intel.Composite.Interface;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// What an application reaches the MasterFrame through: its services and its events, whether
    /// the MasterFrame runs in another process or in this one.
    /// </summary>
    public interface IMasterFrame
    {
        TService GetService<TService>(params object[] initArgs) where TService : class;
        TService GetServiceByDiscriminator<TService, TDiscriminator>(params object[] initArgs) where TService : class where TDiscriminator : class;
        TService GetServiceByDiscriminatorInstance<TService, TDiscriminator>(TDiscriminator discriminatorInstance, params object[] initArgs) where TService : class where TDiscriminator : class;
        object GetServiceByName(string TService, params object[] initArgs);
        object GetServiceByNameAndDiscriminatorType(string TService, string TDiscriminator, params object[] initArgs);
        object GetServiceByNameAndDiscriminatorInstance(string TService, string TDiscriminator, object discriminatorInstance, params object[] initArgs);

        /// <summary>
        /// TEventTopic must derive from CompositeEvent of the same TPayload, so a handler's
        /// parameter type always matches what the topic publishes.
        /// </summary>
        void Subscribe<TEventTopic, TPayload>(Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>;
        void Subscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>;
        void Subscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, TDiscriminator discriminator) where TEventTopic : CompositeEvent<TPayload>;
        /// <summary>
        /// In the example, the handler given here is the same delegate instance that was passed to
        /// Subscribe.
        /// </summary>
        void Unsubscribe<TEventTopic, TPayload>(Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>;
        void Unsubscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>;
        void Unsubscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, TDiscriminator discriminator) where TEventTopic : CompositeEvent<TPayload>;
    }
}
