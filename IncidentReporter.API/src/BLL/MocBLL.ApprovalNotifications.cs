/*
 * Builds export tables of MOC records and sends MOC workflow notifications. Two converters turn
 * CreateMocResponseDTO lists into DataTables: one fills every column, the other only the columns
 * named in a MocExportFilter. Each notification method loads the MOC and organisation through
 * repositories, fills a DAL.Models.Event with named fields, logs it, and passes it to
 * NsqHelper.AddToNSQ with the topic name read from NOTIFICATIONS_TOPIC_NAME.
 * ProcessMocNextApproversAsync moves approval forward: it records the current user's approval,
 * notifies the creator, invites the next sequence of level-two approvers and returns the resulting
 * status. GetMocPendingWithList reports who the MOC is waiting on, checking level-one approvers
 * before level-two.
 */
using IncidentReporter.API.Controllers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.Http.Results;

namespace IncidentReporter.API.BLL
{
    public partial class MocBLL : BaseBLL
    {
        /// <summary>
        /// Produces one row per MOC with all eleven columns in a fixed order; an empty list yields
        /// a table with headers and no rows. Columns are added without a type, so DataTable stores
        /// every value as a string.
        /// </summary>
        private DataTable ConvertMocsToDataTable(List<CreateMocResponseDTO> mocs)
        {
            DataTable dt = new DataTable();
            // The format is read once per call and used for every Created On cell; if the setting
            // is absent, DateTime.ToString(null) falls back to the general date-time format.
            string exportDateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            // Define columns
            dt.Columns.Add("MOC UID");
            dt.Columns.Add("Site");
            dt.Columns.Add("MOC Type name");
            dt.Columns.Add("Department");
            dt.Columns.Add("Initiated By");
            dt.Columns.Add("Pending With");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Status");
            dt.Columns.Add("Location/Line");
            dt.Columns.Add("Approvers");
            dt.Columns.Add("MoC short description");
            // Add rows
            foreach (var moc in mocs)
            {
                DataRow row = dt.NewRow();
                row["MOC UID"] = moc.Uid;
                row["Site"] = moc.SiteName;
                row["MOC Type name"] = moc.CategoryName;
                row["Department"] = moc.DepartmentName;
                row["Initiated By"] = moc.InitiatedByName;
                row["Pending With"] = moc.PendingWith;
                row["Created On"] = moc.CreatedOn.ToString(exportDateFormat);
                row["Status"] = moc.MocStatusPastTenseName;
                row["Location/Line"] = moc.Location;
                // A null approver list becomes an empty cell rather than reaching string.Join; two
                // names give "first, second".
                row["Approvers"] = moc.ApproverNamesList != null ? string.Join(", ", moc.ApproverNamesList) : string.Empty; 
                row["MoC short description"] = moc.Description;

                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// Same mapping as ConvertMocsToDataTable, but each column exists only when
        /// exportFilter.Column.Contains finds its key. Keys differ from headers: Uid becomes MOC
        /// UID, TypeOfMOC becomes MOC Type name, InitiatedBy becomes Initiated By and
        /// ShortDescription becomes MoC short description. Column order stays fixed whatever order
        /// the filter gives the keys in.
        /// </summary>
        private DataTable ConvertMocsToDataTableWithCustomColumns(List<CreateMocResponseDTO> mocs, MocExportFilter exportFilter)
        {
            DataTable dt = new DataTable();
            string exportDateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"]; 
            if (exportFilter.Column.Contains("Uid"))
            {
                dt.Columns.Add("MOC UID");
            }
            if (exportFilter.Column.Contains("Site"))
            {
                dt.Columns.Add("Site");
            }
            if (exportFilter.Column.Contains("TypeOfMOC"))
            {
                dt.Columns.Add("MOC Type name");
            }
            if (exportFilter.Column.Contains("Department"))
                {
                    dt.Columns.Add("Department");
                }

                if (exportFilter.Column.Contains("InitiatedBy"))
                {
                    dt.Columns.Add("Initiated By");
                }
                if (exportFilter.Column.Contains("PendingWith"))
                {
                    dt.Columns.Add("Pending With");
                }
                if (exportFilter.Column.Contains("CreatedOn"))
                {
                    dt.Columns.Add("Created On");
                }
                if (exportFilter.Column.Contains("Status"))
                {
                    dt.Columns.Add("Status");
                }
                if (exportFilter.Column.Contains("Location/Line"))
                {
                    dt.Columns.Add("Location/Line");
                }
                if (exportFilter.Column.Contains("Approvers"))
                {
                    dt.Columns.Add("Approvers");
                }
                if (exportFilter.Column.Contains("ShortDescription"))
                {
                    dt.Columns.Add("MoC short description");
                }
            // Add rows
            foreach (var moc in mocs)
            {
                DataRow row = dt.NewRow();
                // Each cell write repeats its column's test because setting a DataRow value by a
                // column name the table lacks throws; every key tested here must match the key
                // tested when the columns were added above.
                if (exportFilter.Column.Contains("Uid"))
                {
                    row["MOC UID"] = moc.Uid;
                }
                if (exportFilter.Column.Contains("Site"))
                {
                    row["Site"] = moc.SiteName;
                }
                if (exportFilter.Column.Contains("TypeOfMOC"))
                {
                    row["MOC Type name"] = moc.CategoryName;
                }
                if (exportFilter.Column.Contains("Department"))
                {
                    row["Department"] = moc.DepartmentName;
                }

                if (exportFilter.Column.Contains("InitiatedBy"))
                {
                    row["Initiated By"] = moc.InitiatedByName;
                }
                if (exportFilter.Column.Contains("PendingWith"))
                {
                    row["Pending With"] = moc.PendingWith;
                }
                if (exportFilter.Column.Contains("CreatedOn"))
                {
                    row["Created On"] = moc.CreatedOn.ToString(exportDateFormat);
                }
                if (exportFilter.Column.Contains("Status"))
                {
                    row["Status"] = moc.MocStatusPastTenseName;
                }
                if (exportFilter.Column.Contains("Location/Line"))
                {
                    row["Location/Line"] = moc.Location;
                }
                if (exportFilter.Column.Contains("Approvers"))
                {
                    row["Approvers"] = moc.ApproverNamesList != null ? string.Join(", ", moc.ApproverNamesList) : string.Empty;
                }
                if (exportFilter.Column.Contains("ShortDescription"))
                {
                    row["MoC short description"] = moc.Description;
                }

                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// Tells the MOC's creator that an approver asked for clarification. The event is addressed
        /// through UserId, set to the MOC's CreatedBy, and names the approver by display name.
        /// RequestedOn is the MOC's creation time converted to the organisation's time zone.
        /// </summary>
        private async Task SendNotificationToMOCCreatorForClarification(int mocId, int orgId, int approverId, string clarification)
        {
            var orgRepo = new OrganisationRepo(_conn);            

            var currentOrganisationDetails = await orgRepo.GetOrgById(orgId);

            var mocDetails = await _repo.GetMocRequestById(orgId, mocId);

            string approverName = new UsersRepo(_conn).GetUserDisplayName(approverId);

            int currentUserId = _currentUserDetails.CurentUserId;

            string currentUserName = new UsersRepo(_conn).GetUserNameById(currentUserId);

            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var notificationObject = new DAL.Models.Event("MOC_CREATOR_CLARIFICATION_NOTIFICATION");
            notificationObject.Add("UserId", mocDetails.CreatedBy.ToString());
            notificationObject.Add("MocId", mocDetails.Id.ToString());
            notificationObject.Add("MocUid", mocDetails.Uid.ToString());
            notificationObject.Add("SiteName", mocDetails.SiteName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("ApproverName", approverName);
            notificationObject.Add("Clarification", clarification);
            notificationObject.Add("RequestedOn", DateConversionHelper.ConvertDateTimeToLocalString(mocDetails.CreatedOn, timeZone));
            notificationObject.Add("OrgId", orgId);

            LogInfo("NotificationObject: {@Object}", notificationObject, nameof(this.SendNotificationToMOCCreatorForClarification));

            NsqHelper.AddToNSQ(notificationObject,
                      ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
        }

        /// <summary>
        /// Counterpart of the creator clarification notice, sent when the question is answered.
        /// UserId is the approver who asked, and CreatorName comes from the MOC's InitiatedByName.
        /// answeredOn is taken from the MOC's ModifiedOn rather than from a passed-in time,
        /// converted to the organisation's time zone.
        /// </summary>
        private async Task SendNotificationToMOCApproverForClarificationAnswer(int mocId, int orgId, int approverId, string clarification, string answer)
        {
            var orgRepo = new OrganisationRepo(_conn);

            var currentOrganisationDetails = await orgRepo.GetOrgById(orgId);

            var mocDetails = await _repo.GetMocRequestById(orgId, mocId);

            string approverName = new UsersRepo(_conn).GetUserDisplayName(approverId);

            int currentUserId = _currentUserDetails.CurentUserId;

            string currentUserName = new UsersRepo(_conn).GetUserNameById(currentUserId);

            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var notificationObject = new DAL.Models.Event("MOC_APPROVER_CLARIFICATION_ANSWER_NOTIFICATION");
            notificationObject.Add("UserId", approverId.ToString());
            notificationObject.Add("MocId", mocDetails.Id.ToString());
            notificationObject.Add("MocUid", mocDetails.Uid.ToString());
            notificationObject.Add("SiteName", mocDetails.SiteName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("CreatorName", mocDetails.InitiatedByName.ToString());
            notificationObject.Add("Clarification", clarification);
            notificationObject.Add("Answer", answer);
            notificationObject.Add("answeredOn", DateConversionHelper.ConvertDateTimeToLocalString(mocDetails.ModifiedOn, timeZone));
            notificationObject.Add("OrgId", orgId);

            LogInfo("NotificationObject: {@Object}", notificationObject, nameof(this.SendNotificationToMOCApproverForClarificationAnswer));

            NsqHelper.AddToNSQ(notificationObject,
                      ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
        }

        /// <summary>
        /// Returns true as soon as any section's SectionType equals "signature" ignoring case, so
        /// "Signature" or "SIGNATURE" also match; a null config, null Sections or an empty list
        /// returns false.
        /// </summary>
        public bool IsSignatureSectionPresent(DAL.Models.MocChecksRequestDTO config)
        {
            if (config == null || config.Sections == null || config.Sections.Count == 0)
            {
                return false;
            }

            foreach (var section in config.Sections)
            {
                if (string.Equals(section.SectionType, "signature", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends one event for all invited users. The id list is serialised to a JSON array string,
        /// so ids 4 and 9 become the single UserIds field "[4,9]".
        /// SendNotificationToNextL2Approvers calls this only with de-duplicated ids and never with
        /// an empty list.
        /// </summary>
        public async Task SendMocApprovalInvitationNotificationAsync(List<int> userIds, int mocId, int orgId)
        {
            var notifiedUserIdsJson = JsonConvert.SerializeObject(userIds);
            var mocDetails = await _repo.GetMocRequestById(orgId, mocId).ConfigureAwait(false);
            var currentOrganisationDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);

            var notificationObject = new IncidentReporter.DAL.Models.Event(Models.Events.MOC_APPROVAL_INVITATION_NOTIFICATION.ToString());
            notificationObject.Add("UserIds", notifiedUserIdsJson);
            notificationObject.Add("MocId", mocDetails.Id.ToString());
            notificationObject.Add("MocUid", mocDetails.Uid);
            notificationObject.Add("SiteName", mocDetails.SiteName);
            notificationObject.Add("InitiatorName", mocDetails.InitiatedByName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("OrgId", orgId);

            LogInfo("Pushing MOC Approval Invitation Notification Event to NSQ", null, nameof(SendMocApprovalInvitationNotificationAsync));

            LogInfo("NotificationObject: {@Object}", notificationObject, nameof(SendMocApprovalInvitationNotificationAsync));

            NsqHelper.AddToNSQ(notificationObject,
                      ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
        }

        /// <summary>
        /// Informs the MOC's initiator, addressed through CreatorId from InitiatedBy, that an
        /// approver signed off. approvedOn is converted to the organisation's time zone;
        /// ProcessMocNextApproversAsync passes DateTime.UtcNow.
        /// </summary>
        public async Task SendMocApprovedInformToCreatorNotificationAsync(int approverId, int mocId, int orgId, DateTime approvedOn)
        {
            var mocDetails = await _repo.GetMocRequestById(orgId, mocId).ConfigureAwait(false);
            var currentOrganisationDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);
            var approverName = new UsersRepo(_conn).GetUserDisplayName(approverId);
            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var notificationObject = new IncidentReporter.DAL.Models.Event(Models.Events.MOC_APPROVED_INFORM_TO_CREATOR_NOTIFICATION.ToString());
            notificationObject.Add("CreatorId", mocDetails.InitiatedBy.ToString());
            notificationObject.Add("ApproverName", approverName);
            notificationObject.Add("MocId", mocDetails.Id.ToString());
            notificationObject.Add("MocUid", mocDetails.Uid.ToString());
            notificationObject.Add("SiteName", mocDetails.SiteName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("ApprovedOn", DateConversionHelper.ConvertDateTimeToLocalString(approvedOn, timeZone));
            notificationObject.Add("OrgId", orgId);

            LogInfo("Pushing MOC Approved Inform to Creator Notification Event to NSQ", null, nameof(SendMocApprovedInformToCreatorNotificationAsync));

            LogInfo("NotificationObject: {@Object}", notificationObject, nameof(SendMocApprovedInformToCreatorNotificationAsync));

            NsqHelper.AddToNSQ(notificationObject,
                      ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
        }

        /// <summary>
        /// Records the current user's approval at the given sequence and advances the chain.
        /// Returns the ReadyForReview status when every level-two approver is approved and Pending
        /// otherwise; with no level-two approvers both counts are zero, so ReadyForReview is
        /// returned.
        /// </summary>
        public async Task<MocStatusDBO> ProcessMocNextApproversAsync(int orgId, int mocId, int sequence)
        {
            int currentUserId = _currentUserDetails.CurentUserId;

            // The lookup is keyed on the current user as well as the sequence. When it finds
            // nothing, no approval is written and no creator notice is sent, but the next sequence
            // is still invited below.
            var approver = _repo.GetApproverByUserIdSequenceMocId(currentUserId, mocId, orgId, sequence);
            if (approver != null)
            {
                _repo.MarkApproverAsApproved(approver.Id, mocId, orgId, currentUserId);
                await SendMocApprovedInformToCreatorNotificationAsync(currentUserId, mocId, orgId, DateTime.UtcNow)
                    .ConfigureAwait(false);
            }

            // Sequences are taken as consecutive steps: approving at sequence 2 invites the
            // level-two approvers whose Sequence is 3, and nothing is sent if there are none.
            int nextSequence = sequence + 1;
            await SendNotificationToNextL2Approvers(mocId, orgId, nextSequence)
                .ConfigureAwait(false);

            // Read after MarkApproverAsApproved, so the approval just recorded can count toward
            // the tally that decides the returned status.
            var allL1Approvers = _repo.GetApproversByLevelAndMocId(mocId, orgId, ApproverLevel.LevelTwo);
            int totalL1Count = allL1Approvers.Count;
            int approvedL1Count = allL1Approvers.Count(a => a.IsApproved);

            return totalL1Count == approvedL1Count
                ? _repo.GetMocStatusByOrgIdAndPosition(orgId, (int)MocStatusPosition.ReadyForReview)
                : _repo.GetMocStatusByOrgIdAndPosition(orgId, (int)MocStatusPosition.Pending);
        }

        /// <summary>
        /// Invites only level-two approvers at exactly this sequence who are tied to a user;
        /// entries whose UserId is zero or less, such as role-only entries, get no invitation here.
        /// </summary>
        public async Task SendNotificationToNextL2Approvers(int mocId, int orgId, int sequence)
        {
            var nextApprovers = _repo.GetApproversByMocId(mocId, orgId)
                .Where(a => a.ApproverLevel == ApproverLevel.LevelTwo && a.Sequence == sequence)
                .ToList();

            var userIds = nextApprovers.Where(a => a.UserId > 0).Select(a => a.UserId).ToList();

            // Duplicates collapse, so ids 7, 7 and 12 become 7 and 12, and each user gets one
            // invitation.
            var notifiedUserIds = userIds.Distinct().ToList();

            // Send notification only if there are users to notify
            if (notifiedUserIds.Count > 0)
            {
                await SendMocApprovalInvitationNotificationAsync(notifiedUserIds, mocId, orgId);
            }
        }

        /// <summary>
        /// Returns a comma-separated list of the names the MOC is waiting on. All active,
        /// unapproved level-one approvers are listed together. Only when none remain does it name a
        /// single level-two approver: the first active, unapproved one by Sequence. It returns an
        /// empty string when nothing is pending.
        /// </summary>
        public string GetMocPendingWithList(int mocId, int orgId)
        {
            var approvers = _repo.GetApproversByMocId(mocId, orgId);
            var pendingNames = new List<string>();

            // Check if there are undeleted, pending L0 approvers.
            var activePendingL0ApproversList = approvers
                .Where(x => x.ApproverLevel == ApproverLevel.LevelOne && x.Status == RecordStatus.Active && !x.IsApproved)
                .ToList();

            if (activePendingL0ApproversList.Any())
            {
                foreach (var activePendingL0Approver in activePendingL0ApproversList)
                {
                    // Entries with a positive UserId show the user's display name; all other
                    // entries show the name of the role given by MimetoRoleId.
                    if (activePendingL0Approver.UserId > 0)
                    {
                        var userDetails = new UsersRepo(_conn).GetUserDisplayName(activePendingL0Approver.UserId);
                        pendingNames.Add(userDetails);
                    }
                    else
                    {
                        var roleDetails = new TaltetorRepo(_conn).GetMimetoRoleNameById(activePendingL0Approver.MimetoRoleId.Value);
                        pendingNames.Add(roleDetails);
                    }
                }
                // Returning here means level-two approvers are never listed while any level-one
                // approval is still open.
                return string.Join(", ", pendingNames);
            }

            // If no valid L0 approvers, check for pending L1 approvers
            var pendingL1Approver = approvers
                .Where(x => x.ApproverLevel == ApproverLevel.LevelTwo && x.Status == RecordStatus.Active)
                .OrderBy(x => x.Sequence)
                .ToList()
                .FirstOrDefault(x => !x.IsApproved);

            // Ordering by Sequence before FirstOrDefault picks the earliest unapproved step. For
            // example, with sequence 1 approved and sequences 2 and 3 pending, only the sequence 2
            // approver is named.
            if (pendingL1Approver != null)
            {
                if (pendingL1Approver.UserId > 0)
                {
                    var userDetails = new UsersRepo(_conn).GetUserDisplayName(pendingL1Approver.UserId);
                    pendingNames.Add(userDetails);
                }
                else if (pendingL1Approver.MimetoRoleId != null)
                {
                    if(pendingL1Approver.MimetoRoleId.HasValue)
                    {
                        var roleDetails = new TaltetorRepo(_conn).GetMimetoRoleNameById(pendingL1Approver.MimetoRoleId.Value);
                        pendingNames.Add(roleDetails);
                    }
                }
            }

            // A level-two entry with neither a positive UserId nor a role adds no name, so the
            // result is an empty string.
            return string.Join(", ", pendingNames);
        }
    }
}
