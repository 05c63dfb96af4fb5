/*
 * Dapper reads and writes for sites (incident_locations), their images and module associations,
 * incident assignees and monthly resolved-incident statistics, all run on the shared _conn field.
 * Each method builds parameterised SQL, calls OpenConnection, makes one Dapper call and passes the
 * flag it got (or false) to CloseConnection in a finally block, so the close step runs on success
 * and on exceptions alike. The two association list writers skip OpenConnection when handed a
 * transaction. GetAllIncidentsOfDivisionsInOrg and GetResolvedIncidentsByDateMonth split a month's
 * resolved incidents by creation month, and the incident_stats methods read and rewrite the row
 * kept per division, month and year.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
    using Dapper;
    using IncidentReporter.DAL.Models;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public partial class IncidentsRepo : BaseRepo
    {
        /// <summary>
        /// Resolved incidents of one organisation that are linked to one asset through
        /// incident_assets, with resolved_on inside the given range; each IncidentDBO has only id,
        /// organisation, created and resolved_on filled.
        /// </summary>
        public List<IncidentDBO> GetResolvedIncidentIds(AssetOrganisationDBO assetOrg, string startDateStr, string endDateStr)
        {
            // Starts false so that, if anything throws before OpenConnection returns, the finally
            // block hands false to CloseConnection.
            bool isOpened = false;
            try
            {
                // BETWEEN includes both ends. Because the join runs through incident_assets, an
                // incident comes back once for each incident_assets row that links it to the
                // asset.
                var strQuery = @"SELECT i.id AS Id, 
                                    i.organisation_id AS OrganisationId,
                                    i.created AS Created, 
                                    i.resolved_on AS ResolvedOn 
                                    FROM incidents as i
                                    INNER JOIN incident_assets AS ia ON ia.incident_id = i.id
                                    WHERE organisation_id = @orgId 
                                    AND ia.asset_id = @assetId
                                    AND status = 1
                                    AND resolved_on IS NOT NULL 
                                    AND resolved_on BETWEEN @startDateStr AND @endDateStr;";

                // Dapper binds by property name, so these names must match the @placeholders in
                // the SQL text.
                var parameters = new
                {
                    orgId = assetOrg.OrganisationId,
                    assetId = assetOrg.AssetId,
                    startDateStr = startDateStr,
                    endDateStr = endDateStr
                };
                
                
                // The connection is opened only after the SQL and parameters are ready, right
                // before the one statement that needs it.
                isOpened = OpenConnection();

                // Dapper's Query buffers by default and ToList hands back a plain list, so the
                // caller never enumerates rows after CloseConnection has run.
                return _conn.Query<IncidentDBO>(strQuery, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// All active incidents of one organisation created inside the OSHAExcelFilter's date
        /// range, newest first, with reporter, assignee, site, division and status details joined
        /// in.
        /// </summary>
        public List<IncidentDBO> GetIncidentByDateRange(OSHAExcelFilter oSHAExcelFilter)
        {
            bool isOpened = false;
            try
            {
                // When anonymously_reported is set, the reporter's user id, name, mobile number
                // and country code come back as null, so the reporter cannot be identified from
                // this result. ul.email is wrapped in the same check. The left joins keep an
                // incident even when its location, reporter, organisation, division or assignee
                // row is missing. The inner join to incident_statuses drops any incident whose
                // status row is not active for the same organisation. SimilarIncidentsCount counts
                // active duplicate links where this incident is on either side of the pair.
                var queryBuilder = new StringBuilder(@"SELECT i.id as Id, 
                                                          i.incident_uid as IncidentUid,
                                                          i.image_count as ImageCount, 
                                                          i.location as Location,
                                                          i.longitude as Longitude,
                                                          i.latitude as Latitude,
                                                          i.organisation_id as OrganisationId,
                                                          i.incident_created_on as IncidentCreatedOn,
                                                          if(i.anonymously_reported,null,i.user_id) as UserId,
                                                          i.incident_description as IncidentDescription,
                                                          i.anonymously_reported as AnonymouslyReported,
                                                          i.status as Status,
                                                          i.division_id as DivisionId,
                                                          i.created as CreatedOn,
                                                          i.modified as ModifiedOn,
                                                          if(i.anonymously_reported,null,u.display_name) as ReportedBy,
                                                          o.organisation_name as OrganisationName,
                                                          o.owner_id as OrgOwnerId,
                                                          o.address as OrgAddress,
                                                          o.can_resolve_incidents as CanResolveIncidents,
                                                          od.division_name as DivisionName,
                                                          if(i.anonymously_reported,null,u.mobile_number) as MobileNumber,
                                                          if(i.anonymously_reported,null,c.phone_code) as CountryCode,
                                                          i.incident_status as IncidentStatus,
                                                          i.incident_status_id AS IncidentStatusId,
                                                          ts.name AS IncidentStatusName,
                                                          i.comments as Comments,
                                                          i.users_involved as UsersInvolved,
                                                          (SELECT COUNT(*) from duplicate_incidents WHERE (incident_id = i.id OR duplicate_incident_id = i.id) AND status=1 ) as SimilarIncidentsCount,
                                                          i.owner_id as OwnerId,
                                                          if(i.anonymously_reported,null,ul.email) as UserEmail,
                                                          i.assigned_to as AssignedToID,
                                                          l.location_name as LocationName,
                                                          l.id as LocationId,
                                                          if(u1.mobile_number,null,u1.user_uid) as UserUid,
                                                          u1.display_name as AssignedToName,
                                                          i.severity as Severity,
                                                          i.target_date as TargetDate,
                                                          i.resolved_on as ResolvedOn,
                                                          i.others_involved as OthersInvolved,
                                                          i.resolved_by as ResolvedById,
                                                          i.assigned_on as AssignedOn
                                                          from incidents as i 
                                                          left join incident_locations l on i.location_id = l.id AND
                                                            l.status = @Status AND l.is_active = @Status
                                                          left join users u on i.user_id=u.id  
                                                          left join countries c on u.country_id=c.id
                                                          left join organisations o on i.organisation_id=o.id
                                                          left join organisation_divisions od on i.division_id=od.id
                                                          left join user_logins ul on ul.user_id = i.user_id
                                                          left join users u1 on i.assigned_to=u1.id
                                                          INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                                        where i.status=1 AND i.created BETWEEN @fromDate AND @toDate AND i.organisation_id = @orgId order by i.created desc");


                
                // Status (RecordStatus.Active) drives the site and status-row checks, while the
                // incident's own status is matched against the literal 1 in the WHERE clause.
                // fromDate and toDate bound i.created inclusively; incident_created_on and
                // resolved_on are not filtered.
                var parameters = new
                {
                    fromDate =  oSHAExcelFilter.FromDate,
                    toDate = oSHAExcelFilter.ToDate,
                    orgId = oSHAExcelFilter.OrganisationId,
                    Status = RecordStatus.Active
                 };

                isOpened = OpenConnection();

                // The StringBuilder holds one fixed text with nothing appended, so ToString yields
                // the SQL exactly as written.
                return _conn.Query<IncidentDBO>(queryBuilder.ToString(), parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// User ids linked through incident_sites to any of the given sites, limited to sites of
        /// the organisation that are active on both status and is_active; GROUP BY returns each
        /// user once, in ascending id order, even when the user is linked to several of the sites.
        /// </summary>
        public List<int> GetDistinctUserIdsBySiteIds(int organisationId, List<int> siteIds)
        {
            bool isOpened = false;
            try
            {
                // Dapper expands @SiteIds into one parameter per list element, so the IN list
                // grows with siteIds; the organisations join only requires that the site's
                // organisation row exists.
                var strQuery = @"SELECT i.user_id 
                                        FROM incident_sites AS i
                                        INNER JOIN incident_locations AS il ON il.id = i.incident_location_id
                                        INNER JOIN organisations AS o ON o.id = il.organisation_id
                                        WHERE i.incident_location_id IN @SiteIds 
                                        AND il.organisation_id = @OrganisationId AND il.status = @Status AND il.is_active = @Status GROUP BY i.user_id ORDER BY i.user_id ASC ;";


                var parameters = new
                {
                    SiteIds = siteIds,
                    OrganisationId = organisationId,
                    Status = 1
                };

                isOpened = OpenConnection();

                return _conn.Query<int>(strQuery, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the short code when an active (status 1) site of the organisation already uses
        /// it, or null when none does, so a non-null result means the code is taken; is_active is
        /// not checked, so a deactivated but undeleted site still counts.
        /// </summary>
        public string GetSiteShortCode(string SiteShortCode, int orgId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT il.short_code
                                        from incident_locations as il
                                where il.short_code = @SiteShortCode AND il.organisation_id = @orgId AND il.status = 1";

                // Anonymous-type members take the variable names, so SiteShortCode and orgId bind
                // to @SiteShortCode and @orgId.
                var parameters = new
                {
                    SiteShortCode,
                    orgId
                };

                isOpened = OpenConnection();

                // FirstOrDefault turns no rows into null; a non-null result is the stored code,
                // which can differ in letter case from the input when the column's collation
                // ignores case.
                return _conn.Query<string>(strQuery, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Name of the site with this id whatever its organisation, status or is_active, or null
        /// when no row has that id.
        /// </summary>
        public string GetSiteNameBySiteId(int siteId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT location_name
                                        FROM incident_locations 
                                        WHERE id = @SiteId;";

                var parameters = new
                {
                    SiteId = siteId
                };

                isOpened = OpenConnection();

                return _conn.Query<string>(strQuery, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same clash check as GetSiteShortCode but ignoring the site whose id is locationId, for
        /// edits: if site 7 already holds code X and is saved again with X, row 7 is skipped and
        /// null comes back; if another active site of the organisation holds X, X comes back.
        /// </summary>
        public string GetSiteShortCodeIds(string siteShortCode, int orgId, int locationId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT il.short_code
                                        from incident_locations as il
                                where il.id != @LocationId AND
                                      il.short_code = @SiteShortCode AND
                                      il.status = @Status AND
                                      il.organisation_id = @OrgId";

                var parameters = new
                {
                    SiteShortCode = siteShortCode,
                    Status = RecordStatus.Active,
                    OrgId = orgId,
                    LocationId = locationId,
                };

                isOpened = OpenConnection();

                return _conn.Query<string>(strQuery, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Active incidents whose user_id is this user, with only id, uid, organisation, dates and
        /// status filled plus the organisation name. The filter uses user_id directly, so the
        /// user's anonymously reported incidents are included, and the left join keeps an incident
        /// whose organisation row is missing, leaving OrganisationName null.
        /// </summary>
        public List<IncidentDBO> GetIncidentBySystemUserId(int systemUserId)
        {
            bool isOpened = false;
            try
            {
                var queryBuilder = @"SELECT i.id as Id, 
                                        i.incident_uid as IncidentUid,
                                        i.organisation_id as OrganisationId,
                                        i.incident_created_on as IncidentCreatedOn,
                                        i.status as Status,
                                        i.created as CreatedOn,
                                        i.modified as ModifiedOn,
                                        o.organisation_name as OrganisationName
                                        from incidents as i 
                                        left join organisations o on i.organisation_id=o.id
                                        where i.user_id = @SystemUserId AND i.status=@Status;";

                // Status is cast to int here while several other methods pass RecordStatus.Active
                // uncast; Dapper sends an enum as its underlying number either way.
                var parameters = new
                {
                    SystemUserId = systemUserId,
                    Status = (int)RecordStatus.Active
                };
                
                isOpened = OpenConnection();

                return _conn.Query<IncidentDBO>(queryBuilder, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// ptw_company_id of the user's user_companies row in the organisation; FirstOrDefault on
        /// int gives 0 when there is no such row, and the first returned row when there are
        /// several.
        /// </summary>
        public int GetCompanyIdByOrgIdAndUserId(int orgId, int userId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = "SELECT ptw_company_id FROM user_companies WHERE organisation_id = @orgId AND user_id = @userId";
                var parameters = new
                {
                    orgId,
                    userId
                };

                isOpened = OpenConnection();

                return _conn.Query<int>(strQuery, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True only when the user's user_organisation row in the organisation has user_type equal
        /// to Contractor, compared ignoring case.
        /// </summary>
        public bool CheckUserIsContractor(int orgId, int userId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = "SELECT user_type FROM user_organisation WHERE organisation_id = @orgId AND user_id = @userId";
                var parameters = new
                {
                    orgId,
                    userId
                };

                isOpened = OpenConnection();

                var userType = _conn.Query<string>(strQuery, parameters).FirstOrDefault();

                // A missing row and a NULL user_type both give null here, and ?? false turns that
                // into false.
                return userType?.Equals("Contractor", StringComparison.OrdinalIgnoreCase) ?? false;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Stored path of the site's QR code image. QueryFirstAsync throws
        /// InvalidOperationException when no row has this id, unlike the FirstOrDefault lookups
        /// elsewhere in the class; a row whose path is NULL returns null.
        /// </summary>
        public async Task<string> GetSiteQrCodeImagePath(int incidentLocationId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT qr_code_png_path from incident_locations where id = @incidentLocationId";

                var parameters = new
                {
                    incidentLocationId = incidentLocationId 
                };

                isOpened = OpenConnection();

                // Awaiting inside the try keeps the finally block, and so CloseConnection, from
                // running until the query has finished.
                return await _conn.QueryFirstAsync<string>(strQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Attendance counterpart of GetSiteQrCodeImagePath: reads qr_code_attendance_png_path with
        /// the same throw-on-missing-row behaviour.
        /// </summary>
        public async Task<string> GetSiteAttendanceQrCodeImagePath(int incidentLocationId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT qr_code_attendance_png_path from incident_locations where id = @incidentLocationId";

                var parameters = new
                {
                    incidentLocationId = incidentLocationId
                };

                isOpened = OpenConnection();

                return await _conn.QueryFirstAsync<string>(strQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Id of an active site of the organisation (status and is_active both matched to Status),
        /// or 0 when it has none. The SQL has no ORDER BY, so which of several active sites comes
        /// first is left to the database.
        /// </summary>
        public int GetFirstSiteIdByOrganisationId(int orgId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT id FROM incident_locations 
                            WHERE organisation_id = @orgId AND status = @Status AND is_active = @Status;";

                var parameters = new
                {
                    orgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                return _conn.Query<int>(strQuery, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one site image row and returns its new id; Dapper reads SiteId, Order, FilePath,
        /// Width, Height, Created and CreatedBy from siteImage by name, and its Id property is not
        /// used.
        /// </summary>
        public int InsertSiteImages(SiteImageDBO siteImage)
        {
            bool isOpened = false;
            try
            {
                // LAST_INSERT_ID runs in the same command on the same connection, so it returns
                // the id generated by this INSERT and ExecuteScalar reads that single value.
                var strQuery = @"INSERT INTO site_images (site_id, image_order, filepath, width, height, created_on, created_by) 
                            VALUES (@SiteId, @Order, @FilePath, @Width, @Height, @Created, @CreatedBy);
                                    SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();

                return _conn.ExecuteScalar<int>(strQuery.ToString(), siteImage);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Rewrites image_order, width and height of existing images by Id; site_id, filepath and
        /// the created fields keep their stored values. A null or empty list returns before any
        /// connection is opened.
        /// </summary>
        public void UpdateSiteImagesBulk(List<SiteImageDBO> images)
        {
            bool isOpened = false;
            try
            {
                if (images == null || !images.Any())
                {
                    return;
                }

                var strQuery = @"UPDATE site_images 
                                    SET image_order = @Order, 
                                        width = @Width, 
                                        height = @Height
                                    WHERE id = @Id";
                                    
                
                isOpened = OpenConnection();

                // Passing a list makes Dapper run the UPDATE once per element with that element's
                // Id, Order, Width and Height; an Id with no row changes nothing and raises no
                // error.
                _conn.Execute(strQuery, images);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// All images of a site ordered by image_order, with no organisation check; the
        /// GetSiteImages(orgId, siteId) overload adds that check.
        /// </summary>
        public List<SiteImageDBO> GetSiteImages(int siteId)
        {
            bool isOpened = false;
            try
            {
                // Order is quoted as an alias because ORDER is a reserved word; every alias
                // matches a SiteImageDBO property name for Dapper's mapping.
                var strQuery = @"SELECT 
                                        id AS Id,
                                        site_id AS SiteId,
                                        image_order AS 'Order',
                                        filepath AS 'FilePath',
                                        width AS 'Width',
                                        height AS 'Height',
                                        created_on AS 'Created',
                                        created_by AS 'CreatedBy'
                                FROM site_images
                                WHERE site_id = @siteId
                                ORDER BY image_order;";
                var queryParams = new
                {
                    siteId = siteId
                };

                isOpened = OpenConnection();
                return _conn.Query<SiteImageDBO>(strQuery.ToString(), queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Removes the image rows whose ids are listed, rather than marking them; ids with no row
        /// are ignored, and Dapper expands the list into one parameter per id.
        /// </summary>
        public void DeleteSiteImagesByIds(List<int> imageIds)
        {
            bool isOpened = false;
            try
            {
                string strQuery = @"DELETE FROM site_images where id IN @Ids";

                var parameters = new
                {
                    Ids = imageIds
                };

                isOpened = OpenConnection();

                _conn.Execute(strQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Images of a site only when that site belongs to orgId: the join to incident_locations
        /// turns a site of another organisation into an empty list. The site's status is not
        /// checked.
        /// </summary>
        public List<SiteImageDBO> GetSiteImages(int orgId, int siteId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT 
                            si.id AS Id, 
                            si.site_id AS SiteId, 
                            si.image_order AS 'Order', 
                            si.filepath AS FilePath, 
                            si.height AS Height, 
                            si.width AS Width, 
                            si.created_on AS Created, 
                            si.created_by AS CreatedBy
                         FROM site_images si
                         JOIN incident_locations il ON si.site_id = il.id
                         WHERE si.site_id = @siteId 
                         AND il.organisation_id = @orgId
                         ORDER BY si.image_order ASC";

                var parameters = new
                {
                    siteId,
                    orgId
                };


                isOpened = OpenConnection();

                return _conn.Query<SiteImageDBO>(strQuery, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only id and filepath are selected, so every other SiteImageDBO property keeps its
        /// default; Dapper matches the lower-case columns to Id and FilePath ignoring case.
        /// </summary>
        public List<SiteImageDBO> GetSiteImageByIds(List<int> ids)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT id, filepath FROM site_images WHERE id IN @Ids";

                var parameters = new { Ids = ids, };

                isOpened = OpenConnection();

                return _conn.Query<SiteImageDBO>(strQuery, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Current (status 1) assignees of one incident; rows set to 0 by UpdateIncidentUserStatus
        /// are left out.
        /// </summary>
        public List<IncidentUserDBO> GetIncidentAssignees(long incidentId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT i.incident_id AS IncidentId, i.assigned_to AS AssignedTo
                         FROM incident_assignees AS i
                         WHERE i.status = 1 AND i.incident_id = @incidentId";

                var parameters = new
                {
                    incidentId
                };

                isOpened = OpenConnection();

                return _conn.Query<IncidentUserDBO>(strQuery, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Unassigns a user from an incident by setting status 0 on every matching
        /// incident_assignees row and stamping modified_on and modified_by; the rows stay in the
        /// table but drop out of the assignee queries. Rows already at 0 are stamped again.
        /// </summary>
        public void UpdateIncidentUserStatus(long incidentId, int assignedTo, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                // string.Format gets no arguments and the text has no braces, so the SQL passes
                // through unchanged.
                var strQuery = string.Format(@"
                UPDATE incident_assignees 
                SET status = 0, modified_on = @ModifiedOn, modified_by = @ModifiedBy
                WHERE incident_id = @IncidentId AND assigned_to = @AssignedTo");

                isOpened = OpenConnection();

                // ModifiedOn is taken in UTC at call time rather than from the caller.
                var parameters = new
                {
                    IncidentId = incidentId,
                    AssignedTo = assignedTo,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                };

                _conn.Execute(strQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one incident_assignees row with every value, Status and both timestamps
        /// included, taken from incidentUser; the method itself does no check for an existing row
        /// for the same incident and user.
        /// </summary>
        public void AssignIncidentToUser(IncidentUserDBO incidentUser)
        {
            bool isOpened = false;
            try
            {
                var strQuery = string.Format(@"
                INSERT INTO incident_assignees
                (incident_id, assigned_to, status, created_on, modified_on, created_by, modified_by)
                VALUES (@IncidentId, @AssignedTo, @Status, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy);");

                isOpened = OpenConnection();

                var parameters = new
                {
                    IncidentId = incidentUser.IncidentId,
                    AssignedTo = incidentUser.AssignedTo,
                    Status = incidentUser.Status,
                    CreatedOn = incidentUser.CreatedOn,
                    ModifiedOn = incidentUser.ModifiedOn,
                    CreatedBy = incidentUser.CreatedBy,
                    ModifiedBy = incidentUser.ModifiedBy
                };

                _conn.Execute(strQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts all given assignments with one multi-row INSERT, so they go to the database in a
        /// single statement.
        /// </summary>
        public void AssignIncidentsToUsers(List<IncidentUserDBO> incidentUsers)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"
                        INSERT INTO incident_assignees
                        (incident_id, assigned_to, status, created_on, modified_on, created_by, modified_by)
                        VALUES ";

                // valuesList collects one parenthesised VALUES tuple per element, and parameters
                // holds the matching values under names suffixed with the element's index.
                var valuesList = new List<string>();
                var parameters = new DynamicParameters();

                for (int i = 0; i < incidentUsers.Count; i++)
                {
                    var incidentUser = incidentUsers[i];
                    // The index suffix keeps the names unique inside one DynamicParameters: with
                    // two users the text becomes (@IncidentId0, ..., @ModifiedBy0), (@IncidentId1,
                    // ..., @ModifiedBy1) and 14 parameters are added.
                    valuesList.Add($"(@IncidentId{i}, @AssignedTo{i}, @Status{i}, @CreatedOn{i}, @ModifiedOn{i}, @CreatedBy{i}, @ModifiedBy{i})");

                    parameters.Add($"IncidentId{i}", incidentUser.IncidentId);
                    parameters.Add($"AssignedTo{i}", incidentUser.AssignedTo);
                    parameters.Add($"Status{i}", incidentUser.Status);
                    parameters.Add($"CreatedOn{i}", incidentUser.CreatedOn);
                    parameters.Add($"ModifiedOn{i}", incidentUser.ModifiedOn);
                    parameters.Add($"CreatedBy{i}", incidentUser.CreatedBy);
                    parameters.Add($"ModifiedBy{i}", incidentUser.ModifiedBy);
                }

                // The joined tuples follow the fixed column list after VALUES, and the semicolon
                // ends the statement.
                strQuery += string.Join(", ", valuesList) + ";";

                isOpened = OpenConnection();

                _conn.Execute(strQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// For the month and year of date: active incidents of active organisations and divisions
        /// whose status row has position 2 and whose resolved_on falls in that month while created
        /// does not. With a date in month 3 of year Y, an incident created in month 2 and resolved
        /// in month 3 is returned; one created and resolved in month 3 is not.
        /// </summary>
        public List<ResolvedIncidentStatDBO> GetResolvedIncidentsByDateMonth(DateTime date)
        {
            bool isOpened = false;
            try
            {
                // Month and Year in the result come from created, not resolved_on. A NULL
                // resolved_on makes MONTH return NULL, so unresolved incidents never match, and
                // the inner joins drop incidents with no matching division or organisation row or
                // no active status row for their organisation.
                var strQuery = @"SELECT
                                    i.id AS Id,
                                    i.created AS CreatedOn,
                                    i.resolved_on AS ResolvedOn,
                                    MONTH(i.created) AS Month,
                                    YEAR(i.created) AS Year,
                                    ogd.division_name AS DivisionName,
                                    ogd.id AS DivisionId,
                                    og.id AS OrganisationId,
                                    og.organisation_name AS OrganisationName
                                FROM incidents i
                                INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                INNER JOIN organisation_divisions ogd ON ogd.id = i.division_id
                                INNER JOIN organisations og ON og.id = i.organisation_id
                                WHERE
                                    MONTH(i.resolved_on) = @Month
                                    AND YEAR(i.resolved_on) = @Year
                                    AND NOT (MONTH(i.created) = @Month
                                    AND YEAR(i.created) = @Year)
                                    AND i.status = @Status
                                    AND ts.position = @StatusPosition
                                    AND og.status = @Status
                                    AND ogd.status = @Status;";

                // Only the month and year of date are used; its day and time play no part.
                var parameters = new
                {
                    Month = date.Month,
                    Year = date.Year,
                    Status = (int)RecordStatus.Active,
                    StatusPosition = 2,
                };

                isOpened = OpenConnection();

                return _conn.Query<ResolvedIncidentStatDBO>(strQuery, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The incident_stats row for a division in one month and year, or null when none exists;
        /// the incidents_list column arrives as text in IncidentsListStr.
        /// </summary>
        public IncidentStatDBO GetIncidentStatByDivisionIdAndResolvedDate(int divisionId, int month, int year)
        {
            bool isOpened = false;
            try
            {
                var queryBuilder = new StringBuilder(@"SELECT i.id as Id, 
                                                          i.division_id as DivisionId,
                                                          i.total_resolved_incidents as TotalResolvedIncidents, 
                                                          i.total_resolved_days as TotalResolvedDays,
                                                          i.max_resolved_days as MaxResolvedDays,
                                                          i.min_resolved_days as MinResolvedDays,
                                                          i.incidents_list as IncidentsListStr
                                                          FROM incident_stats i
                                                          WHERE i.division_id = @DivisionId 
                                                          AND i.Month = @Month AND i.Year = @Year");

                var parameters = new
                {
                    DivisionId = divisionId,
                    Month = month,
                    Year = year
                };

                isOpened = OpenConnection();

                // FirstOrDefault also takes the first returned row if several share the same
                // division, month and year.
                return _conn.Query<IncidentStatDBO>(queryBuilder.ToString(), parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the totals, min and max days and incidents list of the incident_stats row
        /// keyed by division, month and year; nothing is inserted, so Execute reports 0 when that
        /// row does not exist. The Id of incidentStat is not used for matching.
        /// </summary>
        public int UpdateIncidentStatWithResolvedIncidents(IncidentStatDBO incidentStat)
        {
            bool isOpened = false;
            try
            {
                var strQuery = string.Format(@"UPDATE incident_stats SET 
                                total_resolved_incidents = @TotalResolvedIncidents,
                                total_resolved_days = @TotalResolvedDays,
                                max_resolved_days = @MaxResolvedDays,
                                min_resolved_days = @MinResolvedDays,
                                incidents_list = @IncidentsListStr
                                WHERE division_id = @DivisionId AND month = @Month AND year = @Year");

                isOpened = OpenConnection();

                var parameters = new
                {
                    DivisionId = incidentStat.DivisionId,
                    TotalResolvedIncidents = incidentStat.TotalResolvedIncidents,
                    TotalResolvedDays = incidentStat.TotalResolvedDays,
                    MaxResolvedDays = incidentStat.MaxResolvedDays,
                    MinResolvedDays = incidentStat.MinResolvedDays,
                    IncidentsListStr = incidentStat.IncidentsListStr,
                    Month = incidentStat.Month,
                    Year = incidentStat.Year
                };

                return _conn.Execute(strQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Active assignees of several incidents in one query; Dapper expands incidentIds into one
        /// parameter per id, and each row names its incident so results can be grouped by
        /// IncidentId.
        /// </summary>
        public List<IncidentUserDBO> GetIncidentAssigneesByIncidentIds(List<int> incidentIds)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT i.incident_id AS IncidentId, i.assigned_to AS AssignedTo
                         FROM incident_assignees AS i
                         WHERE i.status = 1 AND i.incident_id IN @incidentIds";

                var parameters = new
                {
                    incidentIds
                };

                isOpened = OpenConnection();

                return _conn.Query<IncidentUserDBO>(strQuery, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds an active site to the organisation and returns its id. The geofence and centre
        /// arrive as WKT text (GeoFenceText, CenterText) and are stored as geometry.
        /// </summary>
        public int CreateLocation(LocationDBO location)
        {
            var openConn = false;
            try
            {
                // status is written as 1 in the SQL while is_active comes from the caller, and
                // created_on and modified_on share the same @Now. A null or empty geofence or
                // centre text stores NULL; any other text goes through ST_GeomFromText, which
                // raises an error on text it cannot parse. LAST_INSERT_ID in the same command
                // returns the new id.
                var sqlQuery = @"INSERT INTO incident_locations
                                    (organisation_id, location_name, short_code, location_address, latitude, longitude,
                                     geo_fence, center, zoom_level, permit_all_users, permit_all_companies,
                                     ppe_return_expected_by_in_days, calendar_config, is_active, status, created_on, modified_on)
                                VALUES
                                    (@OrganisationId, @LocationName, @SiteShortCode, @Address, @Latitude, @Longitude,
                                     IF(@GeoFenceText IS NULL OR @GeoFenceText = '', NULL, ST_GeomFromText(@GeoFenceText)),
                                     IF(@CenterText IS NULL OR @CenterText = '', NULL, ST_GeomFromText(@CenterText)),
                                     @ZoomLevel, @AllowSiteAllUsers, @AllowSiteAllCompanies,
                                     @PPEReturnExpectedByInDays, @CalendarConfigString, @IsActive, 1, @Now, @Now);
                                SELECT LAST_INSERT_ID();";

                // Address falls back to LocationAddress when Address is null, and the two permit
                // flags become 0 when null.
                var param = new
                {
                    location.OrganisationId,
                    location.LocationName,
                    location.SiteShortCode,
                    Address = location.Address ?? location.LocationAddress,
                    location.Latitude,
                    location.Longitude,
                    location.GeoFenceText,
                    location.CenterText,
                    location.ZoomLevel,
                    AllowSiteAllUsers = location.AllowSiteAllUsers ?? 0,
                    AllowSiteAllCompanies = location.AllowSiteAllCompanies ?? 0,
                    location.PPEReturnExpectedByInDays,
                    location.CalendarConfigString,
                    location.IsActive,
                    Now = DateTime.UtcNow
                };
                openConn = this.OpenConnection();
                return _conn.ExecuteScalar<int>(sqlQuery, param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The organisation's active site with this name (compared as the database collation
        /// does, so case aside), or null.
        /// </summary>
        public LocationDBO GetLocationbyorgIdandLocationName(int orgId, string locationName)
        {
            var openConn = false;
            try
            {
                // Only status 1 rows are searched; is_active is returned, not filtered, so a
                // deactivated site still matches, and LIMIT 1 with FirstOrDefault gives at most
                // one site.
                var sqlQuery = @"SELECT l.id AS Id,
                                        l.organisation_id AS OrganisationId,
                                        l.location_name AS LocationName,
                                        l.short_code AS SiteShortCode,
                                        l.location_address AS LocationAddress,
                                        l.is_active AS IsActive,
                                        l.status AS Status
                                FROM incident_locations l
                                WHERE l.organisation_id = @OrgId
                                  AND l.location_name = @LocationName
                                  AND l.status = 1
                                LIMIT 1";

                openConn = this.OpenConnection();
                return _conn.Query<LocationDBO>(sqlQuery, new { OrgId = orgId, LocationName = locationName }).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Writes a site's editable fields back (name, short code, address, position, geofence,
        /// access flags, PPE return days, calendar and active flag); returns the rows changed.
        /// </summary>
        public int UpdateLocation(LocationDBO location)
        {
            var openConn = false;
            try
            {
                // The row is picked by id. A null or empty GeoFenceText or CenterText keeps the
                // stored geometry, so this statement cannot set either back to NULL; created_on
                // and status are left as they are.
                var sqlQuery = @"UPDATE incident_locations
                                SET location_name = @LocationName,
                                    short_code = @SiteShortCode,
                                    location_address = @Address,
                                    latitude = @Latitude,
                                    longitude = @Longitude,
                                    geo_fence = IF(@GeoFenceText IS NULL OR @GeoFenceText = '', geo_fence, ST_GeomFromText(@GeoFenceText)),
                                    center = IF(@CenterText IS NULL OR @CenterText = '', center, ST_GeomFromText(@CenterText)),
                                    zoom_level = @ZoomLevel,
                                    permit_all_users = @AllowSiteAllUsers,
                                    permit_all_companies = @AllowSiteAllCompanies,
                                    ppe_return_expected_by_in_days = @PPEReturnExpectedByInDays,
                                    calendar_config = @CalendarConfigString,
                                    is_active = @IsActive,
                                    modified_on = @Now
                                WHERE id = @Id";

                // Same fallbacks as CreateLocation: Address from LocationAddress and 0 for null
                // permit flags, so a null flag overwrites a stored 1 with 0.
                var param = new
                {
                    location.Id,
                    location.LocationName,
                    location.SiteShortCode,
                    Address = location.Address ?? location.LocationAddress,
                    location.Latitude,
                    location.Longitude,
                    location.GeoFenceText,
                    location.CenterText,
                    location.ZoomLevel,
                    AllowSiteAllUsers = location.AllowSiteAllUsers ?? 0,
                    AllowSiteAllCompanies = location.AllowSiteAllCompanies ?? 0,
                    location.PPEReturnExpectedByInDays,
                    location.CalendarConfigString,
                    location.IsActive,
                    Now = DateTime.UtcNow
                };
                openConn = this.OpenConnection();
                return _conn.Execute(sqlQuery, param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// All module/category associations of a site (active and inactive).
        /// </summary>
        public List<SiteModuleAssociationDbo> GetSiteAssociations(int orgId, int siteId)
        {
            var openConn = false;
            try
            {
                // No status filter: each row carries its Status, so active and inactive links of
                // the site can be told apart.
                var sqlQuery = @"SELECT sma.id AS Id,
                                        sma.organisation_id AS OrganisationId,
                                        sma.site_id AS SiteId,
                                        sma.module_id AS ModuleId,
                                        sma.module_type_id AS ModuleTypeId,
                                        sma.status AS Status,
                                        sma.created_on AS CreatedOn,
                                        sma.updated_on AS UpdatedOn
                                FROM site_module_association sma
                                WHERE sma.organisation_id = @OrgId
                                  AND sma.site_id = @SiteId";

                openConn = this.OpenConnection();
                return _conn.Query<SiteModuleAssociationDbo>(sqlQuery, new { OrgId = orgId, SiteId = siteId }).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Adds site module/category associations (inside the caller's transaction when given);
        /// returns the rows written.
        /// </summary>
        public int InsertSiteAssociations(List<SiteModuleAssociationDbo> associations, MySql.Data.MySqlClient.MySqlTransaction transaction = null)
        {
            // A null or empty list returns 0 before any connection work.
            if (associations == null || !associations.Any()) return 0;
            var openConn = false;
            try
            {
                var sqlQuery = @"INSERT INTO site_module_association (organisation_id, site_id, module_id, module_type_id, status, created_on, updated_on)
                                VALUES (@OrganisationId, @SiteId, @ModuleId, @ModuleTypeId, @Status, @CreatedOn, @UpdatedOn)";

                // With a transaction the connection is left as it is and openConn stays false, so
                // CloseConnection receives false; the transaction is handed to Dapper along with
                // _conn, so it has to belong to that connection.
                if (transaction == null) openConn = this.OpenConnection();
                // Passing the projected sequence makes Dapper run the INSERT once per association
                // and return the total rows written. A null CreatedOn becomes UTC now, and a null
                // UpdatedOn takes CreatedOn, then UTC now, so with both null the row gets two now
                // values read a moment apart.
                return _conn.Execute(sqlQuery, associations.Select(a => new
                {
                    a.OrganisationId,
                    a.SiteId,
                    a.ModuleId,
                    a.ModuleTypeId,
                    a.Status,
                    CreatedOn = a.CreatedOn ?? DateTime.UtcNow,
                    UpdatedOn = a.UpdatedOn ?? a.CreatedOn ?? DateTime.UtcNow
                }), transaction);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Writes each association's Status and UpdatedOn back by id (inside the caller's
        /// transaction when given); returns the rows changed.
        /// </summary>
        public int UpdateSiteAssociationsStatus(List<SiteModuleAssociationDbo> associations, MySql.Data.MySqlClient.MySqlTransaction transaction = null)
        {
            if (associations == null || !associations.Any()) return 0;
            var openConn = false;
            try
            {
                // Only status and updated_on change; each row is found by Id alone, so the
                // organisation and site on the objects play no part.
                var sqlQuery = @"UPDATE site_module_association SET status = @Status, updated_on = @UpdatedOn WHERE id = @Id";

                if (transaction == null) openConn = this.OpenConnection();
                // Runs once per association and returns the sum over all of them; a null UpdatedOn
                // becomes UTC now.
                return _conn.Execute(sqlQuery, associations.Select(a => new
                {
                    a.Id,
                    a.Status,
                    UpdatedOn = a.UpdatedOn ?? DateTime.UtcNow
                }), transaction);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Marks every module association of the site inactive; returns the rows changed.
        /// </summary>
        public int SoftDeleteSiteAssociations(int orgId, int siteId)
        {
            var openConn = false;
            try
            {
                openConn = this.OpenConnection();
                // Matching status = 1 means rows already inactive keep their old updated_on and
                // are not counted, so the result is how many links were switched off. Unlike the
                // two list writers, this takes no transaction.
                return _conn.Execute(@"UPDATE site_module_association SET status = 0, updated_on = @Now
                                       WHERE organisation_id = @OrgId AND site_id = @SiteId AND status = 1",
                    new { OrgId = orgId, SiteId = siteId, Now = DateTime.UtcNow });
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Soft-deletes a site of the organisation (status 0); returns 0 when no such site.
        /// </summary>
        public int DeleteSiteById(int orgId, int siteId)
        {
            var openConn = false;
            try
            {
                openConn = this.OpenConnection();
                // The organisation filter leaves another organisation's site untouched, and the
                // status = 1 condition makes a second call return 0. The site's associations,
                // images and user links are not touched by this statement.
                return _conn.Execute(@"UPDATE incident_locations SET status = 0, modified_on = @Now
                                       WHERE id = @SiteId AND organisation_id = @OrgId AND status = 1",
                    new { OrgId = orgId, SiteId = siteId, Now = DateTime.UtcNow });
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Removes every user's link to the site (incident_sites rows); returns the rows deleted.
        /// </summary>
        public int DeletefromIncidentSites(int siteId)
        {
            var openConn = false;
            try
            {
                openConn = this.OpenConnection();
                // Removes the rows outright rather than setting a status; afterwards
                // GetDistinctUserIdsBySiteIds finds no users for this site.
                return _conn.Execute(@"DELETE FROM incident_sites WHERE incident_location_id = @SiteId", new { SiteId = siteId });
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The incidents of active organisations and divisions that were both created and
        /// resolved (status at position 2) in the month of the given date, for the monthly
        /// division statistics. The incidents created earlier and resolved in that month are
        /// GetResolvedIncidentsByDateMonth's.
        /// </summary>
        public List<IncidentDBO> GetAllIncidentsOfDivisionsInOrg(DateTime date)
        {
            bool isOpened = false;
            try
            {
                // Same joins and filters as GetResolvedIncidentsByDateMonth except that created
                // must fall in the month too, so the two lists never share an incident: with a
                // date in month 3 of year Y, an incident created and resolved in month 3 of Y
                // lands here, and one created in month 2 lands there.
                var strQuery = @"SELECT
                                    i.id AS Id,
                                    i.created AS CreatedOn,
                                    i.resolved_on AS ResolvedOn,
                                    i.division_id AS DivisionId,
                                    i.organisation_id AS OrganisationId,
                                    ogd.division_name AS DivisionName,
                                    og.organisation_name AS OrganisationName
                                FROM incidents i
                                INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                INNER JOIN organisation_divisions ogd ON ogd.id = i.division_id
                                INNER JOIN organisations og ON og.id = i.organisation_id
                                WHERE
                                    MONTH(i.created) = @Month
                                    AND YEAR(i.created) = @Year
                                    AND MONTH(i.resolved_on) = @Month
                                    AND YEAR(i.resolved_on) = @Year
                                    AND i.status = @Status
                                    AND ts.position = @StatusPosition
                                    AND og.status = @Status
                                    AND ogd.status = @Status;";

                isOpened = OpenConnection();
                // Only date's month and year are used; Status is the int of RecordStatus.Active
                // and applies to the incident, its status row, organisation and division.
                return _conn.Query<IncidentDBO>(strQuery, new { Month = date.Month, Year = date.Year, Status = (int)RecordStatus.Active, StatusPosition = 2 }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
