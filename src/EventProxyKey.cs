using System;
using System.Reflection;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// Value key made of the topic, an optional discriminator type or instance, and the handler
    /// target and method; two keys with equal fields compare equal through default struct equality.
    /// </summary>
    internal struct EventProxyKey
    {
        Type _eventTopic;
        Type _discriminatoryType;
        object _discriminatoryElement;
        object _handlerTarget;
        MethodInfo _handlerMethod;

        /// <summary>
        /// Key for a topic with no discriminator; both discriminator fields stay null.
        /// </summary>
        public EventProxyKey(Type eventTopic,
            object handlerTarget,
            MethodInfo handlerMethod)
            : this(eventTopic, null, null, handlerTarget, handlerMethod)
        {
        }

        /// <summary>
        /// Key for a topic filtered by discriminator type only; the discriminator element stays
        /// null.
        /// </summary>
        public EventProxyKey(Type eventTopic,
            Type discriminatoryType,
            object handlerTarget,
            MethodInfo handlerMethod)
            : this(eventTopic, discriminatoryType, null, handlerTarget, handlerMethod)
        {
        }

        public EventProxyKey(Type eventTopic,
            Type discriminatoryType,
            object discriminatoryElement,
            object handlerTarget,
            MethodInfo handlerMethod)
        {
            _eventTopic = eventTopic;
            _discriminatoryType = discriminatoryType;
            _discriminatoryElement = discriminatoryElement;
            _handlerTarget = handlerTarget;
            _handlerMethod = handlerMethod;
        }
    }
}
