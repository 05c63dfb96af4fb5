/*
 * Sends email, WhatsApp and push notifications for three events: a HIRA approval invitation, a
 * newly opened task sent to Site EHS users, and a work permit status change sent to approvers.
 * Each public method follows the same path. It resolves the recipient user ids and builds a portal
 * view link. It then looks up the organisation to get an email footer through
 * GetValueFromAdditionalSettings. For each recipient it sends an email and, subject to that
 * method's checks, a WhatsApp message. Users whose email reported success are recorded in one
 * AddUserModuleNotification call. Finally one shared push payload goes to every device that
 * GetTargetedUserDevices returns for each recipient id. The methods share the class's connection
 * strings, logger and per-organisation sender mappings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json;
using IncidentReporter.NotificationSender.Models;
using System.Threading.Tasks;
using NLog;
using NsqSharp;
using Amazon.Runtime;
using Amazon;
using System.Security.Policy;
using System.Web;
using System.Web.UI.WebControls;
using MySql.Data.MySqlClient;
using Microsoft.Reporting.WebForms;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Exceptions;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Helpers;
using Microsoft.SqlServer.Server;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier: PelrivoHelper
    {
		#region Incident Reporter Notifications

        /// <summary>
        /// Reads the approver ids from a JSON array in userIds. The filtered list of active
        /// approvers drives both the per-user email and WhatsApp loop and the final push loop, so
        /// push recipients do not depend on whether an approver's email succeeded.
        /// </summary>
        public void SendHIRAApprovalInvitationNotification(string eventName, string userIds, string creatorName, string hiraId, string hiraUid, string siteName, string organisationName, long orgId, long initiatedById)
		{
			var userRepo = new UsersRepo(connectionString);
			var userDeviceRepo = new UserDeviceRepo(connectionString);

			// Fetch approvers by user IDs
			var actualUser = JsonConvert.DeserializeObject<List<int?>>(userIds);
			// The filtered list replaces the parsed one, so the push loop at the end also sees
			// only active users of this organisation; that loop reads .Value from each remaining
			// entry.
			actualUser = this.GetActiveUserIdsForOrganisation(actualUser, (int)orgId);
			var objApprovers = userRepo.GetUserDetailsByIds(actualUser);

			// Fetch MIMETO module ID
			var objAlratec = new TaltetorRepo(connectionString);
			// The module id tags the notification records written near the end of the method so
			// they are filed under the HIRA module.
			var mimetoModuleId = objAlratec.GetMimetoModuleIdByModuleName("HIRA");

			_objLogger.Info("Executing email notifications to HIRA Approvers about the Pending approval");

			// Generate view link for approvers
			var queryTemp = $"{hiraId}?dlType=viewHIRA&orgId={orgId}";
			// For example, hiraId "42" and orgId 7 give "42?dlType=viewHIRA&orgId=7", which fills
			// placeholder {0} of the organisation's HIRA view link format.
			var viewLink = string.Format(PortalLink("HIRA_VIEW_LINK", orgId), queryTemp);
			var organisationRepo = new OrganisationRepo(_conn);
			// GetOrgById is asynchronous, but this method is synchronous, so it blocks on the
			// result; a missing organisation gives null, and the helper then returns its default
			// footer.
			var organisation = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
			string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

			// Only users whose email reported success are added here, paired with their rendered
			// template in dicNotiTemplate; if an id repeats, the list keeps duplicates while the
			// dictionary keeps the last content.
			List<int> notificationIds = new List<int>();
			Dictionary<int, string> dicNotiTemplate = new Dictionary<int, string>();

			foreach (var user in objApprovers)
			{
				// The WhatsApp number is preferred, with the mobile number as fallback, and all
				// plus signs are removed; for example, country code "+91" with an empty WhatsApp
				// number and mobile "98765" gives "9198765". All parts null gives an empty string,
				// which skips the WhatsApp send below.
				string whatsappUserPhoneNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
					? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
					: (user.CountryCode + user.MobileNumber).Replace("+", "");

				// Prepare email template
				var recipientEmail = user.Email;
				// A user with no display name and blank first and last names ends up with an empty
				// name, because Trim removes the joining space.
				var recipientName = !string.IsNullOrWhiteSpace(user.DisplayName)
					? user.DisplayName
					: $"{user.FirstName} {user.LastName}".Trim();

				var model = new { UserName = recipientName, HiraUid = hiraUid, SiteName = siteName, OrganisationName = organisationName, CreatorName = creatorName, ViewLink = viewLink, EmailFooter = emailFooter };
				// The configured subject takes hiraUid as its {0} placeholder.
				string subject = string.Format(ConfigurationManager.AppSettings["HIRA_APPROVAL_INVITATION_EMAIL_SUBJECT"], hiraUid);

				// Send email notification
				var responseEmail = EmailHelper.SendEmail(
							ConfigurationManager.AppSettings["HIRA_APPROVAL_INVITATION_EMAIL_TEMPLATE"],
							subject,
							model,
							recipientEmail,
							string.Empty,
							null,
							null,
							null,
							organisationEmailFromMappings.GetValueOrDefault((int)orgId)
						);

				// A failed or null email response is only left out of the record; the WhatsApp
				// send below still runs for the same user.
				if (responseEmail != null && responseEmail.isSent)
				{
					// user.Id must have a value here; a null Id throws InvalidOperationException.
					notificationIds.Add(user.Id.Value);
					if (!string.IsNullOrWhiteSpace(responseEmail.TemplateContent))
					{
						dicNotiTemplate[user.Id.Value] = responseEmail.TemplateContent;
					}
				}

				_objLogger.Info("Executing whatsapp notifications to HIRA Approvers about the Pending approval");
				if (!string.IsNullOrWhiteSpace(whatsappUserPhoneNumber))
				{
					var whatsAppModel = new { UserName = recipientName, HiraUid = hiraUid, SiteName = siteName, OrganisationName = organisationName, CreatorName = creatorName, ViewLink = viewLink, EmailFooter = emailFooter };
					_objLogger.Debug($"Sending WhatsApp Notification for HIRA Approval to user: {user.Id}");
					WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_risk_approval_invitation_v2.ToString(), whatsAppModel, whatsappUserPhoneNumber);
				}
			}

			// All successful recipients are recorded in one batch call, and the call is skipped
			// when no email went out.
			if (notificationIds.Any())
			{
				// Here the initiator is the caller-supplied initiatedById. Convert.ToInt32 throws
				// FormatException on a non-numeric hiraId, and by this point the emails and
				// WhatsApp messages have already been sent.
				AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(hiraId), notificationIds, dicNotiTemplate, mimetoModuleId, UserModuleNotificationType.Email, Convert.ToInt32(initiatedById), connectionString, viewLink);
			}

			// One notification object is built and reused for every device in the loop below.
			var notification = new NotificationDBO();
			var title = ConfigurationManager.AppSettings["HIRA_APPROVAL_INVITATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
			var formattedString = ConfigurationManager.AppSettings["HIRA_APPROVAL_INVITATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];
			PelrivoHelper.LogInfo("# Preparing notification body #", null, "SendHIRAApprovalInvitationNotification");
			// The push body takes hiraUid as {0}; the title is passed unformatted as
			// TitleOverride.
			formattedString = string.Format(formattedString, hiraUid);
			notification.Description = formattedString;
			notification.LinkUrl = viewLink;

			var notificationProperties = new PushNotificationProperties
			{
				NotificationType = NotificationType.HIRA_NOTIFICATION,
				OrganisationId = Convert.ToInt32(orgId),
				HiraId = Convert.ToInt32(hiraId),
				SiteName = siteName,
				TitleOverride = title
			};

			foreach (var notificationTargetUserId in actualUser)
			{
				// Entries returned for a user may be null; they are logged and skipped rather than
				// sent.
				foreach (var device in GetTargetedUserDevices(eventName, (int)orgId, notificationTargetUserId.Value))
				{
					PelrivoHelper.LogInfo("# Checking for device existence #", null, "SendHIRAApprovalInvitationNotification");
					if (device != null)
					{

						PelrivoHelper.LogInfo("# User device exists #", null, "SendHIRAApprovalInvitationNotification");
						_objLogger.Debug($"Sending Approaval Required Notification for HIRA Id:{hiraId}");
						// Send push notifications for approval
						if (!AwsHelper.SendAppNotification(device, notification, organisationName, connectionString, notificationProperties))
						{
							PelrivoHelper.LogInfo("# Push notification did not send #", null, "SendHIRAApprovalInvitationNotification");
						}
						else
						{
							PelrivoHelper.LogInfo("# Push notification sent #", null, "SendHIRAApprovalInvitationNotification");
						}
					}
					else
					{
						PelrivoHelper.LogInfo("# No device exists #", null, "SendHIRAApprovalInvitationNotification");
					}
				}
			}
		}

		/// <summary>
		/// Parses the organisation's additional settings JSON and returns the value at key only
		/// when it is a JSON string; for example, {"emailFooter":"Safety Team"} gives "Safety
		/// Team", while a number value, a missing key or blank input give the fixed default
		/// signature. Malformed JSON, or a root that is not an object, makes JObject.Parse throw.
		/// </summary>
		private string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
		{
			if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
			{
				var jObject = Newtonsoft.Json.Linq.JObject.Parse(additionalSettingsJson);
				var token = jObject?[key];

				if (token != null && token.Type == Newtonsoft.Json.Linq.JTokenType.String)
				{
					return token.ToString();
				}
			}
			return "Telmevo Team";
		}

		#endregion
		/// <summary>
		/// Loads the task and stops with an error log if it does not exist. Recipients come from
		/// the organisation's validation preferences for the Tasks module, the Open status and the
		/// task's site. A per-organisation page flag can switch off WhatsApp, but not email or
		/// push.
		/// </summary>
		public void SendTaskOpenDetailsToSiteEHS(string eventName, long taskId, long orgId)
		{
			OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
			TasksDBO objTasks = null;
			DivisionDBO objDivision = new DivisionDBO();

			var taskRepo = new TaskRepo(_conn);
			objTasks = taskRepo.GetTaskById(Convert.ToInt32(taskId), Convert.ToInt32(orgId));
			string queryTemp = $"&orgID={orgId}";
			// The task link format takes taskId as {0} and "&orgID=" plus the org id as {1}; for
			// org 7 that gives "&orgID=7".
			string viewLink = string.Format(PortalLink("TASK_VIEW_LINK", orgId), taskId, queryTemp);
			if (objTasks == null)
			{
				PelrivoHelper.LogError($"Task not found for TaskId={taskId}, OrgId={orgId}", null, "SendTaskOpenDetailsToSiteEHS");
				return;
			}

			// The organisation's time zone is used only to show the due date in local time.
			var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(Convert.ToInt32(orgId));

			var objAlratec = new TaltetorRepo(connectionString);
			var mimetoModuleId = objAlratec.GetMimetoModuleIdByModuleName("Tasks");
			Dictionary<int, string> dicNotiTemplate = new Dictionary<int, string>();
			List<int> notificationIds = new List<int>();

			OrganisationDBO organisation = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
			string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
			var myResetLink = viewLink;
			string priority = "N/A";

			if (objTasks.Priority.HasValue)
			{
				// The stored number is cast to the Priority enum; a number with no matching member
				// prints as the number itself.
				priority = ((Priority)objTasks.Priority.Value).ToString();
			}
			string dueDateString = string.Empty;

			if (objTasks.DueDate.HasValue)
			{
				// The due date is converted to an organisation-local string and then parsed back
				// so it can be reformatted as day, three-letter month and four-digit year. If
				// parsing fails, dueDateString stays empty and is shown as N/A.
				if (DateTime.TryParse(DateConversionHelper.ConvertDateTimeToLocalString(objTasks.DueDate.Value, timeZone), out DateTime dueDate))
				{
					dueDateString = dueDate.ToString("dd-MMM-yyyy");
				}
			}

			List<string> missingFields = new List<string>();
			// "Assignee" is added without any condition, so the joined string is never empty. For
			// example, a task with no due date but with a priority and description gives
			// "Assignee, Due Date".
			missingFields.Add("Assignee");

			if (!objTasks.DueDate.HasValue)
				missingFields.Add("Due Date");

			if (!objTasks.Priority.HasValue)
				missingFields.Add("Priority");

			if (string.IsNullOrWhiteSpace(objTasks.TaskDescription))
				missingFields.Add("Description");

			string missingFieldsString = string.Join(", ", missingFields.ToArray());

			// The organisation may rename the Tasks module; without a custom name, "Task" is used
			// in subjects, bodies and titles.
			string customName = new TaltetorRepo(connectionString).GetCustomNameForModuleByModuleName((int)orgId, "Tasks") ?? "Task";
			var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Tasks");
			var roleId = new TaltetorRepo(_conn).GetRoleIdByName("Site EHS");
			bool isEHSWhatsAppNotificationDisabled = false;
			// PageFlags holds a JSON array of objects, and the first object with the disable key
			// decides. Its value is parsed with bool.TryParse, so "true" in any letter case
			// disables WhatsApp, while an unparseable value leaves it enabled.
			var preferences = organisationRepo.GetOrganisationPreferencesByOrgId((int)orgId);
			if (!string.IsNullOrWhiteSpace(preferences?.PageFlags))
			{
				var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
				var disableFlagEntry = pageFlags?.FirstOrDefault(p => p.ContainsKey("DisableEHSWhatsAppActionTrackerNotification"));
				if (disableFlagEntry != null && disableFlagEntry["DisableEHSWhatsAppActionTrackerNotification"] != null)
				{
					bool.TryParse(disableFlagEntry["DisableEHSWhatsAppActionTrackerNotification"].ToString(), out isEHSWhatsAppNotificationDisabled);
				}
			}
			PelrivoHelper.LogInfo("## Sending notification to Site EHS user ##", null, "SendTaskOpenDetailsToSiteEHS");
			// The returned ids drive the email loop and, separately, the push loop, so a user
			// skipped for email can still get a push.
			var EHSUserIds = taskRepo.GetValidationUsersFromPreferences(objTasks.OrganisationId, moduleId, IncidentStatus.Open.ToString(), objTasks.SiteId);
			PelrivoHelper.LogInfo($"## Notification to be send for these users: {JsonConvert.SerializeObject(EHSUserIds)}", null, "SendTaskOpenDetailsToSiteEHS");

			if (EHSUserIds != null && EHSUserIds.Count > 0)
			{
				foreach (var userId in EHSUserIds)
				{
					// Each user is loaded one at a time, and the properties below are read without
					// a null check.
					var ehsUser = new UsersRepo(_conn).GetUserById(userId);
					
					string whatsappUserPhoneNumber = !string.IsNullOrWhiteSpace(ehsUser.WhatsAppNumber)
					? (ehsUser.CountryCode + ehsUser.WhatsAppNumber).Replace("+", "")
					: (ehsUser.CountryCode + ehsUser.MobileNumber).Replace("+", "");
					// Only WhatsApp honours the organisation flag; the email and push below are
					// sent either way.
					if (!isEHSWhatsAppNotificationDisabled && !string.IsNullOrWhiteSpace(whatsappUserPhoneNumber))
					{
						// Blank description and category become N/A in the WhatsApp model; the
						// email model below passes the description as it is.
						var WAModel = new { UserName = ehsUser.DisplayName, ModuleName = customName, TaskUid = objTasks.TaskUid, Description = string.IsNullOrWhiteSpace(objTasks.TaskDescription) ? "N/A" : objTasks.TaskDescription, Category = !string.IsNullOrWhiteSpace(objTasks.CategoryName) ? objTasks.CategoryName : "N/A", ViewLink = myResetLink, EmailFooter = emailFooter };
						_objLogger?.Debug($"Sending WhatsApp notification to Site EHS : {ehsUser.Id}");
						WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_open_task.ToString(), WAModel, whatsappUserPhoneNumber);
					}

					// A user without an email address is skipped only for email; the WhatsApp
					// message has already gone, and the push loop still includes them.
					if (string.IsNullOrWhiteSpace(ehsUser.Email))
						continue;

					PelrivoHelper.LogInfo($"## Sending email to {ehsUser.DisplayName}, UserId : {userId} for Task  notification to SITE EHS ##", null, "SendTaskOpenDetailsToSiteEHS");
					var bodyModel = new { UserName = ehsUser.DisplayName, TaskUid = objTasks.TaskUid, Description = objTasks.TaskDescription, Priority = priority, ViewLink = myResetLink, DueDate = string.IsNullOrWhiteSpace(dueDateString) ? "N/A" : dueDateString, MissingFields = string.IsNullOrWhiteSpace(missingFieldsString) ? "N/A" : missingFieldsString, ModuleName = customName };
					var body = ConfigurationManager.AppSettings["TASK_SITE_EHS_EMAIL_TEMPLATE"];
					var subject = string.Format(ConfigurationManager.AppSettings["TASK_SITE_EHS_EMAIL_SUBJECT"], customName);

					_objLogger.Debug($"Sending Task Email to Site EHS for TaskId:{objTasks.Id}");
					var responseEmail = EmailHelper.SendEmail(
						body,
						subject,
						bodyModel,
						ehsUser.Email,
						string.Empty,
						null,
						null,
						null,
						organisationEmailFromMappings.GetValueOrDefault((int)orgId)
					);

					if (responseEmail != null && responseEmail.isSent)
					{
						notificationIds.Add(ehsUser.Id.Value);
						if (!string.IsNullOrWhiteSpace(responseEmail.TemplateContent))
						{
							dicNotiTemplate[ehsUser.Id.Value] = responseEmail.TemplateContent;
						}
					}
				}
				if (notificationIds.Any())
				{
					// The first notified user id, not a separate initiator, is passed as the
					// initiator.
					AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(taskId), notificationIds, dicNotiTemplate, mimetoModuleId, UserModuleNotificationType.Email, notificationIds.FirstOrDefault(), connectionString, viewLink);
				}
				var notification = new NotificationDBO();
				string title = ConfigurationManager.AppSettings["TASK_SITE_EHS_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
				string formattedString = ConfigurationManager.AppSettings["TASK_SITE_EHS_PUSH_NOTIFICATION_TEMPLATE_BODY"];
				var userDeviceRepo = new UserDeviceRepo(_conn);
				PelrivoHelper.LogInfo("# Preparing notification body #", null, "SendTaskOpenDetailsToSiteEHS");
				// Both the push title and the body take the module's custom name as {0}.
				title = string.Format(title, customName);
				formattedString = string.Format(formattedString, customName);
				notification.Description = formattedString;
				notification.LinkUrl = viewLink;

				var notificationProperties = new PushNotificationProperties
				{
					NotificationType = NotificationType.TASK_STATUS_UPDATE,
					OrganisationId = Convert.ToInt32(orgId),
					TaskId = taskId,
					TitleOverride = title,
				};

				foreach (var notificationTargetUserId in EHSUserIds)
				{
					foreach (var device in GetTargetedUserDevices(eventName, (int)orgId, notificationTargetUserId))
					{
						PelrivoHelper.LogInfo("# Checking for device existence #", null, "SendTaskOpenDetailsToSiteEHS");
						if (device != null)
						{

							PelrivoHelper.LogInfo("# User device exists #", null, "SendTaskOpenDetailsToSiteEHS");
							_objLogger.Debug($"Sending Site EHS Notification for Task Id:{objTasks.Id}");
							// If the organisation was not found, a null organisation name is
							// passed to the push helper.
							if (!AwsHelper.SendAppNotification(device, notification, organisation?.OrganisationName, connectionString, notificationProperties))
							{
								PelrivoHelper.LogInfo("# Push notification did not send #", null, "SendTaskOpenDetailsToSiteEHS");
							}
							else
							{
								PelrivoHelper.LogInfo("# Push notification sent #", null, "SendTaskOpenDetailsToSiteEHS");
							}
						}

						else
						{
							PelrivoHelper.LogInfo("# No device exists #", null, "SendTaskOpenDetailsToSiteEHS");
						}
					}
				}
			}
		}

		/// <summary>
		/// Parses approverIdsJson as a JSON array of ids, and a JSON null becomes an empty list.
		/// Each approver then gets an email and a WhatsApp message, and the filtered ids get push
		/// notifications. Convert.ToInt32 on workPermitId runs before any message is sent, so a
		/// non-numeric id throws before anything goes out.
		/// </summary>
		public void SendNotificationToApproversForWorkPermitStatusChange(string eventName, string approverIdsJson, string workPermitId, string newStatus, string changedByName, string organisationName, string siteName, string createdByUserName, string workPermitUid, long orgId)
		{
			_objLogger.Info("Executing email and WhatsApp notifications to WorkPermit approvers");
			var approverIds = JsonConvert.DeserializeObject<List<int?>>(approverIdsJson) ?? new List<int?>();
			var workPermitIdInt = Convert.ToInt32(workPermitId);
			var objAlratec = new TaltetorRepo(connectionString);
			var mimetoModuleId = objAlratec.GetMimetoModuleIdByModuleName("Work Permit");
			Dictionary<int, string> dicNotiTemplate = new Dictionary<int, string>();
			List<int> notificationIds = new List<int>();
			var userRepo = new UsersRepo(connectionString);
			// The filtered list is reused by the push loop at the end, which reads .Value from
			// each entry.
			approverIds = this.GetActiveUserIdsForOrganisation(approverIds, (int)orgId);
			var objApprovers = userRepo.GetUserDetailsByIds(approverIds);
			var organisationRepo = new OrganisationRepo(_conn);
			var organisation = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
			string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

			// This link format takes orgId as {0} and workPermitId as {1}, in the reverse order
			// from the other two methods.
			string viewLink = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

			foreach (var user in objApprovers)
			{
				// The name falls back from display name to first and last name, and then to
				// "User", so the email greeting is never empty.
				string displayName = "User";
				if (!string.IsNullOrWhiteSpace(user.DisplayName))
				{
					displayName = user.DisplayName;
				}
				else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
				{
					displayName = $"{user.FirstName} {user.LastName}".Trim();
				}

				var model = new { UserName = displayName, WorkPermitUid = workPermitUid, SiteName = siteName, OrganisationName = organisationName, NewStatus = newStatus, ChangedBy = changedByName, CreatedBy = createdByUserName, ViewLink = viewLink, EmailFooter = emailFooter };

				_objLogger.Info("Sending WorkPermit status change email to: " + user.Email);
				// The subject is taken from configuration as it is, with no placeholders filled,
				// unlike the other two methods.
				var responseEmail = EmailHelper.SendEmail(
					ConfigurationManager.AppSettings["WORK_PERMIT_STATUS_CHANGE_EMAIL_TEMPLATE"],
					ConfigurationManager.AppSettings["WORK_PERMIT_STATUS_CHANGE_EMAIL_SUBJECT"],
					model,
					user.Email,
					string.Empty,
					null,
					null,
					null,
					organisationEmailFromMappings.GetValueOrDefault((int)orgId)
				);

				if (responseEmail != null && responseEmail.isSent)
				{
					notificationIds.Add(user.Id.Value);
					if (!string.IsNullOrWhiteSpace(responseEmail.TemplateContent))
					{
						dicNotiTemplate[user.Id.Value] = responseEmail.TemplateContent;
					}
				}

				// For example, country code "+44" with WhatsApp number "7700" gives "447700"; the
				// mobile number is used only when the WhatsApp number is blank.
				string whatsappUserPhoneNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
					? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
					: (user.CountryCode + user.MobileNumber).Replace("+", "");

				// The WhatsApp model drops CreatedBy. The message is sent to every approver with
				// no blank-number check and no dependence on the email result.
				var modelW = new { UserName = displayName, WorkPermitUid = workPermitUid, SiteName = siteName, OrganisationName = organisationName, NewStatus = newStatus, ChangedBy = changedByName, ViewLink = viewLink, EmailFooter = emailFooter };
				_objLogger.Info("Sending WorkPermit status change WhatsApp message to: " + whatsappUserPhoneNumber);
				WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_work_permit_status_update_template_v2.ToString(), modelW, whatsappUserPhoneNumber);
			}

			if (notificationIds.Any())
			{
				// As in the task method, the first notified user id is recorded as the initiator.
				AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), workPermitIdInt, notificationIds, dicNotiTemplate, mimetoModuleId, UserModuleNotificationType.Email, notificationIds.FirstOrDefault(), connectionString, viewLink);
			}
			var notification = new NotificationDBO();
			string title = ConfigurationManager.AppSettings["WORK_PERMIT_STATUS_CHANGE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
			string formattedString = ConfigurationManager.AppSettings["WORK_PERMIT_STATUS_CHANGE_PUSH_NOTIFICATION_TEMPLATE_BODY"];
			var userDeviceRepo = new UserDeviceRepo(connectionString);
			PelrivoHelper.LogInfo("# Preparing notification body #", null, "SendNotificationToApproversForWorkPermitStatusChange");
			// The push body takes workPermitUid as {0} and newStatus as {1}; the title is passed
			// unformatted.
			formattedString = string.Format(formattedString, workPermitUid, newStatus);
			notification.Description = formattedString;
			notification.LinkUrl = viewLink;

			var notificationProperties = new PushNotificationProperties
			{
				NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE,
				OrganisationId = Convert.ToInt32(orgId),
				WorkPermitId = workPermitIdInt,
				SiteName = siteName,
				TitleOverride = title
			};

			foreach (var approverIdInt in approverIds)
			{
				foreach (var device in GetTargetedUserDevices(eventName, (int)orgId, approverIdInt.Value))
				{
					PelrivoHelper.LogInfo("# Checking for device existence #", null, "SendNotificationToApproversForWorkPermitStatusChange");
					if (device != null)
					{

						PelrivoHelper.LogInfo("# User device exists #", null, "SendNotificationToApproversForWorkPermitStatusChange");
						_objLogger.Debug("Sending Status Update Notification for Work Permit Id:" + workPermitIdInt);
						// Send push notifications for approval
						if (!AwsHelper.SendAppNotification(device, notification, organisationName, connectionString, notificationProperties))
						{
							PelrivoHelper.LogInfo("# Push notification did not send #", null, "SendNotificationToApproversForWorkPermitStatusChange");
						}
						else
						{
							PelrivoHelper.LogInfo("# Push notification sent #", null, "SendNotificationToApproversForWorkPermitStatusChange");
						}
					}
					else
					{
						PelrivoHelper.LogInfo("# No device exists #", null, "SendNotificationToApproversForWorkPermitStatusChange");
					}
				}
			}
		}
	}
}
