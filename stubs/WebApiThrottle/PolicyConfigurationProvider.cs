// Stand-in for WebApiThrottle's PolicyConfigurationProvider: reads the policy from the
// <throttlePolicy> section of the application's configuration file (Web.config).
using System;
using System.Configuration;

namespace WebApiThrottle
{
    public class PolicyConfigurationProvider : IThrottlePolicyProvider
    {
        private readonly ThrottlePolicyConfiguration _section;

        public PolicyConfigurationProvider()
        {
            _section = ConfigurationManager.GetSection("throttlePolicy") as ThrottlePolicyConfiguration;
        }

        public ThrottlePolicy ReadPolicy()
        {
            if (_section == null)
                throw new ConfigurationErrorsException("The throttlePolicy section is missing from the configuration file.");

            // Real WebApiThrottle's section also carries a weekly limit, client and endpoint
            // throttling, and lists of rules and whitelists. This stub reads only these five
            // values.
            return new ThrottlePolicy(_section.LimitPerSecond, _section.LimitPerMinute, _section.LimitPerHour,
                _section.LimitPerDay, _section.IpThrottling);
        }
    }

    /// <summary>
    /// &lt;throttlePolicy limitPerSecond="" limitPerMinute="" limitPerHour="" limitPerDay="" ipThrottling="" /&gt;;
    /// an absent or 0 limit leaves that period unlimited.
    /// </summary>
    public class ThrottlePolicyConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("limitPerSecond", DefaultValue = 0L)]
        public long LimitPerSecond { get { return (long)this["limitPerSecond"]; } }

        [ConfigurationProperty("limitPerMinute", DefaultValue = 0L)]
        public long LimitPerMinute { get { return (long)this["limitPerMinute"]; } }

        [ConfigurationProperty("limitPerHour", DefaultValue = 0L)]
        public long LimitPerHour { get { return (long)this["limitPerHour"]; } }

        [ConfigurationProperty("limitPerDay", DefaultValue = 0L)]
        public long LimitPerDay { get { return (long)this["limitPerDay"]; } }

        [ConfigurationProperty("ipThrottling", DefaultValue = false)]
        public bool IpThrottling { get { return (bool)this["ipThrottling"]; } }
    }
}
