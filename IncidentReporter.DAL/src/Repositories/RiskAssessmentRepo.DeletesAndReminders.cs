/*
 * Reads and writes the risk-assessment rows behind the "HIRA" module: site mappings for an
 * assessment type, soft deletes of assessments and types with their checks, tasks and history, and
 * per-user reminders. Deletes never remove rows; they set a status column to
 * RecordStatus.Inactive, or FALSE for reminders, and the reads filter on the active status so the
 * rows drop out of later results. Each method opens the shared _conn through OpenConnection, runs
 * Dapper queries on it, and passes the flag it got back to CloseConnection in a finally block, so
 * the connection is handed back even when a query throws. Reminders are written by
 * InsertRiskAssessmentReminder and InsertRiskAssessmentReminderStatus, then read back either
 * grouped per assessment or by the minute their trigger date falls due.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
	public partial class RiskAssessmentRepo : BaseRepo
	{
		/// <summary>
		/// Returns the sites whose "HIRA" mapping for the given type is inactive, in the shape
		/// ReactivateRiskAssessmentSiteMappings takes as siteIds. The module id comes from a
		/// subquery with LIMIT 1. If no module has that name, the subquery yields NULL, the
		/// equality matches nothing, and the list comes back empty.
		/// </summary>
		public async Task<List<int>> GetInactiveSiteIdsByRiskAssessmentTypeId(int typeId)
		{
            var parameters = new
            {
                RiskAssessmentTypeId = typeId,
                Status = RecordStatus.Inactive,
                ModuleName = "HIRA"
            };
            bool isOpened = false;
			List<int> result;
			try
			{
				isOpened = OpenConnection();
                string text = @"
                SELECT 
                    site_id 
                FROM 
                    site_module_association 
                WHERE 
                    module_type_id = @RiskAssessmentTypeId 
                    AND module_id = (SELECT id FROM mimeto_modules 
                        WHERE name = @ModuleName LIMIT 1)
                    AND status = @Status;";
                result = (await _conn.QueryAsync<int>(text, parameters)).ToList<int>();
            }
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		public async Task<bool> ReactivateRiskAssessmentSiteMappings(int riskAssessmentTypeId, List<int> siteIds, int modifiedBy)
		{
			// A null or empty list counts as success without opening a connection, which also
			// avoids sending an empty IN list to the database.
			if (siteIds == null || !siteIds.Any<int>())
			{
				return true;
			}
			var parms = new
			{
				RiskAssessmentTypeId = riskAssessmentTypeId,
				SiteIds = siteIds,
				ModuleName = "HIRA",
                ActiveStatus = RecordStatus.Active,
                InactiveStatus = RecordStatus.Inactive,
                UpdatedOn = DateTime.UtcNow
			};
			bool isOpened = false;
			bool result;
			try
			{
				isOpened = OpenConnection();
				string query = @"
                UPDATE 
                    site_module_association 
                SET 
                    status = @ActiveStatus, 
                    updated_on = @UpdatedOn
                WHERE 
                    module_type_id = @RiskAssessmentTypeId 
                    AND module_id = (SELECT id FROM mimeto_modules WHERE name = @ModuleName LIMIT 1)
                    AND site_id IN @SiteIds 
                    AND status = @InactiveStatus;";
                // ExecuteAsync returns the affected row count, so two sites reactivated gives 2 >
                // 0, which is true.
                result = (await _conn.ExecuteAsync(query, parms)) > 0;
            }
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Soft-deletes one assessment and its history, checks and tasks by setting each row's
		/// status to inactive. Nothing is physically removed.
		/// </summary>
		public async Task SoftDeleteRiskAssessment(int orgId, int riskAssessmentId)
		{
			bool isOpened = false;
			try
			{
				// The organisation filter sits only on the assessment row itself; the dependent
				// tables are matched by assessment id alone.
				string query = @"UPDATE risk_assessments 
                                         SET status = @Status 
                                         WHERE organisation_id = @OrgId AND id = @RiskAssessmentId";
                string updateChecksQuery = @"UPDATE risk_assessment_checks 
                                         SET status = @Status 
                                         WHERE risk_assessment_id = @RiskAssessmentId";
                // History rows are shared by several entity kinds, so entity_type narrows the
                // match to assessment entries and keeps a type with the same numeric id from being
                // hit.
                string updateHistoryQuery = @"UPDATE risk_assessment_history 
                                     SET status = @Status 
                                     WHERE entity_type = @EntityType AND
                                           entity_id = @RiskAssessmentId";
                string updateTaskQuery = @"UPDATE risk_assessment_tasks 
                                     SET status = @Status 
                                     WHERE risk_assessment_id = @RiskAssessmentId";
                var parms = new
				{
					OrgId = orgId,
					RiskAssessmentId = riskAssessmentId,
					EntityType = RiskAssessmentCommentEntityType.RiskAssessment,
					Status = RecordStatus.Inactive
				};
				// The four statements run one after another with no transaction, so if one throws,
				// the ones before it stay applied.
				isOpened = OpenConnection();
				await _conn.ExecuteAsync(query, parms);
				await _conn.ExecuteAsync(updateHistoryQuery, parms);
				await _conn.ExecuteAsync(updateChecksQuery, parms);
				await _conn.ExecuteAsync(updateTaskQuery, parms);
			}
			finally
			{
				CloseConnection(isOpened);
			}
		}

		/// <summary>
		/// Soft-deletes an assessment type, its type-level history, and every "HIRA" site mapping
		/// for it, whatever the mapping's current status. Assessments of the type are not touched
		/// here; GetAllRiskAssessmentByRiskAssessmentTypeId and SoftDeleteRiskAssessmentsBulk cover
		/// those.
		/// </summary>
		public async Task SoftDeleteRiskAssessmentType(int orgId, int riskAssessmentTypeId)
		{
			bool isOpened = false;
			try
			{
				string updatequery = @"UPDATE risk_assessment_types 
                                 SET status = @Status
                                 WHERE organisation_id = @OrgId AND 
                                       id = @RiskAssessmentTypeId";
                string deletecomments = @"UPDATE risk_assessment_history 
                                   SET status = @Status 
                                   WHERE entity_type = @EntityType AND
                                         entity_id = @RiskAssessmentTypeId";
                // This statement has no status condition, so mappings that are already inactive
                // are rewritten too and get a fresh updated_on.
                string deleteModuleMapping = @"
                    UPDATE site_module_association 
                    SET status = @Status,
                            updated_on = @UpdatedOn
                    WHERE module_type_id = @RiskAssessmentTypeId
                        AND module_id = (SELECT id FROM mimeto_modules 
                        WHERE name = @ModuleName LIMIT 1)";
                var parms = new
				{
					OrgId = orgId,
					RiskAssessmentTypeId = riskAssessmentTypeId,
                    ModuleName = "HIRA",
					EntityType = RiskAssessmentCommentEntityType.RiskAssessmentType,
					UpdatedOn = DateTime.UtcNow,
					Status = RecordStatus.Inactive
				};
				isOpened = OpenConnection();
				await _conn.ExecuteAsync(updatequery, parms);
				await _conn.ExecuteAsync(deletecomments, parms);
				await _conn.ExecuteAsync(deleteModuleMapping, parms);
			}
			finally
			{
				CloseConnection(isOpened);
			}
		}

		/// <summary>
		/// Returns the ids of the organisation's active assessments of one type. The list can be
		/// passed straight to SoftDeleteRiskAssessmentsBulk.
		/// </summary>
		public async Task<List<int>> GetAllRiskAssessmentByRiskAssessmentTypeId(int orgId, int riskAssessmentTypeId)
		{
            var parameters = new
            {
                OrgId = orgId,
                RiskAssessmentTypeId = riskAssessmentTypeId,
                Status = RecordStatus.Active
            };
            bool isOpened = false;
			List<int> result;
			try
			{
				isOpened = OpenConnection();
				string text = @"SELECT id 
                         FROM risk_assessments 
                         WHERE organisation_id = @OrgId 
                         AND risk_assessment_type_id = @RiskAssessmentTypeId 
                         AND status = @Status";
                result = (await _conn.QueryAsync<int>(text, parameters)).ToList<int>();
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Bulk version of SoftDeleteRiskAssessment. It sends one UPDATE per table with a
		/// Dapper-expanded IN list, so the number of round trips stays at four however many ids are
		/// given.
		/// </summary>
		public async Task SoftDeleteRiskAssessmentsBulk(List<int> riskAssessmentIds, int orgId)
		{
			// A null or empty list returns before opening a connection, so an empty IN list never
			// reaches the database.
			if (riskAssessmentIds == null || riskAssessmentIds.Count == 0)
			{
				return;
			}
			bool isOpened = false;
			try
			{
				string query = @"UPDATE risk_assessments 
                                             SET status = @Status 
                                             WHERE organisation_id = @OrgId 
                                             AND id IN @RiskAssessmentIds";
                string updateChecksQuery = @"UPDATE risk_assessment_checks 
                                     SET status = @Status 
                                     WHERE risk_assessment_id IN @RiskAssessmentIds";
                string updateTaskQuery = @"UPDATE risk_assessment_tasks 
                                     SET status = @Status 
                                     WHERE risk_assessment_id IN @RiskAssessmentIds";
                string updateHistoryQuery = @"UPDATE risk_assessment_history 
                                      SET status = @Status
                                      WHERE entity_type = @EntityType AND
                                            entity_id IN @RiskAssessmentIds";
                var parms = new
				{
					OrgId = orgId,
					RiskAssessmentIds = riskAssessmentIds,
					EntityType = RiskAssessmentCommentEntityType.RiskAssessment,
					Status = RecordStatus.Inactive
				};
				
				isOpened = OpenConnection();
				await _conn.ExecuteAsync(query, parms);
				await _conn.ExecuteAsync(updateChecksQuery, parms);
				await _conn.ExecuteAsync(updateHistoryQuery, parms);
				await _conn.ExecuteAsync(updateTaskQuery, parms);
			}
			finally
			{
				CloseConnection(isOpened);
			}
		}

		/// <summary>
		/// Sets or clears the due date, since a null dueDate writes NULL, and stamps modified_on
		/// with the UTC time of the call. When a transaction is supplied, it is passed to Dapper so
		/// the update runs inside it. The result is the affected row count, which is 0 when the id
		/// does not exist.
		/// </summary>
		public async Task<int> UpdateRiskAssessmentDueDate(int riskAssessmentId, DateTime? dueDate, int modifiedBy, IDbTransaction transaction)
		{
            var parameters = new
            {
                RiskAssessmentId = riskAssessmentId,
                DueDate = dueDate,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = modifiedBy
            };
            bool isOpened = false;
			int result;
			try
			{
				isOpened = OpenConnection();
				string text = @"UPDATE risk_assessments 
                         SET due_date = @DueDate,
                             modified_on = @ModifiedOn,
                             modified_by = @ModifiedBy
                         WHERE id = @RiskAssessmentId";
                result = await _conn.ExecuteAsync(text, parameters, transaction);
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Inserts one reminder row and returns its new id. MySQL's LAST_INSERT_ID() runs in the
		/// same batch, and ExecuteScalarAsync reads it back.
		/// </summary>
		public async Task<int> InsertRiskAssessmentReminder(RiskAssessmentReminderDBO reminder, IDbTransaction transaction = null)
		{
			bool isOpened = false;
			int result;
			try
			{
				var parms = new
				{
					OrganisationId = reminder.OrganisationId,
					RiskAssessmentId = reminder.RiskAssessmentId,
					UserId = reminder.UserId.FirstOrDefault<int>(),
					Days = reminder.Days,
					Hours = reminder.Hours,
					Minutes = reminder.Minutes,
					Notification = reminder.Notification,
					Email = reminder.Email,
					Whatsapp = reminder.Whatsapp,
					ReminderTime = reminder.ReminderTime,
					RiskAssessmentUid = reminder.RiskAssessmentUid,
					CreatedBy = reminder.CreatedBy,
					CreatedOn = reminder.CreatedOn,
					Status = reminder.Status
				};
				isOpened = OpenConnection();
				const string query = @"
            INSERT INTO risk_assessment_reminders
            (organisation_id, risk_assessment_id, user_id, days, hours, minutes,
             notification, email, whatsapp, reminder_time, risk_assessment_uid,
             created_by, created_on, status)
            VALUES
            (@OrganisationId, @RiskAssessmentId, @UserId, @Days, @Hours, @Minutes,
             @Notification, @Email, @Whatsapp, @ReminderTime, @RiskAssessmentUid,
             @CreatedBy, @CreatedOn, @Status);
            SELECT LAST_INSERT_ID();";
				result = await _conn.ExecuteScalarAsync<int>(query, parms, transaction);
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Writes one status row for a reminder and user. GetHiraRemindersByCurrentTimestamp later
		/// selects rows by reminder_trigger_date and joins back to the reminder through
		/// reminder_id.
		/// </summary>
		public async Task InsertRiskAssessmentReminderStatus(RiskAssessmentReminderStatusDBO status)
		{
			var parms = new
			{
				OrganisationId = status.OrganisationId,
				ReminderId = status.ReminderId,
				RiskAssessmentId = status.RiskAssessmentId,
				UserId = status.UserId,
				ReminderStatus = status.ReminderStatus,
				TriggeredOn = status.TriggeredOn,
				ReminderTriggerDate = status.ReminderTriggerDate,
				CreatedOn = status.CreatedOn,
				ModifiedOn = status.ModifiedOn
			};
			await _conn.ExecuteAsync(@"INSERT INTO risk_assessment_reminder_status
                    (organisation_id, reminder_id, risk_assessment_id, user_id, reminder_status, triggered_on, reminder_trigger_date, created_on, modified_on)
                    VALUES
                    (@OrganisationId, @ReminderId, @RiskAssessmentId, @UserId, @ReminderStatus, @TriggeredOn, @ReminderTriggerDate, @CreatedOn, @ModifiedOn);", parms);
		}

		/// <summary>
		/// Despite the name, this soft-deletes every reminder of the assessment by setting status
		/// to FALSE. modified_on comes from the database server's NOW(), not from DateTime.UtcNow.
		/// The readers below filter on status = 1, so these rows stop appearing there. The result
		/// is the number of rows changed.
		/// </summary>
		public async Task<int> DeleteRiskAssessmentRemindersById(int riskAssessmentId)
		{
            var parameters = new
            {
                RiskAssessmentId = riskAssessmentId
            };
            bool isOpened = false;
			int result;
			try
			{
				isOpened = OpenConnection();
				string text = @"UPDATE risk_assessment_reminders 
                         SET status = FALSE, modified_on = NOW() 
                         WHERE risk_assessment_id = @RiskAssessmentId";
                result = await _conn.ExecuteAsync(text, parameters);
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Loads the assessment's active reminders, ordered by reminder_time, and folds them into
		/// one DTO per RiskAssessmentUid. An assessment with no active reminders yields an empty
		/// list.
		/// </summary>
		public List<RiskAssessmentReminderDTO> GetRiskAssessmentRemindersById(int riskAssessmentId)
		{
			bool isOpened = false;
			List<RiskAssessmentReminderDTO> result;
			try
			{
				isOpened = OpenConnection();
			
				List<RiskAssessmentReminderDBO> list = (
					from reminder in _conn.Query<RiskAssessmentReminderDBO>(@"SELECT 
                            rar.risk_assessment_uid AS RiskAssessmentUid,
                            rar.user_id AS UserIdRaw,
                            rar.days AS Days,
                            rar.hours AS Hours,
                            rar.minutes AS Minutes,
                            rar.notification AS Notification,
                            rar.email AS Email,
                            rar.whatsapp AS Whatsapp,
                            rar.reminder_time AS ReminderTime
                        FROM risk_assessment_reminders AS rar
                        WHERE rar.risk_assessment_id = @RiskAssessmentId AND rar.status = 1
                        ORDER BY rar.reminder_time ASC", new
					{
						RiskAssessmentId = riskAssessmentId
					})
					select reminder).ToList<RiskAssessmentReminderDBO>();
				list.ForEach(delegate (RiskAssessmentReminderDBO reminder)
				{
					reminder.RiskAssessmentUid = reminder.RiskAssessmentUid;
				});
				// Within a group, the users of all rows are merged and deduplicated in first-seen
				// order. For example, rows with users {3} and {5, 3} give [3, 5]. Every other
				// field comes from the group's first row, which is the one with the earliest
				// reminder_time because of the ORDER BY.
				result = (from item in list.GroupBy((RiskAssessmentReminderDBO item) => item.RiskAssessmentUid)
				select new RiskAssessmentReminderDTO
				{
					RiskAssessmentUid = item.Key,
                    UserId = item.SelectMany(g => g.UserId).Distinct().ToList(),
					Days = item.First<RiskAssessmentReminderDBO>().Days,
					Hours = item.First<RiskAssessmentReminderDBO>().Hours,
					Minutes = item.First<RiskAssessmentReminderDBO>().Minutes,
					Notification = item.First<RiskAssessmentReminderDBO>().Notification,
					Email = item.First<RiskAssessmentReminderDBO>().Email,
					Whatsapp = item.First<RiskAssessmentReminderDBO>().Whatsapp,
					ReminderTime = item.First<RiskAssessmentReminderDBO>().ReminderTime
				}).ToList<RiskAssessmentReminderDTO>();
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Lists the users linked to a site through incident_sites. GROUP BY user_id returns each
		/// user once, even when several rows link the same user.
		/// </summary>
		public List<int> GetUserIdsBySite(int siteId)
		{
			bool isOpened = false;
			List<int> result;
			try
			{
				isOpened = OpenConnection();
				string query = @"
            SELECT user_id
            FROM incident_sites
            WHERE incident_location_id = @SiteId
            GROUP BY user_id;";
				result = _conn.Query<int>(query, new
				{
					SiteId = siteId
				}).ToList<int>();
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Collects the status rows whose trigger date falls in the current UTC minute, joined with
		/// the reminder's channel flags, the recipient's contact details and the assessment's
		/// descriptive fields.
		/// </summary>
		public List<HiraReminderNotificationDBO> GetHiraRemindersByCurrentTimestamp()
		{
			bool isOpened = false;
			List<HiraReminderNotificationDBO> result;
			try
			{
				// The time is captured once, before the query runs, so the minute being matched
				// does not shift while the connection opens.
				DateTime utcNow = DateTime.UtcNow;
				isOpened = OpenConnection();
				// Inner joins drop a row whenever the recipient, the creator, or an active
				// assessment type is missing. Left joins keep the row with NULL site, department
				// or status names; a department only counts when it is active.
				string query = @"
            SELECT 
                rars.id,
                rars.organisation_id AS OrganisationId,
                rars.reminder_id AS ReminderId,
                rars.risk_assessment_id AS RiskAssessmentId,
                rars.user_id AS UserId,
                rars.reminder_status AS ReminderStatus,
                rars.reminder_trigger_date AS ReminderTriggerDate,
                rars.triggered_on AS TriggeredOn,
                rars.created_on AS CreatedOn,
                rars.modified_on AS ModifiedOn,
                rar.notification AS NotificationFlag,
                rar.email AS EmailFlag,
                rar.whatsapp AS WhatsAppFlag,
                u.display_name AS UserName,
                ra.uid AS Uid,
                u.email AS Email,
                u.whatsapp_number AS WhatsAppNumber,
                ra.due_date AS DueDate,
                ra.title AS Title,
                ra.site_id AS SiteId,
                d.name AS DepartmentName,
                ra.uid AS Uid,
                cu.display_name AS CreatedByName,
                ras.name AS StatusName,
                ra.created_on AS CreatedOn,
                rat.name AS TypeName,
                il.location_name AS SiteName
            FROM risk_assessment_reminder_status rars
            JOIN risk_assessment_reminders rar ON rars.reminder_id = rar.id
            JOIN users u ON rars.user_id = u.id
            JOIN risk_assessments ra ON rars.risk_assessment_id = ra.id
            LEFT JOIN incident_locations il ON ra.site_id = il.id
            LEFT JOIN departments d ON d.id = ra.department_id AND d.status = @Status
            LEFT JOIN risk_assessment_statuses ras ON ra.risk_assessment_status_id = ras.id
            JOIN users cu ON ra.created_by = cu.id
            JOIN risk_assessment_types rat ON ra.risk_assessment_type_id = rat.id AND rat.status = @Status
            WHERE rars.reminder_trigger_date LIKE CONCAT(DATE_FORMAT(@CurrentDateTime, '%Y-%m-%d %H:%i'), '%');";
				var parms = new
				{
					CurrentDateTime = utcNow,
					Status = RecordStatus.Active
				};
				result = _conn.Query<HiraReminderNotificationDBO>(query, parms).ToList<HiraReminderNotificationDBO>();
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Same grouping as GetRiskAssessmentRemindersById, but the uid comes from the joined
		/// risk_assessments row instead of the reminder's own column. Every row matched here
		/// belongs to one assessment id and so shares one ra.uid, which means the result has at
		/// most one DTO.
		/// </summary>
		public List<RiskAssessmentReminderDTO> GetRiskAssessmentRemindersByAssessmentId(int riskAssessmentId)
		{
			bool isOpened = false;
			List<RiskAssessmentReminderDTO> result;
			try
			{
				isOpened = OpenConnection();
				
				List<RiskAssessmentReminderDBO> list = (
					from item in _conn.Query<RiskAssessmentReminderDBO>(@"
            SELECT 
                ra.uid AS RiskAssessmentUid,
                rar.user_id AS UserIdRaw,
                rar.days AS Days,
                rar.hours AS Hours,
                rar.minutes AS Minutes,
                rar.notification AS Notification,
                rar.email AS Email,
                rar.whatsapp AS Whatsapp,
                rar.reminder_time AS ReminderTime
            FROM risk_assessment_reminders AS rar
            JOIN risk_assessments AS ra ON rar.risk_assessment_id = ra.id
            WHERE rar.risk_assessment_id = @AssessmentId AND rar.status = 1
            ORDER BY rar.reminder_time ASC", new
					{
						AssessmentId = riskAssessmentId
					})
					select item).ToList<RiskAssessmentReminderDBO>();
				
				list.ForEach(delegate (RiskAssessmentReminderDBO item)
				{
					item.RiskAssessmentUid = item.RiskAssessmentUid;
				});
				// Users are merged and deduplicated across rows, and the remaining fields are
				// taken from the earliest reminder by reminder_time.
				result = (from reminderGroup in list.GroupBy((RiskAssessmentReminderDBO item) => item.RiskAssessmentUid)
				select new RiskAssessmentReminderDTO
				{
					RiskAssessmentUid = reminderGroup.Key,
                    UserId = reminderGroup.SelectMany(g => g.UserId).Distinct().ToList(),
					Days = reminderGroup.First<RiskAssessmentReminderDBO>().Days,
					Hours = reminderGroup.First<RiskAssessmentReminderDBO>().Hours,
					Minutes = reminderGroup.First<RiskAssessmentReminderDBO>().Minutes,
					Notification = reminderGroup.First<RiskAssessmentReminderDBO>().Notification,
					Email = reminderGroup.First<RiskAssessmentReminderDBO>().Email,
					Whatsapp = reminderGroup.First<RiskAssessmentReminderDBO>().Whatsapp,
					ReminderTime = reminderGroup.First<RiskAssessmentReminderDBO>().ReminderTime
				}).ToList<RiskAssessmentReminderDTO>();
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}

		/// <summary>
		/// Builds a comma-separated list of the organisation's site names, sorted by name. For
		/// example, "North" and "East" become "East, North". Both is_active and status must equal
		/// the active value. When no site matches, string.Join returns an empty string.
		/// </summary>
		public string GetSiteNames(int organisationId, List<int> siteIds)
		{
			bool isOpened = false;
			string result;
			try
			{
				var parms = new
				{
					SiteIds = siteIds,
					OrganisationId = organisationId,
					Status = RecordStatus.Active
				};
				isOpened = OpenConnection();
				const string query = @"SELECT location_name 
                         FROM incident_locations 
                         WHERE id IN @SiteIds
                             AND organisation_id = @OrganisationId
                             AND is_active = @Status
                             AND status = @Status
                         ORDER BY location_name";
				IEnumerable<string> names = _conn.Query<string>(query, parms);
				result = string.Join(", ", names);
			}
			finally
			{
				CloseConnection(isOpened);
			}
			return result;
		}
	}
}
