/*
 * Value key for one subscription: topic type, optional discriminator type and instance, and the
 * handler's target and method. As a struct with no Equals of its own, it compares field by field,
 * so subscribing the same handler to the same topic twice yields equal keys.
 */
using System;
using System.Reflection;

namespace Intel.DAL.MasterFrame
{
    internal struct EventProxyKey
    {
        Type _eventTopic;
        Type _discriminatorType;
        object _discriminatorInstance;
        object _handlerTarget;
        MethodInfo _handlerMethod;

        /// <summary>
        /// Key for an unfiltered topic; both discriminator fields stay null.
        /// </summary>
        public EventProxyKey(Type eventTopic,
            object handlerTarget,
            MethodInfo handlerMethod)
            : this(eventTopic, null, null, handlerTarget, handlerMethod)
        {
        }

        /// <summary>
        /// Key for a topic filtered by discriminator type only; the discriminator instance stays
        /// null.
        /// </summary>
        public EventProxyKey(Type eventTopic,
            Type discriminatorType,
            object handlerTarget,
            MethodInfo handlerMethod)
            : this(eventTopic, discriminatorType, null, handlerTarget, handlerMethod)
        {
        }

        /// <summary>
        /// A null discriminator part marks that filter as unused, which the shorter constructors
        /// rely on.
        /// </summary>
        public EventProxyKey(Type eventTopic,
            Type discriminatorType,
            object discriminatorInstance,
            object handlerTarget,
            MethodInfo handlerMethod)
        {
            _eventTopic = eventTopic;
            _discriminatorType = discriminatorType;
            _discriminatorInstance = discriminatorInstance;
            _handlerTarget = handlerTarget;
            _handlerMethod = handlerMethod;
        }
    }
}
