// Stand-in for the Intel.DAL.ResourcePools library, which can't be had: named thread pools that
// hand their work items on to the .NET thread pool.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Intel.DAL.ResourcePools
{
    public static class ThreadManager
    {
        static readonly Dictionary<string, NamedThreadPool> _pools = new Dictionary<string, NamedThreadPool>();

        /// <summary>
        /// One pool a name, made on first use.
        /// </summary>
        public static NamedThreadPool GetNamedThreadPool(string name)
        {
            lock (_pools)
            {
                NamedThreadPool pool;
                if (!_pools.TryGetValue(name, out pool))
                {
                    pool = new NamedThreadPool();
                    _pools.Add(name, pool);
                }
                return pool;
            }
        }
    }

    public class NamedThreadPool
    {
        public void QueueWorkItem<T>(Action<T> work, T arg)
        {
            ThreadPool.QueueUserWorkItem(state => work(arg));
        }
    }
}
