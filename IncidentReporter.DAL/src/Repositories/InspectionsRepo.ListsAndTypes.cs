/*
 * Reads and writes the inspection data that an inspections controller works with: the filtered and
 * paged inspection list, an asset's inspections, checks, field updates, comment history,
 * attachments and linked tasks, and inspection types with their site, asset type, process and role
 * mappings. Every database call goes through the same pattern: OpenConnection returns a flag, the
 * statement runs on the shared _conn, and the flag is handed back to CloseConnection in a finally
 * block. The two list readers share one column list and one join list, so both the row query and
 * the count query see the same aliases. Mapping tables are never edited in place: their old rows
 * are set to status 0 and new rows are inserted with status 1. Each inspection type that is
 * returned gets its mappings filled by separate follow-up queries.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The InspectionsController's reads and writes that the other parts lack: the inspection list,
    /// inspection types with their sites, asset types, processes and inspector roles, comments,
    /// associated tasks and the inspections of an asset.
    /// </summary>
    public partial class InspectionsRepo
    {
        /// <summary>
        /// Dapper maps each alias to the InspectionResponseDBO property of the same name. The it,
        /// st, s, u and d columns only exist once InspectionRowJoins is added, so this list must
        /// always be used together with those joins. A missing status row comes back as Position 0.
        /// </summary>
        private const string InspectionRowColumns = @"i.id AS Id, i.name AS Name, i.uid AS Uid, i.inspection_type_id AS InspectionTypeId,
                i.organisation_id AS OrganisationId, i.company_id AS CompanyId, i.location AS Location, i.site_id AS SiteId, i.asset_id AS AssetId,
                i.asset_type_id AS AssetTypeId, i.process_id AS ProcessId, i.non_telmevo_assets AS NonTelmevoAssets,
                i.inspection_status_id AS InspectionStatusId, i.created_on AS CreatedOn, i.created_by AS CreatedBy, i.modified_on AS ModifiedOn,
                i.modified_by AS ModifiedBy, i.status AS Status, i.due_date AS DueDate, i.frequency AS Frequency, i.save_status AS SaveStatus,
                i.department_id AS DepartmentId, i.area_id AS AreaId, i.project_id AS ProjectId,
                it.inspection_type AS InspectionType, st.name AS InspectionStatus, st.past_tense_name AS InspectionPastStatusName,
                IFNULL(st.position, 0) AS Position, s.location_name AS SiteName, u.display_name AS RaisedByName, d.name AS DepartmentName";

        /// <summary>
        /// LEFT JOINs keep an inspection in the result even when its type, status, site, creator or
        /// department row is missing; the joined names are then null. The count query adds these
        /// joins too, because the search clause refers to it.inspection_type.
        /// </summary>
        private const string InspectionRowJoins = @"LEFT JOIN inspection_types it ON it.id = i.inspection_type_id
                LEFT JOIN inspection_statuses st ON st.id = i.inspection_status_id
                LEFT JOIN incident_locations s ON s.id = i.site_id
                LEFT JOIN users u ON u.id = i.created_by
                LEFT JOIN departments d ON d.id = i.department_id";

        /// <summary>
        /// Materialises the rows with ToList inside the try, so every row has been read before
        /// CloseConnection runs in the finally block.
        /// </summary>
        private List<T> QueryRows<T>(string sql, object param)
        {
            // Starts as false so that if OpenConnection throws, the finally block passes false to
            // CloseConnection.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<T>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Uses the same open and close pattern as QueryRows and returns the affected-row count
        /// that Dapper's Execute reports.
        /// </summary>
        private int ExecuteSql(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's inspections by the filter, newest first; PageLimit 0 returns all.
        /// PageNumber is the row offset.
        /// </summary>
        public GetAllInspectionResponseDTO GetAllInspections(int orgId, InspectionFilterDBO filter)
        {
            // A null filter becomes a default instance, so the property reads below cannot throw.
            filter = filter ?? new InspectionFilterDBO();
            // Only rows with status 1 are listed. Every optional clause below is appended with
            // AND, so each filter narrows this base set.
            var where = new StringBuilder(" WHERE i.organisation_id = @OrgId AND i.status = 1");
            // A list filter is added only when it has items, so a null or empty list means no
            // restriction rather than no match. Dapper expands each IN @list parameter into one
            // parameter per item.
            if (filter.SiteId != null && filter.SiteId.Any()) where.Append(" AND i.site_id IN @SiteId");
            if (filter.CompanyId != null && filter.CompanyId.Any()) where.Append(" AND i.company_id IN @CompanyId");
            if (filter.DepartmentId != null && filter.DepartmentId.Any()) where.Append(" AND i.department_id IN @DepartmentId");
            if (filter.InspectionTypeId != null && filter.InspectionTypeId.Any()) where.Append(" AND i.inspection_type_id IN @InspectionTypeId");
            if (filter.InspectionStatusId != null && filter.InspectionStatusId.Any()) where.Append(" AND i.inspection_status_id IN @InspectionStatusId");
            if (filter.AssetId != null && filter.AssetId.Any()) where.Append(" AND i.asset_id IN @AssetId");
            if (filter.ProjectIds != null && filter.ProjectIds.Any()) where.Append(" AND i.project_id IN @ProjectIds");
            if (filter.AreaIds != null && filter.AreaIds.Any()) where.Append(" AND i.area_id IN @AreaIds");
            // EXISTS returns each inspection once even when several of its active assignees match.
            // A join here would repeat the inspection once per matching assignee.
            if (filter.AssignedTo != null && filter.AssignedTo.Any())
                where.Append(" AND EXISTS (SELECT 1 FROM inspection_assignees ia WHERE ia.inspection_id = i.id AND ia.status = 1 AND ia.assigned_to IN @AssignedTo)");
            if (filter.SaveStatus.HasValue) where.Append(" AND i.save_status = @SaveStatus");
            // Both date bounds are inclusive, compared against created_on.
            if (filter.FromDate.HasValue) where.Append(" AND i.created_on >= @FromDate");
            if (filter.ToDate.HasValue) where.Append(" AND i.created_on <= @ToDate");
            // The search covers the uid, the name and the joined type name, and is a contains
            // match because Search is wrapped in % below.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm)) where.Append(" AND (i.uid LIKE @Search OR i.name LIKE @Search OR it.inspection_type LIKE @Search)");

            // Both the row query and the count query use this one parameter object. Offset clamps
            // a negative PageNumber to 0, and SaveStatus is cast to a nullable int so it is sent
            // as a number. When there is no search term, Search is just "%%", but nothing reads it
            // because the search clause was not added.
            var param = new
            {
                OrgId = orgId, filter.SiteId, filter.CompanyId, filter.DepartmentId, filter.InspectionTypeId, filter.InspectionStatusId, filter.AssetId,
                filter.ProjectIds, filter.AreaIds, filter.AssignedTo, SaveStatus = (int?)filter.SaveStatus, filter.FromDate, filter.ToDate,
                Search = "%" + filter.SearchTerm + "%", Offset = Math.Max(filter.PageNumber, 0), Limit = filter.PageLimit
            };
            // MySQL's LIMIT offset, count treats PageNumber as a row offset. For example,
            // PageNumber 20 with PageLimit 10 returns rows 21 to 30. A PageLimit of 0 or less adds
            // no LIMIT and returns every match.
            string paging = filter.PageLimit > 0 ? " LIMIT @Offset, @Limit" : string.Empty;
            // id DESC breaks ties between equal created_on values, which keeps the order stable
            // from one page to the next.
            var rows = QueryRows<InspectionResponseDBO>("SELECT " + InspectionRowColumns + " FROM inspections i " + InspectionRowJoins + where +
                " ORDER BY i.created_on DESC, i.id DESC" + paging + ";", param);
            // The same WHERE clause without LIMIT gives the total number of matches across all
            // pages. FirstOrDefault would give 0 if no row came back.
            int total = QueryRows<int>("SELECT COUNT(*) FROM inspections i " + InspectionRowJoins + where + ";", param).FirstOrDefault();
            return new GetAllInspectionResponseDTO { Inspections = rows, TotalRecordCount = total };
        }

        /// <summary>
        /// Returns an asset's inspections with status 1, newest first. A limit of 0 or less returns
        /// all of them.
        /// </summary>
        public List<InspectionResponseDBO> GetInspectionsByAssetId(int orgId, int assetId, int limit)
        {
            return QueryRows<InspectionResponseDBO>("SELECT " + InspectionRowColumns + " FROM inspections i " + InspectionRowJoins +
                " WHERE i.organisation_id = @OrgId AND i.asset_id = @AssetId AND i.status = 1 ORDER BY i.created_on DESC, i.id DESC" +
                (limit > 0 ? " LIMIT @Limit" : string.Empty) + ";", new { OrgId = orgId, AssetId = assetId, Limit = limit });
        }

        /// <summary>
        /// Returns the config_checks text of the newest status-1 checks row, chosen by highest id,
        /// or null when there is none.
        /// </summary>
        public string GetInspectionChecks(int inspectionId)
        {
            return QueryRows<string>("SELECT config_checks FROM inspection_checks WHERE inspection_id = @Id AND status = 1 ORDER BY id DESC LIMIT 1;",
                new { Id = inspectionId }).FirstOrDefault();
        }

        /// <summary>
        /// IFNULL keeps the stored value for every request field that is null, so callers send only
        /// the fields that change. For the same reason, this method cannot clear a column to NULL.
        /// The modifier and the modification time are always written.
        /// </summary>
        public void UpdateInspectionDetails(int inspectionId, InspectionUpdateRequestDTO request, int modifiedBy)
        {
            ExecuteSql(@"UPDATE inspections SET
                    inspection_status_id = IFNULL(@InspectionStatusId, inspection_status_id),
                    department_id = IFNULL(@DepartmentId, department_id),
                    asset_id = IFNULL(@AssetId, asset_id),
                    asset_type_id = IFNULL(@AssetTypeId, asset_type_id),
                    process_id = IFNULL(@ProcessId, process_id),
                    company_id = IFNULL(@CompanyId, company_id),
                    location = IFNULL(@Location, location),
                    project_id = IFNULL(@ProjectId, project_id),
                    area_id = IFNULL(@AreaId, area_id),
                    due_date = IFNULL(@DueDate, due_date),
                    save_status = IFNULL(@SaveStatus, save_status),
                    modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                WHERE id = @Id;", new
            {
                Id = inspectionId, request.InspectionStatusId, request.DepartmentId, request.AssetId, request.AssetTypeId, request.ProcessId,
                request.CompanyId, request.Location, request.ProjectId, request.AreaId, request.DueDate, SaveStatus = (int?)request.SaveStatus,
                ModifiedBy = modifiedBy
            });
        }

        /// <summary>
        /// The INSERT and LAST_INSERT_ID run as one command on the same connection, so the scalar
        /// returned is the id of the new history row. The entity type enum is stored as its int
        /// value.
        /// </summary>
        public int InsertInspectionComment(int entityId, InspectionCommentEntityType entityType, string comments, int commentedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(@"INSERT INTO inspection_history (entity_id, entity_type, comments, commented_by, created_on, status)
                    VALUES (@EntityId, @EntityType, @Comments, @CommentedBy, UTC_TIMESTAMP(), 1); SELECT LAST_INSERT_ID();",
                    new { EntityId = entityId, EntityType = (int)entityType, Comments = comments, CommentedBy = commentedBy });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A null status counts as 1 for this query. The LEFT JOIN on users keeps a comment even
        /// when its author row is missing, with the name and photo then null. Comments come newest
        /// first, with id breaking ties.
        /// </summary>
        public List<InspectionHistoryDBO> GetInspectionHistory(int entityId, InspectionCommentEntityType entityType)
        {
            return QueryRows<InspectionHistoryDBO>(@"SELECT h.id AS Id, h.entity_id AS EntityId, h.entity_type AS EntityType, h.comments AS Comments,
                    h.created_on AS CreatedOn, h.commented_by AS CommentedById, u.display_name AS CommentedByDisplayName, u.photo AS CreatedByPicture,
                    IFNULL(h.status, 1) AS Status
                FROM inspection_history h LEFT JOIN users u ON u.id = h.commented_by
                WHERE h.entity_id = @EntityId AND h.entity_type = @EntityType AND IFNULL(h.status, 1) = 1
                ORDER BY h.created_on DESC, h.id DESC;", new { EntityId = entityId, EntityType = (int)entityType });
        }

        /// <summary>
        /// A null collection inserts nothing. Each attachment is a separate statement that opens
        /// and closes its own connection with no transaction around them, so rows inserted before a
        /// failing one remain.
        /// </summary>
        public void InsertAttachments(IEnumerable<InspectionAttachmentDBO> attachments)
        {
            foreach (var a in attachments ?? Enumerable.Empty<InspectionAttachmentDBO>())
            {
                ExecuteSql(@"INSERT INTO attachments (entity_type, entity_id, attachment_type, path, created, created_by, file_name, status)
                    VALUES (@EntityType, @EntityId, @AttachmentTypeName, @Path, @Created, @CreatedBy, @FileName, 1);",
                    new { EntityType = (int?)a.EntityType, a.EntityId, a.AttachmentTypeName, a.Path, a.Created, a.CreatedBy, a.FileName });
            }
        }

        /// <summary>
        /// Returns the attachments whose status is 1 or null for one entity. The entity type enum
        /// is compared as its int value.
        /// </summary>
        public List<InspectionAttachmentDBO> GetAttachments(EntityType entityType, int entityId)
        {
            return QueryRows<InspectionAttachmentDBO>(@"SELECT id AS Id, entity_type AS EntityType, entity_id AS EntityId, attachment_type AS AttachmentTypeName,
                    path AS Path, created_by AS CreatedBy, created AS Created, file_name AS FileName
                FROM attachments WHERE entity_type = @EntityType AND entity_id = @EntityId AND IFNULL(status, 1) = 1;",
                new { EntityType = (int)entityType, EntityId = entityId });
        }

        /// <summary>
        /// The inner join on inspection_tasks returns only tasks linked to this inspection by a
        /// link whose status is 1 or null. The task must also belong to the organisation and have
        /// status 1. Site, category and status names come from LEFT JOINs and may be null.
        /// </summary>
        public List<TaskDTO> GetInspectionAssociatedTasks(int orgId, int inspectionId)
        {
            return QueryRows<TaskDTO>(@"SELECT t.id AS Id, t.task_uid AS TaskUid, t.site_id AS SiteId, il.location_name AS SiteName,
                    t.organisation_id AS OrganisationId, tc.name AS CategoryName, t.due_date AS DueDate, ts.name AS TaskStatusName,
                    t.status AS Status, t.priority AS Priority, t.task_title AS TaskTitle, t.task_description AS TaskDescription,
                    t.created_on AS CreatedOn, t.created_by AS CreatedBy
                FROM tasks t
                JOIN inspection_tasks itk ON itk.task_id = t.id AND itk.inspection_id = @InspectionId AND IFNULL(itk.status, 1) = 1
                LEFT JOIN incident_locations il ON il.id = t.site_id
                LEFT JOIN task_categories tc ON tc.id = t.category_id
                LEFT JOIN task_statuses ts ON ts.id = t.task_status
                WHERE t.organisation_id = @OrgId AND t.status = 1;", new { OrgId = orgId, InspectionId = inspectionId });
        }

        /// <summary>
        /// Returns the new type's id through LAST_INSERT_ID on the same command. Frequency is
        /// stored as its ToString text and the enums as ints. The creator and the UTC time are
        /// written to both the created and the modified columns.
        /// </summary>
        public int InsertInspectionType(InspectionTypeDBO type)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(@"INSERT INTO inspection_types (inspection_type, short_code, frequency, asset_type_id, organisation_id, config,
                        save_status, inspection_based_on, is_for_qr_user, created_on, created_by, modified_on, modified_by, status)
                    VALUES (@InspectionTypeName, @ShortCode, @Frequency, @AssetTypeId, @OrganisationId, @ConfigString,
                        @SaveStatus, @InspectionBasedOn, @IsForQrUser, UTC_TIMESTAMP(), @CreatedBy, UTC_TIMESTAMP(), @CreatedBy, 1);
                    SELECT LAST_INSERT_ID();", new
                {
                    type.InspectionTypeName, type.ShortCode, Frequency = type.Frequency.ToString(), type.AssetTypeId, type.OrganisationId, type.ConfigString,
                    SaveStatus = (int)type.SaveStatus, InspectionBasedOn = (int)type.InspectionBasedOn, type.IsForQrUser, type.CreatedBy
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A null ConfigString keeps the stored config, while every other listed column is
        /// overwritten. Only a status-1 type of the given organisation is matched, and the
        /// affected-row count is discarded.
        /// </summary>
        public void UpdateInspectionType(InspectionTypeDBO type)
        {
            ExecuteSql(@"UPDATE inspection_types SET inspection_type = @InspectionTypeName, frequency = @Frequency, config = IFNULL(@ConfigString, config),
                    save_status = @SaveStatus, inspection_based_on = @InspectionBasedOn, is_for_qr_user = @IsForQrUser,
                    modified_on = UTC_TIMESTAMP(), modified_by = @ModifiedBy
                WHERE id = @InspectionTypeId AND organisation_id = @OrganisationId AND status = 1;", new
            {
                type.InspectionTypeId, type.OrganisationId, type.InspectionTypeName, Frequency = type.Frequency.ToString(), type.ConfigString,
                SaveStatus = (int)type.SaveStatus, InspectionBasedOn = (int)type.InspectionBasedOn, type.IsForQrUser, type.ModifiedBy
            });
        }

        /// <summary>
        /// exceptId leaves one id out of the check, so renaming an existing type does not clash
        /// with its own row. Only types with status 1 count.
        /// </summary>
        public bool InspectionTypeNameExists(int orgId, string name, int exceptId)
        {
            return QueryRows<int>("SELECT id FROM inspection_types WHERE organisation_id = @OrgId AND inspection_type = @Name AND status = 1 AND id <> @ExceptId;",
                new { OrgId = orgId, Name = name, ExceptId = exceptId }).Any();
        }

        /// <summary>
        /// Replaces a type's sites, asset types, processes and inspector roles with the given ones.
        /// </summary>
        public void ReplaceInspectionTypeMappings(int orgId, int inspectionTypeId, List<int> siteIds, List<int> assetTypeIds, List<int> processIds, List<int> roleIds, int userId)
        {
            // Holds the shared parameters for the deactivating updates. Each insert builds its own
            // parameters.
            var p = new { TypeId = inspectionTypeId, OrgId = orgId, UserId = userId };
            // A null list leaves that mapping untouched. An empty list sets every existing mapping
            // to status 0 and adds none. Deactivation must run before the inserts, or the new rows
            // would be set to 0 as well. Nothing below de-duplicates the ids, and no transaction
            // is used, so a failure partway leaves the earlier statements applied.
            if (siteIds != null)
            {
                ExecuteSql("UPDATE inspection_type_sites SET status = 0 WHERE inspection_type_id = @TypeId;", p);
                foreach (var siteId in siteIds)
                    ExecuteSql("INSERT INTO inspection_type_sites (inspection_type_id, site_id, status) VALUES (@TypeId, @SiteId, 1);", new { TypeId = inspectionTypeId, SiteId = siteId });
            }
            if (assetTypeIds != null)
            {
                ExecuteSql("UPDATE inspection_type_asset_types SET status = 0 WHERE inspection_type_id = @TypeId;", p);
                // Asset type mappings are written through InsertInspectionTypeAssetTypeMapping
                // with the acting userId, unlike the inline inserts of the other three mappings.
                foreach (var assetTypeId in assetTypeIds)
                    InsertInspectionTypeAssetTypeMapping(inspectionTypeId, assetTypeId, userId);
            }
            if (processIds != null)
            {
                ExecuteSql("UPDATE inspection_type_processes SET status = 0 WHERE inspection_type_id = @TypeId;", p);
                foreach (var processId in processIds)
                    ExecuteSql("INSERT INTO inspection_type_processes (inspection_type_id, organisation_id, process_list_id, status) VALUES (@TypeId, @OrgId, @ProcessId, 1);",
                        new { TypeId = inspectionTypeId, OrgId = orgId, ProcessId = processId });
            }
            if (roleIds != null)
            {
                ExecuteSql("UPDATE inspection_type_inspector_roles SET status = 0 WHERE inspection_type_id = @TypeId;", p);
                foreach (var roleId in roleIds)
                    ExecuteSql("INSERT INTO inspection_type_inspector_roles (inspection_type_id, mimeto_role_id, status) VALUES (@TypeId, @RoleId, 1);",
                        new { TypeId = inspectionTypeId, RoleId = roleId });
            }
        }

        /// <summary>
        /// IFNULL turns null save_status, inspection_based_on and is_for_qr_user values into 0
        /// before they are mapped.
        /// </summary>
        private const string InspectionTypeColumns = @"it.id AS InspectionTypeId, it.inspection_type AS InspectionTypeName, it.frequency AS Frequency,
                it.organisation_id AS OrganisationId, it.status AS Status, it.created_on AS CreatedOn, it.modified_on AS ModifiedOn,
                it.created_by AS CreatedBy, it.modified_by AS ModifiedBy, it.config AS ConfigString, IFNULL(it.save_status, 0) AS SaveStatus,
                IFNULL(it.inspection_based_on, 0) AS InspectionBasedOn, IFNULL(it.is_for_qr_user, 0) AS IsForQrUser";

        /// <summary>
        /// Returns null when the type is not found for the organisation or does not have status 1.
        /// Otherwise the mappings are filled in before it is returned.
        /// </summary>
        public InspectionTypeByIdDTO GetInspectionTypeDetails(int orgId, int inspectionTypeId)
        {
            var type = QueryRows<InspectionTypeByIdDTO>("SELECT " + InspectionTypeColumns +
                " FROM inspection_types it WHERE it.id = @Id AND it.organisation_id = @OrgId AND it.status = 1;", new { Id = inspectionTypeId, OrgId = orgId }).FirstOrDefault();
            if (type == null) return null;
            FillInspectionTypeMappings(type);
            return type;
        }

        public InspectionTypeResponseDTO GetAllInspectionTypes(int orgId, InspectionTypeFilter filter)
        {
            filter = filter ?? new InspectionTypeFilter();
            var where = new StringBuilder(" WHERE it.organisation_id = @OrgId AND it.status = 1");
            // EXISTS lists a type once even when several of its active sites match the filter.
            if (filter.SiteId != null && filter.SiteId.Any())
                where.Append(" AND EXISTS (SELECT 1 FROM inspection_type_sites its WHERE its.inspection_type_id = it.id AND its.status = 1 AND its.site_id IN @SiteId)");
            if (filter.SaveStatus.HasValue) where.Append(" AND IFNULL(it.save_status, 0) = @SaveStatus");
            if (filter.IsForQrUser.HasValue) where.Append(" AND IFNULL(it.is_for_qr_user, 0) = @IsForQrUser");
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm)) where.Append(" AND it.inspection_type LIKE @Search");
            var param = new
            {
                OrgId = orgId, filter.SiteId, SaveStatus = (int?)filter.SaveStatus, filter.IsForQrUser, Search = "%" + filter.SearchTerm + "%",
                Offset = Math.Max(filter.PageNumber, 0), Limit = filter.PageLimit
            };
            // Sorts by type name. As in GetAllInspections, PageNumber is used as a row offset, and
            // a PageLimit of 0 or less returns every type.
            var types = QueryRows<InspectionTypeByIdDTO>("SELECT " + InspectionTypeColumns + " FROM inspection_types it" + where +
                " ORDER BY it.inspection_type" + (filter.PageLimit > 0 ? " LIMIT @Offset, @Limit" : string.Empty) + ";", param);
            // Fills the mappings for each type on the page. This costs five queries per type plus
            // an attachment query, so a page of 10 types runs 60 extra queries.
            types.ForEach(FillInspectionTypeMappings);
            int total = QueryRows<int>("SELECT COUNT(*) FROM inspection_types it" + where + ";", param).FirstOrDefault();
            return new InspectionTypeResponseDTO { InspectionTypes = types, TotalRecordCount = total };
        }

        private void FillInspectionTypeMappings(InspectionTypeByIdDTO type)
        {
            var p = new { TypeId = type.InspectionTypeId };
            // A blank ConfigString becomes a null Config. Text that is not valid JSON makes
            // JToken.Parse throw, which fails the whole read.
            type.Config = string.IsNullOrWhiteSpace(type.ConfigString) ? null : JToken.Parse(type.ConfigString);
            type.Sites = QueryRows<InspectionTypeSiteDBO>(@"SELECT its.inspection_type_id AS InspectionTypeId, its.site_id AS SiteId, s.location_name AS SiteName
                FROM inspection_type_sites its LEFT JOIN incident_locations s ON s.id = its.site_id WHERE its.inspection_type_id = @TypeId AND its.status = 1;", p);
            // SiteIds and SiteId are set to the same list instance, so a change through one is
            // visible through the other.
            type.SiteIds = type.Sites.Select(s => s.SiteId).ToList();
            type.SiteId = type.SiteIds;
            type.AssetTypes = QueryRows<InspectionTypeAssetTypeDTO>(@"SELECT ita.asset_type_id AS AssetTypeId, at.asset_type AS AssetTypeName
                FROM inspection_type_asset_types ita LEFT JOIN asset_types at ON at.id = ita.asset_type_id WHERE ita.inspection_type_id = @TypeId AND ita.status = 1;", p);
            type.Processes = QueryRows<InspectionTypeProcessDto>(@"SELECT itp.process_list_id AS ProcessId, pl.process_name AS ProcessName
                FROM inspection_type_processes itp LEFT JOIN process_lists pl ON pl.id = itp.process_list_id WHERE itp.inspection_type_id = @TypeId AND itp.status = 1;", p);
            // Joins the names with ", ". A mapping whose joined name row is missing contributes an
            // empty entry.
            type.AssetTypeNames = string.Join(", ", type.AssetTypes.Select(a => a.AssetTypeName));
            type.ProcessNames = string.Join(", ", type.Processes.Select(a => a.ProcessName));
            type.RoleIds = QueryRows<int>("SELECT mimeto_role_id FROM inspection_type_inspector_roles WHERE inspection_type_id = @TypeId AND status = 1;", p);
            // Attachments are read with the InspectionTypeAssociatedDocuments entity type and the
            // type's id.
            type.Attachments = GetAttachments(EntityType.InspectionTypeAssociatedDocuments, type.InspectionTypeId);
        }
    }
}
