// Stand-in for WebApiThrottle's CacheRepository: keeps the request counters in an in-process cache.
using System;
using System.Runtime.Caching;

namespace WebApiThrottle
{
    public interface IThrottleRepository
    {
        /// <summary>Counts one request under the key and returns the count within the current window.</summary>
        long Increment(string key, TimeSpan window);
    }

    public class CacheRepository : IThrottleRepository
    {
        private static readonly MemoryCache Cache = new MemoryCache("WebApiThrottle");
        private static readonly object Sync = new object();

        private class Counter
        {
            public long Count;
        }

        public long Increment(string key, TimeSpan window)
        {
            lock (Sync)
            {
                var counter = Cache.Get(key) as Counter;
                if (counter == null)
                {
                    // The window starts with the first request and the entry is dropped when it ends.
                    counter = new Counter();
                    Cache.Set(key, counter, DateTimeOffset.UtcNow.Add(window));
                }
                counter.Count++;
                return counter.Count;
            }
        }
    }
}
