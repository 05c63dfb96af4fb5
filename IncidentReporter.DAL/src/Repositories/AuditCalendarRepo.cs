using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models.DTOs.AuditV2;

namespace IncidentReporter.DAL.Repositories
{
	// Data access for the read-only audit calendar. Two bounded reads: users first, then audits.
	public class AuditCalendarRepo : BaseRepo
	{
		// Bookings within a date window, with the associated user joined for each.
		// The query is joined on module_record_associations because an audit may have several associated
		// users, and an audit with none at all must still appear, so the join is a left relationship.
		private const string AuditsSelectFrom = @"
                SELECT a.id AS AuditId,
                       a.uid AS Uid,
                       a.site_id AS SiteId,
                       il.location_name AS SiteName,
                       a.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       a.start_date AS StartDate,
                       a.end_date AS EndDate,
                       a.audit_state AS AuditState,
                       a.audit_state_type_id AS StateTypeId,
                       mra.check_id AS CheckId,
                       mra.target_record_id AS UserId
                FROM audits_v2 a
                LEFT JOIN incident_locations il ON il.id = a.site_id
                LEFT JOIN category_configurations cc ON cc.id = a.category_id
                LEFT JOIN module_record_associations mra
                       ON mra.source_record_id = a.id
                      AND mra.organisation_id = @OrgId
                      AND mra.source_module_id = @AuditModuleId
                      AND mra.target_module_id = @UsersModuleId
                      AND mra.status = @Status";

		// Keeps audits that overlap the window: ending after its start and starting before its end.
		// A zero-duration audit sitting on the window start IS included, because its
		// start is the thing that falls inside the window even though it has no width of its own.
		private const string AuditsWhere = @"
                WHERE a.organisation_id = @OrgId
                  AND a.status = @Status
                  AND a.start_date IS NOT NULL
                  AND a.end_date IS NOT NULL
                  AND (a.end_date > @FromUtc
                       OR (a.end_date = a.start_date AND a.end_date = @FromUtc))
                  AND a.start_date < @ToUtc";

		/// <summary>
		/// This filter selects which audits appear. The mra join only selects which user rows come
		/// back per audit. With no mraExtra, an audit that has a listed user still shows all of its
		/// users.
		/// </summary>
		private const string AuditsUserFilter = @"
                  AND EXISTS (SELECT 1
                              FROM module_record_associations m
                              WHERE m.source_record_id = a.id
                                AND m.organisation_id = @OrgId
                                AND m.source_module_id = @AuditModuleId
                                AND m.target_module_id = @UsersModuleId
                                AND m.status = @Status
                                AND m.target_record_id IN @UserIds)";

		public AuditCalendarRepo(string connectionString) : base(connectionString) { }
		public AuditCalendarRepo(MySqlConnection conn) : base(conn) { }

		//The method will be used to build the calendar
		public async Task<List<AuditCalendarRow>> GetAuditsAsync(AuditCalendarQuery filter)
        {
			// The SQL text varies only by which filters are present. Every value is still passed
			// as a parameter.
			string sql = BuildAuditsQuery(filter);

			// Dapper ignores parameters that the built SQL does not reference, so unused filter
			// lists are harmless.
			IEnumerable<AuditCalendarRow> rows = await ExecuteQueryAsync(conn => conn.QueryAsync<AuditCalendarRow>(sql,
				new
				{
					OrgId = filter.OrgId,
					UsersModuleId = filter.UsersModuleId,
					AuditModuleId = filter.AuditModuleId,
					FromUtc = filter.FromUtc,
					ToUtc = filter.ToUtc,
					SiteIds = filter.SiteIds,
					CategoryIds = filter.CategoryIds,
					StateTypeIds = filter.StateTypeIds,
					UserIds = filter.UserIds,
					MaxRows = filter.MaxRows,
					Status = 1
				})).ConfigureAwait(false);

			return rows.ToList();
		}

		// The optional list filters are applied as IN clauses. A missing or empty list omits the filter.
		private static string BuildAuditsQuery(AuditCalendarQuery filter)
        {
			// This text extends the LEFT JOIN's ON clause, so it must come before AuditsWhere.
			// Adding it to the WHERE clause instead would drop audits that have no listed user.
			// For example, with users 4 and 7 listed, an audit linked to users 4 and 9 returns
			// only the row for user 4.
			string mraExtra = filter.OnlyListedUsers && HasItems(filter.UserIds) ? " AND mra.target_record_id IN @UserIds" : string.Empty;

			StringBuilder sb = new StringBuilder(AuditsSelectFrom + mraExtra + AuditsWhere);
			if (HasItems(filter.SiteIds)) { sb.Append(" AND a.site_id IN @SiteIds"); }
			if (HasItems(filter.CategoryIds)) { sb.Append(" AND a.category_id IN @CategoryIds"); }
			if (HasItems(filter.StateTypeIds)) { sb.Append(" AND a.audit_state_type_id IN @StateTypeIds"); }
			// Because the EXISTS requires at least one association, audits with no users drop out
			// of the result whenever a user filter is set.
			if (HasItems(filter.UserIds)) { sb.Append(AuditsUserFilter); }

			// MaxRows caps joined rows, not audits. An audit with several users can be cut off
			// partway through its rows. Ordering by mra.id keeps that cut-off point deterministic.
			return sb.Append(" ORDER BY a.start_date, a.id, mra.id LIMIT @MaxRows;").ToString();
		}

