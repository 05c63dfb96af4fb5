/*
 * Fetches one notification from the Alratec-x GraphQL endpoint and reduces it to its id, delivery
 * status and result. A POST to /graphql carries the query text and the id as a variable, with the
 * server API key sent as a header. A non-OK status, a captured transport error, or a response
 * without data.notification each log a warning and return null, so callers must handle null.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Handlers;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Net;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public static class AlratecXNotificationStatusHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fetches a notification by id from the GraphQL layer.
        /// Returns null when the call fails or the notification is not found in the response.
        /// </summary>
        public static AlratecXNotificationResponseDBO GetNotificationByIdGraphQl(long notificationId)
        {
            // Sets TLS 1.2 on the static ServicePointManager, so it applies process-wide to later
            // HTTP calls, not only to this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var client = new RestClient
            {
                BaseUrl = new Uri(AppConfig.Get("ALRATEC-X-URL"))
            };

            var request = new RestRequest("/graphql", Method.POST);
            request.AddHeader("x-api-key", AppConfig.Get("ALRATEC-X-SERVER_API_KEY"));
            // The anonymous object serialises to the usual GraphQL body of query plus variables;
            // the query declares the variable as Float!, so the long id is sent as a plain JSON
            // number.
            var query = new
            {
                query = @"
                    query GetNotification($notificationId: Float!) {
                        notification(notificationId: $notificationId) {
                            id
                            providerId
                            channelType
                            data
                            deliveryStatus
                            result
                            status
                            applicationId
                            notificationSentOn
                        }
                    }",
                variables = new
                {
                    notificationId = notificationId
                }
            };
            request.AddJsonBody(query);

            var response = client.Execute(request);

            // Any status other than 200 or any exception RestSharp captured counts as failure; the
            // raw body is logged to show what came back.
            if (response.StatusCode != HttpStatusCode.OK || response.ErrorException != null)
            {
                _logger.Warn($"Failed to fetch GraphQL. StatusCode: {response.StatusCode}. Error details: {response.Content}");
                return null;
            }

            // The null-conditional chain turns a missing data or notification node into null
            // rather than an exception, but malformed JSON would still throw out of this method,
            // since nothing here catches it.
            var notification = JsonConvert.DeserializeObject<AlratecXGraphQlResponseDBO>(response.Content)?.Data?.Notification;

            if (notification == null)
            {
                _logger.Warn($"Alratec-x GraphQL response did not contain a notification for id {notificationId}.");
                return null;
            }

            // Only Id, DeliveryStatus and Result are copied; the other fields the query asks for
            // are dropped.
            return new AlratecXNotificationResponseDBO
            {
                Id = notification.Id,
                DeliveryStatus = notification.DeliveryStatus,
                Result = notification.Result
            };
        }
    }
}
