using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Intel.Composite.Interface;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// A simple "stub" class to mimic the IMasterFrame interface that really connects to the MasterFrameProxyOutOfProc class.
    /// This "stub" works in the case that one is not interested in the whole multi ApplicationFramework model, but in just one MasterFrame instance
    /// and that this ApplicationFramework instance should host the MasterFrame.
    /// 
    /// NOTE:
    /// All this class is doing is simple exposure to all MasterFrame available services
    /// with no respect to lifetime management and other PAL Timing Collector services.
    /// </summary>
    public class MasterFrameProxyInProcAdapter : IMasterFrame
    {
        IServiceRegistry _serviceRegistry;
        IEventBroker _eventBroker;
        Dictionary<EventProxyKey, object> _proxies = new Dictionary<EventProxyKey, object>();

        internal MasterFrameProxyInProcAdapter(IMasterFrameServer mfs)
        {
            _serviceRegistry = mfs.ServiceRegistry;
            _eventBroker = _serviceRegistry.GetService<IEventBroker>();
            // Expects the server to also implement IReadMasterFrameConfig; otherwise the cast
            // gives null and the next line throws.
            IReadMasterFrameConfig ireadMfConfig = mfs as IReadMasterFrameConfig;
            string valStr = ireadMfConfig.ReadAppSettings("UseClientThreadPoolOnEvent");
            // Case-insensitive substring test, so any value containing "true" turns the event pool
            // on; a missing setting leaves it as it is.
            if(valStr != null && valStr.ToUpper().Contains("TRUE"))
            {
                EventProxyThreadPool.Enabled = true;
            }
        }

        #region IMasterFrame Members

        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public TService GetService<TService>(params object[] initArgs) where TService : class
        {
            return _serviceRegistry.GetService<TService>(initArgs);
        }
        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public TService GetServiceByDiscriminator<TService, TDiscriminator>(params object[] initArgs) where TService : class
            where TDiscriminator : class
        {
            return _serviceRegistry.GetServiceByDiscriminator<TService, TDiscriminator>(initArgs);
        }
        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public TService GetServiceByDiscriminatorInstance<TService, TDiscriminator>(TDiscriminator discriminatorInstance, params object[] initArgs) where TService : class
            where TDiscriminator : class
        {
            return _serviceRegistry.GetServiceByDiscriminatorInstance<TService, TDiscriminator>(discriminatorInstance, initArgs);
        }
        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public object GetServiceByName(string TService, params object[] initArgs)
        {
            return _serviceRegistry.GetServiceByName(TService, initArgs);
        }
        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public object GetServiceByNameAndDiscriminatorType(string TService, string TDiscriminator, params object[] initArgs)
        {
            return _serviceRegistry.GetServiceByNameAndDiscriminatorType(TService, TDiscriminator, initArgs);
        }
        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public object GetServiceByNameAndDiscriminatorInstance(string TService, string TDiscriminator, object discriminatorInstance, params object[] initArgs)
        {
            return _serviceRegistry.GetServiceByNameAndDiscriminatorInstance(TService, TDiscriminator, discriminatorInstance, initArgs);
        }

        /// <summary>
        /// Subscribe to an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to subscribe to the event.</param>
        public void Subscribe<TEventTopic, TPayload> (Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>
        {
            RelayThroughEventProxy(_eventBroker.GetEvent<TEventTopic>(), handler, new EventProxyKey(typeof(TEventTopic), handler.Target, handler.Method), false);
        }

        /// <summary>
        /// Subscribe to an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to subscribe to the event.</param>
        public void Subscribe<TEventTopic, TPayload, TDiscriminator> (Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>
        {
            RelayThroughEventProxy(_eventBroker.GetEventByDiscriminator<TEventTopic, TDiscriminator>(), handler, new EventProxyKey(typeof(TEventTopic), typeof(TDiscriminator), handler.Target, handler.Method), false);
        }
        /// <summary>
        /// Subscribe to an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to subscribe to the event.</param>
        public void Subscribe<TEventTopic, TPayload, TDiscriminator> (Action<TPayload> handler, TDiscriminator discriminator) where TEventTopic : CompositeEvent<TPayload>
        {
            RelayThroughEventProxy(_eventBroker.GetEventByDiscriminatorInstance<TEventTopic, TDiscriminator>(discriminator), handler, new EventProxyKey(typeof(TEventTopic), typeof(TDiscriminator), discriminator, handler.Target, handler.Method), false);
        }

        /// <summary>
        /// Unsubscribe from an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to unsubscribe.</param>
        public void Unsubscribe<TEventTopic, TPayload>(Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>
        {
            RelayThroughEventProxy(_eventBroker.GetEvent<TEventTopic>(), handler, new EventProxyKey(typeof(TEventTopic), handler.Target, handler.Method), true);
        }

        /// <summary>
        /// Unsubscribe from an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to unsubscribe.</param>
        public void Unsubscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>
        {
            RelayThroughEventProxy(_eventBroker.GetEventByDiscriminator<TEventTopic, TDiscriminator>(), handler, new EventProxyKey(typeof(TEventTopic), typeof(TDiscriminator), handler.Target, handler.Method), true);
        }

        /// <summary>
        /// Unsubscribe from an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to unsubscribe.</param>
        public void Unsubscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, TDiscriminator discriminator) where TEventTopic : CompositeEvent<TPayload>
        {
            RelayThroughEventProxy(_eventBroker.GetEventByDiscriminatorInstance<TEventTopic, TDiscriminator>(discriminator), handler, new EventProxyKey(typeof(TEventTopic), typeof(TDiscriminator), discriminator, handler.Target, handler.Method), true);
        }

        /// <summary>
        /// Handlers reach their topic through an EventProxy, one a key, so that events take the
        /// EventProxy thread pool when "UseClientThreadPoolOnEvent" turns it on. A key already
        /// subscribed, or not subscribed when removing, changes nothing.
        /// </summary>
        private void RelayThroughEventProxy<TPayload>(CompositeEvent<TPayload> topic, Action<TPayload> handler, EventProxyKey eventKey, bool remove)
        {
            lock (_proxies)
            {
                object proxy;
                if (_proxies.TryGetValue(eventKey, out proxy))
                {
                    if (remove)
                    {
                        _proxies.Remove(eventKey);
                        topic.Unsubscribe(((EventProxy<TPayload>)proxy).Publish);
                    }
                }
                else if (!remove)
                {
                    EventProxy<TPayload> newProxy = new EventProxy<TPayload>();
                    newProxy.Subscribe(handler);
                    _proxies.Add(eventKey, newProxy);
                    topic.Subscribe(newProxy.Publish);
                }
            }
        }

        #endregion

        #region  Utils for resolving assemblies
        /// <summary>
        /// Search directories for AssemblyResolve, tried in the order they were added; adding the
        /// same path twice causes repeated probing. Not synchronized.
        /// </summary>
        static List<string> _assemblyPaths = new List<string>();
        internal static void AddPathForAssemblyResolution(string path)
        {
            _assemblyPaths.Add(path);
        }

        internal static string ResolveAssemblyPath(string assemblyName)
        {
            string assemblyFullPath = null;
            string assemblyFileName = null;

            string assemblyBasicName = string.Empty;
            string assemblyCulture = string.Empty;
            if (assemblyName.Contains(",")) 
            {
                string[] asmParts = assemblyName.Split(',');
                if (asmParts.Length >= 3) 
                {
                    assemblyBasicName = asmParts[0];
                    assemblyCulture = asmParts[2];
                }
            }

            // Satellite resource assemblies are looked up only for the neutral culture, so
            // localized resource requests return null and the runtime falls back.
            if (!assemblyBasicName.EndsWith(".resources") || assemblyCulture.EndsWith("neutral")) 
            {
                foreach (string assemblyPath in _assemblyPaths) 
                {
                    // Each directory is tried with .dll before .exe; the first file that exists
                    // wins.
                    foreach (string extension in new string[] { "dll", "exe" })
                    {
                        assemblyFileName = assemblyName;
                        if (assemblyName.Contains(","))
                        {
                            // Only the simple name is kept as the file name, so "Foo, Version=..."
                            // looks for Foo.dll and then Foo.exe.
                            assemblyFileName = assemblyName.Substring(0, assemblyName.IndexOf(','));
                        }

                        string fileName = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", assemblyFileName, extension);
                        assemblyFullPath = Path.Combine(assemblyPath, fileName);

                        if (File.Exists(assemblyFullPath))
                        {
                            // We found the DLL that C# is asking for
                            break;
                        }
                        else
                        {
                            // Let's try another file extension
                            assemblyFullPath = null;
                        }
                    }

                    // Stops searching after the first directory that has a match.
                    if (assemblyFullPath != null)
                    {
                        break;
                    }
                }
            }
            return assemblyFullPath;
        }

        /// <summary>
        /// Returns null when no file is found, so the runtime goes on to raise its own load
        /// failure.
        /// </summary>
        internal static Assembly AssemblyResolve(Object sender, ResolveEventArgs args)
        {
            // Triggered by AppDomain.CurrentDomain.AssemblyResolve !!

            Assembly result = null;
            string AssemblyPath = ResolveAssemblyPath(args.Name);
            if (AssemblyPath != null)
            {
                // LoadFrom loads from the found path, so dependencies next to that file can also
                // be resolved.
                result = Assembly.LoadFrom(AssemblyPath);
            }
            return result;
        }

        #endregion Utils for resolving assemblies 
    }
}
