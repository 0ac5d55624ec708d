/*
 * Runs the MasterFrame client against real host processes on Mono. Every test shares one
 * HostFixture, so tests are made to run one at a time. They share the fixture's host, the
 * MASTERFRAME_REGISTERED_LOCATION variable, and static state on MasterFrame and KeepAliveSender.
 * Each test calls Connect first, so that a host answers at the fixture's ConnString even after an
 * earlier test killed it. AssertServices and AssertEvents hold the checks that both a remote host
 * and an in-process MasterFrame must pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using Intel.Composite.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.DAL.MasterFrame.Tests
{
    /// <summary>
    /// Event type with a string payload, used as the topic in every subscribe and publish check
    /// below.
    /// </summary>
    public class TextEvent : CompositeEvent<string>
    {
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same HostFixture instance. Its Dispose
    /// kills the fixture's host and deletes the temporary root once all tests are done.
    /// </summary>
    public class MasterFrameTests : IClassFixture<HostFixture>
    {
        readonly HostFixture _fixture;

        public MasterFrameTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ConnectsToTheRunningHost()
        {
            IMasterFrame mf = _fixture.Connect();

            Assert.Same(mf, MasterFrame.GetMasterFrame(""));
            Assert.NotNull(new MasterFrame().GetService<IEventBroker>());
            // Two seconds is the LeaseTime in the fixture's Config, so this shows the client read
            // MasterFrame.config from the registration folder.
            Assert.Equal(TimeSpan.FromSeconds(2), LifetimeServices.LeaseTime);
            Assert.Equal(_fixture.Registration, MasterFrame.MasterFrameRegisteredLocation);
            Assert.Equal(Path.Combine(_fixture.Registration, "MasterFrame.config"), MasterFrame.MasterFrameConfigFileName);
            Assert.True(MasterFrame.IsRunningInMono);
            Assert.False(MasterFrame.IsMasterFrameInProcess);
        }

        [Fact]
        public void StartsANewHostAfterTheHostDies()
        {
            _fixture.Connect();
            HostFixture.KillHost(_fixture.ConnString);

            // The host was killed just above, so this call and the service call through mf have to
            // start a fresh host from the registration.
            IMasterFrame mf = MasterFrame.GetMasterFrame();
            try
            {
                Assert.NotNull(mf.GetService<IEventBroker>());
                // A live process answers at the same connection string, so the replacement host is
                // running.
                Assert.False(Process.GetProcessById(HostFixture.HostPid(_fixture.ConnString)).HasExited);
            }
            finally
            {
                // This host was started by MasterFrame, not by the fixture, so its output is not
                // captured. Killing it lets the next Connect start a host whose output the fixture
                // records, which the heartbeat test relies on.
                HostFixture.KillHost(_fixture.ConnString);
            }
        }

        [Fact]
        public void ConnectsToAGivenHostUrl()
        {
            _fixture.Connect();
            // Port 0 asks the system for a free port. The listener is stopped so the tcp host can
            // bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string tcpConnString = string.Format("tcp://localhost:{0}/MasterFrameServer", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();
            string tcpRegistration = Path.Combine(_fixture.Root, "tcp");
            HostFixture.Register(tcpRegistration, _fixture.HostExecutable, tcpConnString);
            Process tcpHost = _fixture.StartHost(tcpRegistration, tcpConnString, new List<string>());
            // With the ipc host gone, the objects reached below can only come from the tcp host,
            // which the pid check confirms.
            HostFixture.KillHost(_fixture.ConnString);
            try
            {
                IMasterFrame mf = MasterFrame.GetMasterFrame(tcpConnString);
                Assert.Equal(tcpHost.Id, HostFixture.HostPid(tcpConnString));
                Assert.NotNull(mf.GetService<IEventBroker>());
            }
            finally
            {
                tcpHost.Kill();
                tcpHost.WaitForExit();
            }

            // No host listens at this ipc name, so the connection fails with an
            // ApplicationException that names the URL.
            ApplicationException error = Assert.Throws<ApplicationException>(() => MasterFrame.GetMasterFrame("ipc://mfnohost/MasterFrameServer"));
            Assert.Contains("Remote Host Connection using ipc://mfnohost/MasterFrameServer failed", error.Message);

            _fixture.Connect();
            HostFixture.KillHost(_fixture.ConnString);
            _fixture.Connect();
            Assert.NotNull(MasterFrame.GetMasterFrame(_fixture.ConnString).GetService<IEventBroker>());
        }

        [Fact]
        public void RegistrationErrorsAskToRegister()
        {
            _fixture.Connect();
            // Killing the host forces GetMasterFrame to read sharedinfo.txt and try to start the
            // host. Each broken form of the file below then surfaces as an ApplicationException.
            HostFixture.KillHost(_fixture.ConnString);
            string sharedInfo = Path.Combine(_fixture.Registration, "sharedinfo.txt");
            try
            {
                File.WriteAllText(sharedInfo, "MasterFrameExecutable=/no/such/MasterFrame.HostApplication.exe\nMasterFrameClientConnectionString=" + _fixture.ConnString);
                ApplicationException error = Assert.Throws<ApplicationException>(() => MasterFrame.GetMasterFrame());
                Assert.Contains("/no/such/MasterFrame.HostApplication.exe", error.Message);
                Assert.Contains("MasterFrame.HostApplication.exe register", error.Message);

                File.Delete(sharedInfo);
                error = Assert.Throws<ApplicationException>(() => MasterFrame.GetMasterFrame());
                Assert.Contains("MasterFrame.HostApplication.exe register", error.Message);

                File.WriteAllText(sharedInfo, "MasterFrameExecutable=" + _fixture.HostExecutable);
                error = Assert.Throws<ApplicationException>(() => MasterFrame.GetMasterFrame());
                Assert.Contains("No MasterFrameClientConnectionString", error.Message);
            }
            finally
            {
                // Rewrites the registration so later tests find a working sharedinfo.txt and
                // config.
                HostFixture.Register(_fixture.Registration, _fixture.HostExecutable, _fixture.ConnString);
            }
        }

        [Fact]
        public void GetsServicesInAllSixForms()
        {
            AssertServices(_fixture.Connect());
        }

        [Fact]
        public void RelaysEventsInAllThreeFormsOnPoolThreads()
        {
            AssertEvents(_fixture.Connect());
        }

        [Fact]
        public void SendsHeartbeatsWhileAllowed()
        {
            _fixture.Connect();
            string ownHeartbeat = "KeepAlive from " + Process.GetCurrentProcess().ProcessName + " pid:" + Process.GetCurrentProcess().Id;
            // The host writes a line in this form for each heartbeat it gets from this process.
            // HostOutput returns the lines the fixture captured.
            Func<int> heartbeats = () => _fixture.HostOutput().FindAll(line => line == ownHeartbeat).Count;
            Assert.True(HostFixture.WaitFor(() => heartbeats() > 0));

            KeepAliveSender.ShouldSend = () => false;
            // The first wait lets heartbeats already in flight arrive. An unchanged count over a
            // second 2.5 s wait, more than twelve 200 ms periods, means none were sent.
            int count = AfterHeartbeats(heartbeats);
            Assert.Equal(count, AfterHeartbeats(heartbeats));
            KeepAliveSender.ShouldSend = () => true;
            Assert.True(HostFixture.WaitFor(() => heartbeats() > count));

            // A period of zero must stop heartbeats just as ShouldSend returning false does.
            // Restoring 200 matches the Config value.
            KeepAliveSender.HeartBeatPeriod = 0;
            count = AfterHeartbeats(heartbeats);
            Assert.Equal(count, AfterHeartbeats(heartbeats));
            KeepAliveSender.HeartBeatPeriod = 200;
            Assert.True(HostFixture.WaitFor(() => heartbeats() > count));
        }

        static int AfterHeartbeats(Func<int> heartbeats)
        {
            // 2500 ms covers more than twelve of the Config's 200 ms heartbeat periods.
            Thread.Sleep(2500);
            return heartbeats();
        }

        [Fact]
        public void SubscriptionOutlivesTheLeaseTime()
        {
            IMasterFrame mf = _fixture.Connect();
            BlockingCollection<string> received = new BlockingCollection<string>();
            Action<string> handler = received.Add;
            mf.Subscribe<TextEvent, string, Version>(handler);
            try
            {
                // Five seconds is over twice the 2 s LeaseTime, with leases polled each second. A
                // delivery after this wait shows the subscription's lease was kept alive.
                Thread.Sleep(5000);
                mf.GetService<IEventBroker>().GetEventByDiscriminator<TextEvent, Version>().Publish("late");
                string payload;
                Assert.True(received.TryTake(out payload, 5000));
                Assert.Equal("late", payload);
            }
            finally
            {
                mf.Unsubscribe<TextEvent, string, Version>(handler);
            }
        }

        [Fact]
        public void LoadsAnAssemblyFromTheHostsFolder()
        {
            _fixture.Connect();
            string hostFolder = Path.GetDirectoryName(_fixture.HostExecutable);
            AssemblyName name = new AssemblyName("HostOnly");
            // The dynamic assembly is saved only into the host's copy of the output folder, not
            // next to the tests. Assembly.Load can then succeed only by looking in the registered
            // executable's folder.
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, hostFolder);
            builder.DefineDynamicModule("HostOnly", "HostOnly.dll");
            builder.Save("HostOnly.dll");

            Assert.Equal(Path.Combine(hostFolder, "HostOnly.dll"), Assembly.Load("HostOnly").Location);
        }

        [Fact]
        public void HostsTheMasterFrameInProcess()
        {
            Process self = Process.GetCurrentProcess();
            string connString = "ipc://mfinproc" + self.Id + "/MasterFrameServer";
            string registration = Path.Combine(_fixture.Root, "inproc");
            HostFixture.Register(registration, _fixture.HostExecutable, connString);
            // MasterFrame finds its registration through this variable. A separate registration
            // and ipc name keep this host apart from the fixture's.
            Environment.SetEnvironmentVariable("MASTERFRAME_REGISTERED_LOCATION", registration);
            // The other tests' connection belongs to another registration's host.
            FieldInfo cachedMasterFrame = typeof(MasterFrame).GetField("_mf", BindingFlags.NonPublic | BindingFlags.Static);
            // Clears the cached MasterFrame so the calls below do not reuse the connection to the
            // fixture's host.
            cachedMasterFrame.SetValue(null, null);
            try
            {
                // A host that ended while holding the host mutex leaves it abandoned.
                Thread lastHost = new Thread(() => new Mutex(false, "MutexMasterFrameHostApplicationIsUp").WaitOne());
                // The thread ends while owning the named mutex. TryGetInProcMasterFrame must still
                // succeed when it finds the mutex in that state.
                lastHost.Start();
                lastHost.Join();
                IMasterFrame mf;
                string procName;
                int procId;
                Assert.True(MasterFrame.TryGetInProcMasterFrame(out mf, out procName, out procId));
                Assert.Equal(self.Id, procId);
                Assert.Equal(self.ProcessName, procName);
                Assert.True(MasterFrame.IsMasterFrameInProcess);
                Assert.IsType<MasterFrameProxyInProcAdapter>(mf);
                // The resolver maps the implementation assembly's full name to the DLL beside the
                // registered host executable.
                Assert.Equal(Path.Combine(Path.GetDirectoryName(_fixture.HostExecutable), "Intel.DAL.MasterFrame.Impl.dll"),
                    MasterFrameProxyInProcAdapter.ResolveAssemblyPath("Intel.DAL.MasterFrame.Impl, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
                AssertServices(mf);
                AssertEvents(mf);
                IMasterFrame again;
                // A second call returns the same adapter, and still reports this process as the
                // host.
                Assert.True(MasterFrame.TryGetInProcMasterFrame(out again, out procName, out procId));
                Assert.Same(mf, again);
                Assert.Equal(self.Id, procId);

                // Other processes reach this one as their host.
                string output = Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MasterFrame.Example.exe") + " relayed", registration, 0);
                Assert.Contains("relayed", output);
                // The example process must not have hosted a MasterFrame of its own.
                Assert.DoesNotContain("MasterFrame hosted", output);
                output = Run(_fixture.HostExecutable, registration, 1);
                Assert.Contains(string.Format("'{0}' pid {1}", self.ProcessName, self.Id), output);
            }
            finally
            {
                // Undoes the in-process state (registration variable, resolve handler, server and
                // cache) so later tests connect to the fixture's host again.
                Environment.SetEnvironmentVariable("MASTERFRAME_REGISTERED_LOCATION", _fixture.Registration);
                AppDomain.CurrentDomain.AssemblyResolve -= MasterFrameProxyInProcAdapter.AssemblyResolve;
                MasterFrame.MasterFrameServer = null;
                cachedMasterFrame.SetValue(null, null);
            }
        }

        static string Run(string commandLine, string registration, int exitCode)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", commandLine);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.EnvironmentVariables["MASTERFRAME_REGISTERED_LOCATION"] = registration;
            using (Process process = Process.Start(startInfo))
            {
                // Standard output is read to its end before standard error. The combined text also
                // serves as the failure message for the exit code check.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(exitCode == process.ExitCode, output);
                return output;
            }
        }

        internal static void AssertServices(IMasterFrame mf)
        {
            IServiceRegistry registry = mf.GetService<IServiceRegistry>();
            // Registers three string services under System.String: one with no discriminator, one
            // with the discriminator type System.Version, and one with a string discriminator
            // instance "key".
            registry.RegisterService("plain", "System.String");
            registry.RegisterService("by type", "System.String", "System.Version");
            registry.RegisterService("by instance", "System.String", "System.String", "key");

            // The three generic lookups and the three by-name lookups must each find their
            // matching registration.
            Assert.Equal("plain", mf.GetService<string>());
            Assert.Equal("by type", mf.GetServiceByDiscriminator<string, Version>());
            Assert.Equal("by instance", mf.GetServiceByDiscriminatorInstance<string, string>("key"));
            Assert.Equal("plain", mf.GetServiceByName("System.String"));
            Assert.Equal("by type", mf.GetServiceByNameAndDiscriminatorType("System.String", "System.Version"));
            Assert.Equal("by instance", mf.GetServiceByNameAndDiscriminatorInstance("System.String", "System.String", "key"));
            // A discriminator instance that was never registered yields null rather than an
            // exception.
            Assert.Null(mf.GetServiceByNameAndDiscriminatorInstance("System.String", "System.String", "other key"));
        }

        /// <summary>
        /// Each form of subscription gets what is published on its own topic, on a pool thread,
        /// and nothing once it is unsubscribed.
        /// </summary>
        internal static void AssertEvents(IMasterFrame mf)
        {
            BlockingCollection<string> received = new BlockingCollection<string>();
            // Each handler records its form, the payload, and whether it ran on a pool thread.
            Action<string> plain = text => received.Add("plain " + text + " " + Thread.CurrentThread.IsThreadPoolThread);
            Action<string> byType = text => received.Add("by type " + text + " " + Thread.CurrentThread.IsThreadPoolThread);
            Action<string> byInstance = text => received.Add("by instance " + text + " " + Thread.CurrentThread.IsThreadPoolThread);
            IEventBroker broker = mf.GetService<IEventBroker>();
            Action<string> publish = text =>
            {
                // Each publish goes to one topic only. The expected list below therefore also
                // checks that a subscriber gets nothing from the other two topics.
                broker.GetEvent<TextEvent>().Publish(text);
                broker.GetEventByDiscriminator<TextEvent, string>().Publish(text);
                broker.GetEventByDiscriminatorInstance<TextEvent, string>("key").Publish(text);
            };

            mf.Subscribe<TextEvent, string>(plain);
            mf.Subscribe<TextEvent, string, string>(byType);
            mf.Subscribe<TextEvent, string, string>(byInstance, "key");
            publish("one");
            List<string> got = new List<string>();
            string item;
            // Stops after three items, or when none arrives within 5 s. A lost event then fails
            // the comparison instead of hanging the test.
            while (got.Count < 3 && received.TryTake(out item, 5000))
            {
                got.Add(item);
            }
            // Handlers run on pool threads in no fixed order, so the list is sorted before it is
            // compared.
            got.Sort();
            Assert.Equal(new[] { "by instance one True", "by type one True", "plain one True" }, got);

            mf.Unsubscribe<TextEvent, string>(plain);
            mf.Unsubscribe<TextEvent, string, string>(byType);
            mf.Unsubscribe<TextEvent, string, string>(byInstance, "key");
            publish("two");
            // Half a second with nothing received shows that all three unsubscriptions took
            // effect.
            Assert.False(received.TryTake(out item, 500));
        }
    }
}
