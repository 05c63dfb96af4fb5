// Stand-in for WebApiThrottle's ThrottlePolicy: the request limits per period, optionally per client IP.
using System;
using System.Collections.Generic;

namespace WebApiThrottle
{
    public enum RateLimitPeriod
    {
        Second,
        Minute,
        Hour,
        Day
    }

    public class ThrottlePolicy
    {
        public ThrottlePolicy(long? perSecond = null, long? perMinute = null, long? perHour = null, long? perDay = null, bool ipThrottling = false)
        {
            Rates = new Dictionary<RateLimitPeriod, long>();
            if (perSecond.HasValue) Rates[RateLimitPeriod.Second] = perSecond.Value;
            if (perMinute.HasValue) Rates[RateLimitPeriod.Minute] = perMinute.Value;
            if (perHour.HasValue) Rates[RateLimitPeriod.Hour] = perHour.Value;
            if (perDay.HasValue) Rates[RateLimitPeriod.Day] = perDay.Value;
            IpThrottling = ipThrottling;
        }

        /// <summary>Limit per period; a period without an entry is not limited.</summary>
        public Dictionary<RateLimitPeriod, long> Rates { get; private set; }

        /// <summary>When set, each client IP has its own counters; else all clients share them.</summary>
        public bool IpThrottling { get; set; }

        /// <summary>Builds the policy from what the provider reads from its store.</summary>
        public static ThrottlePolicy FromStore(IThrottlePolicyProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            return provider.ReadPolicy();
        }

        internal static TimeSpan Length(RateLimitPeriod period)
        {
            switch (period)
            {
                case RateLimitPeriod.Second: return TimeSpan.FromSeconds(1);
                case RateLimitPeriod.Minute: return TimeSpan.FromMinutes(1);
                case RateLimitPeriod.Hour: return TimeSpan.FromHours(1);
                default: return TimeSpan.FromDays(1);
            }
        }
    }

    public interface IThrottlePolicyProvider
    {
        ThrottlePolicy ReadPolicy();
    }
}