		// One page of users plus the total that applies WITHOUT paging. The count and the page share their
		// FROM and WHERE exactly so the total the grid is sized for is the total of the data that exists.
		public async Task<CalendarUsersPage> GetCalendarUsersAsync(int orgId, int? siteId, List<int> userIds, List<int> skillIds, int offset, int limit)
        {
			string from = BuildUsersFrom(siteId, userIds, skillIds);
			// COUNT(*) counts users, not joined rows, because every filter is an EXISTS or an IN
			// on u. This means the total matches the number of rows paging can reach.
			string countSql = new StringBuilder("SELECT COUNT(*) ").Append(from).Append(';').ToString();
			// LIMIT takes the offset first. For example, an offset of 40 with a limit of 20
			// returns users 41 to 60 in name order.
			string pageSql = new StringBuilder("SELECT u.id AS UserId, u.display_name AS DisplayName ")
				.Append(from).Append(" ORDER BY u.display_name, u.id LIMIT @Offset, @Limit;").ToString();

			var parameters = new
			{
				OrgId = orgId,
				SiteId = siteId,
				UserIds = userIds,
				SkillIds = skillIds,
				Offset = offset,
				Limit = limit,
				Status = 1
			};

			// Both queries read the same parameter object, so the count and the page always see
			// identical filter values.
			int total = await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(countSql, parameters)).ConfigureAwait(false);
			IEnumerable<CalendarUserRow> rows = await ExecuteQueryAsync(conn => conn.QueryAsync<CalendarUserRow>(pageSql, parameters)).ConfigureAwait(false);

			return new CalendarUsersPage { Users = rows.ToList(), Total = total };
		}

		// The active users of the organisation, with the single site and skill filters applied. A user belongs
		// to many sites, so the site filter is satisfied by any one of them; likewise a skill.
		//
		// The site filter is included only when a site is chosen. The incident_locations join pins the site
		// to the caller's organisation, so a stale or tampered id cannot widen the result past it.
		private static string BuildUsersFrom(int? siteId, List<int> userIds, List<int> skillIds)
        {
			StringBuilder sb = new StringBuilder(@"
                FROM users u
                WHERE u.status = @Status
                  AND EXISTS (SELECT 1
                              FROM user_organisation uo
                              WHERE uo.user_id = u.id
                                AND uo.organisation_id = @OrgId
                                AND uo.status = @Status
                                AND uo.is_active = @Status)");
			// With no site chosen, users are not required to have any site at all.
			if (siteId.HasValue)
            {
				sb.Append(@"
                  AND EXISTS (SELECT 1
                              FROM incident_sites iis
                              INNER JOIN incident_locations il
                                      ON il.id = iis.incident_location_id
                              WHERE iis.user_id = u.id
                                AND iis.incident_location_id = @SiteId
                                AND il.organisation_id = @OrgId)");
			}
			// An empty userIds list adds no clause, so it means every user, not no users.
			if (HasItems(userIds)) { sb.Append(" AND u.id IN @UserIds"); }
			// Any one of the listed skills is enough, and the skill's level is not checked.
			if (HasItems(skillIds)) { sb.Append(@"
                  AND EXISTS (SELECT 1
                              FROM user_skills us
                              WHERE us.user_id = u.id
                                AND us.organisation_id = @OrgId
                                AND us.skill_id IN @SkillIds)"); }

			return sb.ToString();
		}

		// Site calendar configs, filtered to sites in the organisation only.
		public async Task<List<CalendarSiteConfigRow>> GetSiteCalendarsAsync(int orgId, List<int> siteIds)
        {
			// Returning early avoids sending an empty IN list to the database. An empty or null
			// list returns an empty result.
			if (!HasItems(siteIds)) { return new List<CalendarSiteConfigRow>(); }

			// Sites without a calendar config are left out of the result. Callers must treat a
			// missing site as falling back to a default.
			IEnumerable<CalendarSiteConfigRow> rows = await ExecuteQueryAsync(conn => conn.QueryAsync<CalendarSiteConfigRow>(@"
                SELECT l.id AS SiteId, l.calendar_config AS CalendarConfig
                FROM incident_locations l
                WHERE l.organisation_id = @OrgId
                  AND l.id IN @SiteIds
                  AND l.calendar_config IS NOT NULL;",
				new
				{
					OrgId = orgId,
					SiteIds = siteIds
				})).ConfigureAwait(false);

			return rows.ToList();
		}

		// Non-null and non-empty.
		private static bool HasItems(List<int> list)
        {
			return list != null && list.Count > 0;
		}
	}
}
