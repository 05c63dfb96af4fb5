/*
 * Queues subscription-expiry notification events on the NSQ notifications topic for organisations
 * whose subscription ends today, in two days or in one week. Each public method runs the same path
 * on its own connection. The incidents repository returns the expiring organisation invoices for
 * that window, and the shared filter drops organisations that already have a future active
 * invoice. One event carrying only the organisation name is then pushed for each remaining row.
 * The three methods differ only in the repository query and the event type, share no state besides
 * the static loggers, and can be called in any order.
 */
using IncidentReporter.API;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net.Mail;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Queues subscription-expiry notifications for organisations expiring today, in two days, or
    /// in one week.
    /// </summary>
    public class ExpiredEmail : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        /// <summary>
        /// Handles the today window; an exception anywhere ends the run and logs it, while events
        /// already pushed stay queued.
        /// </summary>
        public void SendTodayExpiredEmail()
        {
            MySqlConnection connection = new MySqlConnection(AppConfig.Get("CONNECTION_STRING"));
            try
            {
                _logger.Debug("## Started Expire Today Email Execution ##");
                List<OrganisationInvoiceDBO> Orgs = new List<OrganisationInvoiceDBO>();
                // The empty list created just above is replaced by this result, so the filter and
                // loop work only on the repository rows.
                Orgs = new IncidentsRepo(connection).GetExipredOrganisationToday();

                // Organisations that already hold a future active invoice have renewed, so they
                // receive no expiry notice.
                Orgs = ExcludeOrganisationsWithFutureInvoices(Orgs, connection);

                for (int i = 0; i < Orgs.Count; i++)
                {
                    // Only this window logs each organisation name at debug level before queuing.
                    _logger.Debug(Orgs[i].OrganisationName);
                    // One event per row; an organisation returned twice by the query gets two
                    // notifications.
                    Event notificationObject = new Event(Events.EXPIRED_TODAY_MAIL.ToString());
                    notificationObject.Add("OrganisationName", Orgs[i].OrganisationName);
                    LogInfo("# Pushing Expired Subscription Notification Object to NSQ #", null);
                    LogInfo("NotificationObject: {@Object}", notificationObject);
                    // Every event goes to the topic named by the NOTIFICATIONS_TOPIC_NAME app
                    // setting, the same topic in all three windows.
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not send Email");
                LogError(ex, null);
                // Returning here skips the Ended debug line, which therefore marks a run that
                // queued every row.
                return;
            }
            _logger.Debug("## Ended Expire Today Email Execution ##");
            return;
        }

        /// <summary>
        /// Same steps as the today window, with the two-day query and the EXPIRED_TWO_TODAYS_MAIL
        /// event type.
        /// </summary>
        public void SendTwoTodaysExpiredEmail()
        {
            MySqlConnection connection = new MySqlConnection(AppConfig.Get("CONNECTION_STRING"));
            try
            {
                _logger.Debug("## Started Expire Two Days Email Execution ##");
                List<OrganisationInvoiceDBO> Orgs = new List<OrganisationInvoiceDBO>();
                Orgs = new IncidentsRepo(connection).GetExipredOrganisationTwoTodays();

                // Filtering runs before the loop, so an organisation that has renewed gets no
                // two-day notice.
                Orgs = ExcludeOrganisationsWithFutureInvoices(Orgs, connection);

                for (int i = 0; i < Orgs.Count; i++)
                {
                    Event notificationObject = new Event(Events.EXPIRED_TWO_TODAYS_MAIL.ToString());
                    notificationObject.Add("OrganisationName", Orgs[i].OrganisationName);
                    LogInfo("# Pushing Expired Subscription Notification Object to NSQ #", null);
                    LogInfo("NotificationObject: {@Object}", notificationObject);
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not send Email");
                LogError(ex, null);
                return;
            }
            _logger.Debug("## Ended Expire Two Days Email Execution ##");
            return;
        }

        /// <summary>
        /// Same steps again for the one-week window, using the EXPIRED_ONE_WEEK_MAIL event type.
        /// </summary>
        public void SendOneWeekExpiredEmail()
        {
            MySqlConnection connection = new MySqlConnection(AppConfig.Get("CONNECTION_STRING"));

            try
            {
                _logger.Debug("## Started Expire Week Email Execution ##");
                List<OrganisationInvoiceDBO> Orgs = new List<OrganisationInvoiceDBO>();
                Orgs = new IncidentsRepo(connection).GetExipredOrganisationOneWeek();

                Orgs = ExcludeOrganisationsWithFutureInvoices(Orgs, connection);

                for (int i = 0; i < Orgs.Count; i++)
                {
                    Event notificationObject = new Event(Events.EXPIRED_ONE_WEEK_MAIL.ToString());
                    notificationObject.Add("OrganisationName", Orgs[i].OrganisationName);
                    LogInfo("# Pushing Expired Subscription Notification Object to NSQ #", null);
                    LogInfo("NotificationObject: {@Object}", notificationObject);
                    // Each push is a separate NSQ call; a failure midway leaves earlier
                    // organisations notified and later ones not.
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);

                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not send Email");
                LogError(ex, null);
                return;
            }
            _logger.Debug("## Ended Expire Week  Email Execution ##");
            return;
        }

        /// <summary>
        /// Keeps only invoices whose organisation has no future active invoice. For example, rows
        /// for organisations 4, 4 and 9 with a future invoice for 9 leave the two rows for 4.
        /// </summary>
        private static List<OrganisationInvoiceDBO> ExcludeOrganisationsWithFutureInvoices(List<OrganisationInvoiceDBO> invoices, MySqlConnection connection)
        {
            // Returns before querying, so the repository is never asked for an empty id list.
            if (invoices.Count == 0)
                return invoices;

            // Deduplicated so each organisation appears once in the lookup query.
            var distinctOrganisationIds = invoices
                .Select(invoice => invoice.OrganisationId)
                .Distinct()
                .ToList();

            // Only the OrganisationId of each returned invoice is read below, so several future
            // invoices for one organisation collapse into one set entry.
            var futureActiveInvoices = new InvoicesRepo(connection).GetFutureActiveInvoices(distinctOrganisationIds);

            // A hash set keeps the filter a constant-time check per row; a null OrganisationId
            // matches only if a future invoice also has a null id.
            var futureOrganisationIds = new HashSet<int?>(
                futureActiveInvoices.Select(invoice => invoice.OrganisationId)
            );

            // Where keeps the input order, so surviving rows are queued in the order the
            // repository returned them; on this path the result is a new list, not the one passed
            // in.
            return invoices
                .Where(invoice => !futureOrganisationIds.Contains(invoice.OrganisationId))
                .ToList();
        }
    }
}
