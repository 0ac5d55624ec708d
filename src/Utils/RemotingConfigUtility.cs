using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;

namespace Intel.DAL.MasterFrame.Utils
{
    internal static class RemotingConfigUtility
    {
        /// <summary>
        /// Lease time of the objects this process hands to other processes. The runtime may let it
        /// be set only once in an app domain; on a reconnect the first value then stays.
        /// </summary>
        internal static void SetRemotingLifetime(TimeSpan leaseTime)
        {
            try
            {
                LifetimeServices.LeaseTime = leaseTime;
            }
            catch (RemotingException) { }
        }

        /// <summary>
        /// Registers a two-way channel, so that the other side can call back the objects this
        /// process hands it: for "ipc", name is the port name; for "tcp", "machine:port". A
        /// channel already registered under the name raises a RemotingException.
        /// </summary>
        internal static void ConfigureClient(string protocol, string name)
        {
            IDictionary properties = new Hashtable();
            properties["name"] = protocol + ":" + name;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();

            IChannel channel;
            if ("tcp".Equals(protocol))
            {
                string[] machineAndPort = name.Split(':');
                properties["machineName"] = machineAndPort[0];
                properties["port"] = machineAndPort[1];
                channel = new TcpChannel(properties, clientProvider, serverProvider);
            }
            else
            {
                properties["portName"] = name;
                channel = new IpcChannel(properties, clientProvider, serverProvider);
            }
            ChannelServices.RegisterChannel(channel, false);
        }

        /// <summary>
        /// Opens the host side of a connection string, "ipc://portName/objectUri" or
        /// "tcp://machine:port/objectUri", on a two-way channel.
        /// </summary>
        internal static void ConfigureServer(string connectionString)
        {
            int start = connectionString.IndexOf("://", StringComparison.Ordinal) + 3;
            ConfigureClient(connectionString.Substring(0, start - 3).ToLower(), connectionString.Substring(start, connectionString.IndexOf('/', start) - start));
        }
    }
}
