// Ignore Spelling: Ptw

using Amazon.Runtime;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NsqSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
	public sealed partial class PtwBLL : BaseBLL
	{
		/// <summary>
		/// Applies a validation-status change to one permit to work, then sends a notification
		/// about it. The request is checked in a fixed order: organisation, a status given as enum
		/// or id, the stored permit, geofence coordinates and a rejection reason; each failure
		/// returns the Fail response with a message. The permit row is updated first, and only when
		/// that succeeds are the history entry, the validation row and any location activity
		/// written and the response marked Success. The permit as stored before the update gives
		/// the old status and signers that choose who is notified. A queue event goes out only for
		/// four statuses and only for online permits; any exception gives an Error response.
		/// </summary>
		public async Task<BaseResponse> UpdatePtwValidationStatus(int orgId, int ptwId, PermitToWorkDBO permitToWork)
		{
			// Starts as Fail so that every early return below reports failure without setting
			// Status again; only the Success assignment near the end changes it.
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			try
			{
				OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
				if (organisation == null)
				{
					response.Message = "No Organisation found for given orgId";
					response.HttpStatusCode = 404;
					return response;
				}
				// The status may arrive either as the enum or as a numeric id; at least one is
				// needed, and this guarantee is what later makes PermitToWorkStatus.Value safe to
				// read.
				if (permitToWork.PermitToWorkStatus == null && permitToWork.PtwStatusId == null)
				{
					response.Message = "Permit to work status is required.";
					response.HttpStatusCode = 404;
					return response;
				}
				// When an id is sent it wins over any enum value in the body. For example, an id
				// of a defined member replaces whatever PermitToWorkStatus was posted, and an
				// undefined number is refused before anything is read from the database.
				if (permitToWork.PtwStatusId != null)
				{
					if (!Enum.IsDefined(typeof(WorkPermitStatus), permitToWork.PtwStatusId.GetValueOrDefault()))
					{
						response.Message = "Permit to work status id is invalid.";
						response.HttpStatusCode = 404;
						return response;
					}
					permitToWork.PermitToWorkStatus = (WorkPermitStatus)(int)permitToWork.PtwStatusId;
				}
				// The organisation's preferences JSON supplies custom status names, geofenced
				// sites, role display names and communication settings; every later use goes
				// through ?. so an absent preferences object just disables those features.
				PtwPreferences ptwPreferences = Newtonsoft.Json.JsonConvert.DeserializeObject<PtwPreferences>(organisation.PtwPreferencesJson);
				List<PtwCustomStatus> customPtwStatusNames = ptwPreferences?.PtwStatusNames;
				// The time zone is only used after the writes, to turn the UTC modification time
				// into the organisation's local time for notifications.
				var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
				// This is the permit as stored before the update, and it is kept unchanged: its
				// status is the old status, its version the base of the new one, and its signer
				// fields choose the notification recipients.
				var workPermit = _repo.GetWorkPermitDetailsByPermitId(ptwId, orgId);
				if (workPermit == null)
				{
					response.Message = "Permit to work not found for the given permit to work id";
					response.HttpStatusCode = 404;
					return response;
				}
				// Sites listed in the geofence preference need both coordinates with the request;
				// other sites accept the change without them.
				if (ptwPreferences?.PTWGeofenceEnabledSites?.Contains(workPermit.SiteId.Value) ?? false)
				{
					if (permitToWork.Latitude == null || permitToWork.Longitude == null)
					{
						response.Message = "Latitude and Longitude are required for this geofenced site.";
						return response;
					}
				}
				if (customPtwStatusNames != null && customPtwStatusNames.Any())
				{
					// The custom entry is matched on the resolved status, and its past-tense name
					// becomes the label used in the history comment below.
					var customStatus = customPtwStatusNames.FirstOrDefault(x => x.ActualStatusId == permitToWork.PermitToWorkStatus);
					if (customStatus != null)
					{
						permitToWork.PtwStatusCustomName = customStatus.PastTenseName;
					}
				}
				// Read before any write, so the RequestedBy, IssuedBy and ApprovedBy values used
				// for recipients further down are the ones from before this update.
				var ptwValidation = _repo.GetPtwValidationByPtwId(ptwId);
				permitToWork.ModifiedBy = _currentUserDetails.CurentUserId;
				permitToWork.ModifiedOn = DateTime.UtcNow;
				// Ids from the route replace whatever the body carried, so the update cannot be
				// aimed at another permit or organisation.
				permitToWork.Id = ptwId;
				permitToWork.OrganisationId = orgId;
				// A rejection needs a non-blank reason and clears every issue, review and approval
				// signature with its timestamp before the row is written.
				if (permitToWork.PermitToWorkStatus == WorkPermitStatus.REJECTED)
				{
					if (string.IsNullOrWhiteSpace(permitToWork.RejectionReason))
					{
						response.Message = "Rejection Reason is required for Rejecting permit to work";
						return response;
					}
					
					permitToWork.IssuedBy = null;
					permitToWork.ReviewedBy = null;
					permitToWork.IssuedOn = null;
					permitToWork.ReviewedOn = null;
					permitToWork.ApprovedBy = null;
					permitToWork.ApprovedOn = null;
				}
				if (permitToWork.PtwStatusId != null)
				{
					permitToWork.PermitToWorkStatus = (WorkPermitStatus)(int)permitToWork.PtwStatusId;
				}
				// Nothing has been written before this call; when it reports no rows changed, the
				// method returns at once and no history, validation or activity row is created.
				int isUpdated = _repo.UpdatePtwUsingValidationStatus(permitToWork);
				if (isUpdated == 0)
				{
					return CreatePtwVersionConflictResponse();
				}
				// The response reports the stored version plus one, e.g. a stored version 4 is
				// returned as 5.
				permitToWork.PtwVersion = workPermit.PtwVersion + 1;
				PermitToWorkHistoryDBO permitToWorkHistory = new PermitToWorkHistoryDBO();
				permitToWorkHistory.EntityId = ptwId;
				permitToWorkHistory.EntityType = PtwEntityType.Permit_To_Work;
				permitToWorkHistory.CreatedBy = _currentUserDetails.CurentUserId;
				permitToWorkHistory.ModifiedBy = permitToWorkHistory.CreatedBy;
				permitToWorkHistory.CommentedBy = permitToWorkHistory.CreatedBy;
				// The label is the custom name when one was found; otherwise the enum name with
				// underscores turned into spaces, e.g. WAITING_FOR_APPROVER_VERIFICATION gives
				// "WAITING FOR APPROVER VERIFICATION"; an undefined numeric value gives "Unknown
				// Status".
				var ptwStatusForHistory = string.IsNullOrWhiteSpace(permitToWork.PtwStatusCustomName) ?
					!Enum.IsDefined(typeof(WorkPermitStatus), permitToWork.PermitToWorkStatus.Value) ? "Unknown Status" : permitToWork.PermitToWorkStatus.Value.ToString().Replace("_", " ") : permitToWork.PtwStatusCustomName;
				// Despite its name, this holds the label of the new status just computed.
				string oldStatus = ptwStatusForHistory;
				string newStatus = string.Empty;
				string userRole = string.Empty;
				string userDisplayName = string.Empty;
				var userRepo = new UsersRepo(_conn);

				if (permitToWork.PermitToWorkStatus != null)
				{
					// The "status has changed" line is written only when the new status differs
					// from the stored one; resending the same status leaves it out.
					if (permitToWork.PermitToWorkStatus != workPermit.PermitToWorkStatus)
					{
						newStatus = $"The status has changed to {oldStatus}.";
					}
					// For any status other than LIVE the comment may name the assignee. The
					// approver takes precedence: when both assignees are sent, the issuer is
					// cleared, so the validation row stores only one of them.
					if (permitToWork.PermitToWorkStatus != WorkPermitStatus.LIVE)
					{
						// If the permit has not been Restarted then display the assigned user or unassigned user comments
						userRole = string.Empty;
						userDisplayName = string.Empty;

						if (permitToWork.ApproverAssignedTo != null)
						{
							permitToWork.IssuerAssignedTo = null;
							userRole = ptwPreferences?.PtwRoleNames?.FirstOrDefault(r => r.RoleId == (int)PtwAssignedUserType.Approver)?.DisplayName ?? string.Empty;
							userDisplayName = userRepo.GetUserDisplayName(permitToWork.ApproverAssignedTo.Value);

						}
						else if (permitToWork.IssuerAssignedTo != null)
						{
							permitToWork.ApproverAssignedTo = null;
							userRole = ptwPreferences?.PtwRoleNames?.FirstOrDefault(r => r.RoleId == (int)PtwAssignedUserType.Issuer)?.DisplayName ?? string.Empty;
							userDisplayName = userRepo.GetUserDisplayName(permitToWork.IssuerAssignedTo.Value);
						}

						// The assignment line is added only when the organisation has a display
						// name for that role and a user name was found; otherwise the comment
						// carries no assignee.
						if (!string.IsNullOrEmpty(userRole) && !string.IsNullOrEmpty(userDisplayName))
						{
							newStatus += $"\nAssigned {userRole}: {userDisplayName}";
						}
					}
					// After the earlier rejection check the reason is always present here, so a
					// rejected permit's history always ends with its reason.
					if (permitToWork.PermitToWorkStatus == WorkPermitStatus.REJECTED && !string.IsNullOrWhiteSpace(permitToWork.RejectionReason))
					{
						newStatus += $"\nRejection Reason: {permitToWork.RejectionReason}";
					}
					// The comment can be an empty string, e.g. when the status is unchanged and
					// nobody is assigned.
					permitToWorkHistory.Comments = newStatus;
				}
				permitToWorkHistory.PtwStatus = permitToWork.PermitToWorkStatus;
				permitToWorkHistory.Id = _repo.CreateWorkPermitHistory(permitToWorkHistory);
				PtwValidationDBO ptwValidationDBO = new PtwValidationDBO()
				{
					ValidationStatus = permitToWork.PermitToWorkStatus,
					PtwId = ptwId,
					RejectionReason = permitToWork.RejectionReason,
					UpdatedBy = permitToWork.ModifiedBy,
					UpdatedOn = permitToWork.ModifiedOn,
					IssuerAssignedTo = permitToWork.IssuerAssignedTo,
					ApproverAssignedTo = permitToWork.ApproverAssignedTo,
				};
				// The stored status from before the update is passed along with the new validation
				// values.
				ptwValidationDBO.Id = _repo.UpdatePtwValidationStatus(ptwValidationDBO, workPermit.PermitToWorkStatus.Value);
				// Location activity is recorded only when both coordinates are present, and never
				// for a rejection. It is linked to the validation row read before the update, the newest
				// one, which the update changes; none is linked when the permit has no validation row.
				if (permitToWork.Latitude != null && permitToWork.Longitude != null && permitToWork.PermitToWorkStatus != WorkPermitStatus.REJECTED)
				{
					PtwActivityStatusDBO ptwActivityStatus = new PtwActivityStatusDBO()
					{
						PtwId = ptwId,
						PtwValidationId = ptwValidation?.Id,
						PtwActivityStatus = permitToWork.PermitToWorkStatus.ToString(),
						Latitude = permitToWork.Latitude,
						Longitude = permitToWork.Longitude,
						CreatedOn = DateTime.UtcNow,
						CreatedBy = _currentUserDetails.CurentUserId,
					};
					ptwActivityStatus.Id = _repo.CreatePtwActivityStatus(ptwActivityStatus);
				}
				// The anonymous object holds the same permitToWork instance, so later changes to
				// it, such as the local-time conversion below, are what the caller finally
				// receives.
				response.Data = new
				{
					permitToWork,
					permitToWorkHistory,
					ptwValidationDBO,
					ptwVersion = permitToWork.PtwVersion
				};
				// Success is set before any notification work; an exception after this point still
				// switches the response to Error, although every write has already been made.
				response.Status = ResponseStatus.Success;
				
				var jobTypesNames = _repo.GetJobTypeNamesByPtwId(ptwId);
				// Job type names are joined into one string, e.g. "Hot work" and "Electrical"
				// become "Hot work, Electrical".
				var jobTypeString = string.Join(", ", jobTypesNames);
				PtwPreferences ptwPref = Newtonsoft.Json.JsonConvert.DeserializeObject<PtwPreferences>(organisation.PtwPreferencesJson);
				// Only the preferred communication settings are taken from this second read of the
				// preferences JSON.
				PreferredCommunication preferredCommunication = ptwPref?.PreferredCommunication;
				UserDBO receiverUser = new UsersRepo(_conn).GetUserById(permitToWork.ModifiedBy.Value);
				// The name of the user making the change falls back from the display name to first
				// and last name, then to "A User"; with only a first name set, the result keeps a
				// trailing space.
				string statusChangedByEmailIdDisplayName = !string.IsNullOrWhiteSpace(receiverUser.DisplayName)
				? receiverUser.DisplayName
				: (!string.IsNullOrWhiteSpace(receiverUser.FirstName) || !string.IsNullOrWhiteSpace(receiverUser.LastName)) ? $"{receiverUser.FirstName} {receiverUser.LastName}" : "A User";
				DateTime utcNow = DateTime.UtcNow;

				// ModifiedOn was stored in UTC; from here on it is local to the organisation's
				// time zone, both in the event text and in the returned permit.
				permitToWork.ModifiedOn = TimeConverter.LocalTime(permitToWork.ModifiedOn.Value, timeZone);
				string ModifiedOn = permitToWork.ModifiedOn?.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]);
				// A start date still in the future is shown as stored; a past start date, or a
				// missing one, because comparing with null is false, is shown as today's UTC date
				// at midnight.
				string StartDate = workPermit.PermitToWorkStartDate >= utcNow ?
				   workPermit.PermitToWorkStartDate?.ToString(ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]) :
				   new DateTime(utcNow.Year, utcNow.Month, utcNow.Day).ToString(ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]);

				var siteName = new IncidentsRepo(_conn).GetSiteNameBySiteId(workPermit.SiteId.Value);

				// Both tuples are filled by reference by GetUserExistsInSiteAndCompany when no one
				// is assigned. In the code below, Item1 holds issuer candidates and Item2 approver
				// candidates; the Exact lists are preferred when they are not empty.
				Tuple<List<int>, List<int>, List<int>> Issuers = new Tuple<List<int>, List<int>, List<int>>(new List<int>(), new List<int>(), new List<int>());
				Tuple<List<int>, List<int>, List<int>> ExactIssuers = new Tuple<List<int>, List<int>, List<int>>(new List<int>(), new List<int>(), new List<int>());
				// Notification for Permit is being Issued
				if (permitToWork.PermitToWorkStatus == WorkPermitStatus.WAITING_FOR_ISSUER_VERIFICATION)
				{
					var UserIdsToNotify = new List<int>();
					var PreviousStateUserIds = new List<int>();
					string nextStatus = string.Empty;

					// Recipients are the assigned issuer, else the assigned approver, else the
					// candidate pool; the branch chosen also sets the next status named in the
					// event.
					if (permitToWork.IssuerAssignedTo != null)
					{
						UserIdsToNotify.Add(permitToWork.IssuerAssignedTo.Value);
						nextStatus = WorkPermitStatus.WAITING_FOR_APPROVER_VERIFICATION.ToString();
					}
					else if (permitToWork.ApproverAssignedTo != null)
					{
						UserIdsToNotify.Add(permitToWork.ApproverAssignedTo.Value);
						nextStatus = WorkPermitStatus.LIVE.ToString();
					}
					else
					{
						_repo.GetUserExistsInSiteAndCompany(workPermit.SiteId.Value, workPermit.CompanyId.Value, orgId, ref Issuers, ref ExactIssuers);
						if (Issuers.Item1.Count() > 0)
						{
							UserIdsToNotify.AddRange(ExactIssuers.Item1.Count() > 0 ? ExactIssuers.Item1 : Issuers.Item1);
							nextStatus = WorkPermitStatus.WAITING_FOR_APPROVER_VERIFICATION.ToString();
						}
						else if (Issuers.Item2.Count() > 0)
						{
							UserIdsToNotify.AddRange(ExactIssuers.Item2.Count() > 0 ? ExactIssuers.Item2 : Issuers.Item2);
							nextStatus = WorkPermitStatus.LIVE.ToString();
						}
					}
					// The earlier issuer is told again, while reviewer, approver and requester go
					// only into the previous-state list.
					if (workPermit.IssuedBy != null)
					{
						UserIdsToNotify.Add(workPermit.IssuedBy.Value);
					}
					if (workPermit.ReviewedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.ReviewedBy.Value);
					}
					if (workPermit.ApprovedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.ApprovedBy.Value);
					}

					if (workPermit.RequestedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.RequestedBy.Value);
					}
					string strUserIdsToReceiveAllPtwNotifications = string.Empty;
					// Users who receive every permit notification travel as a separate JSON
					// string, left empty when there are none.
					List<int> UserIdsToReceiveAllPtwNotifications = new UsersRepo(_conn).GetUsersForPTWNotifications(orgId);
					if (UserIdsToReceiveAllPtwNotifications != null && UserIdsToReceiveAllPtwNotifications.Any())
					{
						strUserIdsToReceiveAllPtwNotifications = Newtonsoft.Json.JsonConvert.SerializeObject(UserIdsToReceiveAllPtwNotifications);
					}

					// Only the direct recipients are narrowed to users linked to the permit's
					// site; the previous-state list is sent unfiltered.
					if (UserIdsToNotify != null && UserIdsToNotify.Any())
						UserIdsToNotify = _repo.GetUsersRelatedToSiteId(workPermit.SiteId.Value, UserIdsToNotify).Select(siteUser => siteUser.UserId.Value).ToList();

					// For a permit not marked online, the recipient lists are built but no event
					// is queued.
					if (workPermit.IsOnline == 1)
					{
						var pushNotifications = new Event(Events.NOTIFICATION_TO_ALL_EXCEPT_REQUESTER.ToString());
						pushNotifications.Add("PtwId", ptwId);
						pushNotifications.Add("PermitToWorkUID", workPermit.PermitToWorkUId);
						pushNotifications.Add("StringUserIds", Newtonsoft.Json.JsonConvert.SerializeObject(UserIdsToNotify));
						pushNotifications.Add("StringPrevStateUserIds", Newtonsoft.Json.JsonConvert.SerializeObject(PreviousStateUserIds));
						pushNotifications.Add("StringReceiveAllPtwUserIds", strUserIdsToReceiveAllPtwNotifications);
						pushNotifications.Add("StatusChangeByUserDisplayName", statusChangedByEmailIdDisplayName);
						pushNotifications.Add("StartDate", StartDate);
						pushNotifications.Add("RequestedOnTime", ModifiedOn);
						pushNotifications.Add("JobType", jobTypeString);
						pushNotifications.Add("SiteName", siteName);
						pushNotifications.Add("OrganisationId", orgId);
						pushNotifications.Add("WorkLocation", !string.IsNullOrWhiteSpace(workPermit.WorkLocation) ? workPermit.WorkLocation : string.Empty);
						pushNotifications.Add("ModeOfNotifications", preferredCommunication != null ? Newtonsoft.Json.JsonConvert.SerializeObject(preferredCommunication) : string.Empty);
						pushNotifications.Add("AssignedUserDisplayName", !string.IsNullOrWhiteSpace(userDisplayName) ? userDisplayName : string.Empty);
						pushNotifications.Add("NextStatus", nextStatus);
						pushNotifications.Add("CustomStatusNames", Newtonsoft.Json.JsonConvert.SerializeObject(customPtwStatusNames));

						LogInfo("Pushing Permit to Work to NSQ ");
						LogInfo("NotificationObject: {@Object}", pushNotifications);
						// The event is published to the topic named in app settings; sending is
						// left to whatever consumes that topic.
						NsqHelper.AddToNSQ(pushNotifications, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
					}
				}
				if (permitToWork.PermitToWorkStatus == WorkPermitStatus.WAITING_FOR_APPROVER_VERIFICATION)
				{
					var UserIdsToNotify = new List<int>();
					var PreviousStateUserIds = new List<int>();
					string nextStatus = string.Empty;
					// An assigned approver is notified directly; otherwise the approver candidate
					// pool is used, and with no candidates the event is sent with no direct
					// recipients and the next status "Start work".
					if (permitToWork.ApproverAssignedTo != null)
					{
						UserIdsToNotify.Add(permitToWork.ApproverAssignedTo.Value);
						nextStatus = WorkPermitStatus.LIVE.ToString();
					}
					else
					{
						_repo.GetUserExistsInSiteAndCompany(workPermit.SiteId.Value, workPermit.CompanyId.Value, orgId, ref Issuers, ref ExactIssuers);
						if (Issuers.Item2.Count() > 0)
						{
							UserIdsToNotify.AddRange(ExactIssuers.Item2.Count() > 0 ? ExactIssuers.Item2 : Issuers.Item2);
							nextStatus = WorkPermitStatus.LIVE.ToString();
						}
						else
						{
							nextStatus = "Start work";
						}
					}

					if (workPermit.IssuedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.IssuedBy.Value);
					}
					// Unlike the issuer-verification block, here the earlier approver is a direct
					// recipient and the earlier issuer moves to the previous-state list.
					if (workPermit.ApprovedBy != null)
					{
						UserIdsToNotify.Add(workPermit.ApprovedBy.Value);
					}

					if (workPermit.ReviewedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.ReviewedBy.Value);
					}
					if (workPermit.RequestedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.RequestedBy.Value);
					}
					// These values come from the validation row read before the update.
					if (ptwValidation.RequestedBy != null)
					{
						PreviousStateUserIds.Add(ptwValidation.RequestedBy.Value);
					}
					if (ptwValidation.ApprovedBy != null)
					{
						PreviousStateUserIds.Add(ptwValidation.ApprovedBy.Value);
					}
					string strUserIdsToReceiveAllPtwNotifications = string.Empty;
					List<int> UserIdsToReceiveAllPtwNotifications = new UsersRepo(_conn).GetUsersForPTWNotifications(orgId);
					if (UserIdsToReceiveAllPtwNotifications != null && UserIdsToReceiveAllPtwNotifications.Any())
					{
						strUserIdsToReceiveAllPtwNotifications = Newtonsoft.Json.JsonConvert.SerializeObject(UserIdsToReceiveAllPtwNotifications);
					}

					if (UserIdsToNotify != null && UserIdsToNotify.Any())
						UserIdsToNotify = _repo.GetUsersRelatedToSiteId(workPermit.SiteId.Value, UserIdsToNotify).Select(siteUser => siteUser.UserId.Value).ToList();

					if (workPermit.IsOnline == 1)
					{
						var pushNotifications = new Event(Events.NOTIFICATION_FOR_VALIDATION_ISSUED.ToString());
						pushNotifications.Add("PtwId", ptwId);
						pushNotifications.Add("PermitToWorkUID", workPermit.PermitToWorkUId);
						pushNotifications.Add("StringUserIds", Newtonsoft.Json.JsonConvert.SerializeObject(UserIdsToNotify));
						pushNotifications.Add("StringPrevStateUserIds", Newtonsoft.Json.JsonConvert.SerializeObject(PreviousStateUserIds));
						pushNotifications.Add("StringReceiveAllPtwUserIds", strUserIdsToReceiveAllPtwNotifications);
						pushNotifications.Add("StatusChangeByUserDisplayName", statusChangedByEmailIdDisplayName);
						pushNotifications.Add("StartDate", StartDate);
						pushNotifications.Add("StatusChangedTime", ModifiedOn);
						pushNotifications.Add("JobType", jobTypeString);
						pushNotifications.Add("OrganisationId", orgId);
						pushNotifications.Add("SiteName", siteName);
						pushNotifications.Add("WorkLocation", !string.IsNullOrWhiteSpace(workPermit.WorkLocation) ? workPermit.WorkLocation : string.Empty);
						pushNotifications.Add("ModeOfNotifications", preferredCommunication != null ? Newtonsoft.Json.JsonConvert.SerializeObject(preferredCommunication) : string.Empty);
						pushNotifications.Add("AssignedUserDisplayName", !string.IsNullOrWhiteSpace(userDisplayName) ? userDisplayName : string.Empty);
						pushNotifications.Add("NextStatus", nextStatus);
						pushNotifications.Add("CustomStatusNames", Newtonsoft.Json.JsonConvert.SerializeObject(customPtwStatusNames));

						LogInfo("Pushing Permit to Work to NSQ ");
						LogInfo("NotificationObject: {@Object}", pushNotifications);
						NsqHelper.AddToNSQ(pushNotifications, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
					}
				}
				// Going live notifies the reviewer and the requesters; the issuers and the
				// approver are listed only as previous-state users.
				if (permitToWork.PermitToWorkStatus == WorkPermitStatus.LIVE)
				{
					var UserIdsToNotify = new List<int>();
					var PreviousStateUserIds = new List<int>();
					if (workPermit.IssuedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.IssuedBy.Value);
					}
					if (workPermit.ApprovedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.ApprovedBy.Value);
					}

					if (workPermit.ReviewedBy != null)
					{
						UserIdsToNotify.Add(workPermit.ReviewedBy.Value);
					}
					if (workPermit.RequestedBy != null)
					{
						UserIdsToNotify.Add(workPermit.RequestedBy.Value);
					}
					if (ptwValidation.RequestedBy != null)
					{
						UserIdsToNotify.Add(ptwValidation.RequestedBy.Value);
					}
					if (ptwValidation.IssuedBy != null)
					{
						PreviousStateUserIds.Add(ptwValidation.IssuedBy.Value);
					}

					var UserIdsToReceiveAllPtwNotifications = new UsersRepo(_conn).GetUsersForPTWNotifications(orgId);
					if (UserIdsToReceiveAllPtwNotifications != null && UserIdsToReceiveAllPtwNotifications.Any())
					{
						// Here the receive-all users are merged into the direct list and
						// duplicates removed, e.g. 7, 9 plus 9, 12 gives 7, 9 and 12, so this
						// event carries no separate receive-all key.
						UserIdsToNotify.AddRange(UserIdsToReceiveAllPtwNotifications);
						UserIdsToNotify = new HashSet<int>(UserIdsToNotify).ToList();
					}
					if (UserIdsToNotify != null && UserIdsToNotify.Any())
						UserIdsToNotify = _repo.GetUsersRelatedToSiteId(workPermit.SiteId.Value, UserIdsToNotify).Select(siteUser => siteUser.UserId.Value).ToList();

					if (workPermit.IsOnline == 1)
					{
						var pushNotifications = new Event(Events.NOTIFICATION_FOR_APPROVING_VALIDATION_PTW_TO_ALL_EXCEPT_APPROVER.ToString());
						pushNotifications.Add("PtwId", ptwId);
						pushNotifications.Add("PermitToWorkUID", workPermit.PermitToWorkUId);
						pushNotifications.Add("StringUserIds", Newtonsoft.Json.JsonConvert.SerializeObject(UserIdsToNotify));
						pushNotifications.Add("StringPrevStateUserIds", Newtonsoft.Json.JsonConvert.SerializeObject(PreviousStateUserIds));
						pushNotifications.Add("StatusChangeByUserDisplayName", statusChangedByEmailIdDisplayName);
						pushNotifications.Add("StartDate", StartDate);
						pushNotifications.Add("StatusChangedTime", ModifiedOn);
						pushNotifications.Add("JobType", jobTypeString);
						pushNotifications.Add("SiteName", siteName);
						pushNotifications.Add("OrganisationId", orgId);
						pushNotifications.Add("ModeOfNotifications", preferredCommunication != null ? Newtonsoft.Json.JsonConvert.SerializeObject(preferredCommunication) : string.Empty);
						pushNotifications.Add("WorkLocation", !string.IsNullOrWhiteSpace(workPermit.WorkLocation) ? workPermit.WorkLocation : string.Empty);
						pushNotifications.Add("CustomStatusNames", Newtonsoft.Json.JsonConvert.SerializeObject(customPtwStatusNames));

						LogInfo("Pushing Permit to Work to NSQ ");
						LogInfo("NotificationObject: {@Object}", pushNotifications);
						NsqHelper.AddToNSQ(pushNotifications, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
					}
				}
				// A rejection notifies the requesters directly, lists every earlier signer as
				// previous state, and adds the rejection reason to the event.
				if (permitToWork.PermitToWorkStatus == WorkPermitStatus.REJECTED)
				{
					var UserIdsToNotify = new List<int>();
					var PreviousStateUserIds = new List<int>();
					if (workPermit.IssuedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.IssuedBy.Value);
					}
					if (workPermit.ApprovedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.ApprovedBy.Value);
					}

					if (workPermit.ReviewedBy != null)
					{
						PreviousStateUserIds.Add(workPermit.ReviewedBy.Value);
					}
					if (workPermit.RequestedBy != null)
					{
						UserIdsToNotify.Add(workPermit.RequestedBy.Value);
					}
					if (ptwValidation.RequestedBy != null)
					{
						UserIdsToNotify.Add(ptwValidation.RequestedBy.Value);
					}
					// notification for the person who issued the ptw
					if (ptwValidation.IssuedBy != null)
					{
						PreviousStateUserIds.Add(ptwValidation.IssuedBy.Value);
					}
					if (ptwValidation.ApprovedBy != null)
					{
						PreviousStateUserIds.Add(ptwValidation.ApprovedBy.Value);
					}
					// Notification for users if the ptw status changed to rejected

					string strUserIdsToReceiveAllPtwNotifications = string.Empty;
					var UserIdsToReceiveAllPtwNotifications = new UsersRepo(_conn).GetUsersForPTWNotifications(orgId);
					if (UserIdsToReceiveAllPtwNotifications != null && UserIdsToReceiveAllPtwNotifications.Any())
					{
						strUserIdsToReceiveAllPtwNotifications = Newtonsoft.Json.JsonConvert.SerializeObject(UserIdsToReceiveAllPtwNotifications);
					}
					if (UserIdsToNotify != null && UserIdsToNotify.Any())
						UserIdsToNotify = _repo.GetUsersRelatedToSiteId(workPermit.SiteId.Value, UserIdsToNotify).Select(siteUser => siteUser.UserId.Value).ToList();

					if (workPermit.IsOnline == 1)
					{
						var pushNotifications = new Event(Events.NOTIFICATION_FOR_REJECTING_VALIDATION_PTW_TO_ALL_EXCEPT_APPROVER.ToString());
						pushNotifications.Add("PtwId", ptwId);
						pushNotifications.Add("PermitToWorkUID", workPermit.PermitToWorkUId);
						pushNotifications.Add("StringUserIds", Newtonsoft.Json.JsonConvert.SerializeObject(UserIdsToNotify));
						pushNotifications.Add("StringPrevStateUserIds", Newtonsoft.Json.JsonConvert.SerializeObject(PreviousStateUserIds));
						pushNotifications.Add("StringReceiveAllPtwUserIds", strUserIdsToReceiveAllPtwNotifications);
						pushNotifications.Add("StatusChangeByUserDisplayName", statusChangedByEmailIdDisplayName);
						pushNotifications.Add("StartDate", StartDate);
						pushNotifications.Add("StatusChangedTime", ModifiedOn);
						pushNotifications.Add("JobType", jobTypeString);
						pushNotifications.Add("SiteName", siteName);
						// The reason is always set here, because a rejection without one was
						// refused before any write.
						pushNotifications.Add("RejectionReason", permitToWork.RejectionReason);
						pushNotifications.Add("OrganisationId", orgId);
						pushNotifications.Add("ModeOfNotifications", preferredCommunication != null ? Newtonsoft.Json.JsonConvert.SerializeObject(preferredCommunication) : string.Empty);
						pushNotifications.Add("WorkLocation", !string.IsNullOrWhiteSpace(workPermit.WorkLocation) ? workPermit.WorkLocation : string.Empty);
						pushNotifications.Add("CustomStatusNames", Newtonsoft.Json.JsonConvert.SerializeObject(customPtwStatusNames));

						LogInfo("Pushing Permit to Work to NSQ ");
						LogInfo("NotificationObject: {@Object}", pushNotifications);
						NsqHelper.AddToNSQ(pushNotifications, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
					}
				}
			}
			catch (Exception ex)
			{
				// Every exception, whether from validation, the writes or notification building,
				// ends here with a generic message, and the details go only to the log.
				response.Status = ResponseStatus.Error;
				response.Message = "An unexpected error occurred.";
				LogError(ex);
			}
			// This single return serves both the Success path and the Error path from the catch.
			return response;
		}
	}
}
