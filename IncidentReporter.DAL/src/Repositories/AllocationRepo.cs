using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models.DTOs.AuditV2;

namespace IncidentReporter.DAL.Repositories
{
	// Data access for audit manual allocation: users, sites, skills, calendar config and existing bookings.
	public class AllocationRepo : BaseRepo
	{
		public AllocationRepo(MySqlConnection conn) : base(conn) { }
		public AllocationRepo(string connectionString) : base(connectionString) { }

		// Active org users, filtered by name/email, assigned site, and MIMETO role / department membership
		public async Task<List<AllocationUserRow>> GetCandidateUsersAsync(int orgId, int? siteId, string searchText, List<int> roleIds = null, List<int> departmentIds = null)
        {
			// When the pattern is null, the @Search IS NULL branch lets every user through, so no
			// text filter applies.
			string search = SkillsRepo.LikePattern(searchText);
			// A null or empty list leaves the role filter off through FilterRoles = 0, rather than
			// matching nobody. Distinct keeps repeated ids from adding extra IN parameters.
			List<int> roles = (roleIds ?? new List<int>()).Distinct().ToList();
			List<int> departments = (departmentIds ?? new List<int>()).Distinct().ToList();

			// Status 1 is required on the user, the organisation link and its is_active flag
			// together. A user who is active globally but inactive in this organisation is
			// therefore excluded.
			IEnumerable<AllocationUserRow> rows = await ExecuteQueryAsync(conn => conn.QueryAsync<AllocationUserRow>(@"
                SELECT u.id AS UserId, u.display_name AS DisplayName, u.email AS Email
                FROM users u
                WHERE u.status = @Status
                  AND EXISTS (SELECT 1
                              FROM user_organisation uo
                              WHERE uo.user_id = u.id
                                AND uo.organisation_id = @OrgId
                                AND uo.status = @Status
                                AND uo.is_active = @Status)
                  AND (@Search IS NULL
                       OR u.display_name LIKE @Search
                       OR u.email LIKE @Search)
                  AND (@SiteId IS NULL
                       OR EXISTS (SELECT 1
                                  FROM incident_sites iis
                                  WHERE iis.user_id = u.id
                                    AND iis.incident_location_id = @SiteId))
                  AND (@FilterRoles = 0
                       OR EXISTS (SELECT 1
                                  FROM user_mimeto_role uar
                                  WHERE uar.user_id = u.id
                                    AND uar.org_id = @OrgId
                                    AND uar.mimeto_role_id IN @RoleIds))
                  AND (@FilterDepartments = 0
                       OR EXISTS (SELECT 1
                                  FROM user_departments ud
                                  WHERE ud.user_id = u.id
                                    AND ud.organisation_id = @OrgId
                                    AND ud.status = @Status
                                    AND ud.department_id IN @DepartmentIds))
                ORDER BY u.display_name, u.id;",
				new
				{
					OrgId = orgId,
					Status = 1,
					Search = search,
					SiteId = siteId,
					FilterRoles = roles.Count > 0 ? 1 : 0,
					RoleIds = roles,
					FilterDepartments = departments.Count > 0 ? 1 : 0,
					DepartmentIds = departments
				})).ConfigureAwait(false);

			// Rows are ordered by display name and then id, so users with the same name keep a
			// stable order between calls.
			return rows.ToList();
		}

		// Display names for a specific set of users (used to name non-candidate users loaded from module associations)
		public async Task<Dictionary<int, string>> GetOrganisationUserNamesAsync(int orgId, IEnumerable<int> userIds)
        {
			// A user only gets a name here while still active in this organisation. Ids that fail
			// that test are absent from the dictionary, so callers must not assume every requested
			// id is a key.
			IEnumerable<AllocationUserRow> rows = await ExecuteQueryAsync(conn => conn.QueryAsync<AllocationUserRow>(@"
                SELECT u.id AS UserId, u.display_name AS DisplayName
                FROM users u
                WHERE u.id IN @UserIds
                  AND u.status = @Status
                  AND EXISTS (SELECT 1
                              FROM user_organisation uo
                              WHERE uo.user_id = u.id
                                AND uo.organisation_id = @OrgId
                                AND uo.status = @Status
                                AND uo.is_active = @Status);",
				new
				{
					OrgId = orgId,
					Status = 1,
					UserIds = userIds.ToList()
				})).ConfigureAwait(false);

			return rows.ToDictionary(r => r.UserId, r => r.DisplayName);
		}

