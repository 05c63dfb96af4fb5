/*
 * SNS device platform identifiers numbered 0 to 5, and registration outcome values from Created to
 * Unverified, each with a fixed number.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using Amazon.SimpleNotificationService;
using Amazon.SimpleNotificationService.Model;

namespace IncidentReporter.API.Helpers
{
    public enum SNSDevicePlatfrom
    {
        GCM = 0,
        APNS = 1,
        ADM = 2,
        WNS = 3,
        MPNS = 4,
        APNS_SANDBOX = 5
    }

    public enum SnsRegistrationOutcome
    {
        Created = 0,
        AlreadyHealthy = 1,
        Healed = 2,
        Recreated = 3,
        Unverified = 4,
    }
}
