/*
 * Carries the endpoint ARN, subscription ARN and outcome of an SNS registration, plus an exception
 * type for registration failures.
 */
using System;

namespace IncidentReporter.API.Helpers
{
    public class SnsRegistrationResult
    {
        public string EndpointArn { get; set; }
        public string SubscriptionArn { get; set; }
        public SnsRegistrationOutcome Outcome { get; set; }

        /// <summary>
        /// True only for the Healed or Recreated outcomes.
        /// </summary>
        public bool WasHealed => Outcome == SnsRegistrationOutcome.Healed || Outcome == SnsRegistrationOutcome.Recreated;
    }

    public class SnsRegistrationException : Exception
    {
        public SnsRegistrationException(string message) : base(message) { }
        public SnsRegistrationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
