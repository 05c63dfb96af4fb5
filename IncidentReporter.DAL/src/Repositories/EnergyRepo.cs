/*
 * Data access for the energy module: energy (ESG material) types and the sites they are mapped to,
 * ESG purchases with their assignees, checks and attachments, and comment history. Methods that
 * take a MySqlTransaction run straight on _conn without opening it, so the caller must open the
 * connection and begin the transaction on it first, then commit or roll back afterwards. Read
 * methods instead open the connection themselves and pass the returned flag to CloseConnection in
 * a finally block. The two list methods build one WHERE clause from the filter and run it twice,
 * once for the page of rows and once for the total count, and purchase reads share the
 * PurchaseColumns select list.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Repository of the energy (ESG) module: energy types (ESG
    /// material types) with the sites they apply to, ESG purchases with their assignees and checks,
    /// and the comment history of both. Methods given a transaction run on its connection.
    /// </summary>
    public class EnergyRepo : BaseRepo
    {
        public EnergyRepo(MySqlConnection conn) : base(conn)
        {
        }

        public EnergyRepo(string connectionString) : base(connectionString)
        {
        }

        #region Energy types

        /// <summary>
        /// The insert and SELECT LAST_INSERT_ID() go in one command on the transaction's
        /// connection; LAST_INSERT_ID is kept per connection, so the scalar is the new row's id.
        /// </summary>
        public int InsertEnergyType(EsgMaterialType energyType, MySqlTransaction transaction)
        {
            return _conn.ExecuteScalar<int>(@"
                INSERT INTO esg_material_types
                    (organisation_id, category_name, configuration, short_code, created_on, created_by, status)
                VALUES
                    (@OrganisationId, @CategoryName, @ConfigurationJson, @ShortCode, @CreatedOn, @CreatedBy, @Status);
                SELECT LAST_INSERT_ID();", energyType, transaction);
        }

        /// <summary>
        /// Matching on both id and organisation means an id of another organisation changes nothing
        /// and returns false; organisation, status and creation fields are never changed here.
        /// </summary>
        public bool UpdateEnergyType(EsgMaterialType energyType, MySqlTransaction transaction)
        {
            return _conn.Execute(@"
                UPDATE esg_material_types
                   SET category_name = @CategoryName,
                       configuration = @ConfigurationJson,
                       short_code = @ShortCode,
                       modified_on = @ModifiedOn,
                       modified_by = @ModifiedBy
                 WHERE id = @Id AND organisation_id = @OrganisationId", energyType, transaction) > 0;
        }

        public bool InsertEnergySiteMappings(List<EnergySiteTypeDBO> mappings, MySqlTransaction transaction)
        {
            // Dapper runs the insert once per mapping and sums the affected rows.
            int rows = _conn.Execute(@"
                INSERT INTO esg_material_type_sites
                    (type_id, site_id, created_on, created_by, modified_on, modified_by, status)
                VALUES
                    (@TypeId, @SiteId, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status)", mappings, transaction);
            // True only if each mapping added exactly one row, e.g. 4 mappings and 4 rows; an
            // empty list gives 0 rows and so also counts as success.
            return rows == mappings.Count;
        }

        /// <summary>
        /// Removes a type's site mappings; a type with none is not a failure.
        /// </summary>
        public bool DeleteEnergySiteMappings(int typeId, MySqlTransaction transaction)
        {
            // A hard delete of every mapping of the type, whatever its status; the row count is
            // ignored, which is how zero rows still yield true.
            _conn.Execute("DELETE FROM esg_material_type_sites WHERE type_id = @TypeId", new { TypeId = typeId }, transaction);
            return true;
        }

        /// <summary>
        /// Returns null when the id is unknown, belongs to another organisation or is not active.
        /// </summary>
        public async Task<EsgMaterialType> GetEnergyTypeById(int orgId, int typeId)
        {
            var isOpened = false;
            try
            {
                // The flag is set only after OpenConnection returns, so a failure there leaves it
                // false for the finally block; every read below follows the same pattern.
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<EsgMaterialType>(@"
                    SELECT id AS Id, category_name AS CategoryName, organisation_id AS OrganisationId,
                           configuration AS ConfigurationJson, created_on AS CreatedOn, created_by AS CreatedBy,
                           modified_on AS ModifiedOn, modified_by AS ModifiedBy, status AS Status, short_code AS ShortCode
                      FROM esg_material_types
                     WHERE id = @TypeId AND organisation_id = @OrgId AND status = @Status",
                    new { TypeId = typeId, OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The id of the organisation's active type of this name (trimmed, compared without case), or null.
        /// </summary>
        public int? GetEnergyTypeIdByOrgIdAndName(int orgId, string name)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only the stored name is trimmed; the given name is lower-cased but otherwise
                // compared as passed. QueryFirstOrDefault<int?> yields null when no active type
                // matches, and LIMIT 1 picks a single id if several do.
                return _conn.QueryFirstOrDefault<int?>(@"
                    SELECT id FROM esg_material_types
                     WHERE organisation_id = @OrgId AND LOWER(TRIM(category_name)) = LOWER(@Name) AND status = @Status
                     LIMIT 1", new { OrgId = orgId, Name = name, Status = (int)RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Unlike GetEnergyTypeById this lookup is not limited to one organisation and selects no
        /// audit columns, so those properties keep their default values.
        /// </summary>
        public async Task<EsgMaterialType> GetEsgMaterialTypeByIdAsync(int typeId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<EsgMaterialType>(@"
                    SELECT id AS Id, category_name AS CategoryName, organisation_id AS OrganisationId,
                           configuration AS ConfigurationJson, short_code AS ShortCode, status AS Status
                      FROM esg_material_types
                     WHERE id = @TypeId AND status = @Status", new { TypeId = typeId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only active mappings are returned; the type's own status is not checked.
        /// </summary>
        public async Task<List<EnergySiteTypeDBO>> GetSitesByEnergyTypeId(int typeId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<EnergySiteTypeDBO>(@"
                    SELECT type_id AS TypeId, site_id AS SiteId, created_on AS CreatedOn, created_by AS CreatedBy,
                           modified_on AS ModifiedOn, modified_by AS ModifiedBy, status AS Status
                      FROM esg_material_type_sites
                     WHERE type_id = @TypeId AND status = @Status", new { TypeId = typeId, Status = (int)RecordStatus.Active }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The names of the organisation's sites among the ids, in name order, joined by ", ".
        /// </summary>
        public string GetSiteNames(int orgId, List<int> siteIds)
        {
            // Null or empty ids return an empty string before any query runs.
            if (siteIds == null || siteIds.Count == 0)
            {
                return string.Empty;
            }
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Dapper expands @SiteIds into one parameter per id; ids that are unknown or
                // belong to another organisation drop out, and an id given twice yields its name
                // once.
                var names = _conn.Query<string>(@"
                    SELECT location_name FROM incident_locations
                     WHERE organisation_id = @OrgId AND id IN @SiteIds
                     ORDER BY location_name", new { OrgId = orgId, SiteIds = siteIds });
                return string.Join(", ", names);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A page of the organisation's active types mapped to any of the filter's sites (all
        /// types when it names none), newest first, with the count of all that match.
        /// </summary>
        public async Task<EnergyTypeListResult> GetAllEnergyTypes(int orgId, EnergyTypeFilterDTO filter)
        {
            // Every clause is appended to this builder, and the same text feeds both the page
            // query and the count query, so the total agrees with the filter.
            var where = new StringBuilder(" WHERE t.organisation_id = @OrgId AND t.status = @Status");
            // A null or empty site list adds no site condition, so every active type is
            // considered.
            if (filter.SiteId != null && filter.SiteId.Any())
            {
                where.Append(" AND EXISTS (SELECT 1 FROM esg_material_type_sites s WHERE s.type_id = t.id AND s.status = @Status AND s.site_id IN @SiteIds)");
            }
            // The search matches the term as a substring of either the name or the short code.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                where.Append(" AND (t.category_name LIKE CONCAT('%', @SearchTerm, '%') OR t.short_code LIKE CONCAT('%', @SearchTerm, '%'))");
            }
            // Paging applies only when both PageNumber, a 1-based page here, and PageSize are
            // positive; otherwise every matching row is returned.
            string limit = filter.PageNumber > 0 && filter.PageSize > 0 ? " LIMIT @Offset, @PageSize" : string.Empty;
            // Offset turns the page into a row offset, e.g. page 3 of size 20 gives 40; with page
            // 0 the offset is negative but unused, because no LIMIT is added then.
            var parameters = new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                SiteIds = filter.SiteId,
                filter.SearchTerm,
                Offset = (filter.PageNumber - 1) * filter.PageSize,
                filter.PageSize
            };

            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Newest first, with id as a tie-breaker so rows created at the same moment keep a
                // stable order across pages.
                var categories = (await _conn.QueryAsync<EsgMaterialType>(@"
                    SELECT t.id AS Id, t.category_name AS CategoryName, t.organisation_id AS OrganisationId,
                           t.configuration AS ConfigurationJson, t.created_on AS CreatedOn, t.created_by AS CreatedBy,
                           t.modified_on AS ModifiedOn, t.modified_by AS ModifiedBy, t.status AS Status, t.short_code AS ShortCode
                      FROM esg_material_types t" + where + " ORDER BY t.created_on DESC, t.id DESC" + limit, parameters).ConfigureAwait(false)).ToList();
                // The count reuses the WHERE clause but not ORDER BY or LIMIT, so it counts every
                // match, not just this page.
                int total = await _conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM esg_material_types t" + where, parameters).ConfigureAwait(false);
                return new EnergyTypeListResult { Categories = categories, TotalCount = total };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region History

        /// <summary>
        /// Takes no transaction argument and opens the connection itself; the new id comes back
        /// through LAST_INSERT_ID in the same command.
        /// </summary>
        public int InsertEnergyHistory(EnergyHistoryDBO history)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(@"
                    INSERT INTO energy_history
                        (entity_id, entity_type, comments, created_on, created_by, modified_on, modified_by, status)
                    VALUES
                        (@EntityId, @EntityType, @Comments, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();", history);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The active comments of one record of the kind, newest first; the filter's PageNumber
        /// holds the row offset (EnergyBLL.ApplyPagination).
        /// </summary>
        public List<EnergyHistoryDBO> GetEnergyHistory(EnergyHistoryFilterDTO filter, int entityId, EnergyCommentEntityType entityType)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The left join keeps comments whose author has no users row, with null name and
                // picture. PageNumber is clamped at 0 and used directly as the offset, e.g. 20
                // with a PageLimit of 10 returns rows 21 to 30.
                return _conn.Query<EnergyHistoryDBO>(@"
                    SELECT h.id AS Id, h.entity_id AS EntityId, h.entity_type AS EntityType, h.comments AS Comments,
                           h.created_on AS CreatedOn, h.modified_on AS ModifiedOn, h.created_by AS CreatedBy,
                           h.modified_by AS ModifiedBy, h.status AS Status,
                           u.display_name AS CreatedByName, u.photo AS CreatedByPicture
                      FROM energy_history h
                      LEFT JOIN users u ON u.id = h.created_by
                     WHERE h.entity_id = @EntityId AND h.entity_type = @EntityType AND h.status = @Status
                     ORDER BY h.created_on DESC, h.id DESC
                     LIMIT @Offset, @PageLimit",
                    new { EntityId = entityId, EntityType = (int)entityType, Status = (int)RecordStatus.Active, Offset = Math.Max(filter.PageNumber, 0), filter.PageLimit }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        #region ESG purchases

        /// <summary>
        /// Unlike the update, this writes the uid and creation fields; the new id comes from
        /// LAST_INSERT_ID in the same command on the transaction's connection.
        /// </summary>
        public async Task<int> InsertEsgPurchaseAsync(EsgPurchasesDBO purchase, MySqlTransaction transaction)
        {
            return await _conn.ExecuteScalarAsync<int>(@"
                INSERT INTO esg_purchases
                    (organisation_id, uid, location_id, material_type, obtained_from, purchase_date, purchase_month,
                     purchase_year, unit_purchased, total_ghg_emission, state, created_on, created_by, modified_on,
                     modified_by, status)
                VALUES
                    (@OrganisationId, @Uid, @LocationId, @MaterialType, @ObtainedFrom, @PurchaseDate, @PurchaseMonth,
                     @PurchaseYear, @UnitPurchased, @TotalGhGEmission, @State, @CreatedOn, @CreatedBy, @ModifiedOn,
                     @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", purchase, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds its own parameter object so id and organisation come from the arguments rather
        /// than the purchase; uid, organisation, creation fields and status keep their stored
        /// values. The WHERE has no status condition. Returns true when a row matched.
        /// </summary>
        public async Task<bool> UpdateEsgPurchaseByIdAsync(int orgId, int esgPurchaseId, EsgPurchasesDBO purchase, MySqlTransaction transaction)
        {
            return await _conn.ExecuteAsync(@"
                UPDATE esg_purchases
                   SET location_id = @LocationId, material_type = @MaterialType, obtained_from = @ObtainedFrom,
                       purchase_date = @PurchaseDate, purchase_month = @PurchaseMonth, purchase_year = @PurchaseYear,
                       unit_purchased = @UnitPurchased, total_ghg_emission = @TotalGhGEmission, state = @State,
                       modified_on = @ModifiedOn, modified_by = @ModifiedBy
                 WHERE id = @Id AND organisation_id = @OrgId",
                new
                {
                    Id = esgPurchaseId,
                    OrgId = orgId,
                    purchase.LocationId,
                    purchase.MaterialType,
                    purchase.ObtainedFrom,
                    purchase.PurchaseDate,
                    purchase.PurchaseMonth,
                    purchase.PurchaseYear,
                    purchase.UnitPurchased,
                    purchase.TotalGhGEmission,
                    purchase.State,
                    purchase.ModifiedOn,
                    purchase.ModifiedBy
                }, transaction).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Null when the purchase is missing, inactive or in another organisation.
        /// </summary>
        public async Task<EsgPurchasesDBO> GetEsgPurchaseByIdAsync(int esgPurchaseId, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<EsgPurchasesDBO>(PurchaseColumns + @"
                      FROM esg_purchases p
                     WHERE p.id = @Id AND p.organisation_id = @OrgId AND p.status = @Status",
                    new { Id = esgPurchaseId, OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The purchase with its site's and material type's names and its active checks.
        /// </summary>
        public async Task<EsgPurchaseResponseDTO> GetEsgPurchaseDetailsAsync(int esgPurchaseId, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // PurchaseColumns is followed by a comma here, so the constant must end on a
                // column with no trailing comma. Left joins keep the purchase when its site or
                // type row is missing, with null names; the subquery takes the newest active check
                // row by id, or null when there is none.
                return await _conn.QueryFirstOrDefaultAsync<EsgPurchaseResponseDTO>(PurchaseColumns + @",
                           l.location_name AS LocationName, t.category_name AS MaterialTypeName,
                           (SELECT c.checks FROM esg_checks c WHERE c.esg_purchase_id = p.id AND c.status = @Status
                             ORDER BY c.id DESC LIMIT 1) AS Checks
                      FROM esg_purchases p
                      LEFT JOIN incident_locations l ON l.id = p.location_id
                      LEFT JOIN esg_material_types t ON t.id = p.material_type
                     WHERE p.id = @Id AND p.organisation_id = @OrgId AND p.status = @Status",
                    new { Id = esgPurchaseId, OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The purchase as its audit entries show it: names instead of ids, the purchase date as
        /// text, the assignees' names joined by ", ".
        /// </summary>
        public async Task<AuditLogEsgPurchasesDTO> GetAuditLogEsgPurchaseDetailsAsync(int esgPurchaseId, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The purchase's status is not checked, so an inactive one is still described;
                // DATE_FORMAT renders the date as year-month-day hour:minute:second text, and
                // GROUP_CONCAT gives null when there are no active assignees.
                return await _conn.QueryFirstOrDefaultAsync<AuditLogEsgPurchasesDTO>(@"
                    SELECT l.location_name AS Location, t.category_name AS MaterialType, p.obtained_from AS ObtainedFrom,
                           DATE_FORMAT(p.purchase_date, '%Y-%m-%d %H:%i:%s') AS PurchaseDate, p.purchase_month AS PurchaseMonth,
                           p.purchase_year AS PurchaseYear, p.unit_purchased AS UnitPurchased,
                           p.total_ghg_emission AS TotalGhGEmission,
                           (SELECT GROUP_CONCAT(u.display_name ORDER BY u.display_name SEPARATOR ', ')
                              FROM esg_purchase_assignees a JOIN users u ON u.id = a.assigned_to
                             WHERE a.esg_purchase_id = p.id AND a.status = @Status) AS AssignedTo
                      FROM esg_purchases p
                      LEFT JOIN incident_locations l ON l.id = p.location_id
                      LEFT JOIN esg_material_types t ON t.id = p.material_type
                     WHERE p.id = @Id AND p.organisation_id = @OrgId",
                    new { Id = esgPurchaseId, OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<string>> GetExistingEsgPurchasesUids(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Uids of every purchase in the organisation, whatever its status.
                return (await _conn.QueryAsync<string>("SELECT uid FROM esg_purchases WHERE organisation_id = @OrgId", new { OrgId = orgId }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A page of the organisation's active purchases (PageNumber holds the row offset) with the
        /// count of all that match the filter.
        /// </summary>
        public async Task<GetAllEsgPurchasesListResponseDTO> GetAllEsgPurchasesAsync(int orgId, EsgPurchasesFilterDTO filter)
        {
            // Clauses are appended in order, and the same WHERE text feeds both the page query and
            // the count.
            var where = new StringBuilder(" WHERE p.organisation_id = @OrgId AND p.status = @Status");
            // Null entries in the site and type lists are dropped; if nothing is left the
            // condition is omitted rather than sent as an empty IN list.
            var siteIds = filter.SiteId?.Where(s => s.HasValue).Select(s => s.Value).ToList();
            var typeIds = filter.MaterialTypeId?.Where(t => t.HasValue).Select(t => t.Value).ToList();
            if (siteIds != null && siteIds.Any())
            {
                where.Append(" AND p.location_id IN @SiteIds");
            }
            if (typeIds != null && typeIds.Any())
            {
                where.Append(" AND p.material_type IN @TypeIds");
            }
            // The search clause refers to aliases l and t, which is why the count query also uses
            // the joined FROM text.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                where.Append(" AND (p.uid LIKE CONCAT('%', @SearchTerm, '%') OR l.location_name LIKE CONCAT('%', @SearchTerm, '%') OR t.category_name LIKE CONCAT('%', @SearchTerm, '%'))");
            }
            if (filter.FromDate.HasValue)
            {
                where.Append(" AND p.purchase_date >= @FromDate");
            }
            // ToDate becomes exclusive at the start of the next day (see the parameters), so
            // purchases anywhere on the ToDate's day are included.
            if (filter.ToDate.HasValue)
            {
                where.Append(" AND p.purchase_date < @ToDate");
            }

            var orderBy = new List<string>();
            // Pairs columns with orders by position and stops at the shorter list, e.g. columns
            // [Uid, Foo, PurchaseDate] with orders [desc, Asc] give p.uid DESC only: Foo maps to
            // null and is skipped, and the third column has no order.
            for (int i = 0; filter.SortingColumn != null && filter.SortingOrder != null && i < filter.SortingColumn.Count && i < filter.SortingOrder.Count; i++)
            {
                string column = PurchaseSortColumn(filter.SortingColumn[i]);
                if (column != null)
                {
                    // Only "Desc", in any case, sorts descending; any other order text sorts
                    // ascending.
                    orderBy.Add(column + (string.Equals(filter.SortingOrder[i], "Desc", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC"));
                }
            }
            // With no usable sort column the list falls back to newest first, with id breaking
            // ties.
            string order = " ORDER BY " + (orderBy.Any() ? string.Join(", ", orderBy) : "p.created_on DESC, p.id DESC");
            // Paging applies only when PageLimit is positive; otherwise every match is returned.
            string limit = filter.PageLimit > 0 ? " LIMIT @Offset, @PageLimit" : string.Empty;
            const string from = @"
                      FROM esg_purchases p
                      LEFT JOIN incident_locations l ON l.id = p.location_id
                      LEFT JOIN esg_material_types t ON t.id = p.material_type";
            // ToDate drops its time and moves to the next midnight, e.g. any time on the 10th
            // becomes the start of the 11th, matching the exclusive < comparison; Offset is
            // clamped at 0.
            var parameters = new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                SiteIds = siteIds,
                TypeIds = typeIds,
                filter.SearchTerm,
                filter.FromDate,
                ToDate = filter.ToDate?.Date.AddDays(1),
                Offset = Math.Max(filter.PageNumber, 0),
                filter.PageLimit
            };

            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var purchases = (await _conn.QueryAsync<EsgPurchasesListResponseDTO>(@"
                    SELECT p.id AS Id, p.uid AS Uid, p.location_id AS LocationId, l.location_name AS LocationName,
                           p.material_type AS MaterialType, t.category_name AS MaterialTypeName,
                           p.purchase_date AS PurchaseDate, p.unit_purchased AS UnitPurchased, p.created_on AS CreatedOn"
                    + from + where + order + limit, parameters).ConfigureAwait(false)).ToList();
                // Counts every row that matches, ignoring order and paging.
                int total = await _conn.ExecuteScalarAsync<int>("SELECT COUNT(*)" + from + where, parameters).ConfigureAwait(false);
                return new GetAllEsgPurchasesListResponseDTO { EsgPurchases = purchases, TotalRecordCount = total };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Dapper inserts one row per assignee and returns the total row count; no ids come back.
        /// </summary>
        public async Task<int> InsertEsgPurchaseAssigneesAsync(List<EsgPurchaseAssigneeDBO> assignees, MySqlTransaction transaction)
        {
            return await _conn.ExecuteAsync(@"
                INSERT INTO esg_purchase_assignees (esg_purchase_id, assigned_to, created_on, created_by, status)
                VALUES (@EsgPurchaseId, @AssignedTo, @CreatedOn, @CreatedBy, @Status)", assignees, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Marks the purchase's active assignees removed (by the given user).
        /// </summary>
        public async Task<int> DeleteEsgPurchaseAssigneesAsync(int esgPurchaseId, int orgId, int userId, MySqlTransaction transaction)
        {
            // The join to esg_purchases limits the change to the organisation's purchase; rows are
            // marked inactive rather than deleted, stamped with the server's UTC time. Returns how
            // many changed, 0 when none were active.
            return await _conn.ExecuteAsync(@"
                UPDATE esg_purchase_assignees a
                  JOIN esg_purchases p ON p.id = a.esg_purchase_id
                   SET a.status = @Inactive, a.modified_by = @UserId, a.modified_on = UTC_TIMESTAMP()
                 WHERE a.esg_purchase_id = @Id AND p.organisation_id = @OrgId AND a.status = @Active",
                new { Id = esgPurchaseId, OrgId = orgId, UserId = userId, Active = (int)RecordStatus.Active, Inactive = (int)RecordStatus.Inactive }, transaction).ConfigureAwait(false);
        }

        public async Task<List<EsgPurchaseAssigneeDTO>> GetEsgPurchaseAssigneesAsync(int esgPurchaseId, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The inner join drops assignees of purchases outside the organisation; the left
                // join to users keeps an assignee with no users row, with a null UserName.
                return (await _conn.QueryAsync<EsgPurchaseAssigneeDTO>(@"
                    SELECT a.esg_purchase_id AS EsgPurchaseId, a.assigned_to AS UserId, u.display_name AS UserName
                      FROM esg_purchase_assignees a
                      JOIN esg_purchases p ON p.id = a.esg_purchase_id
                      LEFT JOIN users u ON u.id = a.assigned_to
                     WHERE a.esg_purchase_id = @Id AND p.organisation_id = @OrgId AND a.status = @Status",
                    new { Id = esgPurchaseId, OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<EsgPurchaseAttachmentDTO>> GetEsgPurchaseAttachmentsAsync(int esgPurchaseId, EntityType entityType)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Matches on entity id and type only, with no organisation or status condition.
                return (await _conn.QueryAsync<EsgPurchaseAttachmentDTO>(@"
                    SELECT a.id AS Id, a.entity_type AS EntityType, a.entity_id AS EntityId,
                           a.attachment_type AS AttachmentTypeName, a.path AS Path, a.created_by AS CreatedBy,
                           a.created AS Created, a.file_name AS FileName
                      FROM attachments a
                     WHERE a.entity_id = @Id AND a.entity_type = @EntityType",
                    new { Id = esgPurchaseId, EntityType = entityType }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<int> InsertEsgChecks(EsgCheckDBO check, MySqlTransaction transaction)
        {
            // created_on and modified_on come from the server's UTC clock, not from the object;
            // the new id comes from LAST_INSERT_ID in the same command.
            return await _conn.ExecuteScalarAsync<int>(@"
                INSERT INTO esg_checks (esg_purchase_id, checks, created_on, created_by, modified_on, modified_by, status)
                VALUES (@EsgPurchaseId, @Checks, UTC_TIMESTAMP(), @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", check, transaction).ConfigureAwait(false);
        }

        public async Task<int> SoftDeleteChecksByEsgId(int esgPurchaseId, int userId, MySqlTransaction transaction)
        {
            // Marks all active check rows of the purchase inactive, selected by purchase id alone;
            // returns how many changed.
            return await _conn.ExecuteAsync(@"
                UPDATE esg_checks SET status = @Inactive, modified_by = @UserId, modified_on = UTC_TIMESTAMP()
                 WHERE esg_purchase_id = @Id AND status = @Active",
                new { Id = esgPurchaseId, UserId = userId, Active = (int)RecordStatus.Active, Inactive = (int)RecordStatus.Inactive }, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared select list for purchase reads; callers append a FROM on esg_purchases aliased p,
        /// and GetEsgPurchaseDetailsAsync appends further columns after a comma.
        /// </summary>
        private const string PurchaseColumns = @"
                    SELECT p.id AS Id, p.organisation_id AS OrganisationId, p.uid AS Uid, p.location_id AS LocationId,
                           p.material_type AS MaterialType, p.obtained_from AS ObtainedFrom, p.purchase_date AS PurchaseDate,
                           p.purchase_month AS PurchaseMonth, p.purchase_year AS PurchaseYear,
                           p.unit_purchased AS UnitPurchased, p.total_ghg_emission AS TotalGhGEmission, p.state AS State,
                           p.created_on AS CreatedOn, p.modified_on AS ModifiedOn, p.created_by AS CreatedBy,
                           p.modified_by AS ModifiedBy, p.status AS Status";

        /// <summary>
        /// Maps a sort name to a fixed column text; any other name, including one that differs only
        /// in case, gives null and is skipped, so only these texts ever reach ORDER BY.
        /// </summary>
        private static string PurchaseSortColumn(string name)
        {
            switch (name)
            {
                case "Uid": return "p.uid";
                case "LocationName": return "l.location_name";
                case "MaterialTypeName": return "t.category_name";
                case "PurchaseDate": return "p.purchase_date";
                case "UnitPurchased": return "p.unit_purchased";
                case "CreatedOn": return "p.created_on";
                default: return null;
            }
        }

        #endregion
    }
}
