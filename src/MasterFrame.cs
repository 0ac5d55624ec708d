using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using Intel.Composite.Interface;
using Intel.DAL.MasterFrame.Utils;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// This class is responsible for finding the right master frame process, starting the master frame if needed
    /// and returns the right "IMasterFrame" object:
    ///     * Out of proc communication "MasterFrameProxyOutOfProc" object in the general case
    ///     * In proc communication "MasterFrameProxyInProcAdapter" in the case that our process hosts the MasterFrame
    /// </summary>
    public class MasterFrame : IMasterFrame, IDisposable
    {
        /// <summary>
        /// Cached proxy shared by the whole process; guarded by _sync.
        /// </summary>
        static IMasterFrame _mf = null;
        static object _sync = new object();
        static Mutex _iAmUp;
        static MasterFrameStarter _mfStarter = new MasterFrameStarter();

        /// <summary>
        /// GetMasterFrame() is the ONLY mechanism to instantiate an IMasterFrame (to connect to master frame services)
        ///     * Caches the instance. 
        ///           Don't do it yourself. Just treat it as singleton
        ///     * Make sure the instance is valid.
        ///           In the case that the master frame was closed and you was handed the handle of a dead master frame 
        ///           over and over, it will recreate a new master frame instance if found.
        ///           So make sure to use if often (make sure GetMasterFrame() is on the stack)
        /// 
        /// A connection string is NEVER needed anymore, but legacy code contains this as a parameter.
        /// string.Empty is preffered instead of NULL
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        public static IMasterFrame GetMasterFrame(string connString)
        {
            // The lock keeps two threads from each building a proxy after the cached one is found
            // invalid.
            lock (_sync)
            {
                // A cached proxy whose host has died is disposed and dropped, then rebuilt below,
                // so callers get a fresh connection without restarting.
                if (_mf != null && !IsMfValid())
                {
                    IDisposable disposable = _mf as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                    _mf = null; // No valid MasterFrame !!
                }
                // An in-proc server is preferred over the remoting proxy whenever one has been
                // set.
                if (_mf == null)
                {
                    // First try to find in proc MasterFrame !!
                    if (MasterFrameServer != null)
                    {
                        _mf = new MasterFrameProxyInProcAdapter(MasterFrameServer);
                    }
                    else
                    {
                        // Use general out of proc MasterFrame (with remoting-service access - possibly to several MasterFrame processes)
                        _mf = new MasterFrameProxyOutOfProc(connString);
                    }
                }

                return _mf;
            }
        }

        /// <summary>
        /// Almost an out of VOGUE prefered method !!!! Don't use GetMasterFrame with empty string inside !!!
        /// </summary>
        /// <returns></returns>
        public static IMasterFrame GetMasterFrame()
        {
            // The empty string is passed on as the connection string.
            return GetMasterFrame(string.Empty);
        }

        public static string MasterFrameRegisteredLocation
        {
            get
            {
                return MfConfigurationManager.MasterFrameRegisteredLocation;
            }
        }

        public static string MasterFrameConfigFileName
        {
            get { return MfConfigurationManager.MasterFrameConfigFileName; }
        }

        /// <summary>
        /// True only while this process hosts the server.
        /// </summary>
        public static bool IsMasterFrameInProcess
        {
            get { return MasterFrameServer != null; }
        }

        internal static IMasterFrameServer MasterFrameServer
        {
            get;
            set;
        }

        public static bool TryGetInProcMasterFrame(out IMasterFrame mf, out string procName, out int procId)
        {
            bool started = false;
            mf = null;
            procName = String.Empty;
            procId = 0;

            lock (_sync)
            {
                // Already hosting in this process: reuse or rebuild the adapter and report
                // success.
                if (MasterFrameServer != null)
                {
                    ILifetimeManagement lftm = MasterFrameServer as ILifetimeManagement;
                    if (lftm != null)
                    {
                        procId = lftm.ServerPid;
                        procName = lftm.ServerProcName;
                    }
                    if (_mf == null || !IsMfValid())
                        _mf = new MasterFrameProxyInProcAdapter(MasterFrameServer);

                    mf = _mf;
                    return true; // Already loaded and running
                }
            }

            IMasterFrameServer outOfProcServer;
            // if MasterFrame is running -> return false
            if (_mfStarter.IsMasterFrameAvailable(out outOfProcServer))
            {
                ILifetimeManagement lftm = outOfProcServer as ILifetimeManagement;
                if (lftm != null)
                {
                    procId = lftm.ServerPid;
                    procName = lftm.ServerProcName;
                }
                return false;
            }

            // find location of master frame exec/impl
            string mfImplLocation = string.Empty;
            using (SharedInfo mfInfoInstance = new SharedInfo(false))
            {
                mfImplLocation = mfInfoInstance.MasterFrameExecutable;
            }

            // The host executable location is unknown, so nothing can be loaded.
            if (string.IsNullOrEmpty(mfImplLocation))
                return false;   // if can't load the required dll -> return an empty string

            // start master frame ourself, in-proc
            MasterFrameProxyInProcAdapter.AddPathForAssemblyResolution(Path.GetDirectoryName(mfImplLocation));
            // The resolver must be registered before Assembly.Load, since the implementation
            // assembly and its dependencies live in the host's directory and not in this
            // application's.
            AppDomain.CurrentDomain.AssemblyResolve += MasterFrameProxyInProcAdapter.AssemblyResolve;
            Assembly mfAssembly = Assembly.Load("Intel.DAL.MasterFrame.Impl");
            if (mfAssembly == null)
            {
                return false;
            }

            Type mfType = mfAssembly.GetType("Intel.DAL.MasterFrame.Impl.MasterFrameServer");

            // This named mutex marks a host application as up across processes; only the process
            // that acquires it may start the server.
            _iAmUp = new Mutex(false, "MutexMasterFrameHostApplicationIsUp");


            bool mutexAcquired = false;

            try
            {
                // True means the mutex was acquired within 100 ms.
                mutexAcquired = _iAmUp.WaitOne(100);
            }
            catch (AbandonedMutexException)
            {
                // Its last owner ended without releasing it; this thread owns it now.
                mutexAcquired = true;
            }

            if (!mutexAcquired)
            {
                _iAmUp.Close();
                return false;
            }


            try
            {
                started = _mfStarter.StartNewMasterFrameServer(mfType);
            }
            finally
            {
                if (!started)
                {
                    _iAmUp.ReleaseMutex();
                    _iAmUp.Close();
                }
            }

            if (started)
            {
                // publish the master frame services


                string mfObjectUri;

                using (SharedInfo mfInfoInstance = new SharedInfo(false))
                {
                    mfObjectUri = mfInfoInstance.MasterFrameClientConnectionString;
                }

                mfObjectUri = mfObjectUri.Substring(mfObjectUri.LastIndexOf('/') + 1);

                MarshalByRefObject server = (MarshalByRefObject)Activator.CreateInstance(mfType);
                RemotingServices.SetObjectUriForMarshal(server, mfObjectUri);
                // The server is published through remoting before GetMasterFrame is called, so
                // other processes can connect to it.
                RemotingServices.Marshal(server);
                // GetMasterFrame is called after the server is started so it can pick up the
                // in-proc server.
                mf = GetMasterFrame();
                ILifetimeManagement lftm = MasterFrameServer as ILifetimeManagement;
                if (lftm != null)
                {
                    procId = lftm.ServerPid;
                    procName = lftm.ServerProcName;
                }
            }

            return started;
        }

        public MasterFrame()
        {
            // Makes sure the shared proxy exists, because every instance member forwards to the
            // static _mf.
            GetMasterFrame();
        }

        /// <summary>
        /// Checks liveness with a cheap service call; any exception, such as a remoting failure,
        /// counts as invalid.
        /// </summary>
        static bool IsMfValid()
        {
            bool valid = false;
            try
            {
                _mf.GetService<IServiceRegistry>();
                valid = true;
            }
            catch (Exception)
            {
                valid = false;
            }

            return valid;
        }

        public static bool IsRunningInMono
        {
            get
            {
                return ProcessUtils.IsRunningInMono;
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
            // All instance members forward to the shared cached proxy, not to per-instance state.
            return _mf.GetService<TService>(initArgs);
        }

        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public TService GetServiceByDiscriminator<TService, TDiscriminator>(params object[] initArgs) where TService : class where TDiscriminator : class
        {
            return _mf.GetServiceByDiscriminator<TService, TDiscriminator>(initArgs);
        }

        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public TService GetServiceByDiscriminatorInstance<TService, TDiscriminator>(TDiscriminator discriminatorInstance, params object[] initArgs) where TService : class where TDiscriminator : class
        {
            return _mf.GetServiceByDiscriminatorInstance<TService, TDiscriminator>(discriminatorInstance, initArgs);
        }

        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public object GetServiceByName(string TService, params object[] initArgs)
        {
            return _mf.GetServiceByName(TService, initArgs);
        }

        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public object GetServiceByNameAndDiscriminatorType(string TService, string TDiscriminator, params object[] initArgs)
        {
            return _mf.GetServiceByNameAndDiscriminatorType(TService, TDiscriminator, initArgs);
        }

        /// <summary>
        /// Get a service using the generic interface
        /// </summary>
        /// <typeparam name="TService">Service type</typeparam>
        /// <returns>An instance object</returns>
        public object GetServiceByNameAndDiscriminatorInstance(string TService, string TDiscriminator, object discriminatorInstance, params object[] initArgs)
        {
            return _mf.GetServiceByNameAndDiscriminatorInstance(TService, TDiscriminator, discriminatorInstance, initArgs);
        }

        /// <summary>
        /// Subscribe to an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to subscribe to the event.</param>
        public void Subscribe<TEventTopic, TPayload>(Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>
        {
            _mf.Subscribe<TEventTopic, TPayload>(handler);
        }

        /// <summary>
        /// Subscribe to an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to subscribe to the event.</param>
        public void Subscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler) where TEventTopic : CompositeEvent<TPayload>
        {
            _mf.Subscribe<TEventTopic, TPayload, TDiscriminator>(handler);
        }

        /// <summary>
        /// Subscribe to an event.
        /// TEvent and the handler types have to be related.
        /// The handler signature should expect the event argument type as its sole parameter.
        /// </summary>
        /// <typeparam name="TEventTopic">Type of CompositeEvent </typeparam>
        /// <param name="handler">The handler to subscribe to the event.</param>
        public void Subscribe<TEventTopic, TPayload, TDiscriminator>(Action<TPayload> handler, TDiscriminator discriminator) where TEventTopic : CompositeEvent<TPayload>
        {
            _mf.Subscribe<TEventTopic, TPayload, TDiscriminator>(handler, discriminator);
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
            _mf.Unsubscribe<TEventTopic, TPayload>(handler);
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
            _mf.Unsubscribe<TEventTopic, TPayload, TDiscriminator>(handler);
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
            _mf.Unsubscribe<TEventTopic, TPayload, TDiscriminator>(handler, discriminator);
        }

        /// <summary>
        /// Release MasterFrame on dispose
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
