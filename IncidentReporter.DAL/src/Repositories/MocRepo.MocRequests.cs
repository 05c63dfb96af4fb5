/*
 * Serves the MOC screens from MySQL through Dapper. It handles MOC requests with their
 * organisation-defined statuses and categories, site mappings, approvers, checks, clarifications,
 * history and its attachments, reminders, and dashboard counts. Most methods build SQL from the
 * shared column and join constants, then run it synchronously through QueryList, Execute or
 * InsertReturningId. Methods that return a Task wrap the finished result with Task.FromResult, so
 * the database work is already done when they return. Methods that take a MySqlTransaction run on
 * _conn with that transaction, so the caller must pass a transaction opened on this repository's
 * connection. Approvers and checks are rewritten as a whole on update, and clarifications are then
 * re-pointed to the new approver ids.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// MOC requests of the MocController (moc_requests with their approvers, checks, clarifications,
    /// history and its files, reminders; the organisation's MOC statuses and categories with their sites).
    /// </summary>
    public partial class MocRepo
    {
        /// <summary>
        /// Column list shared by the single-MOC read and the paged list. It depends on the aliases
        /// s, d, c and iu from MocRowJoins, so the two constants must be used together. The AS
        /// names must match the DTO property names.
        /// </summary>
        private const string MocRowColumns = @"m.id AS Id, m.uid AS Uid, m.organisation_id AS OrganisationId, m.site_id AS SiteId,
                m.location AS Location, m.department_id AS DepartmentId, m.category_id AS CategoryId, m.initiated_by AS InitiatedBy,
                m.moc_status_id AS MocStatusId, m.due_date AS DueDate, m.description AS Description, m.created_on AS CreatedOn,
                m.created_by AS CreatedBy, m.modified_on AS ModifiedOn, m.modified_by AS ModifiedBy, m.status AS Status,
                s.location_name AS SiteName, d.name AS DepartmentName, c.category_name AS CategoryName, iu.display_name AS InitiatedByName";

        /// <summary>
        /// Every lookup is a LEFT JOIN, so a MOC with a missing site, department, category or
        /// initiator still appears, with a null name. The paged search and sort clauses also use
        /// these aliases.
        /// </summary>
        private const string MocRowJoins = @"LEFT JOIN incident_locations s ON s.id = m.site_id
                LEFT JOIN departments d ON d.id = m.department_id
                LEFT JOIN moc_categories c ON c.id = m.category_id
                LEFT JOIN users iu ON iu.id = m.initiated_by";

        private const string StatusColumns = @"id AS Id, organisation_id AS OrganisationId, name AS Name,
                past_tense_name AS PastTenseName, position AS Position, status AS Status";

        /// <summary>
        /// level_of_approver is read twice, into the ApproverLevel enum and into
        /// ApproverLevelString. The aliases u and r come from ApproverJoins.
        /// </summary>
        private const string ApproverColumns = @"ma.id AS Id, ma.moc_id AS MocId, ma.mimeto_role_id AS MimetoRoleId, ma.user_id AS UserId,
                ma.is_approved AS IsApproved, ma.sequence AS Sequence, ma.level_of_approver AS ApproverLevel,
                ma.level_of_approver AS ApproverLevelString, ma.action_date AS ActionDate, ma.created_on AS CreatedOn,
                ma.created_by AS CreatedBy, ma.modified_on AS ModifiedOn, ma.modified_by AS ModifiedBy, ma.status AS Status,
                u.display_name AS UserName, r.name AS MimetoRoleName";

        private const string ApproverJoins = @"LEFT JOIN users u ON u.id = ma.user_id
                LEFT JOIN mimeto_roles r ON r.id = ma.mimeto_role_id";

        private const string ClarificationColumns = @"id AS Id, moc_id AS MocId, approver_id AS ApproverId, user_id AS UserId,
                clarification AS Clarification, answer AS Answer, clarification_status AS ClarificationStatus,
                clarification_status_string AS ClarificationStatusString, clarified_by AS ClarifiedBy, created_by AS CreatedBy,
                created_on AS CreatedOn, modified_by AS ModifiedBy, modified_on AS ModifiedOn, status AS Status";

        /// <summary>
        /// configuration is read into both Configuration and ConfigurationJson. GetAllMocCategories
        /// qualifies the leading id column of this text.
        /// </summary>
        private const string CategoryColumns = @"id AS Id, category_name AS CategoryName, organisation_id AS OrganisationId,
                configuration AS Configuration, configuration AS ConfigurationJson, created_on AS CreatedOn, created_by AS CreatedBy,
                modified_on AS ModifiedOn, modified_by AS ModifiedBy, status AS Status, short_code AS ShortCode";

        // ---- statuses ----

        public Task<List<MocStatusDBO>> GetMocStatusesByOrgId(int orgId)
        {
            // Ordered by position, then id, so statuses that share a position keep a stable order.
            return Task.FromResult(QueryList<MocStatusDBO>("SELECT " + StatusColumns +
                " FROM moc_organisation_statuses WHERE organisation_id = @OrgId AND status = 1 ORDER BY position, id;", new { OrgId = orgId }));
        }

        public MocStatusDBO GetMocStatusById(int statusId, int orgId)
        {
            return QueryList<MocStatusDBO>("SELECT " + StatusColumns +
                " FROM moc_organisation_statuses WHERE id = @Id AND organisation_id = @OrgId AND status = 1;", new { Id = statusId, OrgId = orgId }).FirstOrDefault();
        }

        public MocStatusDBO GetMocStatusByOrgIdAndPosition(int orgId, int position)
        {
            // When several active statuses share a position, the one with the lowest id is
            // returned. Returns null when none matches.
            return QueryList<MocStatusDBO>("SELECT " + StatusColumns +
                " FROM moc_organisation_statuses WHERE organisation_id = @OrgId AND position = @Position AND status = 1 ORDER BY id LIMIT 1;",
                new { OrgId = orgId, Position = position }).FirstOrDefault();
        }

        public string GetStatusName(int orgId, int statusId)
        {
            return QueryList<string>("SELECT name FROM moc_organisation_statuses WHERE id = @Id AND organisation_id = @OrgId AND status = 1;",
                new { Id = statusId, OrgId = orgId }).FirstOrDefault();
        }

        // ---- categories ----

        public string GetCategoryName(int orgId, int categoryId)
        {
            return QueryList<string>("SELECT category_name FROM moc_categories WHERE id = @Id AND organisation_id = @OrgId AND status = 1;",
                new { Id = categoryId, OrgId = orgId }).FirstOrDefault();
        }

        public Task<MocCategoryDBO> GetMocCategoryById(int orgId, int categoryId)
        {
            return Task.FromResult(QueryList<MocCategoryDBO>("SELECT " + CategoryColumns +
                " FROM moc_categories WHERE id = @Id AND organisation_id = @OrgId AND status = 1;", new { Id = categoryId, OrgId = orgId }).FirstOrDefault());
        }

        public Task<string> GetMocCategoryShortCodeById(int orgId, int categoryId)
        {
            return Task.FromResult(QueryList<string>("SELECT short_code FROM moc_categories WHERE id = @Id AND organisation_id = @OrgId AND status = 1;",
                new { Id = categoryId, OrgId = orgId }).FirstOrDefault());
        }

        public int? GetMocCategoryIdByOrgIdAndName(int orgId, string categoryName)
        {
            // Returns null when no active category has that exact name. When names repeat, an
            // arbitrary one of them is returned because there is no ORDER BY.
            return QueryList<int?>("SELECT id FROM moc_categories WHERE organisation_id = @OrgId AND category_name = @Name AND status = 1 LIMIT 1;",
                new { OrgId = orgId, Name = categoryName }).FirstOrDefault();
        }

        public int InsertMocCategory(MocCategoryDBO category, MySqlTransaction transaction)
        {
            // The insert runs with the given transaction on _conn and returns the new id through
            // LAST_INSERT_ID() in the same command.
            return _conn.ExecuteScalar<int>(@"INSERT INTO moc_categories (organisation_id, category_name, configuration, short_code, created_on, created_by, status)
                VALUES (@OrganisationId, @CategoryName, @ConfigurationJson, @ShortCode, @CreatedOn, @CreatedBy, @Status); SELECT LAST_INSERT_ID();",
                category, transaction);
        }

        public bool UpdateMocCategory(MocCategoryDBO category, MySqlTransaction transaction)
        {
            // Returns true when MySQL reports at least one row. No status test is applied, so a
            // soft-deleted category is also updated.
            return _conn.Execute(@"UPDATE moc_categories SET category_name = @CategoryName, configuration = @ConfigurationJson, short_code = @ShortCode,
                    modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE id = @Id AND organisation_id = @OrganisationId;", category, transaction) > 0;
        }

        public bool InsertMocSiteCategories(List<MocSiteCategoryDBO> siteCategories, MySqlTransaction transaction)
        {
            // Returns true only when every insert reported one row. An empty list gives 0 == 0,
            // which is true.
            int rows = 0;
            foreach (var sc in siteCategories)
            {
                rows += _conn.Execute(@"INSERT INTO moc_site_categories (category_id, site_id, created_on, created_by, modified_on, modified_by, status)
                    VALUES (@CategoryId, @SiteId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);", sc, transaction);
            }
            return rows == siteCategories.Count;
        }

        /// <summary>
        /// The category's site mappings go (they are written again as a whole); true also when it had none.
        /// </summary>
        public bool DeleteMocSiteMappings(int categoryId, MySqlTransaction transaction)
        {
            _conn.Execute("DELETE FROM moc_site_categories WHERE category_id = @CategoryId;", new { CategoryId = categoryId }, transaction);
            return true;
        }

        public Task<List<MocSiteCategoryDBO>> GetSitesByCategoryId(int categoryId)
        {
            return Task.FromResult(QueryList<MocSiteCategoryDBO>(@"SELECT category_id AS CategoryId, site_id AS SiteId, created_on AS CreatedOn,
                    created_by AS CreatedBy, modified_on AS ModifiedOn, modified_by AS ModifiedBy, status AS Status
                FROM moc_site_categories WHERE category_id = @CategoryId AND status = 1;", new { CategoryId = categoryId }));
        }

        /// <summary>
        /// The organisation's active categories mapped to any of the filter's sites (all when none given), a page of them
        /// when PageNumber/PageSize are set.
        /// </summary>
        public Task<MocCategoryListResult> GetAllMocCategories(int orgId, MocCategoryFilterDTO filter)
        {
            var siteIds = filter?.SiteId ?? new List<int>();
            // The site filter is added only when sites are given. A category counts when any of
            // its active site mappings matches one of the sites.
            string where = " WHERE mc.organisation_id = @OrgId AND mc.status = 1" +
                (siteIds.Any() ? " AND EXISTS (SELECT 1 FROM moc_site_categories msc WHERE msc.category_id = mc.id AND msc.status = 1 AND msc.site_id IN @SiteIds)" : "");
            var param = new DynamicParameters(new { OrgId = orgId, SiteIds = siteIds });
            string page = "";
            // Paging applies only when both PageNumber and PageSize are positive. Example: page 2
            // of size 25 gives offset 25. Otherwise every matching category is returned.
            if (filter != null && filter.PageNumber > 0 && filter.PageSize > 0)
            {
                page = " LIMIT @Limit OFFSET @Offset";
                param.Add("Limit", filter.PageSize);
                param.Add("Offset", (filter.PageNumber - 1) * filter.PageSize);
            }
            // The Replace turns the leading "id AS Id," into "mc.id AS Id," so the id column
            // carries the mc alias used in FROM. The count below reuses the same WHERE and
            // parameters.
            var categories = QueryList<MocCategoryDBO>("SELECT " + CategoryColumns.Replace("id AS Id,", "mc.id AS Id,") + " FROM moc_categories mc" + where +
                " ORDER BY mc.category_name" + page + ";", param);
            int total = QueryList<int>("SELECT COUNT(*) FROM moc_categories mc" + where + ";", param).FirstOrDefault();
            return Task.FromResult(new MocCategoryListResult { Categories = categories, TotalCount = total });
        }

        public Task<List<int>> GetAllMocByMocCategoryId(int orgId, int categoryId)
        {
            // Returns only active MOCs of the category, and their ids are what
            // SoftDeleteMocByCategoryId takes.
            return Task.FromResult(QueryList<int>("SELECT id FROM moc_requests WHERE organisation_id = @OrgId AND category_id = @CategoryId AND status = 1;",
                new { OrgId = orgId, CategoryId = categoryId }));
        }

        public Task SoftDeleteMocByCategoryId(int orgId, List<int> mocIds)
        {
            // A null or empty id list skips the update, so no statement with an empty IN list is
            // sent.
            if (mocIds != null && mocIds.Any())
                Execute("UPDATE moc_requests SET status = 0, modified_on = UTC_TIMESTAMP() WHERE organisation_id = @OrgId AND id IN @Ids;",
                    new { OrgId = orgId, Ids = mocIds });
            return Task.CompletedTask;
        }

        public Task SoftDeleteSiteCategoryId(int categoryId)
        {
            // Every site mapping of the category is marked deleted, whatever its current status.
            Execute("UPDATE moc_site_categories SET status = 0, modified_on = UTC_TIMESTAMP() WHERE category_id = @CategoryId;", new { CategoryId = categoryId });
            return Task.CompletedTask;
        }

        public Task<bool> SoftDeleteMocCategoryById(int orgId, int categoryId)
        {
            // True only when an active category changed. Calling it again on a deleted category
            // gives false.
            return Task.FromResult(Execute("UPDATE moc_categories SET status = 0, modified_on = UTC_TIMESTAMP() WHERE id = @Id AND organisation_id = @OrgId AND status = 1;",
                new { Id = categoryId, OrgId = orgId }) > 0);
        }

        public Task<List<CheckTypesDTO>> GetAllCheckTypes()
        {
            // Only rows whose status equals RecordStatus.Active are returned. config_schema stays
            // as text in ConfigSchemaString.
            return Task.FromResult(QueryList<CheckTypesDTO>(@"SELECT id AS Id, name AS Name, created_on AS CreatedOn, modified_on AS ModifiedOn,
                    created_by AS CreatedBy, modified_by AS ModifiedBy, config_schema AS ConfigSchemaString, status AS Status
                FROM checks_types_supported WHERE status = @Status ORDER BY name;", new { Status = (int)RecordStatus.Active }));
        }

        // ---- requests ----

        public bool MocRequestExists(int mocId, int orgId)
        {
            return QueryList<int>("SELECT id FROM moc_requests WHERE id = @Id AND organisation_id = @OrgId AND status = 1;", new { Id = mocId, OrgId = orgId }).Any();
        }

        public Task<MocDBO> GetMocRequestById(int orgId, int mocId)
        {
            // AssociatedPssrId is the smallest id among the MOC's active PSSRs, or null when it
            // has none.
            return Task.FromResult(QueryList<MocDBO>("SELECT " + MocRowColumns + @",
                    (SELECT MIN(p.id) FROM pssr_requests p WHERE p.moc_id = m.id AND p.status = 1) AS AssociatedPssrId
                FROM moc_requests m " + MocRowJoins + " WHERE m.id = @Id AND m.organisation_id = @OrgId AND m.status = 1;",
                new { Id = mocId, OrgId = orgId }).FirstOrDefault());
        }

        public Task<MocDBO> GetMocInfo(int orgId, int mocId)
        {
            return GetMocRequestById(orgId, mocId);
        }

        public MocNotifyDTO GetMocDetails(int mocId, int orgId)
        {
            // No status filter here, so a soft-deleted MOC still returns its site, creator name
            // and uid.
            return QueryList<MocNotifyDTO>(@"SELECT s.location_name AS SiteName, cu.display_name AS CreatedByUserName, m.uid AS MocUid
                FROM moc_requests m
                LEFT JOIN incident_locations s ON s.id = m.site_id
                LEFT JOIN users cu ON cu.id = m.created_by
                WHERE m.id = @Id AND m.organisation_id = @OrgId;", new { Id = mocId, OrgId = orgId }).FirstOrDefault();
        }

        public Task<List<string>> GetExistingMocUids(int orgId)
        {
            // Includes the uids of soft-deleted MOCs, since status is not filtered.
            return Task.FromResult(QueryList<string>("SELECT uid FROM moc_requests WHERE organisation_id = @OrgId AND uid IS NOT NULL;", new { OrgId = orgId }));
        }

        public Task<int> CreateMocRequest(MocRequestDBO moc, MySqlTransaction transaction)
        {
            // modified_on takes CreatedOn, so a new MOC starts with equal created and modified
            // times. The status enum is stored as its int value.
            return Task.FromResult(_conn.ExecuteScalar<int>(@"INSERT INTO moc_requests (uid, organisation_id, site_id, location, department_id, category_id,
                    initiated_by, moc_status_id, due_date, description, created_on, created_by, modified_on, modified_by, status)
                VALUES (@Uid, @OrganisationId, @SiteId, @Location, @DepartmentId, @CategoryId, @InitiatedBy, @MocStatusId, @DueDate, @Description,
                    @CreatedOn, @CreatedBy, @CreatedOn, @ModifiedBy, @Status); SELECT LAST_INSERT_ID();",
                new
                {
                    moc.Uid, moc.OrganisationId, moc.SiteId, moc.Location, moc.DepartmentId, moc.CategoryId, moc.InitiatedBy, moc.MocStatusId,
                    moc.DueDate, moc.Description, moc.CreatedOn, moc.CreatedBy, moc.ModifiedBy, Status = (int)moc.Status
                }, transaction));
        }

        public bool UpdateMocRequest(MocDBO moc, MySqlTransaction transaction)
        {
            // Status and initiator are not changed here. The status moves through
            // UpdateMocRequestStatus.
            return _conn.Execute(@"UPDATE moc_requests SET site_id = @SiteId, location = @Location, department_id = @DepartmentId, category_id = @CategoryId,
                    due_date = @DueDate, description = @Description, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE id = @Id AND organisation_id = @OrganisationId;", moc, transaction) > 0;
        }

        public void UpdateMocRequestStatus(int mocId, int orgId, int statusId)
        {
            // closed_on is set to now only when the new status's position equals
            // MocStatusPosition.ReadyForReview. Otherwise it keeps its current value, so moving
            // back from that position leaves the earlier close time in place.
            Execute(@"UPDATE moc_requests SET moc_status_id = @StatusId, modified_on = UTC_TIMESTAMP(),
                    closed_on = CASE WHEN (SELECT position FROM moc_organisation_statuses WHERE id = @StatusId) = @Closed THEN UTC_TIMESTAMP() ELSE closed_on END
                WHERE id = @Id AND organisation_id = @OrgId;", new { StatusId = statusId, Id = mocId, OrgId = orgId, Closed = (int)MocStatusPosition.ReadyForReview });
        }

        public Task<bool> SoftDeleteMocById(int orgId, int mocId)
        {
            // True only when an active MOC of the organisation changed.
            return Task.FromResult(Execute("UPDATE moc_requests SET status = 0, modified_on = UTC_TIMESTAMP() WHERE id = @Id AND organisation_id = @OrgId AND status = 1;",
                new { Id = mocId, OrgId = orgId }) > 0);
        }

        /// <summary>
        /// A page of the organisation's active MOCs that match the filter (sites, types, departments, initiators,
        /// statuses, created between the dates, UID/description/site text, or pending with the filter's user), with
        /// the total that match.
        /// </summary>
        public Task<MocRequestsListDTO> GetMocRequestsPagedAsync(int orgId, MocFilterDTO filters)
        {
            // A null filter becomes an empty one, which gives every active MOC of the
            // organisation.
            filters = filters ?? new MocFilterDTO();
            var where = new StringBuilder(" WHERE m.organisation_id = @OrgId AND m.status = 1");
            var param = new DynamicParameters(new { OrgId = orgId });
            // A null list adds no condition. An empty list is sent as { -1 } so the IN clause
            // still has a value. SiteIds and MocTypeId go in as given, so an empty list for them
            // still adds a condition, while the three calls that follow pass null for an empty
            // list and add none.
            void InList(List<int> ids, string column, string name)
            {
                if (ids == null) return;
                where.Append($" AND {column} IN @{name}");
                param.Add(name, ids.Any() ? ids : new List<int> { -1 });
            }
            InList(filters.SiteIds, "m.site_id", "SiteIds");
            InList(filters.MocTypeId, "m.category_id", "TypeIds");
            InList(filters.DepartmentId != null && filters.DepartmentId.Any() ? filters.DepartmentId : null, "m.department_id", "DepartmentIds");
            InList(filters.InitiatedBy != null && filters.InitiatedBy.Any() ? filters.InitiatedBy : null, "m.initiated_by", "InitiatedBy");
            InList(filters.MocStatusId != null && filters.MocStatusId.Any() ? filters.MocStatusId : null, "m.moc_status_id", "StatusIds");
            if (filters.FromDate.HasValue) { where.Append(" AND m.created_on >= @FromDate"); param.Add("FromDate", filters.FromDate); }
            if (filters.ToDate.HasValue) { where.Append(" AND m.created_on <= @ToDate"); param.Add("ToDate", filters.ToDate); }
            if (!string.IsNullOrWhiteSpace(filters.SearchTerm))
            {
                where.Append(" AND (m.uid LIKE @Search OR m.description LIKE @Search OR s.location_name LIKE @Search OR c.category_name LIKE @Search)");
                // The term is trimmed and wrapped in % on both sides. It is matched against uid,
                // description, site name and category name.
                param.Add("Search", "%" + filters.SearchTerm.Trim() + "%");
            }
            // Pending means an active approver row for that user with is_approved = 0. The filter
            // needs both the flag and a UserId.
            if (filters.ShowPendingWithMe && filters.UserId.HasValue)
            {
                where.Append(" AND EXISTS (SELECT 1 FROM moc_approvers pa WHERE pa.moc_id = m.id AND pa.user_id = @PendingUserId AND pa.status = 1 AND pa.is_approved = 0)");
                param.Add("PendingUserId", filters.UserId.Value);
            }
            // Only these keys can reach ORDER BY, matched without regard to case. Any other
            // sorting name is skipped, so caller text never enters the SQL.
            var sortable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Uid", "m.uid" }, { "CreatedOn", "m.created_on" }, { "DueDate", "m.due_date" }, { "SiteName", "s.location_name" },
                { "CategoryName", "c.category_name" }, { "DepartmentName", "d.name" }, { "InitiatedByName", "iu.display_name" }, { "MocStatusName", "st.name" }
            };
            var order = new List<string>();
            for (int i = 0; filters.SortingColumn != null && i < filters.SortingColumn.Count; i++)
            {
                if (sortable.TryGetValue(filters.SortingColumn[i] ?? "", out var column))
                {
                    // Direction is read from the same index of SortingOrder. It is ASC only for
                    // "asc" in any case and DESC otherwise, including when that entry is missing.
                    bool asc = filters.SortingOrder != null && i < filters.SortingOrder.Count && string.Equals(filters.SortingOrder[i], "asc", StringComparison.OrdinalIgnoreCase);
                    order.Add(column + (asc ? " ASC" : " DESC"));
                }
            }
            // m.id DESC always ends the order so ties have a fixed order. Example: SortingColumn
            // ["SiteName", "foo"] with SortingOrder ["asc"] gives "s.location_name ASC, m.id
            // DESC".
            order.Add("m.id DESC");
            string page = "";
            // Both values must be present and positive to page. Example: PageNumber 3 and
            // PageLimit 10 give offset 20. Otherwise every row is returned.
            if (filters.PageNumber.HasValue && filters.PageLimit.HasValue && filters.PageNumber > 0 && filters.PageLimit > 0)
            {
                page = " LIMIT @Limit OFFSET @Offset";
                param.Add("Limit", filters.PageLimit.Value);
                param.Add("Offset", (filters.PageNumber.Value - 1) * filters.PageLimit.Value);
            }
            string from = " FROM moc_requests m " + MocRowJoins + " LEFT JOIN moc_organisation_statuses st ON st.id = m.moc_status_id";
            // A MOC with no matching status row still appears, with a null name and
            // MocStatusPosition 0.
            var rows = QueryList<CreateMocResponseDTO>("SELECT " + MocRowColumns + @", st.name AS MocStatusName, st.past_tense_name AS MocStatusPastTenseName,
                    IFNULL(st.position, 0) AS MocStatusPosition" + from + where + " ORDER BY " + string.Join(", ", order) + page + ";", param);
            // The count uses the same FROM and WHERE as the page but no ORDER BY or LIMIT, so
            // TotalRecords covers every match.
            int total = QueryList<int>("SELECT COUNT(*)" + from + where + ";", param).FirstOrDefault();
            return Task.FromResult(new MocRequestsListDTO { MocRequestList = rows, TotalRecords = total });
        }

        public Task<List<PssrRequestDBO>> GetMocAssociatedPssrAsync(int orgId, int mocId)
        {
            // The inner join to moc_requests drops PSSRs whose MOC row is missing. The newest PSSR
            // comes first.
            return Task.FromResult(QueryList<PssrRequestDBO>(@"SELECT pr.id AS Id, pr.uid AS Uid, pr.organisation_id AS OrganisationId, pr.site_id AS SiteId,
                    pr.initiated_by AS InitiatedBy, pr.location AS Location, pr.department_id AS DepartmentId, pr.moc_id AS MocId, pr.status_id AS StatusId,
                    pr.due_date AS DueDate, pr.created_on AS CreatedOn, pr.created_by AS CreatedBy, pr.status AS Status,
                    st.name AS StatusName, st.past_tense_name AS PastTenseName, iu.display_name AS InitiatedByName, s.location_name AS SiteName, m.uid AS MocUID
                FROM pssr_requests pr
                JOIN moc_requests m ON m.id = pr.moc_id
                LEFT JOIN pssr_organisation_statuses st ON st.id = pr.status_id
                LEFT JOIN users iu ON iu.id = pr.initiated_by
                LEFT JOIN incident_locations s ON s.id = pr.site_id
                WHERE pr.organisation_id = @OrgId AND pr.moc_id = @MocId AND pr.status = 1
                ORDER BY pr.created_on DESC;", new { OrgId = orgId, MocId = mocId }));
        }

        public List<int> GetUserIdsByMocSite(int siteId)
        {
            // Takes every user linked to the site in incident_sites, with no organisation or
            // status filter, and without duplicates.
            return QueryList<int>("SELECT DISTINCT user_id FROM incident_sites WHERE incident_location_id = @SiteId;", new { SiteId = siteId });
        }

        // ---- approvers ----

        public Task BulkInsertMocApprovers(List<MocApproverDBO> approvers, int orgId, MySqlTransaction transaction)
        {
            foreach (var a in approvers)
            {
                // Rows are inserted one by one in the caller's transaction. The level is stored as
                // the enum's name, and both timestamps use the database's UTC time.
                _conn.Execute(@"INSERT INTO moc_approvers (moc_id, mimeto_role_id, user_id, is_approved, sequence, level_of_approver,
                        created_on, created_by, modified_on, modified_by, status)
                    VALUES (@MocId, @MimetoRoleId, @UserId, @IsApproved, @Sequence, @Level, UTC_TIMESTAMP(), @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, @Status);",
                    new
                    {
                        a.MocId, a.MimetoRoleId, a.UserId, a.IsApproved, a.Sequence, Level = a.ApproverLevel.ToString(),
                        a.CreatedBy, a.ModifiedBy, Status = (int)a.Status
                    }, transaction);
            }
            return Task.CompletedTask;
        }

        public Task<List<MocApproverDBO>> GetApproversByMocId(int mocId)
        {
            // Only the MOC id is checked here. The overload below also requires that the MOC
            // belong to the organisation.
            return Task.FromResult(QueryList<MocApproverDBO>("SELECT " + ApproverColumns + " FROM moc_approvers ma " + ApproverJoins +
                " WHERE ma.moc_id = @MocId AND ma.status = 1 ORDER BY ma.sequence, ma.id;", new { MocId = mocId }));
        }

        public List<MocApproverDBO> GetApproversByMocId(int mocId, int orgId)
        {
            // The inner join to moc_requests limits the result to approvers of the organisation's
            // MOC, in sequence order and then by id.
            return QueryList<MocApproverDBO>("SELECT " + ApproverColumns + " FROM moc_approvers ma JOIN moc_requests m ON m.id = ma.moc_id AND m.organisation_id = @OrgId " +
                ApproverJoins + " WHERE ma.moc_id = @MocId AND ma.status = 1 ORDER BY ma.sequence, ma.id;", new { MocId = mocId, OrgId = orgId });
        }

        public List<MocApproverDBO> GetApproversByMocId(List<int> mocIds)
        {
            // A null or empty list returns an empty list without a query.
            if (mocIds == null || !mocIds.Any()) return new List<MocApproverDBO>();
            return QueryList<MocApproverDBO>("SELECT " + ApproverColumns + " FROM moc_approvers ma " + ApproverJoins +
                " WHERE ma.moc_id IN @MocIds AND ma.status = 1 ORDER BY ma.moc_id, ma.sequence, ma.id;", new { MocIds = mocIds });
        }

        public List<MocApproverDBO> GetApproversByLevelAndMocId(int mocId, int orgId, ApproverLevel level)
        {
            // Filtering happens in memory on the list the organisation-checked query returns.
            return GetApproversByMocId(mocId, orgId).Where(a => a.ApproverLevel == level).ToList();
        }

        /// <summary>
        /// The user's approver row on the MOC (the first, by sequence).
        /// </summary>
        public MocApproverDBO GetApproverById(int userId, int mocId, int orgId)
        {
            return GetApproversByMocId(mocId, orgId).FirstOrDefault(a => a.UserId == userId);
        }

        public MocApproverDBO GetApproverByUserIdSequenceMocId(int userId, int mocId, int orgId, int sequence)
        {
            // Returns null when the user has no active approver row with that sequence on the MOC.
            return GetApproversByMocId(mocId, orgId).FirstOrDefault(a => a.UserId == userId && a.Sequence == sequence);
        }

        public Task<List<MocApproverResponseDTO>> GetMocApproversWithStatusById(int mocId)
        {
            // Each approver carries a count of all its active clarifications and of those whose
            // status equals the Pending value.
            return Task.FromResult(QueryList<MocApproverResponseDTO>(@"SELECT ma.id AS Id, ma.mimeto_role_id AS MimetoRoleId, ma.user_id AS UserId,
                    m.moc_status_id AS MocStatusId, u.display_name AS UserName, ma.is_approved AS IsApproved, ma.sequence AS Sequence,
                    ma.level_of_approver AS ApproverLevel,
                    (SELECT COUNT(*) FROM moc_clarifications mc WHERE mc.approver_id = ma.id AND mc.status = 1) AS TotalClarifications,
                    (SELECT COUNT(*) FROM moc_clarifications mc WHERE mc.approver_id = ma.id AND mc.status = 1 AND mc.clarification_status = @Pending) AS PendingClarifications
                FROM moc_approvers ma
                JOIN moc_requests m ON m.id = ma.moc_id
                LEFT JOIN users u ON u.id = ma.user_id
                WHERE ma.moc_id = @MocId AND ma.status = 1
                ORDER BY ma.sequence, ma.id;", new { MocId = mocId, Pending = (int)MocClarificationStatusEnum.Pending }));
        }

        public void MarkApproverAsApproved(int approverId, int mocId, int orgId, int userId)
        {
            // The join to moc_requests makes the update apply only when the MOC belongs to the
            // organisation. The time is set by the database.
            Execute(@"UPDATE moc_approvers ma JOIN moc_requests m ON m.id = ma.moc_id AND m.organisation_id = @OrgId
                SET ma.is_approved = 1, ma.action_date = UTC_TIMESTAMP(), ma.modified_on = UTC_TIMESTAMP(), ma.modified_by = @UserId
                WHERE ma.id = @Id AND ma.moc_id = @MocId;", new { Id = approverId, MocId = mocId, OrgId = orgId, UserId = userId });
        }

        public Task<List<ApproverKeyDTO>> GetApproverKeyMapAsync(int mocId, MySqlTransaction transaction)
        {
            // Runs with the caller's transaction, so rows written earlier in it are seen. The
            // results are ordered by id.
            return Task.FromResult(_conn.Query<ApproverKeyDTO>(@"SELECT id AS Id, user_id AS UserId, level_of_approver AS LevelOfApprover
                FROM moc_approvers WHERE moc_id = @MocId AND status = 1 ORDER BY id;", new { MocId = mocId }, transaction).ToList());
        }

        /// <summary>
        /// The approvers and checks rows of the MOC go (the update writes them again).
        /// </summary>
        public Task<bool> DeleteApproversAndChecksByMocId(int mocId, MySqlTransaction transaction)
        {
            // Hard deletes, whatever the status. The method returns true whether or not any row
            // existed.
            _conn.Execute("DELETE FROM moc_approvers WHERE moc_id = @MocId;", new { MocId = mocId }, transaction);
            _conn.Execute("DELETE FROM moc_checks WHERE moc_id = @MocId;", new { MocId = mocId }, transaction);
            return Task.FromResult(true);
        }

        public Task<bool> SoftDeleteMocApprovers(int mocId)
        {
            // Returns false when the MOC had no active approvers.
            return Task.FromResult(Execute("UPDATE moc_approvers SET status = 0, modified_on = UTC_TIMESTAMP() WHERE moc_id = @MocId AND status = 1;", new { MocId = mocId }) > 0);
        }

        // ---- checks ----

        public Task InsertMocChecks(MocCheckDBO checks, MySqlTransaction transaction)
        {
            // The JSON text in Checks is stored as given, and both timestamps use the database's
            // UTC time.
            _conn.Execute(@"INSERT INTO moc_checks (moc_id, checks, created_on, created_by, modified_on, modified_by, status)
                VALUES (@MocId, @Checks, UTC_TIMESTAMP(), @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, @Status);",
                new { checks.MocId, checks.Checks, checks.CreatedBy, checks.ModifiedBy, Status = (int)checks.Status }, transaction);
            return Task.CompletedTask;
        }

        public Task<List<MocCheckResponseDTO>> GetMocChecksByMocId(int mocId)
        {
            // The private row type takes nullable columns, which are then mapped to non-null DTO
            // values.
            var rows = QueryList<MocCheckRow>(@"SELECT id AS Id, moc_id AS MocId, checks AS Checks, created_on AS CreatedOn, modified_on AS ModifiedOn,
                    created_by AS CreatedBy, modified_by AS ModifiedBy, status AS Status
                FROM moc_checks WHERE moc_id = @MocId AND status = 1 ORDER BY id;", new { MocId = mocId });
            return Task.FromResult(rows.Select(r => new MocCheckResponseDTO
            {
                Id = r.Id,
                MocId = r.MocId,
                Checks = string.IsNullOrWhiteSpace(r.Checks) ? null : JToken.Parse(r.Checks),
                CreatedOn = r.CreatedOn ?? DateTime.MinValue,
                ModifiedOn = r.ModifiedOn ?? DateTime.MinValue,
                CreatedBy = r.CreatedBy ?? 0,
                ModifiedBy = r.ModifiedBy ?? 0,
                Status = (RecordStatus)(r.Status ?? 0)
            }).ToList());
        }

        public Task<bool> SoftDeleteMocChecks(int mocId)
        {
            return Task.FromResult(Execute("UPDATE moc_checks SET status = 0, modified_on = UTC_TIMESTAMP() WHERE moc_id = @MocId AND status = 1;", new { MocId = mocId }) > 0);
        }

        /// <summary>
        /// Holds a moc_checks row as read from the database, before its JSON is parsed.
        /// </summary>
        private class MocCheckRow
        {
            public int Id { get; set; }
            public int MocId { get; set; }
            public string Checks { get; set; }
            public DateTime? CreatedOn { get; set; }
            public DateTime? ModifiedOn { get; set; }
            public int? CreatedBy { get; set; }
            public int? ModifiedBy { get; set; }
            public int? Status { get; set; }
        }

        // ---- clarifications ----

        public int InsertMocClarification(MocClarificationDBO c)
        {
            // Both enums are stored as ints, and the status text is stored alongside. The new id
            // comes back from InsertReturningId.
            return InsertReturningId(@"INSERT INTO moc_clarifications (moc_id, approver_id, user_id, clarification, answer, clarification_status,
                    clarification_status_string, clarified_by, created_by, created_on, modified_by, modified_on, status)
                VALUES (@MocId, @ApproverId, @UserId, @Clarification, @Answer, @ClarificationStatus, @ClarificationStatusString, @ClarifiedBy,
                    @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);",
                new
                {
                    c.MocId, c.ApproverId, c.UserId, c.Clarification, c.Answer, ClarificationStatus = (int)c.ClarificationStatus, c.ClarificationStatusString,
                    c.ClarifiedBy, c.CreatedBy, c.CreatedOn, c.ModifiedBy, c.ModifiedOn, Status = (int)c.Status
                });
        }

        public Task<MocClarificationDBO> GetClarificationById(int id)
        {
            return Task.FromResult(QueryList<MocClarificationDBO>("SELECT " + ClarificationColumns + " FROM moc_clarifications WHERE id = @Id AND status = 1;",
                new { Id = id }).FirstOrDefault());
        }

        public Task<List<MocClarificationDBO>> GetClarificationsByIdsAsync(List<int> ids)
        {
            // A null or empty list returns an empty list without a query.
            if (ids == null || !ids.Any()) return Task.FromResult(new List<MocClarificationDBO>());
            return Task.FromResult(QueryList<MocClarificationDBO>("SELECT " + ClarificationColumns + " FROM moc_clarifications WHERE id IN @Ids AND status = 1;",
                new { Ids = ids }));
        }

        /// <summary>
        /// The answer to a clarification: its answer, status and who answered it.
        /// </summary>
        public void UpdateMocClarification(int id, MocClarificationDBO c)
        {
            // clarified_by and modified_by both take c.ModifiedBy. Only the given id is matched,
            // with no status or MOC test.
            Execute(@"UPDATE moc_clarifications SET answer = @Answer, clarification_status = @ClarificationStatus,
                    clarification_status_string = @ClarificationStatusString, clarified_by = @ModifiedBy, modified_by = @ModifiedBy, modified_on = @ModifiedOn
                WHERE id = @Id;",
                new { Id = id, c.Answer, ClarificationStatus = (int)c.ClarificationStatus, c.ClarificationStatusString, c.ModifiedBy, c.ModifiedOn });
        }

        public int UpdateMocClarifications(List<MocClarificationDBO> clarifications)
        {
            // Returns the total rows changed, which is less than the list's length when some ids
            // match no row.
            int rows = 0;
            foreach (var c in clarifications)
            {
                rows += Execute(@"UPDATE moc_clarifications SET answer = @Answer, clarification_status = @ClarificationStatus,
                        clarification_status_string = @ClarificationStatusString, clarified_by = @ModifiedBy, modified_by = @ModifiedBy, modified_on = @ModifiedOn
                    WHERE id = @Id;",
                    new { c.Id, c.Answer, ClarificationStatus = (int)c.ClarificationStatus, c.ClarificationStatusString, c.ModifiedBy, c.ModifiedOn });
            }
            return rows;
        }

        public Task UpdateClarificationApproverIds(int mocId, List<ApproverIdRemapDTO> remaps, MySqlTransaction transaction)
        {
            foreach (var r in remaps)
            {
                // Each remap moves every clarification of the MOC from the old approver id to the
                // new one. Remaps run in list order, so a new id that equals a later remap's old
                // id is moved again.
                _conn.Execute("UPDATE moc_clarifications SET approver_id = @NewApproverId WHERE moc_id = @MocId AND approver_id = @OldApproverId;",
                    new { MocId = mocId, r.NewApproverId, r.OldApproverId }, transaction);
            }
            return Task.CompletedTask;
        }

        public Task<List<MocClarificationListDTO>> GetClarificationsByMocId(int mocId)
        {
            // AnsweredBy is 0 when no one has answered. AnsweredOn is null while answer is null;
            // otherwise it is the row's modified_on.
            return Task.FromResult(QueryList<MocClarificationListDTO>(@"SELECT mc.id AS Id, mc.user_id AS RequestedBy, ru.display_name AS RequestedByName,
                    mc.created_on AS RequestedOn, mc.clarification AS Clarification, mc.answer AS Answer, IFNULL(mc.clarified_by, 0) AS AnsweredBy,
                    au.display_name AS AnsweredByName, CASE WHEN mc.answer IS NULL THEN NULL ELSE mc.modified_on END AS AnsweredOn
                FROM moc_clarifications mc
                LEFT JOIN users ru ON ru.id = mc.user_id
                LEFT JOIN users au ON au.id = mc.clarified_by
                WHERE mc.moc_id = @MocId AND mc.status = 1
                ORDER BY mc.created_on, mc.id;", new { MocId = mocId }));
        }

        // ---- history ----

        public int InsertMocHistory(MocHistoryDBO h)
        {
            // h.EntityId is written into both moc_id and entity_id. The enums are stored as ints.
            return InsertReturningId(@"INSERT INTO moc_history (moc_id, entity_id, entity_type, comment, status_id, created_by, modified_by, created_on, modified_on, status)
                VALUES (@EntityId, @EntityId, @EntityType, @Comment, @StatusId, @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);",
                new { h.EntityId, EntityType = (int)h.EntityType, h.Comment, h.StatusId, h.CreatedBy, h.ModifiedBy, h.CreatedOn, h.ModifiedOn, Status = (int)h.Status });
        }

        public bool MocHistoryExists(int mocHistoryId, int mocId)
        {
            // True only when the history row is active, is tied to that MOC id, and has entity
            // type Moc.
            return QueryList<int>("SELECT id FROM moc_history WHERE id = @Id AND entity_id = @MocId AND entity_type = @Type AND status = 1;",
                new { Id = mocHistoryId, MocId = mocId, Type = (int)MocCommentEntityType.Moc }).Any();
        }

        /// <summary>
        /// A page (filter.PageNumber is the offset, PageLimit the size) of the entity's history, newest first, with the total.
        /// </summary>
        public List<MocHistoryDBO> GetMocHistoryByEntityIdAndType(MocHistoryFilterDTO filter, int entityId, MocCommentEntityType type, out int recordCount)
        {
            // A negative PageNumber is clamped to offset 0, and a PageLimit of 0 or less means no
            // limit. Example: PageNumber 20 and PageLimit 10 return the 21st to 30th newest rows.
            var param = new { EntityId = entityId, Type = (int)type, Offset = Math.Max(0, filter.PageNumber), Limit = filter.PageLimit > 0 ? filter.PageLimit : int.MaxValue };
            // The count is taken first, with the same entity and status filter as the page.
            recordCount = QueryList<int>("SELECT COUNT(*) FROM moc_history WHERE entity_id = @EntityId AND entity_type = @Type AND status = 1;", param).FirstOrDefault();
            return QueryList<MocHistoryDBO>(@"SELECT h.id AS Id, h.moc_id AS MocId, h.entity_id AS EntityId, h.entity_type AS EntityType, h.comment AS Comment,
                    h.comment AS Comments, h.status_id AS StatusId, st.past_tense_name AS PastTenseName, h.created_by AS CreatedBy, h.modified_by AS ModifiedBy,
                    cu.display_name AS CreatedByName, mu.display_name AS ModifiedByName, cu.photo AS CreatedByPicture,
                    h.created_on AS CreatedOn, h.modified_on AS ModifiedOn, h.status AS Status
                FROM moc_history h
                LEFT JOIN moc_organisation_statuses st ON st.id = h.status_id
                LEFT JOIN users cu ON cu.id = h.created_by
                LEFT JOIN users mu ON mu.id = h.modified_by
                WHERE h.entity_id = @EntityId AND h.entity_type = @Type AND h.status = 1
                ORDER BY h.created_on DESC, h.id DESC
                LIMIT @Limit OFFSET @Offset;", param);
        }

        public void InsertMocHistoryAttachments(List<MocHistoryAttachmentDBO> attachments)
        {
            // A null list inserts nothing. Every row is stored with status 1, and the entity type
            // goes in as an int.
            foreach (var a in attachments ?? new List<MocHistoryAttachmentDBO>())
            {
                Execute(@"INSERT INTO attachments (entity_type, entity_id, attachment_type, path, created, created_by, file_name, status)
                    VALUES (@EntityType, @EntityId, @AttachmentTypeName, @Path, @Created, @CreatedBy, @FileName, 1);",
                    new { EntityType = (int?)a.EntityType, a.EntityId, a.AttachmentTypeName, a.Path, a.Created, a.CreatedBy, a.FileName });
            }
        }

        public Task<List<MocHistoryAttachmentDBO>> GetMocHistoryAttachments(int historyId, EntityType entityType)
        {
            // A row with a NULL status counts as active along with status 1.
            return Task.FromResult(QueryList<MocHistoryAttachmentDBO>(@"SELECT id AS Id, entity_id AS EntityId, attachment_type AS AttachmentTypeName,
                    path AS Path, created_by AS CreatedBy, created AS Created, file_name AS FileName
                FROM attachments WHERE entity_id = @EntityId AND entity_type = @EntityType AND (status IS NULL OR status = 1) ORDER BY id;",
                new { EntityId = historyId, EntityType = (int)entityType }));
        }

        // ---- reminders ----

        public Task<int> InsertMocReminder(MocReminderDBO r, MySqlTransaction transaction)
        {
            // The user ids are stored as a JSON array in the user_id column. A null list becomes
            // "[]".
            return Task.FromResult(_conn.ExecuteScalar<int>(@"INSERT INTO moc_reminders (organisation_id, moc_id, user_id, days, hours, minutes, notification,
                    email, whatsapp, reminder_time, moc_uid, created_by, created_on, modified_on, status)
                VALUES (@OrganisationId, @MocId, @UserIds, @Days, @Hours, @Minutes, @Notification, @Email, @Whatsapp, @ReminderTime, @MocUid,
                    @CreatedBy, @CreatedOn, @ModifiedOn, @Status); SELECT LAST_INSERT_ID();",
                new
                {
                    r.OrganisationId, r.MocId, UserIds = JsonConvert.SerializeObject(r.UserId ?? new List<int>()), r.Days, r.Hours, r.Minutes,
                    r.Notification, r.Email, r.Whatsapp, r.ReminderTime, r.MocUid, r.CreatedBy, r.CreatedOn, r.ModifiedOn, r.Status
                }, transaction));
        }

        public Task InsertMocReminderStatus(MocReminderStatusDBO s)
        {
            // Every column comes straight from the DBO's properties.
            Execute(@"INSERT INTO moc_reminder_status (organisation_id, reminder_id, moc_id, user_id, reminder_status, triggered_on, reminder_trigger_date, created_on, modified_on)
                VALUES (@OrganisationId, @ReminderId, @MocId, @UserId, @ReminderStatus, @TriggeredOn, @ReminderTriggerDate, @CreatedOn, @ModifiedOn);", s);
            return Task.CompletedTask;
        }

        public Task DeleteMocRemindersByMocId(int mocId)
        {
            // Hard delete of every reminder of the MOC, whatever its status.
            Execute("DELETE FROM moc_reminders WHERE moc_id = @MocId;", new { MocId = mocId });
            return Task.CompletedTask;
        }

        public Task DeleteMocReminderStatusByMocId(int mocId)
        {
            // Hard delete of every reminder status row of the MOC.
            Execute("DELETE FROM moc_reminder_status WHERE moc_id = @MocId;", new { MocId = mocId });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The MOC's reminder settings, one per reminder (moc_uid), with the users of all its rows.
        /// </summary>
        public List<MocReminderDTO> GetMocRemindersByMocId(int mocId)
        {
            // user_id is read as raw JSON into UserIdRaw and decoded below.
            var rows = QueryList<MocReminderDBO>(@"SELECT id AS Id, organisation_id AS OrganisationId, moc_id AS MocId, user_id AS UserIdRaw, days AS Days,
                    hours AS Hours, minutes AS Minutes, notification AS Notification, email AS Email, whatsapp AS Whatsapp, reminder_time AS ReminderTime,
                    moc_uid AS MocUid, status AS Status
                FROM moc_reminders WHERE moc_id = @MocId AND status = 1 ORDER BY id;", new { MocId = mocId });
            // Rows are grouped by MocUid, or by their own id when it is null. The timing and
            // channel fields come from the group's first row, which has the lowest id. Example:
            // rows with users [1,2] and [2,3] under one uid give [1,2,3].
            return rows.GroupBy(r => r.MocUid ?? r.Id.ToString()).Select(g => new MocReminderDTO
            {
                UserId = g.SelectMany(r => string.IsNullOrWhiteSpace(r.UserIdRaw) ? new List<int>() : JsonConvert.DeserializeObject<List<int>>(r.UserIdRaw)).Distinct().ToList(),
                Days = g.First().Days,
                Hours = g.First().Hours,
                Minutes = g.First().Minutes,
                Notification = g.First().Notification,
                Email = g.First().Email,
                Whatsapp = g.First().Whatsapp,
                ReminderTime = g.First().ReminderTime,
                MocUid = g.Key
            }).ToList();
        }

        // ---- dashboard counts ----

        private const string CountColumns = @"COUNT(*) AS TotalMoc,
                    IFNULL(SUM(CASE WHEN st.position = @Completed THEN 1 ELSE 0 END), 0) AS CompletedMoc,
                    IFNULL(SUM(CASE WHEN st.position IS NULL OR st.position NOT IN @NotInProgress THEN 1 ELSE 0 END), 0) AS InProgressMoc";

        /// <summary>
        /// A null filter gives null dates, which turn off the date conditions in CountWhere.
        /// Completed is ReadyForReview. The positions ReadyForReview and Rejected are left out of
        /// in-progress, and so is a MOC with no status row.
        /// </summary>
        private static DynamicParameters CountParams(int orgId, DashboardCountFilters filter)
        {
            var p = new DynamicParameters(new
            {
                OrgId = orgId,
                FromDate = filter?.FromDate,
                ToDate = filter?.ToDate,
                Completed = (int)MocStatusPosition.ReadyForReview,
                NotInProgress = new[] { (int)MocStatusPosition.ReadyForReview, (int)MocStatusPosition.Rejected }
            });
            return p;
        }

        /// <summary>
        /// Both dates are inclusive. Example: 5 MOCs, of which 2 are at ReadyForReview and 1 is
        /// Rejected, give Total 5, Completed 2 and InProgress 2.
        /// </summary>
        private const string CountWhere = @" WHERE m.organisation_id = @OrgId AND m.status = 1
                AND (@FromDate IS NULL OR m.created_on >= @FromDate) AND (@ToDate IS NULL OR m.created_on <= @ToDate)";

        /// <summary>
        /// The site's MOCs created in the filter's dates: all, those approved (ready for review) and those still in progress.
        /// </summary>
        public Task<MocDashboardCountsDTO> GetDashboardMocCounts(int orgId, int siteId, DashboardCountFilters filter)
        {
            var p = CountParams(orgId, filter);
            p.Add("SiteId", siteId);
            // The aggregate always returns one row, and ?? covers a null result.
            return Task.FromResult(QueryList<MocDashboardCountsDTO>("SELECT " + CountColumns +
                " FROM moc_requests m LEFT JOIN moc_organisation_statuses st ON st.id = m.moc_status_id" + CountWhere + " AND m.site_id = @SiteId;", p).FirstOrDefault()
                ?? new MocDashboardCountsDTO());
        }

        /// <summary>
        /// The site's PSSRs created in the filter's dates that stand at the organisation's last PSSR status.
        /// </summary>
        public Task<int> GetCompletedPssrCount(int orgId, int siteId, DashboardCountFilters filter)
        {
            // The organisation's last status is the highest position among its active PSSR
            // statuses, and only PSSRs at that position are counted.
            return Task.FromResult(QueryList<int>(@"SELECT COUNT(*) FROM pssr_requests pr
                JOIN pssr_organisation_statuses st ON st.id = pr.status_id
                WHERE pr.organisation_id = @OrgId AND pr.site_id = @SiteId AND pr.status = 1
                  AND (@FromDate IS NULL OR pr.created_on >= @FromDate) AND (@ToDate IS NULL OR pr.created_on <= @ToDate)
                  AND st.position = (SELECT MAX(position) FROM pssr_organisation_statuses WHERE organisation_id = @OrgId AND status = 1);",
                new { OrgId = orgId, SiteId = siteId, FromDate = filter?.FromDate, ToDate = filter?.ToDate }).FirstOrDefault());
        }

        /// <summary>
        /// The counts over the filter's sites of the MOCs the user initiated or is an approver of.
        /// </summary>
        public Task<MocDashboardCountsDTO> GetDashboardMocCountsForUser(int orgId, int userId, MultiDashboardCountFilters filter)
        {
            // A missing or empty SiteIds list becomes { -1 }, so the IN clause always has a value.
            var p = CountParams(orgId, filter);
            p.Add("UserId", userId);
            p.Add("SiteIds", filter?.SiteIds != null && filter.SiteIds.Any() ? filter.SiteIds : new List<int> { -1 });
            // A MOC counts when the user initiated it or holds an active approver row on it, and
            // it is counted once even when both hold.
            return Task.FromResult(QueryList<MocDashboardCountsDTO>("SELECT " + CountColumns +
                " FROM moc_requests m LEFT JOIN moc_organisation_statuses st ON st.id = m.moc_status_id" + CountWhere +
                @" AND m.site_id IN @SiteIds AND (m.initiated_by = @UserId
                    OR EXISTS (SELECT 1 FROM moc_approvers ma WHERE ma.moc_id = m.id AND ma.user_id = @UserId AND ma.status = 1));", p).FirstOrDefault()
                ?? new MocDashboardCountsDTO());
        }

        /// <summary>
        /// The counts per site of the filter's sites (a site with no MOC has no row).
        /// </summary>
        public Task<List<MultiSiteMocDashboardCountsDTO>> GetMultiDashboardMocCounts(int orgId, MultiDashboardCountFilters filter)
        {
            var p = CountParams(orgId, filter);
            p.Add("SiteIds", filter?.SiteIds != null && filter.SiteIds.Any() ? filter.SiteIds : new List<int> { -1 });
            // One row per site that has matching MOCs, so a site with only completed PSSRs and no
            // MOC does not appear.
            var rows = QueryList<SiteCountRow>("SELECT m.site_id AS SiteId, s.location_name AS SiteName, " + CountColumns +
                " FROM moc_requests m LEFT JOIN moc_organisation_statuses st ON st.id = m.moc_status_id LEFT JOIN incident_locations s ON s.id = m.site_id" +
                CountWhere + " AND m.site_id IN @SiteIds GROUP BY m.site_id, s.location_name;", p);
            // Completed PSSRs per site, using the same last-status rule as GetCompletedPssrCount.
            // The count goes into TotalMoc because the row type is reused.
            var pssr = QueryList<SiteCountRow>(@"SELECT pr.site_id AS SiteId, COUNT(*) AS TotalMoc FROM pssr_requests pr
                JOIN pssr_organisation_statuses st ON st.id = pr.status_id
                WHERE pr.organisation_id = @OrgId AND pr.status = 1 AND pr.site_id IN @SiteIds
                  AND (@FromDate IS NULL OR pr.created_on >= @FromDate) AND (@ToDate IS NULL OR pr.created_on <= @ToDate)
                  AND st.position = (SELECT MAX(position) FROM pssr_organisation_statuses WHERE organisation_id = @OrgId AND status = 1)
                GROUP BY pr.site_id;", p);
            // Each MOC row picks up its site's PSSR count in memory. A site with no completed PSSR
            // gets 0 from FirstOrDefault.
            return Task.FromResult(rows.Select(r => new MultiSiteMocDashboardCountsDTO
            {
                SiteId = r.SiteId,
                SiteName = r.SiteName,
                Counts = new MocDashboardCountsDTO
                {
                    TotalMoc = r.TotalMoc,
                    CompletedMoc = r.CompletedMoc,
                    InProgressMoc = r.InProgressMoc,
                    CompletedPssr = pssr.Where(x => x.SiteId == r.SiteId).Select(x => x.TotalMoc).FirstOrDefault()
                }
            }).ToList());
        }

        /// <summary>
        /// Holds one grouped count row. Its TotalMoc field is also used for the per-site PSSR
        /// count.
        /// </summary>
        private class SiteCountRow
        {
            public int SiteId { get; set; }
            public string SiteName { get; set; }
            public int TotalMoc { get; set; }
            public int CompletedMoc { get; set; }
            public int InProgressMoc { get; set; }
        }
    }
}
