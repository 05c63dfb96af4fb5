/***********File Information
  Name: src/IncidentReporter.DAL/Repositories/IncidentsRepo.cs
 */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using IncidentReporter.DAL.Models;
using System.Configuration;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo : BaseRepo
    {
        /// <summary>
        /// Counts the distinct users linked to a site who belong to the organisation, whose
        /// verification is not Rejected, whose user, membership and activity flags are all 1, and
        /// who have at least one of mobile number, uid or email. A null siteId or orgId makes the
        /// equality tests unknown in SQL, so no rows match and the count is 0.
        /// </summary>
        public int GetUsersCount(int? siteId, int? orgId)
        {
            // The flag stays false if OpenConnection throws or is never reached, and the finally
            // block hands it to CloseConnection; every method below repeats this open-in-try,
            // close-in-finally pattern.
            var isOpened = false;

            try
            {
                // The inner GROUP BY collapses a user to a single row even when the joins to
                // user_mimeto_role produce several matching role rows, so the outer COUNT(*)
                // counts people rather than join rows.
                var sql = @"
            SELECT COUNT(*) AS UserCount
            FROM
            (
                SELECT isite.user_id
                FROM incident_sites AS isite
                JOIN user_organisation AS uo 
                  ON uo.user_id = isite.user_id
                  AND uo.organisation_id = @orgId
                JOIN users AS u 
                  ON u.id = uo.user_id
                JOIN user_mimeto_role AS ur 
                  ON ur.user_id = u.id
                  AND ur.org_id = uo.organisation_id
                WHERE isite.incident_location_id = @siteId
                  AND uo.organisation_id = @orgId
                  AND uo.verification_status != @verificationStatus
                  AND uo.status = 1
                  AND uo.is_active = 1
                  AND u.status = 1
                  AND (
                       (u.mobile_number IS NOT NULL AND u.mobile_number <> '')
                    OR (u.user_uid     IS NOT NULL AND u.user_uid <> '')
                    OR (u.email        IS NOT NULL AND u.email     <> '')
                  )
                GROUP BY isite.user_id
            ) AS grouped_users;";

                isOpened = OpenConnection();

                var parameters = new
                {
                    siteId,
                    orgId,
                    verificationStatus = VerificationStatus.Rejected
                };

                // ExecuteScalar returns an untyped object, and Convert.ToInt32 turns MySQL's
                // 64-bit COUNT result into an int.
                var scalar = _conn.ExecuteScalar(sql, parameters);
                return Convert.ToInt32(scalar);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns an organisation's sites that are active on both the is_active and status
        /// columns, each with three per-row subquery counts. NumberOfDivisions is counted per
        /// organisation, not per site, so every site of the same organisation carries the same
        /// value. The LEFT JOIN keeps a site even when its organisation row is missing, leaving
        /// OrganisationName null.
        /// </summary>
        public List<IncidentLocationDBO> GetActiveSites(int orgId)
        {
            var isOpened = false;

            try
            {
                // NumberOfContractorWorkers counts incident_sites rows whose user has a
                // 'Contractor' membership in this organisation; a user linked to the site more
                // than once is counted once per link.
                var sql = @"SELECT 
                                        locn.id AS Id,
                                        locn.organisation_id AS OrganisationId,
                                        locn.location_name AS LocationName,
                                        locn.status AS Status,
                                        locn.modified_on AS ModifiedOn,
                                        locn.created_on AS CreatedOn,
                                        locn.permit_all_users AS AllowSiteAllUsers,
                                        locn.is_active AS IsActive,
                                        organisations.organisation_name AS OrganisationName,
                                        (SELECT COUNT(*)
                                         FROM organisation_divisions od
                                         WHERE od.organisation_id = locn.organisation_id) AS NumberOfDivisions,

                                        -- Number of companies associated with this site
                                        (SELECT COUNT(*)
                                         FROM incident_location_companies ilc
                                         WHERE ilc.incident_location_id = locn.id) AS NumberOfCompanies,

                                        -- Number of contractor workers at the site
                                        (SELECT COUNT(*)
                                         FROM incident_sites isites
                                         JOIN user_organisation uo ON isites.user_id = uo.user_id AND uo.organisation_id = @orgId
                                         WHERE isites.incident_location_id = locn.id
                                           AND uo.user_type = 'Contractor') AS NumberOfContractorWorkers

                                    FROM 
                                        incident_locations AS locn
                                    LEFT JOIN 
                                        organisations ON organisations.id = locn.organisation_id
                                    WHERE 
                                        locn.organisation_id = @orgId AND locn.is_active = @Status AND locn.status = @Status";

                // Both is_active and status are compared to the same Status value; Dapper sends
                // the RecordStatus enum as its underlying integer.
                var param = new
                {
                    orgId = orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                return _conn.Query<IncidentLocationDBO>(sql, param).AsList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists active sites across all organisations, including both QR image paths. Status is
        /// bound as the literal 1 and applied to both the status and is_active columns.
        /// </summary>
        public List<LocationDBO> GetAllActiveSites()
        {
            var isOpened = false;

            try
            {
                var sql = @"Select id as Id,
                            organisation_id as OrganisationId,
                            location_name as LocationName,
                            is_active AS IsActive,
                            status as Status,
                            modified_on as ModifiedOn,
                            created_on as CreatedOn ,
                            qr_code_png_path as QrCodeImage,
                            qr_code_attendance_png_path as AttendanceQrCodeImage
                            FROM incident_locations 
                            WHERE status = @Status AND 
                                  is_active = @Status";

                isOpened = OpenConnection();

                var param = new
                {
                    Status = 1
                };
                return _conn.Query<LocationDBO>(sql, param).AsList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Same columns and filters as GetAllActiveSites, narrowed to a single organisation. The
        /// connection is opened before the SQL is built, which makes no difference because nothing
        /// runs until the Query call.
        /// </summary>
        public List<LocationDBO> GetAllActiveSitesByOrgId(int orgId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var param = new
                {
                    OrgId = orgId,
                    Status = 1
                };

                var sql = @"Select id as Id,
                            organisation_id as OrganisationId,
                            location_name as LocationName,
                            is_active AS IsActive,
                            status as Status,
                            modified_on as ModifiedOn,
                            created_on as CreatedOn ,
                            qr_code_png_path as QrCodeImage,
                            qr_code_attendance_png_path as AttendanceQrCodeImage
                            FROM incident_locations
                            WHERE organisation_id = @OrgId AND
                                  status = @Status AND
                                  is_active = @Status";
                return _conn.Query<LocationDBO>(sql, param).AsList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Resolves a site name to its id within one organisation, considering only rows active on
        /// both columns. When nothing matches, FirstOrDefault on int yields 0. With duplicate
        /// names, the row returned depends on database order, because the query has no ORDER BY.
        /// </summary>
        public int GetLocationIdByLocationName(string locationName, int orgId)
        {
            var isOpened = false;

            try
            {
                var param = new
                {
                    locationName,
                    orgId,
                    Status = RecordStatus.Active
                };

                var sql = @"SELECT id FROM incident_locations WHERE location_name = @locationName AND organisation_id = @orgId AND status = @Status AND is_active = @Status;";

                isOpened = OpenConnection();

                return _conn.Query<int>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Loads map and permission fields for a site by id alone, with no organisation check.
        /// Returns null when the id does not exist or the site is inactive on either column.
        /// </summary>
        public LocationDBO GetLocationById(int id)
        {
            var isOpened = false;
            try
            {
                var param = new
                {
                    id,
                    Status = RecordStatus.Active
                };
                var sql = @"SELECT
                               l.id as ID,
                               l.location_name as LocationName,
                               l.organisation_id as OrganisationId,
                               l.location_address as LocationAddress,
                               l.latitude as Latitude,
                               l.longitude as Longitude,
                               l.is_active as IsActive,
                               
                               l.zoom_level as ZoomLevel,
                               l.permit_all_users as AllowSiteAllUsers,
                               l.permit_all_companies as AllowSiteAllCompanies
                               FROM incident_locations as l
                               WHERE id = @id AND l.is_active = @Status
                                    AND l.status = @Status;";
                isOpened = OpenConnection();
                return _conn.Query<LocationDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Unlike GetLocationById, this filters on status only and not on is_active, so a site
        /// switched off through is_active is still returned; callers can read the IsActive column
        /// to tell the difference.
        /// </summary>
        public LocationDBO GetLocationByOrgIdAndId(int orgId, int id)
        {
            var isOpened = false;
            try
            {
                var param = new
                {
                    id,
                    orgId,
                    Status = RecordStatus.Active
                };
                // ST_AsText converts the geo_fence and center geometry columns into well-known
                // text strings, mapped to GeoFenceText and CenterText for parsing on the C# side.
                // calendar_config is read as a raw string into CalendarConfigString.
                var sql = @"SELECT
                               l.id as Id,
                               l.location_name as LocationName,
                               l.short_code as SiteShortCode,
                               l.organisation_id as OrganisationId,
                               l.location_address as LocationAddress,
                               l.latitude as Latitude,
                               l.longitude as Longitude,
                               l.qr_code_png_path as QrCodeImage,
                               l.qr_code_attendance_png_path as AttendanceQrCodeImage,
                               l.ppe_return_expected_by_in_days as PPEReturnExpectedByInDays,
                               ST_AsText(l.geo_fence) as GeoFenceText,
                               ST_AsText(l.center) as CenterText,
                               l.zoom_level as ZoomLevel,
                               l.permit_all_users as AllowSiteAllUsers,
                               l.permit_all_companies as AllowSiteAllCompanies,
                               l.calendar_config as CalendarConfigString,
                               l.is_active AS IsActive
                               FROM incident_locations as l
                               WHERE id = @id AND organisation_id = @orgId AND 
                                status = @Status";
                isOpened = OpenConnection();
                return _conn.Query<LocationDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Fetches only id and short code for a set of sites that are active and owned by the
        /// organisation; ids that are unknown, inactive or owned by another organisation are
        /// silently left out of the result.
        /// </summary>
        public List<LocationDBO> GetLocationsByOrgIdAndIds(int orgId, IEnumerable<int> ids)
        {
            // An empty id set returns an empty list without opening a connection. A null ids
            // argument throws from Any before any database work starts.
            if (!ids.Any())
                return new List<LocationDBO>();

            var isOpened = false;
            try
            {
                // Dapper expands IN @ids into one parameter per element of the enumerable.
                var sql = @"SELECT l.id AS Id,
                                l.short_code AS SiteShortCode
                         FROM incident_locations AS l
                         WHERE l.id IN @ids AND l.organisation_id = @orgId AND l.status = @Status AND l.is_active = @Status";
                var param = new
                {
                    ids,
                    orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<LocationDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Reads a single user_images row by id with no status filter, so inactive rows are
        /// returned too; returns null when the id does not exist.
        /// </summary>
        public IncidentAttachmentDBO GetIncidentAttachmentById(int attachmentId)
        {
            var isOpened = false;
            try
            {
                var param = new
                {
                    attachmentId = attachmentId
                };
                var sql = @"SELECT i.id as Id, 
                                i.media_url as MediaUrl, 
                                i.status as Status,
                                i.incident_id as IncidentId,
                                i.type as Type,
                                i.created as CreatedOn,
                                i.modified as ModifiedOn
                                from user_images as i where i.id=@attachmentId";
                isOpened = OpenConnection();
                return _conn.Query<IncidentAttachmentDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Hard-deletes every user_images row whose id is in the list and returns the number of
        /// rows removed. Ids that are not found are not counted, so the result can be smaller than
        /// the list.
        /// </summary>
        public int DeleteIncidentAttachment(List<int> deletedAttachments)
        {
            var isOpened = false;
            var nowUtc = DateTime.UtcNow;
            try
            {
                var sql = @"DELETE FROM user_images
                               WHERE id IN @deletedAttachments;";
                isOpened = OpenConnection();

                var param = new
                {
                    deletedAttachments,
                    NowUtc = nowUtc
                };
                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the escalation levels of a division for a single notification type. TotalMins
        /// converts the days, hours and minutes into minutes, so 1 day, 2 hours and 30 minutes
        /// gives 1440 + 120 + 30 = 1590. Ordering by TotalMins lists the earliest escalation first.
        /// </summary>
        public List<EscalateDBO> GetEscalationLevelsfromEscalateMaster(int divisionId)
        {
            var isOpened = false;

            try
            {
                var sql = @"SELECT 
                                 em.days_after_escalation as Days,
                                 em.hrs_after_escalation as Hrs,
                                 em.mins_after_escalation as Min,
                                 days_after_escalation*24*60+hrs_after_escalation*60+mins_after_escalation As TotalMins ,
                                 em.division_id as DivisionId,
                                 em.user_id as UserIds from escalate_master as em
                                 where em.division_id=@divisionId and em.notification_type = @notificationType order by TotalMins asc";
                var param = new
                {
                    divisionId = divisionId,
                    notificationType = 2
                };
                isOpened = OpenConnection();
                return _conn.Query<EscalateDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Same as GetEscalationLevelsfromEscalateMaster, but covers three notification types in
        /// one query and also returns NotificationType so callers can separate the rows. Levels of
        /// different types are interleaved by TotalMins.
        /// </summary>
        public List<EscalateDBO> GetEscalationLevelsfromEscalateMasterByDivisionId(int divisionId)
        {
            var isOpened = false;

            try
            {
                var sql = @"SELECT 
                                 em.days_after_escalation as Days,
                                 em.hrs_after_escalation as Hrs,
                                 em.mins_after_escalation as Min,
                                 days_after_escalation*24*60+hrs_after_escalation*60+mins_after_escalation As TotalMins ,
                                 em.division_id as DivisionId,
                                 em.notification_type as NotificationType,
                                 em.user_id as UserIds from escalate_master as em
                                 where em.division_id=@divisionId and em.notification_type in @notificationType order by TotalMins asc";
                var param = new
                {
                    divisionId = divisionId,
                    notificationType = new List<int>() { 1, 2, 3 }
                };
                isOpened = OpenConnection();
                return _conn.Query<EscalateDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists an incident's activities, newest first. The LEFT JOIN keeps activities whose
        /// creator has no users row, leaving CreatedByUser and CreatedByPicture null. Data is
        /// mapped as stored, without any parsing here.
        /// </summary>
        public List<ActivityDBO> GetActivitiesByIncidentId(int incidentId)
        {
            var isOpened = false;

            try
            {
                var sql = @"SELECT a.id as Id,
                                a.activity_type as ActivityType,
                                a.created_by as CreatedBy,
                                u.display_name as CreatedByUser,
                                u.photo as CreatedByPicture,
                                a.created_on as CreatedOn,
                                a.organisation_id as OrganisationId,
                                a.data as Data
                                FROM activities a
                                left join users u on u.id = a.created_by
                                where incident_id=@incidentId order by a.created_on desc";

                var param = new
                {
                    incidentId = incidentId
                };
                isOpened = OpenConnection();
                return _conn.Query<ActivityDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns 0 when the incident has no active task links; ExecuteScalar&lt;int&gt; converts
        /// the COUNT result directly.
        /// </summary>
        public int GetTaskCountByIncidentId(int incidentId)
        {
            var isOpened = false;
            try
            {
                // This counts active entity_tasks rows for the entity id under any mimeto module.
                var sql = @"SELECT COUNT(*) 
                         FROM entity_tasks 
                         WHERE entity_id = @incidentId 
                         AND status = @Status;";
                var param = new
                {
                    incidentId = incidentId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the newest history row for an incident, or null when the incident has none. The
        /// inner join to users drops rows whose creator no longer exists, so the row returned is
        /// the newest one that has a creator. Comments is not filtered, so the newest row can have
        /// null comments.
        /// </summary>
        public IncidentHistoryDBO GetLatestCommentByIncidentId(Int64 incidentId)
        {
            var isOpened = false;
            try
            {
                // IncidentStatusId and IncidentStatusName come from the incident's current status,
                // not from the history row. Putting the ts.status filter inside the LEFT JOIN
                // means an inactive status yields a null name instead of removing the row.
                var sql = @"SELECT 
                                    ih.id AS Id,
                                    ih.comments AS Comments,
                                    ih.modified AS Modified,
                                    ih.incident_status AS IncidentStatus,
                                    i.incident_status_id AS IncidentStatusId,
                                    ts.name AS IncidentStatusName,
                                    u.display_name AS CreatedBy,
                                    ih.created AS Created
                                    FROM incident_history ih
                                    LEFT JOIN incidents AS i ON i.id = ih.incident_id
                                    LEFT JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.status = @Status
                                    JOIN users u ON ih.created_by = u.id
                                WHERE ih.incident_id=@IncidentId ORDER BY ih.created DESC;";
                var param = new
                {
                    IncidentId = incidentId,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();
                return _conn.Query<IncidentHistoryDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Batch version of GetLatestCommentByIncidentId, returning at most one row per incident
        /// except when two history rows share the same MAX(created), in which case both are
        /// returned. Incidents with no history are simply absent from the result. IncidentId is
        /// included so callers can match each row to its incident.
        /// </summary>
        public List<IncidentHistoryDBO> GetLatestCommentsByIncidentIds(List<Int64> incidentIds)
        {
            var isOpened = false;
            try
            {
                // The correlated subquery takes the maximum over every history row of the
                // incident, including rows the users join later drops. If the newest row's creator
                // is missing, that incident returns nothing rather than falling back to an older
                // row.
                var sql = @"SELECT 
                                    ih.id as Id,
                                    ih.comments as Comments,
                                    ih.modified as Modified,
                                    ih.incident_status as IncidentStatus,
                                    i.incident_status_id AS IncidentStatusId,
                                    ts.name AS IncidentStatusName,
                                    u.display_name as CreatedBy,
                                    ih.created as Created,
                                    ih.incident_id as IncidentId
                                    from incident_history ih
                                    LEFT JOIN incidents AS i ON i.id = ih.incident_id
                                    LEFT JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.status = @Status
                                    join users u on ih.created_by = u.id
                                    where ih.incident_id IN @IncidentIds AND 
                                    ih.created = (
                                    SELECT MAX(created)
                                    FROM incident_history
                                    WHERE incident_id = ih.incident_id
                                    );";
                var param = new
                {
                    IncidentIds = incidentIds,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();
                return _conn.Query<IncidentHistoryDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds ready-to-display comment lines, newest first, each shaped as a two-digit day,
        /// abbreviated month name and four-digit year joined by hyphens, then " - ", the creator's
        /// display name, " : " and the comment text. MySQL CONCAT returns NULL if any argument is
        /// NULL, so a creator with a null display name produces a null entry in the list. Rows with
        /// null comments are excluded.
        /// </summary>
        public List<string> GetCommentsByIncidentId(Int64 incidentId)
        {
            var isOpened = false;
            try
            {
                var sql = @"SELECT 
                                    Concat(DATE_FORMAT(ih.created, '%d-%b-%Y'),' - ',u.display_name, ' : ',ih.comments) as Comments
                                    from incident_history ih
                                    join users u on ih.created_by = u.id
                                    where ih.incident_id=@incidentId and ih.comments is not null order by ih.created desc;";
                var param = new
                {
                    incidentId = incidentId
                };
                isOpened = OpenConnection();
                return _conn.Query<string>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Collects the attachment paths of all history entries of an incident, turned into full
        /// URLs. Attachments are tied to history rows through entity_id, and only entity_type
        /// 'IncidentHistory' counts.
        /// </summary>
        public List<string> GetIncidentHistoryAttachmentsByIncidentId(int incidentId)
        {
            var isOpened = false;
            try
            {
                // The MEDIA_SERVER_URL setting is read before the query runs; it must be present
                // whenever at least one path is found, because TrimEnd is called on it for each
                // path.
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                var sql = @"SELECT a.path as Path
                        FROM attachments as a 
                        JOIN incident_history i ON i.id = a.entity_id
                        AND a.entity_type = 'IncidentHistory'
                        WHERE i.incident_id = @incidentId";
                var param = new
                {
                    incidentId = incidentId
                };

                isOpened = OpenConnection();

                var paths = _conn.Query<string>(sql, param).ToList();

                // Trimming '/' from the base and converting backslashes ensures exactly one slash
                // at the join. A base ending in '/' and a path "img\a.png" give the base followed
                // by "/img/a.png".
                return paths
                    .Select(path => mediaServerUrl.TrimEnd('/') + "/" + path.Replace("\\", "/"))
                    .ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Links assets to incidents pairwise by index, so the first asset goes with the first
        /// incident. incidentIds must have at least as many entries as assetIds, otherwise the
        /// index lookup throws before anything is inserted. Extra incident ids are ignored.
        /// </summary>
        public int AddIncidentAssetsBatch(List<int> assetIds, List<Int64> incidentIds)
        {
            var isOpened = false;
            try
            {
                var sql = @"INSERT INTO incident_assets(asset_id, incident_id) VALUES(@AssetId, @IncidentId);";

                // Prepare the data for batch insert
                var batchData = new List<object>();
                for (var i = 0; i < assetIds.Count; i++)
                {
                    batchData.Add(new
                    {
                        AssetId = assetIds[i],
                        IncidentId = incidentIds[i]
                    });
                }
                isOpened = OpenConnection();

                // Perform batch insert
                var result = _conn.Execute(sql, batchData);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts a single asset link, opening and closing its own connection;
        /// UpdateIncidentAssets calls it once per asset.
        /// </summary>
        public int AddIncidentAssets(int assetId, Int64 incidentId)
        {
            var isOpened = false;
            try
            {
                var sql = @"INSERT INTO incident_assets(asset_id, incident_id)
                                        VALUES(@assetId, @incidentId);";
                var param = new
                {
                    assetId = assetId,
                    incidentId = incidentId
                };
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// The inner join to assets returns only ids of assets that exist and are active, so links
        /// to inactive or deleted assets stay in incident_assets but are left out of the result.
        /// </summary>
        public List<int> GetAssetIdsByIncidentId(Int64 incidentId)
        {
            var isOpened = false;
            try
            {
                var sql = @"SELECT asset_id from incident_assets 
                                 INNER JOIN assets ON assets.id = incident_assets.asset_id AND assets.is_active = @AssetIsActive
                                 where incident_id = @incidentId;";
                var param = new
                {
                    incidentId = incidentId,
                    AssetIsActive = true
                };

                isOpened = OpenConnection();

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Adds one entity_tasks row per task id under the module id looked up by the name
        /// "Tickets". A null or empty list returns at once, which also avoids building a VALUES
        /// clause with no tuples. All rows go in through a single INSERT statement.
        /// </summary>
        public async Task InsertIncidentAssociatedTasks(Int64 incidentId, String incidentUid, List<int> taskIds, int assignedBy)
        {
            if (taskIds == null || !taskIds.Any()) return;

            var isOpened = false;
            try
            {
                // The connection is opened before the TaltetorRepo is built, and that repo
                // receives the same _conn for the module lookup.
                isOpened = OpenConnection();

                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Tickets");
                var status = (int)RecordStatus.Active;

                // Each task id becomes one tuple with the numbers written straight into the SQL;
                // only the uid is a parameter. For ids {4, 7}, module M and incident 10 this gives
                // "(4, M, 10, @IncidentUid, s, a),(7, M, 10, @IncidentUid, s, a)", where s is the
                // status and a is assignedBy.
                var values = string.Join(",", taskIds.Select(taskId =>
                    $"({taskId}, {mimetoModuleId}, {incidentId}, @IncidentUid, {status}, {assignedBy})"));

                var sql = $@" INSERT INTO entity_tasks 
                (task_id, mimeto_module_id, entity_id, entity_uid, status, assigned_by)
                VALUES {values}; ";

                // A null uid is stored as an empty string rather than NULL.
                await _conn.ExecuteAsync(sql, new { IncidentUid = incidentUid ?? string.Empty });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Replaces an incident's task links under the "Tickets" module: existing active rows are
        /// set inactive, then the new set is inserted. The parameter order differs from
        /// InsertIncidentAssociatedTasks, with taskIds before incidentUid. A null or empty list
        /// returns before the soft delete, so passing an empty list leaves the current links
        /// unchanged rather than clearing them.
        /// </summary>
        public async Task UpdateIncidentAssociatedTasks(Int64 incidentId, List<int> taskIds, string incidentUid, int assignedBy)
        {
            if (taskIds == null || !taskIds.Any()) return;

            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Tickets");
                var status = (int)RecordStatus.Active;

                // Soft‑delete old tasks
                var updateSql = @" UPDATE entity_tasks
                                            SET status = @InactiveStatus
                                            WHERE entity_id = @IncidentId
                                              AND mimeto_module_id = @MimetoModuleId
                                              AND status = @ActiveStatus;";
                // The update and the insert are separate statements with no transaction, so if the
                // insert fails, the old links remain inactive and no new ones exist. Rows of other
                // modules with the same entity_id are not touched.
                await _conn.ExecuteAsync(updateSql, new
                {
                    IncidentId = incidentId,
                    MimetoModuleId = mimetoModuleId,
                    ActiveStatus = (int)RecordStatus.Active,
                    InactiveStatus = (int)RecordStatus.Inactive
                });

                // Insert new tasks
                var values = string.Join(",", taskIds.Select(taskId =>
                    $"({taskId}, {mimetoModuleId}, {incidentId}, @IncidentUid, {status}, {assignedBy})"));

                var insertSql = $@"
            INSERT INTO entity_tasks
            (task_id, mimeto_module_id, entity_id, entity_uid, status, assigned_by)
            VALUES {values};";

                await _conn.ExecuteAsync(insertSql, new { IncidentUid = incidentUid ?? string.Empty });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Replaces an incident's asset links by deleting them all, then inserting each asset one
        /// at a time. An empty list leaves the incident with no assets.
        /// </summary>
        public void UpdateIncidentAssets(List<int> assets, int incidentId)
        {
            var isOpened = false;
            try
            {
                var sql = @"DELETE from incident_assets 
                                 WHERE incident_id = @incidetId;";
                var param = new
                {
                    incidetId = incidentId
                };
                isOpened = OpenConnection();
                _conn.Execute(sql, param);
                // The connection is released before the loop because each AddIncidentAssets call
                // opens and closes the connection itself.
                CloseConnection(isOpened);
                //Assets are deleted and added here
                foreach (var asset in assets)
                {
                    AddIncidentAssets(asset, incidentId);
                }

                return;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the distinct divisions that have incident_stats rows for the organisation within
        /// an inclusive month range. Month names are matched case-insensitively through monthMap;
        /// an unknown name throws KeyNotFoundException, and a null name throws, both before the
        /// connection is opened.
        /// </summary>
        public List<int> GetDivisionIdsOfInicidentStatReport(int orgId, IncidentStatReportFilter reportFilter)
        {
            var monthMap = new Dictionary<string, int>
            {
                { "january",1},
                {"february",2 },
                {"march",3 },
                {"april",4 },
                {"may",5 },
                {"june",6 },
                {"july",7 },
                {"august",8 },
                {"september",9 },
                {"october",10 },
                {"november",11 },
                {"december",12 }

            };

            var isOpened = false;
            try
            {
                // The month and year columns are combined with day 01 and parsed with the '%d %m %Y' format, then
                // compared against the range bounds. DISTINCT returns each division once, however
                // many months it appears in.
                var sql = @"SELECT DISTINCT division_id FROM incident_stats
                                WHERE organisation_id = @orgId
                                AND STR_TO_DATE(CONCAT('01 ',month,' ',year), '%d %m %Y') BETWEEN @startDate AND @endDate;";
                isOpened = OpenConnection();

                // The bounds are day 01 of each month, and BETWEEN is inclusive. With StartMonth
                // "March", EndMonth "May" and year Y, the bounds become "Y-3-01" and "Y-5-01", so
                // stats for March, April and May match, because each stored month is also turned
                // into its first day.
                var param = new
                {
                    orgId,
                    startDate = $"{reportFilter.StartYear}-{monthMap[reportFilter.StartMonth.ToLower()]}-01",
                    endDate = $"{reportFilter.EndYear}-{monthMap[reportFilter.EndMonth.ToLower()]}-01"
                };
                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
