using System;
using System.Threading;
using Intel.Composite.Interface;
using Intel.DAL.MasterFrame;

namespace MasterFrame.Example
{
    /// <summary>
    /// An event of this program's own; the host loads its type from the folder it shares with it.
    /// </summary>
    public class TextEvent : CompositeEvent<string>
    {
    }

    static class Program
    {
        /// <summary>
        /// Connects to MasterFrame (its host starts when none runs), publishes each argument through
        /// the host's event broker, and prints what the subscribed handler receives.
        /// </summary>
        static void Main(string[] args)
        {
            IMasterFrame mf = Intel.DAL.MasterFrame.MasterFrame.GetMasterFrame();
            IEventBroker broker = mf.GetService<IEventBroker>();
            CountdownEvent received = new CountdownEvent(args.Length);
            Action<string> handler = text =>
            {
                Console.WriteLine(text);
                received.Signal();
            };

            mf.Subscribe<TextEvent, string>(handler);
            foreach (string arg in args)
            {
                broker.GetEvent<TextEvent>().Publish(arg);
            }
            received.Wait(TimeSpan.FromSeconds(10));
            mf.Unsubscribe<TextEvent, string>(handler);
        }
    }
}
