/*
 * Reads and writes incident data in a MySQL database through Dapper, with one method using a plain
 * MySqlCommand, all on the shared connection _conn. Most methods follow one pattern:
 * OpenConnection reports whether it opened the connection, the query runs, and the finally block
 * passes that flag to CloseConnection, so a connection that was already open is left as found.
 * Each incident points at a row in incident_statuses, and that row's position drives behaviour:
 * position 1 is read as open, and in the updates that take a position, 2 stamps a resolved time.
 * Similar incidents are stored as pairs in duplicate_incidents and read from either side, and
 * escalation notices queue in escalate_cron.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo : BaseRepo
    {
        /// <summary>
        /// The repository can be built from a connection string or from an existing
        /// MySqlConnection; both go to BaseRepo, and every query in this class runs on the _conn it
        /// provides.
        /// </summary>
        public IncidentsRepo(string connectionString) : base(connectionString) { }
        public IncidentsRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Inserts every attachment in the list with one prepared command and returns the total
        /// number of rows inserted. An empty list inserts nothing and returns 0.
        /// </summary>
        public int InsertIncidentHistoryAttachments(List<IncidentHistoryAttachmentDBO> attachments)
        {
            // openConn starts false so that, if OpenConnection throws, the finally block passes
            // false and CloseConnection is not asked to close a connection this call never opened.
            var openConn = false;
            MySqlCommand cmd = null;
            var rows = 0;
            try
            {
                // The connection is closed in finally only when this call opened it.
                openConn = this.OpenConnection();
                // The command text is created once before the loop and only its parameters change
                // per attachment; no transaction is opened, so each insert runs as its own
                // statement.
                cmd = new MySqlCommand(@"INSERT INTO attachments(entity_type,entity_id,attachment_type,path,created,created_by,file_name)
                                        VALUES(@EntityType,@EntityId,@AttachmentType,@Path,@Created,@CreatedBy,@FileName);");
                // Attachments are inserted in list order, so a failure at one index leaves the
                // earlier ones stored; for example, a null EntityType on the third item throws
                // InvalidOperationException from Value after two rows already exist.
                for (var i = 0; i < attachments.Count; i++)
                {
                    // Parameters are cleared on each pass so the values of the previous attachment
                    // are not carried into the next insert.
                    cmd.Parameters.Clear();
                    // EntityType is nullable and read through Value, so every attachment must have
                    // an entity type set.
                    cmd.Parameters.AddWithValue("EntityType", attachments[i].EntityType.Value);
                    cmd.Parameters.AddWithValue("EntityId", attachments[i].EntityId);
                    cmd.Parameters.AddWithValue("AttachmentType", attachments[i].AttachmentTypeName);
                    cmd.Parameters.AddWithValue("Path", attachments[i].Path);
                    cmd.Parameters.AddWithValue("Created", attachments[i].Created);
                    cmd.Parameters.AddWithValue("CreatedBy", attachments[i].CreatedBy);
                    cmd.Parameters.AddWithValue("FileName", attachments[i].FileName);
                    // The connection is assigned on every pass, always the same _conn, so the
                    // command is bound before its first ExecuteNonQuery.
                    cmd.Connection = _conn;
                    // ExecuteNonQuery returns the rows each insert affected, so three attachments
                    // give 3; if any insert throws, the exception leaves through finally and the
                    // running count is never returned.
                    rows += cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                this.CloseConnection(openConn);
            }
            return rows;
        }

        /// <summary>
        /// Sets the status of one incident and stamps the modified time. resolved_on is written on
        /// every call: it is set when the new status is Resolved and cleared to null otherwise.
        /// </summary>
        public int UpdateIncidentStatus(IncidentStatus? status, int? incidentId)
        {
            var openConn = false;
            try
            {
                // Property names of this anonymous object match the @ placeholders in the
                // statement below, which is how Dapper binds them. A null status is not equal to
                // Resolved, so it writes null to both incident_status_id and resolved_on.
                var param = new
                {
                    ModifiedOn = DateTime.UtcNow,
                    ResolvedOn = (status == IncidentStatus.Resolved) ? (DateTime?)DateTime.Now : default(DateTime?),
                    incidentId = incidentId,
                    IncidentStatusId = status
                };

                openConn = this.OpenConnection();
                // The result is the number of rows affected, 0 when no incident has the id; a null
                // incidentId also gives 0, since id = NULL matches no row in SQL.
                return _conn.Execute(
          @"UPDATE incidents i
                                    SET i.incident_status_id=@IncidentStatusId,
                                        i.modified=@ModifiedOn,
                                        i.resolved_on=@ResolvedOn
                                WHERE i.id=@incidentId", param: param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Writes status, assignment and resolution fields from the given incident in one
        /// statement. Status position 2 stamps a new resolved time; any other position writes back
        /// existingResolvedOn, so the caller must pass the stored value to keep it.
        /// </summary>
        public int UpdateIncidentStatusAndAssignedTo(int? incidentId, DateTime? existingResolvedOn, IncidentDBO incident)
        {
            var openConn = false;
            try
            {
                // incident is dereferenced here, so it must not be null. For example, with
                // IncidentStatusPosition 3 and an existingResolvedOn of the 5th, resolved_on is
                // written back as the 5th; with position 2 it becomes the current UTC time; a null
                // position counts as not 2.
                var param = new
                {
                    ModifiedOn = DateTime.UtcNow,
                    ResolvedOn = (incident.IncidentStatusPosition == 2) ? (DateTime?)DateTime.UtcNow : existingResolvedOn,
                    AssignedOn = incident.AssignedOn,
                    ResolvedById = incident.ResolvedById,
                    incidentId = incidentId,
                    IncidentStatusId = incident.IncidentStatusId,
                    IncidentStatus = incident.IncidentStatus
                };

                openConn = this.OpenConnection();
                // assigned_on and resolved_by are also overwritten with whatever the incident
                // holds, null included, so the caller must carry their current values in the
                // incident to keep them. Both incident_status and incident_status_id are written
                // by the same statement.
                return _conn.Execute(
          @"UPDATE incidents i
                                    SET i.incident_status_id=@IncidentStatusId,
                                        i.incident_status = @IncidentStatus,
                                        i.modified=@ModifiedOn,
                                        i.resolved_on=@ResolvedOn,
                                        i.assigned_on=@AssignedOn,
                                        i.resolved_by=@ResolvedById
                                WHERE i.id=@incidentId", param: param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Returns only the id and organisation id, and only when the incident belongs to the
        /// organisation with the given uid. Returns null when there is no match.
        /// </summary>
        public IncidentDBO GetIncidentsByOrgUidAndIncidentUid(string orgUid, string incidentUid)
        {
            var openConn = false;
            try
            {
                // The join to organisations enforces ownership: an incident uid that exists under
                // a different organisation uid yields no row, so the method returns null.
                var sqlQuery = @"SELECT i.id as Id,
                i.organisation_id as OrganisationId
                from incidents i
                join organisations org on org.id = i.organisation_id
                where i.incident_uid=@incidentUid AND org.organisation_uid=@orgUid";

                var param = new
                {
                    incidentUid = incidentUid,
                    orgUid = orgUid
                };
                openConn = this.OpenConnection();
                // Only Id and OrganisationId are filled on the returned object; every other
                // property keeps its default value.
                return _conn.Query<IncidentDBO>(sqlQuery.ToString(), param).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Loads full details for the given incident ids. The inner join on incident_statuses means
        /// an incident whose status row is missing, belongs to another organisation or is inactive
        /// does not appear in the result.
        /// </summary>
        public List<IncidentDBO> GetSimilarIncidents(List<int> incidentIds)
        {
            var openConn = false;
            try
            {
                // Each reporter column (user id, display name, mobile number, phone code and
                // email) is wrapped in if(anonymously_reported, null, ...), so anonymous reports
                // come back without reporter details while the stored values stay untouched. The
                // left join to user_logins can produce one row per matching login row, so an
                // incident may appear more than once.
                var sqlQuery = new StringBuilder(@"SELECT i.id as Id, 
                                                          i.image_count as ImageCount, 
                                                          i.location as Location,
                                                          i.longitude as Longitude,
                                                          i.latitude as Latitude,
                                                          i.organisation_id as OrganisationId,
                                                          if(i.anonymously_reported,null,i.user_id) as UserId,
                                                          i.incident_description as IncidentDescription,
                                                          i.anonymously_reported as AnonymouslyReported,
                                                          i.status as Status,
                                                          i.incident_uid as IncidentUid,
                                                          i.division_id as DivisionId,
                                                          i.created as CreatedOn,
                                                          i.modified as ModifiedOn,
                                                          if(i.anonymously_reported,null,u.display_name) as ReportedBy,
                                                          o.organisation_name as OrganisationName,
                                                          od.division_name as DivisionName,
                                                          if(i.anonymously_reported,null,u.mobile_number) as MobileNumber,
                                                          if(i.anonymously_reported,null,c.phone_code) as CountryCode,
                                                          i.incident_status as IncidentStatus,
                                                          i.incident_status_id AS IncidentStatusId,
                                                          ts.name AS IncidentStatusName,
                                                          i.comments as Comments,
                                                          i.owner_id as OwnerId,
                                                          if(i.anonymously_reported,null,ul.email) as UserEmail
                                                          from incidents i
                                                          left join users u on i.user_id=u.id  
                                                          left join countries c on u.country_id=c.id
                                                          left join organisations o on i.organisation_id=o.id
                                                          left join organisation_divisions od on i.division_id=od.id
                                                          left join user_logins ul on ul.user_id = i.user_id
                                                          INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = 1
                                                        where i.id IN @incidentIds");

                // Dapper expands the incidentIds list in IN @incidentIds into one parameter per
                // element, so the SQL needs no manual list building.
                var param = new
                {
                    incidentIds = incidentIds
                };
                openConn = this.OpenConnection();
                // ToList hands the caller a complete list that does not depend on the connection
                // staying open after the finally block.
                return _conn.Query<IncidentDBO>(sqlQuery.ToString(), param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Sets status to 0 on the link between two incidents. A pair stored in both column orders
        /// has both of its rows deactivated by the one statement.
        /// </summary>
        public int UpdateDuplicateIncidentStatus(int incidentId, int similarIncidentId)
        {
            var openConn = false;
            try
            {
                // Deactivates the link between two incidents whichever column order it was stored
                // in, so the call works without knowing which incident was recorded first.
                string sqlQuery =
                    @"UPDATE duplicate_incidents i
                                    SET i.status=0
                                WHERE (i.duplicate_incident_id=@similarIncidentId AND i.incident_id= @incidentId)
                                 OR (i.incident_id = @similarIncidentId AND i.duplicate_incident_id = @incidentId)";

                var param = new
                {
                    incidentId = incidentId,
                    similarIncidentId = similarIncidentId
                };

                openConn = this.OpenConnection();
                // Returns the number of rows affected, 0 when the two incidents have no link row.
                return _conn.Execute(sqlQuery, param: param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Moves every incident in the list to one status in a single statement. Position 2 stamps
        /// a resolved time; any other position clears resolved_on to null for all of them.
        /// </summary>
        public int UpdateSimilarIncidents(List<int> incidentIds, int statusId, int statusPosition)
        {
            var openConn = false;
            try
            {
                // Only incident_status_id, modified and resolved_on change; incident_status is
                // left as it is, whereas UpdateIncidentStatusAndAssignedTo writes both.
                var sqlQuery =
                    @"UPDATE incidents i
                                    SET i.incident_status_id=@StatusId,
                                        i.modified=@ModifiedOn,
                                        i.resolved_on=@ResolvedOn
                                WHERE i.id IN @IncidentIds";

                // ModifiedOn and ResolvedOn are computed once per call, so every incident in the
                // list gets identical timestamps; for example ids 4 and 9 with position 2 both
                // receive the same resolved time.
                var param = new
                {
                    IncidentIds = incidentIds,
                    ModifiedOn = DateTime.UtcNow,
                    ResolvedOn = (statusPosition == 2) ? (DateTime?)DateTime.Now : default(DateTime?),
                    StatusId = statusId
                };

                openConn = this.OpenConnection();
                return _conn.Execute(sqlQuery, param: param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Returns the ids linked to the given incident by active duplicate_incidents rows. For
        /// example, active rows (5, 8) and (9, 5) queried with 5 give 8 and 9; a pair stored in
        /// both orders gives its other id twice, as the SELECT applies no DISTINCT.
        /// </summary>
        public List<int> GetSimilarIncidentIdDetails(int incidentId)
        {
            var openConn = false;
            try
            {
                // Rows in duplicate_incidents store a pair in either column order. The IF returns
                // whichever side is not the given incident, so the caller gets the other incident
                // of each active pair.
                var sqlQuery = @"SELECT IF(i.incident_id = @incidentId, i.duplicate_incident_id, i.incident_id)
                                   from duplicate_incidents i
                                WHERE (i.incident_id = @incidentId OR i.duplicate_incident_id = @incidentId) AND i.status = 1";
                var param = new
                {
                    incidentId = incidentId
                };

                openConn = this.OpenConnection();
                // Query<int> maps the single unnamed column, so the IF expression needs no alias.
                return _conn.Query<int>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Attachments are linked to incident history entries rather than directly to incidents.
        /// The join goes through incident_history and keeps only rows whose entity_type is
        /// 'IncidentHistory'.
        /// </summary>
        public List<IncidentHistoryAttachmentDBO> GetIncidentHistoryAttachments(List<int> incidentIds)
        {
            var openConn = false;
            try
            {
                // attachment_type is read into AttachmentTypeName, the property
                // InsertIncidentHistoryAttachments writes from, so rows stored by that method read
                // back into the same field. No status filter is applied here.
                var sqlQuery = @"SELECT a.id as Id, 
                                a.entity_type as EntityType, 
                                a.entity_id as EntityId,
                                a.attachment_type as AttachmentTypeName,
                                a.path as Path,
                                a.created as Created,
                                a.created_by as CreatedBy,
                                a.file_name AS FileName
                                from attachments as a
                                join incident_history i on i.id=a.entity_id
                                AND a.entity_type='IncidentHistory'
                                where i.incident_id IN @incidentIds";

                var param = new
                {
                    incidentIds = incidentIds
                };

                openConn = this.OpenConnection();
                return _conn.Query<IncidentHistoryAttachmentDBO>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Reads attachment rows from user_images for the given incidents. Status is returned, not
        /// filtered, so inactive rows are included.
        /// </summary>
        public List<IncidentAttachmentDBO> GetIncidentAttachments(List<int> incidentIds)
        {
            var openConn = false;
            try
            {
                // The rows come back in no defined order, as the query has no ORDER BY.
                var sqlQuery = @"SELECT i.id as Id, 
                                i.media_url as MediaUrl, 
                                i.status as Status,
                                i.incident_id as IncidentId,
                                i.type as Type,
                                i.created as CreatedOn,
                                i.modified as ModifiedOn
                                from user_images as i where i.incident_id IN @incidentIds";

                var param = new
                {
                    incidentIds = incidentIds
                };

                openConn = this.OpenConnection();
                return _conn.Query<IncidentAttachmentDBO>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Finds active incidents in the same division within distance of the given point,
        /// excluding the incident itself. Requires incident.CreatedOn to have a value; it is read
        /// before the connection is opened.
        /// </summary>
        public List<IncidentDBO> FindSimilarIncidents(IncidentDBO incident, int divisionId, decimal lat, decimal lng, int timeFrame, double distance)
        {
            var openConn = false;
            try
            {
                // Start of the look-back window, timeFrame minutes before the incident was
                // created. For example, created 10:30 with timeFrame 60 gives 09:30.
                var time = incident.CreatedOn.Value.AddMinutes(timeFrame * -1);
                string sqlTime = "";

                // A timeFrame of zero or less adds no time filter, so every matching incident in
                // the division is considered, however old.
                if (timeFrame > 0)
                {
                    sqlTime = "and i.created >= @time";
                }

                // Only the time filter and two constants are formatted into the SQL text; the
                // caller's values all go in as parameters. Placeholder {0} is either empty or the
                // time clause.
                var sqlQuery = string.Format(@"select 
                                    i.id as Id
                                    from incidents i
                                    where i.division_id=@divisionId 
                                    {0}
                                    and haversine(@lat,@lng,i.latitude,i.longitude) <= @distance 
                                    and i.incident_status={1} 
                                    and i.status={2}
                                    and i.id <> @incidentId", sqlTime, 1, 1);

                // The time value is passed even when the time clause is left out, and the SQL then
                // ignores it. distance is compared with the result of the database function
                // haversine, so it must be given in the unit that function returns; the incident's
                // own Id keeps it out of its results.
                var param = new
                {
                    time = time,
                    lat = lat,
                    lng = lng,
                    divisionId = divisionId,
                    distance = distance,
                    incidentId = incident.Id
                };

                openConn = this.OpenConnection();
                // Only the id column is selected, so each returned IncidentDBO carries its Id and
                // defaults for every other property.
                return _conn.Query<IncidentDBO>(sqlQuery.ToString(), param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Adds one active duplicate_incidents row per similar incident, with incidentId always in
        /// the incident_id column. The return value is the number of rows inserted, and an empty
        /// list inserts nothing.
        /// </summary>
        public int InsertSimilarIncidents(long incidentId, List<IncidentDBO> similarIncidents)
        {
            var openConn = false;
            var rows = 0;
            try
            {
                // Every row is written with incidentId in incident_id, while
                // GetSimilarIncidentIdDetails and UpdateDuplicateIncidentStatus match pairs in
                // either column order, so a link added here is found from both incidents.
                var sqlQuery = @"insert into duplicate_incidents(incident_id,duplicate_incident_id,status)
                                        values(@IncidentId,@DuplicateIncidentId,@Status);";

                // A single parameter object is reused for every row; only DuplicateIncidentId
                // changes on each pass, and each Execute reads the current values.
                var param = new DuplicateIncidentDBO
                {
                    IncidentId = incidentId,
                    Status = RecordStatus.Active
                };

                // Each similar incident is inserted by its own Execute without a transaction; if
                // one fails, the rows already inserted remain and the exception leaves without a
                // count. No existing pair is looked up first, so repeating a call sends the same
                // inserts again.
                for (var i = 0; i < similarIncidents.Count; i++)
                {
                    param.DuplicateIncidentId = similarIncidents[i].Id;
                    rows += _conn.Execute(sqlQuery, param: param);
                }
            }
            finally
            {
                this.CloseConnection(openConn);
            }

            // The result is the sum of the per-row Execute results, for example 3 for three
            // similar incidents.
            return rows;
        }

        /// <summary>
        /// Sets or clears the assigned user of one incident: a null assignedTo writes NULL to
        /// assigned_to. modified is stamped with UTC now, and the result is the number of rows
        /// affected, 0 for an unknown id.
        /// </summary>
        public int UpdateIncidentAssignedTo(int? assignedTo, int incidentId)
        {
            var openConn = false;
            try
            {
                var param = new
                {
                    assignedTo = assignedTo,
                    modifiedOn = DateTime.UtcNow,
                    incidentId = incidentId
                };

                openConn = this.OpenConnection();
                return _conn.Execute(
          @"UPDATE incidents i
                                    SET i.assigned_to=@assignedTo,
                                        i.modified=@modifiedOn
                                WHERE i.id=@incidentId", param: param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Returns null when the incident does not exist or its status has no active row in
        /// incident_statuses for the incident's organisation.
        /// </summary>
        public IncidentDBO GetIncidentStatusAndUID(int? incidentId)
        {
            var openConn = false;
            try
            {
                // IncidentStatusPosition comes from the joined status row and is the value
                // UpdateIncidentStatusAndAssignedTo compares with 2. The join is inner and needs
                // an active status of the same organisation, whereas GetIncidentById uses a left
                // join and still returns an incident whose status row is inactive.
                var sqlQuery = @"SELECT i.incident_status_id as IncidentStatusId,
                                        ts.position AS IncidentStatusPosition,
                                        i.incident_uid as IncidentUid,
                                        i.assigned_to as AssignedToID
                                FROM incidents as i
                                INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                where i.id = @IncidentId";

                var param = new
                {
                    IncidentId = incidentId,
                    Status = (int)RecordStatus.Active
                };
                openConn = this.OpenConnection();
                return _conn.Query<IncidentDBO>(sqlQuery, param).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Reads the assigned user for one incident.
        /// </summary>
        public int? GetIncidentAssignedToId(int? incidentId)
        {
            var openConn = false;
            string sqlQuery;
            object param;
            int? result;
            try
            {
                sqlQuery = @"SELECT i.assigned_to as AssignedTo
                                from incidents as i where i.id = @incidentId ";

                param = new
                {
                    incidentId = incidentId
                };

                openConn = this.OpenConnection();
                // ExecuteScalar<int?> yields null both when no incident has the id and when the
                // incident has no assignee, so a null result does not tell the two apart.
                result = _conn.ExecuteScalar<int?>(sqlQuery, param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }

            // The value is stored inside try and returned after finally, so the connection is
            // released before the result goes back.
            return result;
        }

        /// <summary>
        /// Lists a user's active incidents in one organisation whose status is at position 1,
        /// newest first.
        /// </summary>
        public List<IncidentDBO> GetOpenIncidents(int userId, int orgId)
        {
            var openConn = false;
            try
            {
                // The position filter uses the joined status row, while i.status=1 keeps only
                // active incident rows. Incidents reported anonymously still match on user_id,
                // because CreateIncident stores the reporter whether or not the report is
                // anonymous.
                var sqlQuery = @"SELECT i.id as Id,
                                        i.incident_uid as IncidentUid,
                                        i.incident_description as IncidentDescription
                                   FROM incidents i
                                   INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                WHERE i.user_id=@userId and i.organisation_id=@orgId AND i.status=1 AND ts.position = @IncidentStatusPosition
                                order by i.created desc";

                var param = new
                {
                    userId = userId,
                    orgId = orgId,
                    Status = (int)RecordStatus.Active,
                    IncidentStatusPosition = 1
                };
                openConn = this.OpenConnection();
                return _conn.Query<IncidentDBO>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Same filter as GetOpenIncidents, but across all users of the organisation.
        /// </summary>
        public List<IncidentDBO> GetOpenIncidentsForOrgId(int orgId)
        {
            var openConn = false;
            try
            {
                // Returns only id, uid and description, newest created first, for any user in the
                // organisation.
                var sqlQuery = @"SELECT i.id as Id,
                                        i.incident_uid as IncidentUid,
                                        i.incident_description as IncidentDescription
                                   FROM incidents i
                                   INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                WHERE i.organisation_id=@orgId AND i.status=1 AND ts.position = @IncidentStatusPosition
                                order by i.created desc";

                var param = new
                {
                    orgId = orgId,
                    Status = (int)RecordStatus.Active,
                    IncidentStatusPosition = 1
                };
                openConn = this.OpenConnection();
                return _conn.Query<IncidentDBO>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Searches an organisation's active incidents. A null, empty or whitespace search term
        /// returns all of them.
        /// </summary>
        public List<IncidentDBO> GetIncidentsInfo(int orgId,string searchTerm)
        {
            var openConn = false;
            try
            {
                StringBuilder queryString = new StringBuilder();

                queryString.Append(@"SELECT i.id as Id,
                                        i.incident_uid as IncidentUid,
                                        i.incident_description as IncidentDescription
                                   from incidents i
                                WHERE i.organisation_id = @orgId AND i.status=1 ");
                // Without a term the SQL ends after the status filter, so every active incident of
                // the organisation is returned, in no defined order and whatever its status
                // position.
                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    queryString.Append(" AND ");
                    // The term is matched as a substring of either the uid or the description. The
                    // two conditions are grouped in parentheses so the OR does not escape the
                    // organisation and status filters.
                    string incidentSearchColumn = "i.incident_uid LIKE CONCAT('%', @searchTerm, '%')";
                    string incidentDescSearchColumn = "OR i.incident_description LIKE CONCAT('%', @searchTerm, '%')";
                    // For example, the term "pump" matches a description such as "pump failure" or
                    // any uid containing "pump". The term is bound as a parameter, so a % or _
                    // inside it acts as a LIKE wildcard.
                    string incidentOrSearch = "(" + incidentSearchColumn + "  " + incidentDescSearchColumn + ")";
                    queryString.Append(incidentOrSearch);
                }

                // searchTerm is always passed; when the search clause is absent the SQL does not
                // use it.
                var param = new
                {
                    orgId = orgId,
                    searchTerm = searchTerm
                };
                openConn = this.OpenConnection();
                return _conn.Query<IncidentDBO>(queryString.ToString(), param).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Incidents whose escalation date has been reached or passed. The escalation date is the
        /// creation time plus the division's escalate_after days, and OverDue is the number of
        /// whole days since that date. For example, created on the 1st with escalate_after 3
        /// escalates on the 4th and is 2 days overdue on the 6th.
        /// </summary>
        public List<IncidentDBO> GetOpenIncidentsAfterEscalation(int orgId)
        {
            var openConn = false;
            try
            {
                StringBuilder sqlQuery = new StringBuilder();
                // The organisation is taken from the division (od.organisation_id), not from
                // i.organisation_id, and only incidents with can_escalated=1 at status position 1
                // are kept. now() is the database server's clock, so the escalation test follows
                // the server's time.
                sqlQuery.Append(@"SELECT 
                                i.id AS Id,  
                                i.location AS Location,                             
                                i.organisation_id AS OrganisationId,
                                if(i.anonymously_reported,null,i.user_id) AS UserId,
                                i.incident_description AS IncidentDescription,
                                i.incident_uid AS IncidentUid,
                                i.division_id AS DivisionId,
                                i.created AS CreatedOn,
                                i.modified AS ModifiedOn,
                                od.division_name AS DivisionName,
                                i.incident_status AS IncidentStatus,
                                i.incident_status_id AS IncidentStatusId,
                                ts.name AS IncidentStatusName,
                                i.comments AS Comments,
                                i.owner_id AS OwnerId,
                                DATE_ADD(i.created, INTERVAL od.escalate_after Day) AS DateOfEscalation,
                                DATEDIFF(now(),DATE_ADD(i.created, INTERVAL od.escalate_after Day))  AS OverDue
                                FROM incidents AS i
                                INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                JOIN organisation_divisions AS od ON i.division_id = od.id
                                WHERE ts.position = @StatusPosition AND i.status = @Status AND i.can_escalated=1 AND od.organisation_id = @OrgId AND now() >= DATE_ADD(i.created, INTERVAL od.escalate_after Day);");

                // Status is the active value for both the incident row and its status row.
                var param = new
                {
                    OrgId = orgId,
                    StatusPosition = 1,
                    Status = (int)RecordStatus.Active
                };
                openConn = OpenConnection();
                return _conn.Query<IncidentDBO>(sqlQuery.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Unlike GetOpenIncidentsAfterEscalation, this covers every organisation and keeps only
        /// incidents whose escalation date falls on today's date. DATEDIFF compares dates only:
        /// created on the 1st at 15:00 with escalate_after 3 escalates on the 4th at 15:00, and at
        /// 09:00 on the 4th DATEDIFF is already 0, so it is listed here, while
        /// GetOpenIncidentsAfterEscalation, which needs now() to reach that time, does not list it
        /// yet.
        /// </summary>
        public List<IncidentDBO> GetEscalationIncidentToday()
        {
            var openConn = false;
            try
            {
                StringBuilder sqlQuery = new StringBuilder();
                sqlQuery.Append(@"SELECT 
                                i.id as Id,  
                                i.location as Location,                             
                                i.organisation_id as OrganisationId,
                                if(i.anonymously_reported,null,i.user_id) as UserId,
                                i.incident_description as IncidentDescription,
                                i.incident_uid as IncidentUid,
                                i.division_id as DivisionId,
                                i.created as CreatedOn,
                                i.modified as ModifiedOn,
                                od.division_name as DivisionName,
                                i.incident_status as IncidentStatus,
                                i.incident_status_id AS IncidentStatusId,
                                ts.name AS IncidentStatusName,
                                i.comments as Comments,
                                DATE_ADD(i.created, INTERVAL od.escalate_after Day) as DateOfEscalation,
                                DATEDIFF(now(),DATE_ADD(i.created, INTERVAL od.escalate_after Day))  as OverDue
                                FROM incidents AS i
                                INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                JOIN organisation_divisions AS od ON i.division_id = od.id
                                WHERE ts.position = @StatusPosition AND i.status = @Status AND i.can_escalated=@Status AND DATEDIFF(now(),DATE_ADD(i.created, INTERVAL od.escalate_after Day))=0;");

                openConn = OpenConnection();

                // The value 1 is reused for the incident status, the status row's status and
                // can_escalated.
                var param = new
                {
                    StatusPosition = 1,
                    Status = 1
                };
                return _conn.Query<IncidentDBO>(sqlQuery.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Invoices whose end date is today by the server's date. DATEDIFF ignores the time of day,
        /// and no parameters are needed.
        /// </summary>
        public List<OrganisationInvoiceDBO> GetExipredOrganisationToday()
        {
            var openConn = false;
            try
            {
                StringBuilder sqlQuery = new StringBuilder();
                // DATEDIFF(i.end_date, now()) counts days from today to the end date and is
                // positive for future dates. No invoice status is checked, so every invoice ending
                // today is returned, one row per invoice even when an organisation has several.
                sqlQuery.Append(@"SELECT i.id as Id, 
                                        i.organisation_id as OrganisationId ,
                                        o.organisation_uid as OrganisationUid,
                                        o.organisation_name as OrganisationName,
                                        i.start_date as StartDate,
                                        i.end_date as EndDate,
                                        o.user_id  as OrgOwnerId,
                                        o.email as Email
                                 FROM invoices i 
                                      join organisations o on o.id = i.organisation_id
                                WHERE DATEDIFF(i.end_date,now())=0;");

                openConn = this.OpenConnection();

                // Passing null as the parameter object sends no parameters.
                return _conn.Query<OrganisationInvoiceDBO>(sqlQuery.ToString(), null).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Invoices ending two days from today. For example, on the 10th this matches an end date
        /// of the 12th.
        /// </summary>
        public List<OrganisationInvoiceDBO> GetExipredOrganisationTwoTodays()
        {
            var openConn = false;
            try
            {
                StringBuilder sqlQuery = new StringBuilder();
                // Same columns and join as GetExipredOrganisationToday; only the day offset in
                // DATEDIFF differs, and the same holds for the query below.
                sqlQuery.Append(@"SELECT i.id as Id, 
                                        i.organisation_id as OrganisationId ,
                                        o.organisation_uid as OrganisationUid,
                                        o.organisation_name as OrganisationName,
                                        i.start_date as StartDate,
                                        i.end_date as EndDate,
                                        o.user_id  as OrgOwnerId,
                                        o.email as Email
                                 FROM invoices i 
                                      join organisations o on o.id = i.organisation_id
                                WHERE DATEDIFF(i.end_date,now())=2;");

                openConn = this.OpenConnection();
                return _conn.Query<OrganisationInvoiceDBO>(sqlQuery.ToString(), null).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
        /// <summary>
        /// Invoices whose end date is exactly six days after today, for example the 16th when run
        /// on the 10th.
        /// </summary>
        public List<OrganisationInvoiceDBO> GetExipredOrganisationOneWeek()
        {
            var openConn = false;
            try
            {
                StringBuilder sqlQuery = new StringBuilder();
                sqlQuery.Append(@"SELECT i.id as Id, 
                                        i.organisation_id as OrganisationId ,
                                        o.organisation_uid as OrganisationUid,
                                        o.organisation_name as OrganisationName,
                                        i.start_date as StartDate,
                                        i.end_date as EndDate,
                                        o.user_id  as OrgOwnerId,
                                        o.email as Email
                                 FROM invoices i 
                                      join organisations o on o.id = i.organisation_id
                                WHERE DATEDIFF(i.end_date,now())=6;");

                openConn = this.OpenConnection();
                return _conn.Query<OrganisationInvoiceDBO>(sqlQuery.ToString(), null).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Returns one incident with its status, site, division, organisation, department and
        /// people names, or null when the id does not exist. Reporter details stay empty for an
        /// anonymously reported incident, as in the incident lists.
        /// </summary>
        public IncidentDBO GetIncidentById(int incidentId)
        {
            var openConn = false;
            try
            {
                // Every join is a left join, so the incident comes back even when its status,
                // site, division, organisation, department or a referenced user is missing, with
                // those names null. The status join checks neither organisation nor active state.
                // Reporter fields come from owner_id (u2), not user_id. incident_created_on fills
                // both IncidentCreatedOn and IncidentDateTime, and created fills both CreatedOn
                // and Created. For an anonymous report the picture is an empty string rather than
                // null.
                var sqlQuery = @"SELECT i.id AS Id,
                                        i.image_count AS ImageCount,
                                        i.location AS Location,
                                        i.longitude AS Longitude,
                                        i.latitude AS Latitude,
                                        i.organisation_id AS OrganisationId,
                                        if(i.anonymously_reported,null,i.user_id) AS UserId,
                                        i.incident_description AS IncidentDescription,
                                        i.status AS Status,
                                        i.incident_uid AS IncidentUid,
                                        i.division_id AS DivisionId,
                                        i.anonymously_reported AS AnonymouslyReported,
                                        i.owner_id AS OwnerId,
                                        i.location_id AS LocationId,
                                        i.created AS CreatedOn,
                                        i.created AS Created,
                                        i.modified AS ModifiedOn,
                                        i.incident_created_on AS IncidentCreatedOn,
                                        i.incident_created_on AS IncidentDateTime,
                                        i.resolved_on AS ResolvedOn,
                                        i.resolved_by AS ResolvedById,
                                        u3.display_name AS ResolvedBy,
                                        i.assigned_to AS AssignedToID,
                                        u1.display_name AS AssignedToName,
                                        i.assigned_on AS AssignedOn,
                                        i.severity AS Severity,
                                        i.target_date AS TargetDate,
                                        i.incident_status AS IncidentStatus,
                                        i.incident_status_id AS IncidentStatusId,
                                        ts.name AS IncidentStatusName,
                                        ts.position AS IncidentStatusPosition,
                                        i.comments AS Comments,
                                        i.others_involved AS OthersInvolved,
                                        i.users_involved AS UsersInvolved,
                                        i.department_id AS DepartmentId,
                                        d.name AS DepartmentName,
                                        l.location_name AS LocationName,
                                        od.division_name AS DivisionName,
                                        o.organisation_name AS OrganisationName,
                                        o.can_resolve_incidents AS CanResolveIncidents,
                                        if(i.anonymously_reported,null,u2.display_name) AS ReportedBy,
                                        if(i.anonymously_reported,null,u2.mobile_number) AS MobileNumber,
                                        if(i.anonymously_reported,null,u2.email) AS UserEmail,
                                        if(i.anonymously_reported,'',u2.photo) AS IncidentOwnerPicture
                                FROM incidents AS i
                                LEFT JOIN incident_statuses AS ts ON ts.id = i.incident_status_id
                                LEFT JOIN incident_locations l ON l.id = i.location_id
                                LEFT JOIN organisation_divisions od ON od.id = i.division_id
                                LEFT JOIN organisations o ON o.id = i.organisation_id
                                LEFT JOIN departments d ON d.id = i.department_id
                                LEFT JOIN users u1 ON u1.id = i.assigned_to
                                LEFT JOIN users u2 ON u2.id = i.owner_id
                                LEFT JOIN users u3 ON u3.id = i.resolved_by
                                WHERE i.id = @IncidentId";

                openConn = this.OpenConnection();
                return _conn.Query<IncidentDBO>(sqlQuery, new { IncidentId = incidentId }).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Ids of the organisation's active sites.
        /// </summary>
        public List<int> GetLocationIds(int orgId)
        {
            var openConn = false;
            try
            {
                // The same value 1 is bound to both status and is_active, so a site must have both
                // flags set to be listed.
                var sqlQuery = @"SELECT l.id
                                FROM incident_locations l
                                WHERE l.organisation_id = @OrgId
                                  AND l.status = @Status
                                  AND l.is_active = @Status";

                openConn = this.OpenConnection();
                return _conn.Query<int>(sqlQuery, new { OrgId = orgId, Status = 1 }).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Queues one escalation notice for an incident and returns the new escalate_cron id. The
        /// row starts as Pending with no retries.
        /// </summary>
        public int InsertEscaltedCron(CronDiffDBO escalatedCron, int incidentId, EscalateType escalateType)
        {
            var openConn = false;
            try
            {
                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection; LAST_INSERT_ID is kept per connection, so ExecuteScalar returns the
                // id generated by this insert.
                var sqlQuery = @"INSERT INTO escalate_cron
                                    (escalated_master_id, incident_id, notification_time, escalate_type, retry_count, status, created)
                                VALUES
                                    (@EscalatedMasterId, @IncidentId, @NotificationTime, @EscalateType, 0, @Status, @Created);
                                SELECT LAST_INSERT_ID();";

                // Only EscalatedMasterId and NotificationTime are taken from escalatedCron; the
                // incident, type and status come from the other arguments, with the enums stored
                // as their integer values.
                var param = new
                {
                    escalatedCron.EscalatedMasterId,
                    IncidentId = incidentId,
                    escalatedCron.NotificationTime,
                    EscalateType = (int)escalateType,
                    Status = (int)Status.Pending,
                    Created = DateTime.UtcNow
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
        /// Returns the delivery state of one escalation notice, or null when the id is unknown.
        /// </summary>
        public EscalateCronDBO GetEscalatedCronById(int escalateCronId)
        {
            var openConn = false;
            try
            {
                // Returns the fields UpdateEscalatedCronById writes back, under the same
                // EscalateCronId, so an object read here can be changed and passed to that update.
                var sqlQuery = @"SELECT ec.id AS EscalateCronId,
                                        ec.retry_count AS RetryCount,
                                        ec.status AS Status,
                                        ec.response AS Response,
                                        ec.user_details AS UserDetails
                                FROM escalate_cron ec
                                WHERE ec.id = @EscalateCronId";

                openConn = this.OpenConnection();
                return _conn.Query<EscalateCronDBO>(sqlQuery, new { EscalateCronId = escalateCronId }).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Writes back the delivery state (retries, status, response and recipient details) of an
        /// escalation notice; returns the number of rows changed.
        /// </summary>
        public int UpdateEscalatedCronById(EscalateCronDBO escalateCron)
        {
            var openConn = false;
            try
            {
                var sqlQuery = @"UPDATE escalate_cron
                                SET retry_count = @RetryCount,
                                    status = @Status,
                                    response = @Response,
                                    user_details = @UserDetails,
                                    modified = @Modified
                                WHERE id = @EscalateCronId";

                // Each of the four fields is overwritten with the object's current value, nulls
                // included, and modified is stamped with UTC now; the row's earlier values are
                // neither compared nor merged.
                var param = new
                {
                    escalateCron.RetryCount,
                    Status = (int)escalateCron.Status,
                    escalateCron.Response,
                    escalateCron.UserDetails,
                    Modified = DateTime.UtcNow,
                    escalateCron.EscalateCronId
                };
                openConn = this.OpenConnection();
                // The result is 0 when no row has the given id.
                return _conn.Execute(sqlQuery, param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Removes one escalation notice; returns the number of rows deleted.
        /// </summary>
        public int DeleteEsclatedCron(int escalateCronId)
        {
            var openConn = false;
            try
            {
                openConn = this.OpenConnection();
                // Returns 0 when no row has the id, so deleting the same id a second time changes
                // nothing.
                return _conn.Execute(@"DELETE FROM escalate_cron WHERE id = @EscalateCronId", new { EscalateCronId = escalateCronId });
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The organisation's active incident (ticket) statuses in workflow order.
        /// </summary>
        public List<IncidentOrgStatusDBO> GetIncidentStatusesByOrgId(int orgId)
        {
            var openConn = false;
            try
            {
                // Sorting by position and then id keeps ties stable: statuses (id 7, position 2),
                // (id 3, position 2) and (id 5, position 1) come out as 5, 3, 7.
                var sqlQuery = @"SELECT ts.id AS Id,
                                        ts.name AS Name,
                                        ts.past_tense_name AS PastTenseName,
                                        ts.position AS Position,
                                        ts.organisation_id AS OrganisationId,
                                        ts.created_on AS CreatedOn,
                                        ts.created_by AS CreatedBy,
                                        ts.modified_on AS ModifiedOn,
                                        ts.modified_by AS ModifiedBy,
                                        ts.status AS Status
                                FROM incident_statuses ts
                                WHERE ts.organisation_id = @OrgId
                                  AND ts.status = @Status
                                ORDER BY ts.position, ts.id";

                openConn = this.OpenConnection();
                return _conn.Query<IncidentOrgStatusDBO>(sqlQuery, new { OrgId = orgId, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Adds one entry to an incident's history and returns its id. CreatedBy and ModifiedBy
        /// carry the user id as text.
        /// </summary>
        public int CreateIncidentHistory(IncidentHistoryDBO incidentHistory)
        {
            var openConn = false;
            try
            {
                // created and modified both take @Now, so a new entry has identical created and
                // modified times.
                var sqlQuery = @"INSERT INTO incident_history
                                    (incident_id, comments, incident_update_comments, incident_status, incident_status_id,
                                     users_involved, created, created_by, modified, modified_by)
                                VALUES
                                    (@IncidentId, @Comments, @IncidentUpdateComments, @IncidentStatus, @IncidentStatusId,
                                     @UsersInvolved, @Now, @CreatedBy, @Now, @ModifiedBy);
                                SELECT LAST_INSERT_ID();";

                // CreatedBy and ModifiedBy arrive as strings and are parsed: "42" gives 42, while
                // null or "abc" gives null. A ModifiedBy that does not parse falls back to the
                // parsed CreatedBy, so CreatedBy "42" with an empty ModifiedBy stores 42 in both
                // columns.
                int? createdBy = int.TryParse(incidentHistory.CreatedBy, out var c) ? c : (int?)null;
                int? modifiedBy = int.TryParse(incidentHistory.ModifiedBy, out var m) ? m : createdBy;
                // IncidentStatus is an enum stored by its integer value, or NULL when it has no
                // value.
                var param = new
                {
                    incidentHistory.IncidentId,
                    incidentHistory.Comments,
                    incidentHistory.IncidentUpdateComments,
                    IncidentStatus = incidentHistory.IncidentStatus.HasValue ? (int?)incidentHistory.IncidentStatus.Value : null,
                    incidentHistory.IncidentStatusId,
                    incidentHistory.UsersInvolved,
                    Now = DateTime.UtcNow,
                    CreatedBy = createdBy,
                    ModifiedBy = modifiedBy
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
        /// The incident's history, newest first, with the author's name and picture and the status
        /// name at each step.
        /// </summary>
        public List<IncidentHistoryDBO> GetIncidentHistory(int incidentId)
        {
            var openConn = false;
            try
            {
                // On this read CreatedBy holds the author's display name and CreatedById the
                // stored user id, whereas CreateIncidentHistory takes the id text in CreatedBy.
                // Both joins are left joins, so entries with a missing author or status row are
                // still listed with null names. Ordering by id after created puts entries stamped
                // at the same time newest id first.
                var sqlQuery = @"SELECT ih.id AS Id,
                                        ih.incident_id AS IncidentId,
                                        ih.comments AS Comments,
                                        ih.incident_update_comments AS IncidentUpdateComments,
                                        ih.incident_status AS IncidentStatus,
                                        ih.incident_status_id AS IncidentStatusId,
                                        ts.name AS IncidentStatusName,
                                        ih.users_involved AS UsersInvolved,
                                        ih.created AS Created,
                                        ih.created_by AS CreatedById,
                                        u.display_name AS CreatedBy,
                                        u.photo AS CreatedByPicture,
                                        ih.modified AS Modified
                                FROM incident_history ih
                                LEFT JOIN users u ON u.id = ih.created_by
                                LEFT JOIN incident_statuses ts ON ts.id = ih.incident_status_id
                                WHERE ih.incident_id = @IncidentId
                                ORDER BY ih.created DESC, ih.id DESC";

                openConn = this.OpenConnection();
                return _conn.Query<IncidentHistoryDBO>(sqlQuery, new { IncidentId = incidentId }).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The active attachments of all history entries of an incident (attachments stored
        /// against EntityType.IncidentHistory with the entry's id).
        /// </summary>
        public List<IncidentHistoryAttachmentDBO> GetIncidentHistroyAttachments(int incidentId)
        {
            var openConn = false;
            try
            {
                // Attachments with a NULL status are treated as active, entity_type is compared
                // with the integer value of EntityType.IncidentHistory, and the rows are ordered
                // by attachment id.
                var sqlQuery = @"SELECT a.id AS Id,
                                        a.entity_type AS EntityType,
                                        a.entity_id AS EntityId,
                                        a.attachment_type AS AttachmentType,
                                        a.path AS Path,
                                        a.created_by AS CreatedBy,
                                        a.created AS Created,
                                        a.file_name AS FileName
                                FROM attachments a
                                INNER JOIN incident_history ih ON ih.id = a.entity_id
                                WHERE a.entity_type = @EntityType
                                  AND ih.incident_id = @IncidentId
                                  AND (a.status IS NULL OR a.status = @Status)
                                ORDER BY a.id";

                openConn = this.OpenConnection();
                return _conn.Query<IncidentHistoryAttachmentDBO>(sqlQuery, new
                {
                    EntityType = (int)EntityType.IncidentHistory,
                    IncidentId = incidentId,
                    Status = (int)RecordStatus.Active
                }).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The checklist answers recorded for an active incident, with each question and its
        /// type, in checklist order.
        /// </summary>
        public List<CheckListDetails> GetCheckListsByIncidentId(int incidentId)
        {
            var openConn = false;
            try
            {
                // The inner joins keep only answers whose checklist row exists, and i.status = 1
                // means an inactive incident returns an empty list just as an unknown id does.
                var sqlQuery = @"SELECT cr.answer AS Answer,
                                        cr.checklist_id AS CheckListId,
                                        c.question AS Question,
                                        i.id AS IncidentId,
                                        c.checklist_type AS CheckListType
                                FROM incidents i
                                JOIN checklist_reponses cr ON cr.incident_id = i.id
                                JOIN checklists c ON c.id = cr.checklist_id
                                WHERE i.id = @IncidentId AND i.status = 1
                                ORDER BY cr.checklist_id";

                openConn = this.OpenConnection();
                return _conn.Query<CheckListDetails>(sqlQuery, new { IncidentId = incidentId }).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The id of the organisation's open incident status (its active status at position 1);
        /// 0 when it has none.
        /// </summary>
        public int GetOpentIncidentStatus(int orgId)
        {
            var openConn = false;
            try
            {
                // If several active statuses of the organisation share position 1, ORDER BY ts.id
                // with LIMIT 1 picks the one with the lowest id.
                var sqlQuery = @"SELECT ts.id
                                FROM incident_statuses ts
                                WHERE ts.organisation_id = @OrgId
                                  AND ts.status = @Status
                                  AND ts.position = @OpenPosition
                                ORDER BY ts.id
                                LIMIT 1";

                openConn = this.OpenConnection();
                // QueryFirstOrDefault<int> returns 0, the default of int, when no row matches.
                return _conn.QueryFirstOrDefault<int>(sqlQuery, new { OrgId = orgId, Status = (int)RecordStatus.Active, OpenPosition = 1 });
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// True when an incident with this uid already exists.
        /// </summary>
        public bool VerifyWhetherIncidentUIDExists(string incidentUid)
        {
            var openConn = false;
            try
            {
                openConn = this.OpenConnection();
                // The count ignores the status column, so an inactive incident still holds its
                // uid. A null uid compares as NULL in SQL, matches nothing and gives false.
                return _conn.ExecuteScalar<int>(@"SELECT COUNT(1) FROM incidents WHERE incident_uid = @IncidentUid", new { IncidentUid = incidentUid }) > 0;
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Stores a new incident (ticket) as an active row and returns its id. Created and
        /// modified are stamped now; the incident's own date is IncidentDateTime when given.
        /// Reporter fields are kept as given even when it is reported anonymously: the reads
        /// hide them.
        /// </summary>
        public int CreateIncident(IncidentDBO incident)
        {
            var openConn = false;
            try
            {
                var sqlQuery = @"INSERT INTO incidents
                                    (incident_uid, organisation_id, user_id, owner_id, division_id, location_id, location,
                                     longitude, latitude, incident_description, anonymously_reported, incident_status,
                                     incident_status_id, severity, target_date, others_involved, users_involved, department_id,
                                     area_id, image_count, can_escalated, assigned_to, incident_created_on, created, modified, status)
                                VALUES
                                    (@IncidentUid, @OrganisationId, @UserId, @OwnerId, @DivisionId, @LocationId, @Location,
                                     @Longitude, @Latitude, @IncidentDescription, @AnonymouslyReported, @IncidentStatus,
                                     @IncidentStatusId, @Severity, @TargetDate, @OthersInvolved, @UsersInvolved, @DepartmentId,
                                     @AreaId, @ImageCount, @CanEscalated, @AssignedToID, @IncidentCreatedOn, @Now, @Now, 1);
                                SELECT LAST_INSERT_ID();";

                // now is read once, so created, modified and the fallback incident date are
                // identical for a new incident.
                var now = DateTime.UtcNow;
                // IncidentCreatedOn takes IncidentDateTime first, then IncidentCreatedOn, then
                // now, so an incident with only IncidentCreatedOn set to the 3rd is stored with
                // the 3rd. IncidentStatusId 0 is written as NULL, missing counts and flags become
                // 0 or false, and enums go in as integers. GetIncidentById reads this date back
                // into both IncidentCreatedOn and IncidentDateTime.
                var param = new
                {
                    incident.IncidentUid,
                    incident.OrganisationId,
                    incident.UserId,
                    incident.OwnerId,
                    incident.DivisionId,
                    incident.LocationId,
                    incident.Location,
                    incident.Longitude,
                    incident.Latitude,
                    incident.IncidentDescription,
                    AnonymouslyReported = incident.AnonymouslyReported ?? false,
                    IncidentStatus = incident.IncidentStatus.HasValue ? (int?)incident.IncidentStatus.Value : null,
                    IncidentStatusId = incident.IncidentStatusId != 0 ? (int?)incident.IncidentStatusId : null,
                    Severity = incident.Severity.HasValue ? (int?)incident.Severity.Value : null,
                    incident.TargetDate,
                    incident.OthersInvolved,
                    incident.UsersInvolved,
                    incident.DepartmentId,
                    incident.AreaId,
                    ImageCount = incident.ImageCount ?? 0,
                    CanEscalated = incident.CanEscalated ?? false,
                    incident.AssignedToID,
                    IncidentCreatedOn = incident.IncidentDateTime ?? incident.IncidentCreatedOn ?? now,
                    Now = now
                };
                openConn = this.OpenConnection();
                // As in InsertEscaltedCron, the SELECT LAST_INSERT_ID() on the same connection
                // makes ExecuteScalar return the new incident id.
                return _conn.ExecuteScalar<int>(sqlQuery, param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Stores one attachment of an incident (a user_images row, as GetIncidentAttachments
        /// reads them) and returns its id.
        /// </summary>
        public int InsertIncidentAttachment(IncidentAttachmentDBO attachment)
        {
            var openConn = false;
            try
            {
                var sqlQuery = @"INSERT INTO user_images (media_url, user_id, incident_id, type, status, created, modified)
                                VALUES (@MediaUrl, @UserId, @IncidentId, @Type, @Status, @Now, @Now);
                                SELECT LAST_INSERT_ID();";

                // A missing status is stored as active, and created and modified both take
                // CreatedOn when it is given, otherwise UTC now. Type is passed as it is.
                var param = new
                {
                    attachment.MediaUrl,
                    attachment.UserId,
                    attachment.IncidentId,
                    attachment.Type,
                    Status = (int)(attachment.Status ?? RecordStatus.Active),
                    Now = attachment.CreatedOn ?? DateTime.UtcNow
                };
                openConn = this.OpenConnection();
                // Returns the new user_images id through LAST_INSERT_ID, in the same way as the
                // other inserts.
                return _conn.ExecuteScalar<int>(sqlQuery, param);
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }

        /// <summary>
        /// The display names of the active assignees of each given incident, keyed by incident id;
        /// incidents without assignees are absent.
        /// </summary>
        public Dictionary<int, List<string>> GetAssignedUsersByIncidentIds(List<int> incidentIds)
        {
            // A null or empty list returns an empty dictionary without opening a connection, so
            // the query never runs with an empty IN list.
            if (incidentIds == null || !incidentIds.Any())
                return new Dictionary<int, List<string>>();

            var openConn = false;
            try
            {
                var sqlQuery = @"SELECT ia.incident_id AS IncidentId, u.display_name AS DisplayName
                                FROM incident_assignees ia
                                JOIN users u ON u.id = ia.assigned_to
                                WHERE ia.incident_id IN @IncidentIds
                                  AND ia.status = @Status
                                ORDER BY u.display_name";

                openConn = this.OpenConnection();
                // Rows are grouped per incident, and since GroupBy keeps row order, each name list
                // stays in the ORDER BY display_name order. Distinct drops a name listed twice for
                // one incident: rows (4, "X"), (4, "X"), (7, "Y") give {4: ["X"], 7: ["Y"]}.
                return _conn.Query<(int IncidentId, string DisplayName)>(sqlQuery, new { IncidentIds = incidentIds, Status = (int)RecordStatus.Active })
                            .GroupBy(r => r.IncidentId)
                            .ToDictionary(g => g.Key, g => g.Select(r => r.DisplayName).Distinct().ToList());
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }
    }
}
