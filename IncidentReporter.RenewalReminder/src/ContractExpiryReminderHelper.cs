/*
 * Collects user contracts reported as expiring and publishes them as one notification event to the
 * configured queue topic. ContractExpiryReminderExecute keeps one contract row per user and
 * organisation pair, serializes the list into a single event and pushes it. Errors are logged and
 * not rethrown, and the connection is disposed by the using block in every case.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class ContractExpiryReminderHelper : PelrivoHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        public void ContractExpiryReminderExecute()
        {
            string connectionString = AppConfig.Get("CONNECTION_STRING");
            using (var _dbConn = new MySqlConnection(connectionString))
            {
                var _usersRepo = new UsersRepo(_dbConn);
                try
                {
                    List<UserContractDetails> userContractDetailsList = _usersRepo.GetExpiringUserContracts();
                    // A null or empty result sends no event.
                    if (userContractDetailsList != null && userContractDetailsList.Count > 0)
                    {
                        // Only the first row of each user and organisation pair is kept, in the
                        // order the repository returned them. For example, three rows for user 7
                        // in organisation 2 become one.
                        userContractDetailsList = userContractDetailsList
                                    .GroupBy(u => new { u.UserId, u.OrganisationId })
                                    .Select(g => g.First())
                                    .ToList();
                        if (userContractDetailsList.Count > 0)
                        {
                            Event eventObj = new Event(Events.CONTARACT_EXPIRY_NOTIFICATION.ToString());
                            eventObj.Add("ContractExpiryNotification", JsonConvert.SerializeObject(userContractDetailsList));

                            _logger.Info("Pushing Contract Expiry Notification to NSQ ");

                            _logger.Info("NotificationObject: {@Object}", eventObj);
                            NsqHelper.AddToNSQ(eventObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                        }
                    }

                }
                catch (Exception ex)
                {
                    // The exception is logged with the class logger, and the method then returns
                    // normally.
                    _logger.Error(ex, "Error while executing ContractExpiryReminderExecute");
                }
            }
        }
    }
}
