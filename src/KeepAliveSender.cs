/*
 * Runs one background thread that calls KeepAlive on the lifetime manager in Ltm with this
 * process's name and id, while a positive HeartBeatPeriod is set and ShouldSend returns true. The
 * thread is created the first time HeartBeatPeriod gets a positive value. Setting the period to
 * zero or less later stops the sending, but the thread keeps waking every 2000 ms. Until Ltm is
 * set, each send attempt returns at once.
 */
using System;
using System.Diagnostics;
using System.Threading;
using log4net;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// If defualt value of period is 0 - no KeepAlive messages will be sent. Otherwise - the messages are sent every HeartBeatPeriod mSec.
    /// </summary>
    public class KeepAliveSender
    {
        public delegate bool Predicate();

        const int _defaultHeartBeatPeriod = 2000;
        static KeepAliveSender _this = null;
        /// <summary>
        /// Gate the sender thread checks on each loop; false until a positive period is assigned.
        /// </summary>
        static bool _nonZeroHeartBeat = false;
        static int _heartBeatPeriod = _defaultHeartBeatPeriod;
        static readonly ILog _logger = LogManager.GetLogger(typeof(MasterFrame));
        Thread _keepAliveSenderThread;
        string _identification = null;

        private static Predicate _ShouldSend = () => { return true; };
        public static Predicate ShouldSend
        {
            get
            {
                return _ShouldSend;
            }
            set
            {
                _ShouldSend = value;
            }
        }

        internal static ILifetimeManagement Ltm
        {
            get;
            set;
        }

        public static int HeartBeatPeriod
        {
            get { return _heartBeatPeriod; }
            set
            {
                // A zero or negative value stops sending and restores the default sleep, so after
                // HeartBeatPeriod = 0 the getter returns 2000.
                if (value <= 0)
                {
                    _nonZeroHeartBeat = false;
                    _heartBeatPeriod = _defaultHeartBeatPeriod;
                    return;
                }

                _nonZeroHeartBeat = true;
                _heartBeatPeriod = value;
                // Only the first positive assignment starts the thread; later ones only change how
                // long it sleeps.
                if(_this == null)
                {
                    _this = new KeepAliveSender();
                }
            }
        }

        private string Identification
        {
            get
            {
                // Built on first use and cached, in the form "name pid:1234".
                if (_identification == null)
                {
                    Process proc = Process.GetCurrentProcess();
                    _identification = string.Format("{0} pid:{1}", proc.ProcessName, proc.Id);
                }
                return _identification;
            }
        }

        private KeepAliveSender() // singleton
        {
            _keepAliveSenderThread = new Thread(KeepAliveSenderThread);
            _keepAliveSenderThread.Name = "KeepAliveSenderThread";
            _keepAliveSenderThread.IsBackground = true;
            _keepAliveSenderThread.Start();
        }

        private void KeepAliveSenderThread()
        {
            int cntr = 0;
            while (true)
            {
                // The counter rises on every loop, even when nothing is sent, and
                // SendKeepAliveMessage uses its parity to log only every other call.
                cntr++;
                if (_nonZeroHeartBeat && ShouldSend())
                {
                    SendKeepAliveMessage(Identification, cntr);
                }

                // The period is read again on each pass, so a new value takes effect after the
                // current sleep ends.
                Thread.Sleep(HeartBeatPeriod);
            }
        }

        public static void SendKeepAliveMessage(string message, int counter)
        {
            ILifetimeManagement lftm = Ltm;
            if (lftm == null)
                return;

            int id = 0;
            // These stay 0 and empty in the failure log when KeepAlive throws before they are
            // read.
            string svrId = String.Empty;
            try
            {
                lftm.KeepAlive(message, Debugger.IsAttached);
                // Even counters, e.g. 2, 4, 6, also fetch and log the server id and pid.
                if (counter % 2 == 0)
                {
                    id = lftm.ServerPid;
                    svrId = lftm.ServerId;

                    _logger.DebugFormat("KeepAliveSenderThread: calling KeepAlive on ServerId {0}, pid={1}", svrId, id);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level, so a dead host never stops the sender
                // loop.
                _logger.DebugFormat("KeepAliveSenderThread: failed to call KeepAlive on ServerId {0}, pid={1}: {2}", svrId, id, ex.Message);
            }
        }

    }
}
