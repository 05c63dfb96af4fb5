/*
 * Determines, for one organisation, which MOC records are waiting on each configured user's
 * approval for the weekly reminder. The async entry point loads the organisation's MOCs for the
 * current UTC date, gathers distinct users from all configurations without any module filter, and
 * fetches approvers for all MOCs in one call. It then asks GetAllMocPendingWithList for each user,
 * sharing the same MOC and approver lists. Only users with at least one pending MOC get a report
 * entry. An exception is logged and the entries collected so far are returned.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class WeeklyReportForMocModule : PelrivoHelper
    {
        private readonly string _connectionString;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        public WeeklyReportForMocModule(string connectionString = null)
        {
            _connectionString = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        public async Task<Dictionary<int, List<WeeklyReminderReportMocDTO>>> ExecuteWeeklyReportForMocModuleAsync(int orgId, List<ReportConfigurationDBO> configuration)
        {
            var report = new Dictionary<int, List<WeeklyReminderReportMocDTO>>();

			// A null or empty configuration returns an empty report before any database call.
			if (configuration == null || configuration.Count == 0)
			{
				LogInfo($"Weekly MOC report skipped: configuration is null or empty for OrgId {orgId}");
				return report;
			}

			try
			{
				LogInfo("Starting Weekly MOC report generation for OrgId {orgId}", orgId);

				var mocRepo = new MocRepo(_connectionString);
				DateTime currentDate = DateTime.UtcNow;

				// Fetch all MOCs once
				List<CreateMocResponseDTO> mocList = mocRepo.GetAllMocs(orgId, currentDate);
				LogInfo($"Fetched {mocList?.Count ?? 0} MOC records for OrgId {orgId}");

				if (mocList == null || mocList.Count == 0)
				{
					LogInfo($"No MOC records found for OrgId {orgId}");
					return report;
				}

				// The ids of all loaded MOCs feed a single approver query instead of one query per
				// MOC.
				var mocIds = mocList.Select(moc => moc.Id).ToList();
				LogInfo($"Total MOC Ids to process: {mocIds.Count}");

				// Collect unique users across all configurations
				var usersList = configuration
					.Where(c => c.UsersByMimetoRoleId != null)
					.SelectMany(c => c.UsersByMimetoRoleId.Values.SelectMany(u => u))
					.Where(u => u.Id.HasValue)
					.GroupBy(u => u.Id.Value)
					.Select(g => g.First())
					.ToList();

				LogInfo($"Total distinct users to check: {usersList.Count}");

				if (usersList.Count == 0)
				{
					_logger.Warn("No users found in configuration for OrgId {orgId}", orgId);
					return report;
				}

				// Fetch approvers once for all MOCs
				var allApprovers = await mocRepo.GetApproversByMocIds(mocIds, orgId);
				LogInfo($"Fetched {allApprovers.Count} approver records for OrgId {orgId}");

				// Iterate through users and collect pending MOCs
				foreach (var user in usersList)
				{
					if (user.Id.HasValue)
					{
						var pendingMocs = GetAllMocPendingWithList(mocList, allApprovers, user);
						if (pendingMocs.Count > 0)
						{
							// Plain assignment is enough because users are already distinct; users
							// with nothing pending are left out of the report.
							report[user.Id.Value] = pendingMocs;
							LogInfo($"UserId {user.Id.Value} has {pendingMocs.Count} pending MOCs");
						}
					}
				}

				LogInfo($"Weekly MOC report generation completed for OrgId {orgId}. Users with pending MOCs: {report.Count}");
			}
			catch (Exception ex)
			{
				// The catch also covers the awaited approver fetch, so a failure there yields an
				// empty or partial report instead of a thrown exception.
				_exceptionLogger.Error(ex, "Unhandled error while generating weekly MOC report for OrgId {orgId}", orgId);
				LogError(ex);
			}

			return report;
		}
        

        /// <summary>
        /// Returns the MOCs whose current approval step is waiting on the given user, built from
        /// lists loaded earlier so no query runs here. LevelOne acts as a parallel stage that must
        /// finish before LevelTwo, and LevelTwo runs in Sequence order. For example, with no open
        /// LevelOne approvals and LevelTwo rows of sequence 1 approved, 2 and 3 unapproved, only
        /// the sequence 2 user is pending. Null or empty MOCs, or a user without an id, give an
        /// empty list.
        /// </summary>
        public List<WeeklyReminderReportMocDTO> GetAllMocPendingWithList(List<CreateMocResponseDTO> mocList, List<MocApproverDBO> allApprovers, UserDBO user)
        {
            var pendingMocs = new List<WeeklyReminderReportMocDTO>();

            if (mocList == null || mocList.Count == 0 || user == null || user.Id == null)
            {
                LogInfo("Skipping user {userId}: invalid input or no MOCs", user?.Id);
                return pendingMocs;
            }

            int userId = user.Id.Value;

            foreach (var moc in mocList)
            {
                // The full approver list is scanned for every MOC, so the work grows with MOCs
                // times approvers for each user.
                var mocApprovers = allApprovers
                    .Where(a => a.MocId == moc.Id)
                    .ToList();

                bool isUserPending = false;

                // Find pending level 0 approvers
                var level0Pending = mocApprovers
                    .Where(a => a.ApproverLevel == ApproverLevel.LevelOne && a.Status == RecordStatus.Active && !a.IsApproved)
                    .ToList();

                // While any active LevelOne approval is outstanding, every such approver counts as
                // pending, and LevelTwo approvers are not considered at all.
                if (level0Pending.Any())
                {
                    // If user is among pending Level 0 approvers
                    isUserPending = level0Pending.Any(a => a.UserId == userId);
                }
                else
                {
                    // Find first level 1 approver by sequence
                    var firstLevel1Approver = mocApprovers
                        .Where(a => a.ApproverLevel == ApproverLevel.LevelTwo && a.Status == RecordStatus.Active && !a.IsApproved)
                        .OrderBy(a => a.Sequence)
                        .FirstOrDefault();

                    // When no active, unapproved approver remains at either level, the MOC is
                    // pending with nobody.
                    if (firstLevel1Approver != null && firstLevel1Approver.UserId == userId)
                    {
                        isUserPending = true;
                    }
                }
                
                if (isUserPending)
                {
                    // The reminder row copies display fields from the loaded MOC; nothing from the
                    // approver record is included.
                    pendingMocs.Add(new WeeklyReminderReportMocDTO
                    {
                        MocId = moc.Id,
                        MocUid = moc.Uid,
                        OrganisationId = moc.OrganisationId,
                        SiteId = moc.SiteId,
                        SiteName = moc.SiteName,
                        StatusId = moc.MocStatusId,
                        StatusName = moc.MocStatusName,
                        CreatedByName = moc.InitiatedByName,
                        CreatedOn = moc.CreatedOn,
                        CategoryId = moc.CategoryId,
                        CategoyName = moc.CategoryName,
                    });
                }
            }

            return pendingMocs;
        }
    }
    }
