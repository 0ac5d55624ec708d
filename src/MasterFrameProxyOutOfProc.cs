/*
 * Connects a client process to a MasterFrame server over .NET Remoting and then acts as that
 * server's local face for service lookup and event subscription. The constructor checks the host
 * executable named in SharedInfo, obtains a server object (started or found locally, or reached at
 * a given URL), and applies its heartbeat, lease and tracking settings before configuring one
 * client channel per AppDomain. Service requests go to a service registry that is fetched lazily
 * and cached. Event subscriptions wrap each handler in an EventProxy kept in _proxies, keyed by
 * topic, optional discriminator, handler target and method. The constructor hooks AssemblyResolve
 * so missing assemblies can be loaded from paths the server reports, and Dispose unhooks it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Services;
using Intel.Composite.Interface;
using log4net;

namespace Intel.DAL.MasterFrame
{
    using Intel.DAL.MasterFrame.Utils;

    public partial class MasterFrameProxyOutOfProc : IMasterFrame, IDisposable
    {
        /// <summary>
        /// Set once in the constructor. The same object is also cast to ILifetimeManagement,
        /// IReadMasterFrameConfig and IAssemblyResolutionHelper, so the server must implement those
        /// interfaces for the features that use them.
        /// </summary>
        readonly IMasterFrameServer _mfServer;
        /// <summary>
        /// Holds the same reference as _mfServer, cast once for heartbeat, lease and keep-alive
        /// calls.
        /// </summary>
        readonly ILifetimeManagement _ltm;
        private IEventBroker _eventBroker;
        private IServiceRegistry _serviceRegistry;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MasterFrameProxyOutOfProc));
        /// <summary>
        /// Static, so it is shared by every proxy in the AppDomain. It becomes true only after
        /// ConfigureClient succeeds, which keeps the client channel from being set up twice.
        /// </summary>
        private static bool _channelConfigured;
        private string _identification;
        private IServiceInfo _serviceInfo;
        /// <summary>
        /// Access in CreateEventProxy is guarded by locking this dictionary itself.
        /// </summary>
        private Dictionary<EventProxyKey, object> _proxies = new Dictionary<EventProxyKey, object>();
        private bool _disposed;

        internal MasterFrameProxyOutOfProc()
            : this(string.Empty)
        {
        }

        /// <summary>
        /// An empty connString means a local server through MasterFrameStarter; any other value is
        /// taken as a remoting URL to an already running server.
        /// </summary>
        internal MasterFrameProxyOutOfProc(string connString)
        {
            MasterFrameStarter starter = new MasterFrameStarter();
            // Any exception in the whole sequence restarts it once; the exception from the first
            // attempt is discarded.
            int maxRetry = 2;
            // Names the last step reached, so the final error message can say where startup
            // stopped.
            string currentStep = "";
            for (int retry = 0; retry < maxRetry; retry++)
            {
                try
                {
                    string mfHostAppPath;
                    // SharedInfo is disposed as soon as the path is read; a missing file raises
                    // RegistrationException, which adds a registration hint to the final error.
                    using (SharedInfo sharedInfo = new SharedInfo())
                    {
                        mfHostAppPath = sharedInfo.MasterFrameExecutable;
                        if (!File.Exists(mfHostAppPath))
                        {
                            throw new RegistrationException(string.Format("MasterFrame path in sharedinfo.txt does not exist: '{0}'", mfHostAppPath));
                        }
                    }


                    if (string.IsNullOrEmpty(connString))
                        _mfServer = GetMasterFrameServer(starter);
                    else
                        _mfServer = GetSpecificMasterFrameServer(connString);

                    // If the server does not implement ILifetimeManagement this cast throws, and
                    // the exception goes through the retry handling below.
                    _ltm = (ILifetimeManagement)_mfServer;
                    _logger.InfoFormat("Connected to Master Frame ServerId {0} in host pid={1}", _ltm.ServerId, _ltm.ServerPid);
                    currentStep = "Accessing _ltm.HeartBeatPeriod";
                    int heartBeatPeriod = _ltm.HeartBeatPeriod;
                    // A zero or negative period leaves the static KeepAliveSender settings
                    // untouched. A positive one is written to static members, so it applies to the
                    // whole process, not only to this instance.
                    if (heartBeatPeriod > 0)
                    {
                        currentStep = "Setting KeepAliveSender.HeartBeatPeriod";
                        KeepAliveSender.HeartBeatPeriod = heartBeatPeriod;
                        currentStep = "Setting KeepAliveSender.Ltm";
                        KeepAliveSender.Ltm = _ltm;
                    }
                    TimeSpan leaseTime = _ltm.LeaseTime;
                    currentStep = string.Format("Calling SetRemotingLifetime({0})", leaseTime);
                    RemotingConfigUtility.SetRemotingLifetime(leaseTime);
                    currentStep = "Calling RemoteObjectsMonitor.SetParameters()";
                    RemoteObjectsMonitor.SetParameters(_ltm.PostponeRemotingSponsorRegistrationBy, leaseTime, _logger);
                    // The tracking handler is registered only when the server enables lifetime
                    // automation and the lease is nonzero. A RemotingException here is swallowed
                    // so startup continues without it.
                    if (_ltm.EnableRemotingLifetimeAutomation && leaseTime.Ticks != 0)
                    {
                        try
                        {
                            currentStep = "Calling TrackingServices.RegisterTrackingHandler()";
                            TrackingServices.RegisterTrackingHandler(TrackingHandler.CreateTrackingHandler());
                        }
                        catch (RemotingException) { }
                    }
                    currentStep = "Calling ConfigureClientRemotingChannel()";
                    ConfigureClientRemotingChannel();
                    currentStep = "Calling ServiceRegistry.GetService<IServiceInfo>()";
                    _serviceInfo = ServiceRegistry.GetService<IServiceInfo>();
                    // Any value that contains "true" in any letter case, such as "True" or "TRUE",
                    // turns on the shared event thread pool; null or other text leaves it as it
                    // was.
                    string useClientThreads = (_mfServer as IReadMasterFrameConfig).ReadAppSettings("UseClientThreadPoolOnEvent");
                    if (useClientThreads != null && useClientThreads.ToUpper().Contains("TRUE"))
                    {
                        EventProxyThreadPool.Enabled = true;
                    }
                    currentStep = "Setting AppDomain.CurrentDomain.AssemblyResolve";
                    // Done last, after every step that can fail, so a failed attempt never leaves
                    // a handler attached. Dispose removes it with a new delegate of the same
                    // target and method, which compares equal.
                    AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                    return;
                }
                catch (Exception e)
                {
                    if (retry < maxRetry - 1)
                    {
                        continue;
                    }

                    // Example: if ConfigureClientRemotingChannel fails with message M, the text is
                    // "Could not start MasterFrame (Calling ConfigureClientRemotingChannel()).\n"
                    // followed by M.
                    string moreInfo = string.IsNullOrEmpty(currentStep) ? "" : string.Format("Could not start MasterFrame ({0}).\n", currentStep);
                    string msg = string.Format("{0}{1}", moreInfo, e.Message);
                    if (e is RegistrationException)
                    {
                        msg += "\nRegister MasterFrame with \"MasterFrame.HostApplication.exe register\", or reinstall the product.";
                    }
                    throw new ApplicationException(msg, e);
                }                
            }
        }

        /// <summary>
        /// First asks the starter for a running server and ignores any exception from that. If the
        /// starter reported text in moreInfo, that text becomes the error. Otherwise a new server
        /// is started and its object is returned.
        /// </summary>
        IMasterFrameServer GetMasterFrameServer(MasterFrameStarter starter)
        {
            string moreInfo = string.Empty;
            IMasterFrameServer serverTemp = null;
            try
            {
                if (starter.GetMasterFrameServer(out serverTemp, out moreInfo))
                {
                    return serverTemp;
                }
            }
            catch { }

            if (moreInfo != string.Empty)
            {
                throw new ApplicationException(moreInfo);
            }
            starter.Start(out serverTemp);

            return serverTemp;
        }

        /// <summary>
        /// Activator.GetObject only builds a proxy and does not contact the host. Reading
        /// ServiceRegistry forces a real call, and any failure of that call becomes the "Remote
        /// Host Connection" error.
        /// </summary>
        IMasterFrameServer GetSpecificMasterFrameServer(string connString)
        {
            IMasterFrameServer serverTemp = null;

            IServiceRegistry testConn = null;

            serverTemp = (IMasterFrameServer)Activator.GetObject(typeof(IMasterFrameServer), connString);

            if (serverTemp != null)
            {
                try
                {
                    testConn = serverTemp.ServiceRegistry;
                }
                catch { }
            }

            if (testConn == null)
                throw new ApplicationException(String.Format("Remote Host Connection using {0} failed. Check Master Frame is running on remote host.", connString));

            return serverTemp;
        }


        /// <summary>
        /// The protocol is the lowercased first three characters of the client connection string.
        /// When the string is empty or shorter than three characters, "ipc" is used. Only "tcp" and
        /// "ipc" are accepted.
        /// </summary>
        static void ConfigureClientRemotingChannel()
        {
            if (!_channelConfigured)
            {
                string transportProtocol = "ipc";
                string channelName;
                string mfClientConnStr;
                using (SharedInfo sharedInfo = new SharedInfo(true))
                {
                    mfClientConnStr = sharedInfo.MasterFrameClientConnectionString;
                }
                if (!string.IsNullOrEmpty(mfClientConnStr) && mfClientConnStr.Length >= 3)
                {
                    transportProtocol = mfClientConnStr.ToLower().Substring(0, 3);
                }
                if ("tcp".Equals(transportProtocol))
                {
                    try
                    {
                        string portStr = mfClientConnStr.Split(':')[2].Split('/')[0];
                        int portInt = Convert.ToInt32(portStr) + 1;
                        portStr = portInt.ToString();
                        channelName = "localhost:" + portStr;
                    }
                    catch (Exception)
                    {
                        throw new ApplicationException(string.Format("Malformed tcp uri was specified in the connection string {0}.", mfClientConnStr));
                    }
                }
                else if ("ipc".Equals(transportProtocol))
                {
                    // Example: a friendly name "App.exe" gives the prefix "App"; a name without
                    // '.' is used whole. The current tick count is then appended, so channel names
                    // differ between runs.
                    channelName = AppDomain.CurrentDomain.FriendlyName;
                    int idx = channelName.IndexOf('.');
                    if (idx < 0)
                    {
                        idx = channelName.Length;
                    }
                    string appNamePrefix = channelName.Substring(0, idx);
                    string timeStampNow = DateTime.Now.Ticks.ToString();
                    channelName = appNamePrefix + timeStampNow;
                }
                else
                {
                    throw new ApplicationException(string.Format("MasterFrame: \"{0}\" protocol is not supported ({1})", transportProtocol, mfClientConnStr));
                }
                // When ConfigureClient throws RemotingException the flag stays false, so a later
                // call tries the configuration again.
                try
                {
                    RemotingConfigUtility.ConfigureClient(transportProtocol, channelName);
                    _channelConfigured = true;
                }
                //ignore this for the second channel registration
                catch (RemotingException) { }
            }
        }

        /// <summary>
        /// Reports this client to the server under Identification, with whether a debugger is
        /// attached. Every exception is swallowed.
        /// </summary>
        private void KeepAlive()
        {
            try
            {
                _ltm.KeepAlive(Identification, Debugger.IsAttached);
            }
            catch { }
        }

        /// <summary>
        /// Only the first call removes the AssemblyResolve handler and suppresses finalization;
        /// later calls only set the flag again. The server reference and stored event proxies are
        /// left in place.
        /// </summary>
        public void Dispose()
        {
            if (!this._disposed)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                GC.SuppressFinalize(this);
            }
            _disposed = true;
        }

        /// <summary>
        /// Fetched from the service registry on first use and cached.
        /// </summary>
        private IEventBroker EventBroker
        {
            get
            {
                if (_eventBroker == null)
                {
                    _eventBroker = ServiceRegistry.GetService<IEventBroker>();
                }
                return _eventBroker;
            }
        }

        /// <summary>
        /// Fetched from the server on first use and cached. Every service lookup and the
        /// EventBroker pass through here.
        /// </summary>
        private IServiceRegistry ServiceRegistry
        {
            get
            {
                if (_serviceRegistry == null)
                {
                    _serviceRegistry = _mfServer.ServiceRegistry;
                }
                return _serviceRegistry;
            }
        }

        /// <summary>
        /// Built once and cached. Example: process "App" with id 1234 and hash 77 gives "App(1234
        /// MasterFrame(77))".
        /// </summary>
        private string Identification
        {
            get
            {
                if (_identification == null)
                {
                    Process currentProc = Process.GetCurrentProcess();
                    _identification = string.Format("{0}({1} MasterFrame({2}))", currentProc.ProcessName, currentProc.Id, GetHashCode());
                }
                return _identification;
            }
        }

        /// <summary>
        /// This method and the five lookups after it pass their arguments straight to the cached
        /// registry and return its result unchanged.
        /// </summary>
        public TService GetService<TService>(params object[] initArgs) where TService : class
        {
            return ServiceRegistry.GetService<TService>(initArgs);
        }

        public TService GetServiceByDiscriminator<TService, TDiscriminator>(params object[] initArgs)
            where TService : class
            where TDiscriminator : class
        {
            return ServiceRegistry.GetServiceByDiscriminator<TService, TDiscriminator>(initArgs);
        }

        public TService GetServiceByDiscriminatorInstance<TService, TDiscriminator>(TDiscriminator discriminator, params object[] initArgs)
            where TService : class
            where TDiscriminator : class
        {
            return ServiceRegistry.GetServiceByDiscriminatorInstance<TService, TDiscriminator>(discriminator, initArgs);
        }

        public object GetServiceByName(string TService, params object[] initArgs)
        {
            return ServiceRegistry.GetServiceByName(TService, initArgs);
        }

        public object GetServiceByNameAndDiscriminatorType(string TService, string TDiscriminator, params object[] initArgs)
        {
            return ServiceRegistry.GetServiceByNameAndDiscriminatorType(TService, TDiscriminator, initArgs);
        }

        public object GetServiceByNameAndDiscriminatorInstance(string TService, string TDiscriminator, object discriminatorInstance, params object[] initArgs)
        {
            return ServiceRegistry.GetServiceByNameAndDiscriminatorInstance(TService, TDiscriminator, discriminatorInstance, initArgs);
        }

        /// <summary>
        /// Only the first handler registered under a key is subscribed and stored. A duplicate key
        /// gets null, and the caller subscribes nothing to the remote event.
        /// </summary>
        private EventProxy<TPayload> CreateEventProxy<TPayload>(Action<TPayload> handler, EventProxyKey eventKey)
        {
            // The proxy is created before the lock and is discarded when the key already exists.
            EventProxy<TPayload> newProxy = new EventProxy<TPayload>();
            lock (_proxies)
            {
                if (!_proxies.ContainsKey(eventKey))
                {
                    _proxies.Add(eventKey, newProxy);
                    newProxy.Subscribe(handler);
                    return newProxy;
                }
            }
            return null;
        }

        /// <summary>
        /// A duplicate key returns early, so the remote topic is subscribed only once for each key.
        /// The proxy's Publish is what the remote event calls, and it forwards to the local
        /// handler. RemoteEventTopic keeps the remote event on the proxy after subscribing.
        /// </summary>
        private void SubscribeEventProxy<TEventTopic, TPayload>(Action<TPayload> handler, EventProxyKey eventKey)
            where TEventTopic : CompositeEvent<TPayload>
        {
            EventProxy<TPayload> proxy = CreateEventProxy(handler, eventKey);
            if (proxy == null)
                return;
            TEventTopic remoteEvent = EventBroker.GetEvent<TEventTopic>();
            remoteEvent.Subscribe(proxy.Publish, true);
            proxy.RemoteEventTopic = remoteEvent;
        }

        private void SubscribeEventProxy<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, EventProxyKey eventKey)
            where TEventTopic : CompositeEvent<TPayload>
        {
            EventProxy<TPayload> proxy = CreateEventProxy(handler, eventKey);
            if (proxy == null)
                return;
            // Same flow as the overload above, but the topic is looked up by discriminator type.
            TEventTopic remoteEvent = EventBroker.GetEventByDiscriminator<TEventTopic, TDiscriminator>();
            remoteEvent.Subscribe(proxy.Publish, true);
            proxy.RemoteEventTopic = remoteEvent;
        }

        private void SubscribeEventProxy<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, EventProxyKey eventKey, TDiscriminator discriminator)
            where TEventTopic : CompositeEvent<TPayload>
        {
            EventProxy<TPayload> proxy = CreateEventProxy(handler, eventKey);
            if (proxy == null)
                return;
            // Same flow again, but the topic is looked up by the discriminator instance passed in.
            TEventTopic remoteEvent = EventBroker.GetEventByDiscriminatorInstance<TEventTopic, TDiscriminator>(discriminator);
            remoteEvent.Subscribe(proxy.Publish, true);
            proxy.RemoteEventTopic = remoteEvent;
        }

        public void Subscribe<TEventTopic, TPayload>(Action<TPayload> handler)
            where TEventTopic : CompositeEvent<TPayload>
        {
            // The key combines the topic type with the handler's target and method. The same
            // method on two different objects therefore gives two keys, and each gets its own
            // remote subscription.
            EventProxyKey eventKey = new EventProxyKey(typeof(TEventTopic), handler.Target, handler.Method);
            SubscribeEventProxy<TEventTopic, TPayload>(handler, eventKey);
        }

        public void Subscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler)
            where TEventTopic : CompositeEvent<TPayload>
        {
            // Adding the discriminator type keeps these keys apart from plain topic keys for the
            // same handler.
            EventProxyKey eventKey = new EventProxyKey(typeof(TEventTopic), typeof(TDiscriminator), handler.Target, handler.Method);
            SubscribeEventProxy<TEventTopic, TPayload, TDiscriminator>(handler, eventKey);
        }

        public void Subscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, TDiscriminator discriminator)
            where TEventTopic : CompositeEvent<TPayload>
        {
            // The discriminator instance is part of the key too, so one handler can be subscribed
            // once for each distinct instance.
            EventProxyKey eventKey = new EventProxyKey(typeof(TEventTopic), typeof(TDiscriminator), discriminator, handler.Target, handler.Method);
            SubscribeEventProxy<TEventTopic, TPayload, TDiscriminator>(handler, eventKey, discriminator);
        }

        public void Unsubscribe<TEventTopic, TPayload>(Action<TPayload> handler)
            where TEventTopic : CompositeEvent<TPayload>
        {
            // The key is built exactly as in the matching Subscribe overload, so unsubscribing
            // needs the same topic, handler target and method.
            EventProxyKey eventKey = new EventProxyKey(typeof(TEventTopic), handler.Target, handler.Method);
            UnsubscribeEventProxy<TEventTopic, TPayload>(handler, eventKey);
        }

        public void Unsubscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler)
            where TEventTopic : CompositeEvent<TPayload>
        {
            // Same key shape as the Subscribe overload that takes a discriminator type.
            EventProxyKey eventKey = new EventProxyKey(typeof(TEventTopic), typeof(TDiscriminator), handler.Target, handler.Method);
            UnsubscribeEventProxy<TEventTopic, TPayload, TDiscriminator>(handler, eventKey);
        }

        public void Unsubscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, TDiscriminator discriminator)
            where TEventTopic : CompositeEvent<TPayload>
        {
            // The discriminator instance must match the one used when subscribing, or a different
            // key results.
            EventProxyKey eventKey = new EventProxyKey(typeof(TEventTopic), typeof(TDiscriminator), discriminator, handler.Target, handler.Method);
            UnsubscribeEventProxy<TEventTopic, TPayload, TDiscriminator>(handler, eventKey, discriminator);
        }

        /// <summary>
        /// Asks the server for the path of the requested assembly by its full name and loads it
        /// from there. The result is null when the server lacks IAssemblyResolutionHelper, returns
        /// no path, or LoadFrom fails; a null return tells the runtime this handler could not
        /// resolve the assembly.
        /// </summary>
        protected Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly parentAssembly = null;

            if (_mfServer != null)
            {
                IAssemblyResolutionHelper helper = _mfServer as IAssemblyResolutionHelper;
                if (helper != null)
                {
                    string parentAssemblyPath = helper.GetAssemblyPathOnServer(args.Name);
                    if (!string.IsNullOrEmpty(parentAssemblyPath))
                    {
                        try
                        {
                            parentAssembly = Assembly.LoadFrom(parentAssemblyPath);
                        }
                        catch { }
                    }
                }
            }

            return parentAssembly;
        }
    }
}
