/*
 * Sends subscription renewal reminder emails to organisations whose invoices are expiring, and
 * records each reminder it sends. SendRenewalReminder first loads expiring invoice details for the
 * configured day offsets. It then drops organisations that already have a future active invoice.
 * For each organisation left, it picks an email template by the sign of the days left, sends the
 * email and inserts a reminder row. One InvoicesRepo instance serves all three repository calls,
 * and progress goes to both the NLog logger and the inherited LogInfo and LogError helpers.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
	public class ReminderHelper: PelrivoHelper
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();
		private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

		public void SendRenewalReminder()
		{

			List<int?> expiringInvoiceOrgIds = new List<int?>();
			List<int?> futureInvoiceActiveOrgIds = new List<int?>();
			List<OrganisationInvoiceDBO> expiringInvoiceDetails = new List<OrganisationInvoiceDBO>();

			string uid;
			string name;
			string email;
			DateTime? enddate ;
			RenewalReminderDBO renewalReminder = null;
			int? daysLeft = 0;
			string connectionString = AppConfig.Get("CONNECTION_STRING");

			// Each comma-separated entry is parsed as a whole number and passed to
			// GetExpiringInvoiceDetails as an expiry offset; this runs outside the try block, so a
			// non-numeric entry throws out of the method instead of reaching the catch below.
			List<int> expiryDurationList = ConfigurationManager.AppSettings["REMINDER_EMAIL_EXPIRY_DURATION"].ToString().Split(',').Select(Int32.Parse).ToList();

			InvoicesRepo invoiceRepo = new InvoicesRepo(new MySqlConnection(connectionString));

			try
			{

				_logger.Debug($"## Started Renewal Reminder Execution ##");

				expiringInvoiceDetails = invoiceRepo.GetExpiringInvoiceDetails(expiryDurationList);

				if (expiringInvoiceDetails.Count > 0)
				{

					expiringInvoiceOrgIds = expiringInvoiceDetails.Select(x => x.OrganisationId).ToList();

					//Finding if there are any invoices from the expiringInvoiceDetails orgIds, which is in future & active,
					//If yes, we dont need mail then, as the SaaS has renweed the subcontract/subscription before the expiry date
					List<InvoicesDBO> futureInvoiceDetails = invoiceRepo.GetFutureActiveInvoices(expiringInvoiceOrgIds);

					if (futureInvoiceDetails.Count > 0)
					{
						futureInvoiceActiveOrgIds = futureInvoiceDetails.Select(x => x.OrganisationId).ToList();
						futureInvoiceActiveOrgIds = futureInvoiceActiveOrgIds.Distinct().ToList();

						//removing OrgId from expiringInvoiceOrgIds list, if the same orgId is in futureInvoiceActiveOrgIds; as we dont need to send the expiry email for these orgs'
						expiringInvoiceOrgIds = expiringInvoiceOrgIds.Where(p => !futureInvoiceActiveOrgIds.Any(p2 => p2.Value == p.Value)).ToList();
					}

					// Each organisation's name, uid, email, end date and owner id come from its
					// first matching row in expiringInvoiceDetails.
					for (int i=0; i< expiringInvoiceOrgIds.Count; i++)
					{
						name = expiringInvoiceDetails.Where(x => x.OrganisationId == expiringInvoiceOrgIds[i]).Select(x => x.OrganisationName).FirstOrDefault();
						uid = expiringInvoiceDetails.Where(x => x.OrganisationId == expiringInvoiceOrgIds[i]).Select(x => x.OrganisationUid).FirstOrDefault();
						email = expiringInvoiceDetails.Where(x => x.OrganisationId == expiringInvoiceOrgIds[i]).Select(x => x.Email).FirstOrDefault();
						enddate = expiringInvoiceDetails.Where(x => x.OrganisationId == expiringInvoiceOrgIds[i]).Select(x => x.EndDate).FirstOrDefault();

						renewalReminder = new RenewalReminderDBO();

						renewalReminder.OrgId = expiringInvoiceOrgIds[i];
						renewalReminder.UserEmail = email;
						renewalReminder.UserId = expiringInvoiceDetails.Where(x => x.OrganisationId == expiringInvoiceOrgIds[i]).Select(x => x.OrgOwnerId).FirstOrDefault();
						// Whole days from today's UTC date to the end date, truncated toward zero:
						// an end date five days ahead gives 5, three days past gives -3, and a
						// missing end date leaves DaysLeft null.
						renewalReminder.DaysLeft = (!enddate.HasValue) ? (int?)null : (int)(enddate.Value - DateTime.UtcNow.Date).TotalDays;
						daysLeft = renewalReminder.DaysLeft;


						string emailTemplatePath;
						// A null daysLeft fails both comparisons, so it falls to the CURRENT
						// template, the same as 0.
						if (daysLeft > 0)
						{
							emailTemplatePath = ConfigurationManager.AppSettings["SUBSCRIPTION_RENEWAL_TEMPLATE_FUTURE"].ToString();
						}
						else if (daysLeft < 0)
						{
							emailTemplatePath = ConfigurationManager.AppSettings["SUBSCRIPTION_RENEWAL_TEMPLATE_PAST"].ToString();
						}
						else
						{
							emailTemplatePath = ConfigurationManager.AppSettings["SUBSCRIPTION_RENEWAL_TEMPLATE_CURRENT"].ToString();
						}

						// The email gets the magnitude of the day count: -3 becomes 3, 5 stays 5,
						// and null stays null.
						int? DaysDelayed;
						if (daysLeft > 0)
						{
							DaysDelayed = daysLeft;
						}
						else
						{
							DaysDelayed = -daysLeft;
						}

						var emailDynamicData = new
						{
							organisationName = name,
							organisationId = uid,
							DaysRemaining = DaysDelayed
						};

						string emailCcList = ConfigurationManager.AppSettings["SUBSCRIPTION_EMAIL_CC_EMAIL"].ToString();

						EmailHelper.SendEmail(emailTemplatePath, ConfigurationManager.AppSettings["SUBSCRIPTION_EMAIL_SUBJECT"], emailDynamicData, email, emailCcList);
						LogInfo($"Email Sent about the " + name + " Subscription Renewal ", null, nameof(this.SendRenewalReminder));
						_logger.Debug($"Sent Email to the UserEmail " + email + " about " + name + "'s Invoice Expiry ");

						// The reminder row is inserted only after SendEmail returns, so a send
						// that throws leaves no record for that organisation.
						invoiceRepo.InsertRenewalReminders(renewalReminder);
					}

				}
				else
				{
					LogInfo($"## Found No Invoices to Send Reminders ##", null, nameof(this.SendRenewalReminder));
				}
			}

			catch (Exception e)
			{
				// Any failure ends the whole loop, so organisations not yet reached get no email
				// in this run, and the return skips the end-of-run debug line.
				_logger.Error("Could not send Email");
				LogError(e, null, nameof(this.SendRenewalReminder));
				return;
			}

			_logger.Debug($"## Ended Renewal Reminder Execution ##");
		}
	}
}
