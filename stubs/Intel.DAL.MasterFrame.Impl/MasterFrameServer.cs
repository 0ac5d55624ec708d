// Stand-in for the MasterFrame host's server implementation (Intel.DAL.MasterFrame.Impl), which
// can't be had: one service registry and one event broker a process, shared by every
// MasterFrameServer, settings read from MasterFrame.config with plain defaults, and a line written
// for each heartbeat.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using Intel.Composite.Interface;
using Intel.DAL.MasterFrame.Utils;

namespace Intel.DAL.MasterFrame.Impl
{
    public class MasterFrameServer : MarshalByRefObject, IMasterFrameServer, ILifetimeManagement, IReadMasterFrameConfig, IAssemblyResolutionHelper
    {
        static readonly ServiceRegistry _registry = new ServiceRegistry();
        static readonly string _serverId = Guid.NewGuid().ToString();

        static MasterFrameServer()
        {
            _registry.RegisterService(_registry, typeof(IServiceRegistry).FullName);
            _registry.RegisterService(new EventBroker(), typeof(IEventBroker).FullName);
        }

        public IServiceRegistry ServiceRegistry
        {
            get { return _registry; }
        }

        public int ServerPid
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        public string ServerId
        {
            get { return _serverId; }
        }

        public string ServerProcName
        {
            get { return Process.GetCurrentProcess().ProcessName; }
        }

        public int HeartBeatPeriod
        {
            get { return int.Parse(ReadAppSettings("HeartBeatPeriod") ?? "0"); }
        }

        public TimeSpan LeaseTime
        {
            get { return TimeSpan.Parse(ReadAppSettings("LeaseTime") ?? "00:05:00"); }
        }

        public TimeSpan PostponeRemotingSponsorRegistrationBy
        {
            get { return TimeSpan.Parse(ReadAppSettings("PostponeRemotingSponsorRegistrationBy") ?? "00:00:01"); }
        }

        public bool EnableRemotingLifetimeAutomation
        {
            get { return bool.Parse(ReadAppSettings("EnableRemotingLifetimeAutomation") ?? "false"); }
        }

        public void KeepAlive(string clientIdentification, bool debuggerAttached)
        {
            Console.WriteLine("KeepAlive from {0}{1}", clientIdentification, debuggerAttached ? " (debugger attached)" : "");
        }

        public string ReadAppSettings(string key)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = MfConfigurationManager.MasterFrameConfigFileName;
            KeyValueConfigurationElement setting = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings[key];
            return setting == null ? null : setting.Value;
        }

        public string GetAssemblyPathOnServer(string assemblyName)
        {
            try
            {
                return Assembly.Load(assemblyName).Location;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    class ServiceRegistry : MarshalByRefObject, IServiceRegistry
    {
        readonly Dictionary<Tuple<string, string, object>, object> _services = new Dictionary<Tuple<string, string, object>, object>();

        public TService GetService<TService>(params object[] initArgs) where TService : class
        {
            return (TService)GetServiceByName(typeof(TService).FullName);
        }

        public TService GetServiceByDiscriminator<TService, TDiscriminator>(params object[] initArgs) where TService : class where TDiscriminator : class
        {
            return (TService)GetServiceByNameAndDiscriminatorType(typeof(TService).FullName, typeof(TDiscriminator).FullName);
        }

        public TService GetServiceByDiscriminatorInstance<TService, TDiscriminator>(TDiscriminator discriminatorInstance, params object[] initArgs) where TService : class where TDiscriminator : class
        {
            return (TService)GetServiceByNameAndDiscriminatorInstance(typeof(TService).FullName, typeof(TDiscriminator).FullName, discriminatorInstance);
        }

        public object GetServiceByName(string TService, params object[] initArgs)
        {
            return GetServiceByNameAndDiscriminatorInstance(TService, null, null);
        }

        public object GetServiceByNameAndDiscriminatorType(string TService, string TDiscriminator, params object[] initArgs)
        {
            return GetServiceByNameAndDiscriminatorInstance(TService, TDiscriminator, null);
        }

        public object GetServiceByNameAndDiscriminatorInstance(string TService, string TDiscriminator, object discriminatorInstance, params object[] initArgs)
        {
            object service;
            lock (_services)
            {
                _services.TryGetValue(Tuple.Create(TService, TDiscriminator, discriminatorInstance), out service);
            }
            return service;
        }

        public void RegisterService(object service, string TService, string TDiscriminator = null, object discriminatorInstance = null)
        {
            lock (_services)
            {
                _services[Tuple.Create(TService, TDiscriminator, discriminatorInstance)] = service;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    class EventBroker : MarshalByRefObject, IEventBroker
    {
        readonly Dictionary<Tuple<string, string, object>, object> _events = new Dictionary<Tuple<string, string, object>, object>();

        public TEventTopic GetEvent<TEventTopic>() where TEventTopic : class
        {
            return GetEvent<TEventTopic>(null, null);
        }

        public TEventTopic GetEventByDiscriminator<TEventTopic, TDiscriminator>() where TEventTopic : class
        {
            return GetEvent<TEventTopic>(typeof(TDiscriminator).FullName, null);
        }

        public TEventTopic GetEventByDiscriminatorInstance<TEventTopic, TDiscriminator>(TDiscriminator discriminator) where TEventTopic : class
        {
            return GetEvent<TEventTopic>(typeof(TDiscriminator).FullName, discriminator);
        }

        TEventTopic GetEvent<TEventTopic>(string discriminatorType, object discriminator) where TEventTopic : class
        {
            Tuple<string, string, object> key = Tuple.Create(typeof(TEventTopic).FullName, discriminatorType, discriminator);
            lock (_events)
            {
                object topic;
                if (!_events.TryGetValue(key, out topic))
                {
                    topic = Activator.CreateInstance(typeof(TEventTopic));
                    _events.Add(key, topic);
                }
                return (TEventTopic)topic;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
