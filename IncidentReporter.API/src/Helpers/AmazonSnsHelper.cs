using System;
using System.Collections.Generic;
using Amazon;
using Amazon.SimpleNotificationService.Model;
using IncidentReporter.API.Handlers;
using NLog;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Push registration of a device with Amazon SNS (used by UserDeviceBLL and UsersBLL): a
    /// device token gets one live platform endpoint,
    /// subscribed to the deployment's topic, and on sign-out both are removed. It goes through
    /// AWSConnector with the AWS_ACCESS_KEY / AWS_SECRET_KEY settings, as the notification sender does.
    /// </summary>
    public static class AmazonSnsHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static AWSConnector CreateConnector()
        {
            return new AWSConnector(AppConfig.Get("AWS_ACCESS_KEY"), AppConfig.Get("AWS_SECRET_KEY"), RegionEndpoint.USWest2);
        }

        /// <summary>
        /// Creates the endpoint of a device token, or finds it again: a disabled endpoint or one
        /// holding another token is enabled with this token (Healed), a vanished one is created
        /// anew (Recreated). The endpoint is then subscribed to the topic when one is given.
        /// </summary>
        public static SnsRegistrationResult RegisterOrHealEndpoint(string deviceToken, string platformApplicationArn, string topicArn, int userId)
        {
            if (string.IsNullOrWhiteSpace(deviceToken))
                throw new SnsRegistrationException("A device token is required.");
            if (string.IsNullOrWhiteSpace(platformApplicationArn))
                throw new SnsRegistrationException("A platform application ARN is required.");

            try
            {
                using (var connector = CreateConnector())
                {
                    var result = new SnsRegistrationResult { Outcome = SnsRegistrationOutcome.Created };
                    result.EndpointArn = connector.CreateDeviceEndpoint(deviceToken, platformApplicationArn, userId.ToString());
                    if (string.IsNullOrEmpty(result.EndpointArn))
                        throw new SnsRegistrationException("SNS returned no endpoint for the device token.");

                    bool missing;
                    var attributes = connector.TryGetDeviceEndpointAttributes(result.EndpointArn, out missing);
                    if (missing)
                    {
                        result.EndpointArn = connector.CreateDeviceEndpoint(deviceToken, platformApplicationArn, userId.ToString());
                        result.Outcome = SnsRegistrationOutcome.Recreated;
                    }
                    else if (attributes == null)
                    {
                        result.Outcome = SnsRegistrationOutcome.Unverified;
                    }
                    else
                    {
                        attributes.TryGetValue("Enabled", out var enabled);
                        attributes.TryGetValue("Token", out var token);
                        if (!string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase) || token != deviceToken)
                        {
                            connector.SetDeviceEndpointAttributes(result.EndpointArn, new Dictionary<string, string>
                            {
                                { "Enabled", "true" },
                                { "Token", deviceToken }
                            });
                            result.Outcome = SnsRegistrationOutcome.Healed;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(topicArn))
                    {
                        result.SubscriptionArn = connector.SubscribeTopic(topicArn, "application", result.EndpointArn);
                    }
                    return result;
                }
            }
            catch (SnsRegistrationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SnsRegistrationException("Registering the device with SNS failed.", ex);
            }
        }

        /// <summary>Removes a topic subscription; true when it is gone (or there was none).</summary>
        public static bool TryUnsubscribe(string subscriptionArn)
        {
            try
            {
                using (var connector = CreateConnector())
                {
                    return connector.TryUnSubscribeTopic(subscriptionArn);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SNS unsubscribe failed for {0}", subscriptionArn);
                return false;
            }
        }

        /// <summary>Deletes a platform endpoint; true when it is gone (or there was none).</summary>
        public static bool TryDeleteFromAmazonSNS(string endpointArn)
        {
            try
            {
                using (var connector = CreateConnector())
                {
                    return connector.TryDeleteDeviceEndpoint(endpointArn);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "SNS endpoint delete failed for {0}", endpointArn);
                return false;
            }
        }
    }
}