		// Raw organisation and site calendar configurations (site value may be null => use organisation default)
		public async Task<AllocationCalendarRow> GetCalendarsAsync(int orgId, int? siteId)
        {
			// Both values come from scalar subqueries, so exactly one row always comes back. A
			// missing organisation gives a null OrgConfig. A site that is null, unknown or belongs
			// to another organisation gives a null SiteConfig.
			return await ExecuteQueryAsync(conn => conn.QueryFirstAsync<AllocationCalendarRow>(@"
                SELECT (SELECT o.calendar_config
                        FROM organisations o
                        WHERE o.id = @OrgId) AS OrgConfig,
                       (SELECT l.calendar_config
                        FROM incident_locations l
                        WHERE l.id = @SiteId
                          AND l.organisation_id = @OrgId) AS SiteConfig;",
				new { OrgId = orgId, SiteId = siteId })).ConfigureAwait(false);
		}

		// Skill ranks of the supplied users, one row per user skill
		public async Task<List<AllocationSkillRankRow>> GetUserSkillRanksAsync(int orgId, IEnumerable<int> userIds)
        {
			IEnumerable<AllocationSkillRankRow> rows = await ExecuteQueryAsync(conn => conn.QueryAsync<AllocationSkillRankRow>(@"
                SELECT us.user_id AS UserId, us.skill_id AS SkillId, sl.`rank` AS Rank
                FROM user_skills us
                INNER JOIN skill_levels sl ON sl.id = us.skill_level_id
                WHERE us.organisation_id = @OrgId
                  AND us.user_id IN @UserIds;",
				new
				{
					OrgId = orgId,
					UserIds = userIds.ToList()
				})).ConfigureAwait(false);

			return rows.ToList();
		}

		// Bookings of the given users that overlap the window, on audits that allow only one audit per day and
		// whose current state and the booking's check are among the audit's booked states and availability checks.
		// Excludes the audit being allocated itself (a re-allocation must not conflict with its own previous slot).
		public async Task<List<AllocationBookedAuditRow>> GetOverlappingAuditsAsync(int orgId, AllocationModuleIds moduleIds, IEnumerable<int> userIds, DateTime fromUtc, DateTime toUtc, int excludeAuditId)
        {
			// Both bounds are inclusive, so an audit ending exactly at fromUtc still counts as a
			// clash. For example, a booking ending at 09:00 clashes with a window starting at
			// 09:00. The calendar query uses strict bounds instead.
			const string sql = @"
                SELECT mra.target_record_id AS UserId,
                       mra.check_id AS CheckId,
                       a.id AS AuditId,
                       a.uid AS Uid,
                       a.start_date AS StartDate,
                       a.end_date AS EndDate,
                       a.audit_state_type_id AS StateTypeId
                FROM module_record_associations mra
                INNER JOIN audits_v2 a ON a.id = mra.source_record_id
                WHERE mra.organisation_id = @OrgId
                  AND mra.target_module_id = @UsersModuleId
                  AND mra.target_record_id IN @UserIds
                  AND mra.source_module_id = @AuditModuleId
                  AND mra.status = @Status
                  AND a.organisation_id = @OrgId
                  AND a.status = @Status
                  AND a.id <> @ExcludeAuditId
                  AND a.start_date IS NOT NULL
                  AND a.end_date IS NOT NULL
                  AND a.end_date >= @FromUtc
                  AND a.start_date <= @ToUtc
                  AND a.allocation_one_audit_per_day = 1
                  AND FIND_IN_SET(a.audit_state_type_id, a.allocation_booked_state_ids) > 0
                  AND FIND_IN_SET(mra.check_id, a.allocation_availability_checks) > 0;";

			// One row is returned per association, so a user linked to the same audit under two
			// checks appears twice.
			IEnumerable<AllocationBookedAuditRow> rows = await ExecuteQueryAsync(conn => conn.QueryAsync<AllocationBookedAuditRow>(sql,
				new
				{
					OrgId = orgId,
					Status = 1,
					UsersModuleId = moduleIds.UsersModuleId,
					AuditModuleId = moduleIds.AuditModuleId,
					UserIds = userIds.ToList(),
					FromUtc = fromUtc,
					ToUtc = toUtc,
					ExcludeAuditId = excludeAuditId
				})).ConfigureAwait(false);

			// Only audits with allocation_one_audit_per_day = 1 are returned. Audits that allow
			// several per day never block a booking here.
			return rows.ToList();
		}

		// Serialise allocations for one or more users. SELECT ... FOR UPDATE makes a concurrent writer for the same users wait.
		// Locks are taken in ascending id order so that two overlapping bookings cannot deadlock against each other.
		public async Task LockUsersAsync(IDbTransaction transaction, IEnumerable<int> userIds)
        {
			// The ORDER BY in the SQL sets the lock order. The row locks persist until the
			// caller's transaction commits or rolls back, so this must run on the same transaction
			// that writes the booking.
			await transaction.Connection.QueryAsync<int>(@"
                SELECT id FROM users WHERE id IN @UserIds ORDER BY id FOR UPDATE;",
				new { UserIds = userIds.OrderBy(id => id).ToList() },
				transaction).ConfigureAwait(false);
		}
	}
}
