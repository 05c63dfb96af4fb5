/*
 * Reads and writes the MySQL tables behind course schedules, course batches, batch participants,
 * user id mappings and per-face recognition results, using Dapper on the shared _conn connection
 * from BaseRepo. Every method follows the same pattern: it records whether OpenConnection opened
 * the connection, runs one SQL statement, and passes that flag to CloseConnection in a finally
 * block, so the connection is released even when the query throws. The bulk methods build a single
 * statement with index-suffixed parameters, one set per list item. BulkInsertBatchParticipants
 * returns the new participant ids in input order. Those ids are what
 * batch_face_recognition.batch_participant_id refers to, and DeleteUnusedBatchParticipants
 * deactivates participants that no face row refers to.
 */
#region USING_DIRECTIVES

using Dapper;

using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;

using MySql.Data.MySqlClient;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

#endregion

namespace IncidentReporter.DAL.Repositories
{
  public partial class CoursesRepo : BaseRepo
  {
    #region PUBLIC_METHODS

    /// <summary>
    ///   This method will get course schedule details using faculty user id and site id
    /// </summary>
    /// <param name="courseSchedule">represents CourseScheduleDBO object</param>
    /// <returns>returns course schedule object</returns>
    public CourseScheduleDBO GetCourseScheduleBySiteIdAndFacultyUserId(CourseScheduleDBO courseSchedule)
    {
      // Stays false if OpenConnection throws, so CloseConnection in the finally block is then told
      // this call did not open the connection.
      bool isOpen = false;

      try
      {
        // Only active schedules (status = 1) for the given site and faculty user are read; the
        // query has no ORDER BY, so if several match, which one comes first is not fixed.
        var sqlQuery = @"SELECT id AS Id,
                                        course_id AS CourseId,
                                        site_id AS SiteId,
                                        faculty_user_id AS FacultyUserId,
                                        start_date AS StartDate,
                                        frequency AS Frequency,
                                        number_of_sessions AS NumberOfSessions
                                    FROM course_schedules WHERE site_id = @SiteId AND faculty_user_id = @FacultyUserId AND status = 1;";
        isOpen = OpenConnection();

        var parameters = new
        {
          courseSchedule.SiteId,
          courseSchedule.FacultyUserId
        };

        // FirstOrDefault yields null when no schedule matches, so callers must handle a null
        // result.
        return _conn.Query<CourseScheduleDBO>(sqlQuery, parameters).FirstOrDefault();
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Deletes multiple batch attachments by their IDs (soft delete)
    /// </summary>
    /// <param name="batchAttachmentIds">List of batch attachment IDs to delete</param>
    /// <param name="modifiedBy">ID of the user performing the delete operation</param>
    /// <returns></returns>
    public int DeleteAttachmentsByIds(List<int> batchAttachmentIds, int modifiedBy)
    {
      bool isOpen = false;

      try
      {
        // One timestamp is taken before the statement so every row updated by this call gets the
        // same modified_on.
        var modifiedOn = DateTime.UtcNow;

        // A soft delete: rows stay in batch_attachments and only their status and audit columns
        // change. Dapper expands the list parameter in "IN @BatchAttachmentIds" into one parameter
        // per element, so ids [4, 9] become two bound values.
        var sqlQuery = @"UPDATE batch_attachments
                                    SET status = @Status,
                                        modified_by = @ModifiedBy,
                                        modified_on = @ModifiedOn
                                    WHERE id IN @BatchAttachmentIds;";

        isOpen = OpenConnection();

        var parameters = new
        {
          Status = (int)RecordStatus.Inactive,
          ModifiedBy = modifiedBy,
          ModifiedOn = modifiedOn,
          BatchAttachmentIds = batchAttachmentIds
        };

        // Returns the row count that Execute reports for the UPDATE.
        return _conn.Execute(sqlQuery, parameters);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Updates the course schedule by id
    /// </summary>
    /// <param name="courseSchedule">represents CourseScheduleDBO objet</param>
    /// <returns></returns>
    public int UpdateCourseSchedule(CourseScheduleDBO courseSchedule)
    {
      bool isOpen = false;

      try
      {
        // This assigns to the caller's object, so after the call the passed CourseScheduleDBO
        // carries the new ModifiedOn.
        courseSchedule.ModifiedOn = DateTime.UtcNow;

        // Only modified_on, modified_by and next_schedule_date are written, and Dapper binds them
        // and @Id from the same-named properties of courseSchedule.
        var sqlQuery = @"UPDATE course_schedules
                                    SET
                                        modified_on = @ModifiedOn,
                                        modified_by = @ModifiedBy,
                                        next_schedule_date = @NextScheduleDate
                                    WHERE id = @Id;";

        isOpen = OpenConnection();

        return _conn.Execute(sqlQuery, courseSchedule);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Gets batch details for qr code migration
    /// </summary>
    /// <returns></returns>
    public List<CourseBatchesDBO> GetBatchesForQrMigration()
    {
      bool isOpen = false;

      try
      {
        // Returns active batches of active courses that have a QR code image path, excluding both
        // NULL and empty-string paths, along with the course's organisation id.
        var sqlQuery = @"SELECT cb.id AS Id,
                                cb.course_id AS CourseId,
                                c.organisation_id AS OrganisationId
                            FROM course_batches AS cb
                            INNER JOIN courses AS c ON c.id = cb.course_id AND c.status = 1
                            WHERE cb.status = 1 AND cb.qr_code_png_path IS NOT NULL AND cb.qr_code_png_path != '';";
        isOpen = OpenConnection();

        return _conn.Query<CourseBatchesDBO>(sqlQuery).ToList();
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Gets Course Batches with SiteNull
    /// </summary>
    /// <returns></returns>
    public List<CourseBatchesDBO> GetBatches()
    {
      bool isOpen = false;

      try
      {
        // Returns active batches of active courses whose site_id is still NULL, with the
        // organisation id needed to work out a site; UpdateBatchSiteIdByBatchId is the method here
        // that writes site_id by batch id.
        var sqlQuery = @"SELECT cb.id AS Id,
                                cb.course_id AS CourseId,
                                c.organisation_id AS OrganisationId
                            FROM course_batches AS cb
                            INNER JOIN courses AS c ON c.id = cb.course_id AND c.status = 1
                            WHERE cb.status = 1 AND cb.site_id IS NULL;";
        isOpen = OpenConnection();

        return _conn.Query<CourseBatchesDBO>(sqlQuery).ToList();
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Update the col course_batches.site_id using batchId
    /// </summary>
    /// <param name="batch"></param>
    /// <returns></returns>
    public int UpdateBatchSiteIdByBatchId(CourseBatchesDBO batch)
    {
      bool isOpen = false;

      try
      {
        // No status filter and no audit columns: the row with this id gets the new site_id
        // whatever its status, and modified_on/modified_by are left as they were.
        var sqlQuery = @"UPDATE course_batches
                        SET
                          site_id = @SiteId
                        WHERE id = @Id";

        isOpen = OpenConnection();

        var parameters = new
        {
          batch.SiteId,
          batch.Id
        };

        return _conn.Execute(sqlQuery, parameters);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Gets the telmevo user id by matching facemate user id using users_facemate_ids table
    /// </summary>
    /// <param name="facemateUserId"></param>
    /// <param name="orgId"></param>
    /// <returns></returns>
    public int? GetTelmevoUserIdByFacemateUserId(int facemateUserId, int orgId)
    {
      bool isOpen = false;

      try
      {
        // A mapping counts only when it is active and the mapped user is an active member of the
        // given organisation. If several mappings match, ORDER BY uf.id DESC with LIMIT 1 picks
        // the newest; with rows of id 10 and 15, the user from row 15 is returned.
        var sqlQuery = @"SELECT uf.telmevo_user_id
                                    FROM users_facemate_ids AS uf
                                    INNER JOIN user_organisation AS uo 
                                        ON uo.user_id = uf.telmevo_user_id 
                                        AND uo.organisation_id = @OrgId
                                    WHERE uf.facemate_user_id = @FacemateUserId
                                    AND uo.is_active = true
                                    AND uf.status = @Status
                                    ORDER BY uf.id DESC
                                    LIMIT 1;
";

        isOpen = OpenConnection();

        var parameters = new
        {
          FacemateUserId = facemateUserId,
          Status = (int)RecordStatus.Active,
          OrgId = orgId
        };

        // Querying as int? makes FirstOrDefault return null when nothing matches, instead of 0.
        return _conn.Query<Nullable<int>>(sqlQuery, parameters).FirstOrDefault();
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Gets is user participant in batch or not
    /// </summary>
    /// <param name="batchId"></param>
    /// <param name="userId"></param>
    /// <param name="batchParticipantId"></param>
    /// <returns></returns>
    public bool IsUserParticipantInBatch(int batchId, int userId, out int batchParticipantId)
    {
      bool isOpen = false;

      try
      {
        // Only active participant rows count, so a participant that DeleteUnusedBatchParticipants
        // has deactivated is treated as not in the batch.
        var sqlQuery = @"SELECT id
                                 FROM batch_participants
                                 WHERE batch_id = @BatchId
                                    AND user_id = @UserId
                                    AND status = @Status;";

        isOpen = OpenConnection();

        var parameters = new
        {
          BatchId = batchId,
          UserId = userId,
          Status = (int)RecordStatus.Active
        };

        // FirstOrDefault on int gives 0 when no row matches, so the out value is 0 for a
        // non-member and the > 0 test below turns that into false.
        batchParticipantId = _conn.Query<int>(sqlQuery, parameters).FirstOrDefault();
        return batchParticipantId > 0;
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Insert into Batch face recognition
    /// </summary>
    /// <param name="batchFaceRecognition"></param>
    public void InsertIntoBatchFaceRecognition(List<BatchFaceRecognitionDBO> batchFaceRecognition)
    {
      bool isOpen = false;

      try
      {
        // All records go in as one multi-row INSERT; the VALUES tuples are appended below, one per
        // record.
        var sqlQuery = @"INSERT INTO batch_face_recognition(batch_id,annotated_image_path,batch_participant_id,is_recognized,
                    status,created_by,modified_by)VALUES";

        var insertValues = new List<string>();
        var parameters = new DynamicParameters();

        // The index suffix keeps parameter names unique per row, so two records produce tuples
        // (@BatchId0, ...) and (@BatchId1, ...) bound to separate values.
        int index = 0;

        foreach (var record in batchFaceRecognition)
        {
          var valueClause = $"(@BatchId{index}, @AnnotatedImagePath{index}, @BatchParticipantId{index}, " +
                               $"@IsRecognized{index}, @Status{index}, @CreatedBy{index}, @ModifiedBy{index})";
          insertValues.Add(valueClause);

          parameters.Add($"BatchId{index}", record.BatchId);
          parameters.Add($"AnnotatedImagePath{index}", record.AnnotatedImagePath);
          parameters.Add($"BatchParticipantId{index}", record.BatchParticipantId);
          parameters.Add($"IsRecognized{index}", record.IsRecognized);
          // Every inserted row gets status 1, whatever the record holds.
          parameters.Add($"Status{index}", 1);
          parameters.Add($"CreatedBy{index}", record.CreatedBy);
          // modified_by is filled from CreatedBy, so a new row starts with creator and modifier
          // equal.
          parameters.Add($"ModifiedBy{index}", record.CreatedBy);

          index++;
        }

        // With two records the statement ends as "VALUES (@BatchId0, ...), (@BatchId1, ...);".
        var finalQuery = $"{sqlQuery} {string.Join(", ", insertValues)};";

        isOpen = OpenConnection();

        _conn.Execute(finalQuery, parameters);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Get batch details using batch Id
    /// </summary>
    /// <param name="batchId"></param>
    /// <returns></returns>
    public CourseBatchesDBO GetExistingBatchParticipantPhotos(int batchId)
    {
      bool isOpen = false;

      try
      {
        // Reads one active batch together with its course and organisation names and the
        // is_participants_photo_updated flag. The INNER JOINs mean a batch whose course or
        // organisation row is missing yields no row, and FirstOrDefault then returns null.
        var sqlQuery = @"SELECT b.id as Id, 
                                b.batch_name as BatchName, 
                                b.start_date as StartDate,
                                b.batch_status AS BatchStatus,
                                b.modified_by AS ModifiedBy,
                                b.modified_on AS ModifiedOn,
                                c.id as CourseId, 
                                c.course_name as CourseName, 
                                c.organisation_id as OrganisationId, 
                                o.organisation_name as OrganisationName,
                                b.is_participants_photo_updated AS IsParticipantsPhotoUpdated
                            FROM course_batches as b 
                            INNER JOIN courses as c on b.course_id = c.id 
                            INNER JOIN organisations as o on c.organisation_id = o.id 
                            WHERE b.id = @batchId and b.status = 1;";

        var value = new
        {
          batchId
        };

        isOpen = OpenConnection();

        return _conn.Query<CourseBatchesDBO>(sqlQuery, value).FirstOrDefault();
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    ///  Get Batch participant faceRecognition details using batchId
    /// </summary>
    /// <param name="batchId"></param>
    /// <returns></returns>
    public List<BatchParticipantRecognizedPhotosDBO> BatchParticipantFaceImageDetails(int batchId)
    {
      bool isOpen = false;

      try
      {
        // LEFT JOIN to batch_participants keeps face rows that have no participant assigned, so
        // unmatched faces are listed with a null participant id and user id. The plain JOIN to
        // course_batches requires the batch row to exist but does not check its status. Only face
        // rows with the active status are returned.
        var sqlQuery = @"SELECT 
                                    bf.id AS BatchFaceRecognitionId,
                                    bf.batch_participant_id AS BatchParticipantId,
                                    bf.annotated_image_path AS UserCroppedImage,
                                    bp.user_id AS UserId,
                                    -- Use COALESCE to check user display name first, then participant_name, otherwise 'Unrecognized'
                                    COALESCE(u.display_name, bp.participant_name, 'Unrecognized') AS ParticipantName,
                                    bf.is_recognized AS IsRecognized
                                FROM batch_face_recognition AS bf
                                LEFT JOIN batch_participants AS bp ON bp.id = bf.batch_participant_id
                                JOIN course_batches AS cb ON cb.id = bf.batch_id
                                LEFT JOIN users AS u ON bp.user_id = u.id
                                WHERE bf.batch_id = @BatchId 
                                AND bf.status = @Status;";

        isOpen = OpenConnection();

        var parameters = new
        {
          BatchId = batchId,
          Status = (int)RecordStatus.Active
        };

        return _conn.Query<BatchParticipantRecognizedPhotosDBO>(sqlQuery, parameters).ToList();
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Delete unmatched batch participants
    /// </summary>
    public void DeleteUnusedBatchParticipants(int batchId)
    {
      bool isOpen = false;

      try
      {
        // Marks inactive every participant of the batch that no batch_face_recognition row of that
        // batch refers to, whatever the face row's status. The IS NOT NULL filter matters: if the
        // subquery returned a NULL, NOT IN would evaluate to unknown for every participant and
        // nothing would be updated.
        var sqlQuery = @"UPDATE batch_participants
                                    SET status = @Status
                                WHERE batch_id = @BatchId
                                AND id NOT IN (SELECT batch_participant_id FROM batch_face_recognition
                                        WHERE batch_id = @BatchId AND batch_participant_id IS NOT NULL);";

        isOpen = OpenConnection();

        var parameters = new
        {
          BatchId = batchId,
          Status = (int)RecordStatus.Inactive
        };

        _conn.Execute(sqlQuery, parameters);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// used to bulk update batch participants using batch participant id
    /// </summary>
    /// <param name="batchParticipants"></param>
    public void BulkUpdateBatchParticipants(List<BatchParticipantsDBO> batchParticipants)
    {
      // An empty list would give an empty UNION ALL and invalid SQL, so the method returns early
      // without opening a connection.
      if (!batchParticipants.Any())
      {
        return;
      }

      bool isOpen = false;

      try
      {
        isOpen = OpenConnection();

        var parameters = new DynamicParameters();

        var selectStatements = new List<string>();
        var index = 0;

        foreach (var participant in batchParticipants)
        {
          // Each participant becomes a one-row SELECT of bound values; joined with UNION ALL they
          // form an inline table that the UPDATE joins by id. Two participants give "SELECT @Id0
          // ... UNION ALL SELECT @Id1 ...".
          selectStatements.Add(
              $"SELECT @Id{index} AS BatchParticipantId, @UserId{index} AS UserId, @EmpCode{index} AS EmpCode, " +
              $"@ModifiedBy{index} AS ModifiedBy, @ModifiedOn{index} AS ModifiedOn"
          );

          parameters.Add($"Id{index}", participant.Id);
          parameters.Add($"UserId{index}", participant.UserId);
          parameters.Add($"EmpCode{index}", participant.EmpCode);
          parameters.Add($"ModifiedBy{index}", participant.ModifiedBy);
          // DateTime.UtcNow is read per participant, so rows in one call can carry slightly
          // different modified_on values.
          parameters.Add($"ModifiedOn{index}", DateTime.UtcNow);

          index++;
        }

        // A MySQL multi-table UPDATE: only batch_participants rows whose id appears in tmp change,
        // ids with no row are ignored, and status is neither checked nor changed.
        var sqlQuery = $@"
                                UPDATE batch_participants bp
                                JOIN (
                                    {string.Join(" UNION ALL ", selectStatements)}
                                ) AS tmp
                                ON bp.id = tmp.BatchParticipantId
                                SET 
                                    bp.user_id = tmp.UserId,
                                    bp.emp_code = tmp.EmpCode,
                                    bp.modified_by = tmp.ModifiedBy,
                                    bp.modified_on = tmp.ModifiedOn;";

        _conn.Execute(sqlQuery, parameters);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// bulk insert batch participants
    /// </summary>
    /// <param name="batchParticipants"></param>
    /// <returns></returns>
    public List<int> BulkInsertBatchParticipants(List<BatchParticipantsDBO> batchParticipants)
    {
      // An empty list returns an empty id list without touching the database, which also avoids
      // building an INSERT with no VALUES.
      if (!batchParticipants.Any())
        return new List<int>();

      bool isOpen = false;
      // Filled from LAST_INSERT_ID below; if the first new id is 120 and three participants are
      // inserted, the list becomes 120, 121, 122.
      var insertedIds = new List<int>();

      try
      {
        isOpen = OpenConnection();

        // status is not in the column list, so new rows take the column's database default.
        var sqlQuery = @"INSERT INTO batch_participants
                         (batch_id, user_id, emp_code, created_on, created_by, modified_on, modified_by, participant_name)
                         VALUES ";

        var insertValues = new List<string>();
        var parameters = new DynamicParameters();

        int index = 0;

        foreach (var participant in batchParticipants)
        {
          // Like the face recognition insert, the index suffix ties each VALUES tuple to its own
          // parameters, and the tuples follow list order, which the id pairing below relies on.
          var valueClause = $"(@BatchId{index}, @UserId{index}, @EmpCode{index}, @CreatedOn{index}, @CreatedBy{index}, @ModifiedOn{index}, @ModifiedBy{index}, @ParticipantName{index})";
          insertValues.Add(valueClause);

          parameters.Add($"BatchId{index}", participant.BatchId);
          parameters.Add($"UserId{index}", participant.UserId);
          parameters.Add($"EmpCode{index}", participant.EmpCode);
          parameters.Add($"CreatedOn{index}", DateTime.UtcNow);
          parameters.Add($"CreatedBy{index}", participant.CreatedBy);
          parameters.Add($"ModifiedOn{index}", DateTime.UtcNow);
          parameters.Add($"ModifiedBy{index}", participant.ModifiedBy);
          parameters.Add($"ParticipantName{index}", participant.ParticipantName);

          index++;
        }

        // In MySQL, LAST_INSERT_ID() after a multi-row INSERT returns only the id generated for
        // the first row.
        sqlQuery += string.Join(", ", insertValues) + "; SELECT LAST_INSERT_ID();";

        // The ids of one multi-row insert run on from the first, one per participant in the
        // order given, so the callers can pair them with the participants by position.
        insertedIds = Enumerable.Range(_conn.ExecuteScalar<int>(sqlQuery, parameters), batchParticipants.Count).ToList();
      }
      finally
      {
        CloseConnection(isOpen);
      }

      return insertedIds;
    }


    /// <summary>
    /// used to bulk update batch participants face recognition using batch participant id
    /// </summary>
    /// <param name="batchParticipants"></param>
    public void BulkUpdateBatchParticipantFaceRecognition(List<BatchParticipantRecognizedPhotosDBO> batchParticipants, int modifiedBy)
    {
      // As in the other bulk update, an empty list returns before any SQL is built or a connection
      // is opened.
      if (!batchParticipants.Any())
      {
        return;
      }

      bool isOpen = false;

      try
      {
        isOpen = OpenConnection();

        var parameters = new DynamicParameters();

        var selectStatements = new List<string>();
        var index = 0;

        foreach (var participant in batchParticipants)
        {
          // Rows are matched on BatchFaceRecognitionId, and each face row is pointed at the given
          // BatchParticipantId; the same modifiedBy is used for every row.
          selectStatements.Add(
              $"SELECT @UserId{index} AS UserId, @BatchFaceRecognitionId{index} AS BatchFaceRecognitionId, @BatchParticipantId{index} AS BatchParticipantId, @ModifiedBy{index} AS ModifiedBy, @ModifiedOn{index} AS ModifiedOn"
          );

          parameters.Add($"UserId{index}", participant.UserId);
          parameters.Add($"BatchFaceRecognitionId{index}", participant.BatchFaceRecognitionId);
          parameters.Add($"BatchParticipantId{index}", participant.BatchParticipantId);
          parameters.Add($"ModifiedBy{index}", modifiedBy);
          parameters.Add($"ModifiedOn{index}", DateTime.UtcNow);

          index++;
        }

        // Only batch_participant_id, modified_by and modified_on change on the matched
        // batch_face_recognition rows; ids not present in the table are skipped by the join.
        var sqlQuery = $@"
                                UPDATE batch_face_recognition bfr
                                JOIN (
                                    {string.Join(" UNION ALL ", selectStatements)}
                                ) AS tmp
                                ON bfr.id = tmp.BatchFaceRecognitionId
                                SET 
                                    bfr.batch_participant_id = tmp.BatchParticipantId,
                                    bfr.modified_by = tmp.ModifiedBy,
                                    bfr.modified_on = tmp.ModifiedOn;";

        _conn.Execute(sqlQuery, parameters);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// updates the course_batches.is_participants_photo_updated
    /// </summary>
    /// <param name="batchId"></param>
    public void UpdateBatchParticipantsPhotoUpdatedFlag(int batchId)
    {
      bool isOpen = false;

      try
      {
        // Sets the flag to true only when the batch is active; nothing in this method clears it,
        // and an inactive batch is left unchanged.
        var sqlQuery = @"UPDATE course_batches
                                    SET is_participants_photo_updated = @IsParticipantPhotoUpdated
                                WHERE id = @BatchId
                                AND status = @Status;";

        isOpen = OpenConnection();

        var parameters = new
        {
          BatchId = batchId,
          Status = (int)RecordStatus.Active,
          IsParticipantPhotoUpdated = true
        };

        _conn.Execute(sqlQuery, parameters);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Update the col course_batches.group_photo_path using Batch Id
    /// </summary>
    /// <param name="groupPhotoPath"></param>
    /// <param name="batchId"></param>
    /// <returns></returns>
    public int UpdateBatchGroupPhoto(string groupPhotoPath, int batchId, int modifiedBy)
    {
      bool isOpen = false;

      try
      {
        // Updates the batch regardless of its status and stamps modified_on/modified_by; the
        // returned count is what Execute reports for the UPDATE.
        var sqlQuery = @"UPDATE course_batches
                                    SET modified_on = @ModifiedOn,
                                        modified_by = @ModifiedBy,
                                        group_photo_path = @GroupPhotoPath
                                    WHERE id = @BatchId;";

        isOpen = OpenConnection();

        var parameters = new
        {
          BatchId = batchId,
          ModifiedOn = DateTime.UtcNow,
          ModifiedBy = modifiedBy,
          GroupPhotoPath = groupPhotoPath
        };

        return _conn.Execute(sqlQuery, parameters);
      }
      finally
      {
        CloseConnection(isOpen);
      }
    }

    /// <summary>
    /// Gets batch details by courseId
    /// </summary>
    /// <param name="courseId"></param>
    /// <param name="orgId"></param>
    /// <returns></returns>
    public async Task<List<CourseBatchesDBO>> GetBatchDetailsByOrgId(int orgId, int courseId)
    {
      bool isOpened = false;

      try
      {
        // Lists the active batches of one course in one organisation. Faculty names come from a
        // correlated GROUP_CONCAT of active batch_faculties, joined with ", ". The participant
        // count includes only active participants that have a matching users row. The WHERE
        // conditions on c drop batches without an active course, even though courses is LEFT
        // JOINed. GROUP BY cb.id keeps one row per batch, because course_schedules is joined on
        // course_id and can match several schedules.
        var sqlQuery = @"SELECT 
                                cb.id AS Id,
                                cb.batch_name AS BatchName,
                                cb.start_date AS StartDate,
                                cb.location AS Location,
                                cb.site_id AS SiteId,
                                s.location_name AS SiteName,
                                cb.course_id AS CourseId,
                                c.organisation_id AS OrganisationId,
                                cb.course_schedule_id AS CourseScheduleId,
                                cb.comments AS Comments,
                                cb.attendance_sheet_path AS AttendanceSheetPath,
                                cb.status AS Status,
                                cb.group_photo_path AS GroupPhotoPath,
                                cs.number_of_sessions AS NumberOfSessions,
                                c.course_name AS CourseName,
                                c.course_days AS CourseDays,
                                c.course_hrs AS CourseHrs,
							    (
									SELECT GROUP_CONCAT(u.display_name SEPARATOR ', ')
									FROM batch_faculties bf
									JOIN users u ON bf.user_id = u.id
									WHERE bf.batch_id = cb.id AND bf.status = 1
								) AS BatchFacultyNames,
                                (select Count(*) from batch_participants bp
                                  Join users u ON bp.user_id = u.id
                                  where bp.batch_id = cb.id AND bp.status = 1
                                ) AS NoOfParticipants
                            FROM course_batches cb
                            LEFT JOIN courses c ON cb.course_id = c.id
                            LEFT JOIN incident_locations s ON cb.site_id = s.id AND
                                s.status = @Status AND s.is_active = @Status
                            LEFT JOIN course_schedules cs on cs.course_id = cb.course_id
                            WHERE cb.status = 1 AND c.status = 1 AND c.organisation_id = @OrgId AND cb.course_id= @CourseId 
                            group by cb.id;";

        // The anonymous properties orgId and courseId are the values behind @OrgId and @CourseId
        // in the query, and Status feeds both incident_locations checks.
        var value = new
        {
          orgId,
          courseId,
          Status = RecordStatus.Active
        };

        isOpened = OpenConnection();

        // The finally block runs only after the awaited query completes, so the connection stays
        // open for the whole query.
        return (await _conn.QueryAsync<CourseBatchesDBO>(sqlQuery, value)).ToList();
      }
      finally
      {
        CloseConnection(isOpened);
      }
    }

    #endregion PUBLIC_METHODS
  }
}
