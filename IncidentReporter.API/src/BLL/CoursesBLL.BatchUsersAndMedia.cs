/*
 * Implements course and batch operations for an organisation: transactional course deletion,
 * loading one batch with its people and contents, listing faculty users, field-length and
 * duplicate checks on courses, batch media upload, owned-batch queries over a local-day date
 * range, and applying face-recognition results to batch participants. Each public method builds a
 * BaseResponse that starts as Fail, fills it on success, and in its catch sets a generic error
 * message and logs the exception under the method's name. The methods share the class's
 * repository, connection and current-user details. Notifications are queued to NSQ as a single
 * serialized event.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Transactions;
using IncidentReporter.API.Helpers;
using System.Threading.Tasks;
using DocumentService;


namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Deletes a course and its dependent rows inside one transaction, and commits only when
        /// the course row itself is removed.
        /// </summary>
        public BaseResponse DeleteCourseById(int orgId, int courseId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // The lookup runs before the connection is opened. On the 404 return the finally
                // block still runs, with the transaction null, so only Close is called.
                CoursesDBO course = _repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (course == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();
                int updatedBy = _currentUserDetails.CurentUserId;
                // Child rows (participants, faculties, batches, contents) are removed before the
                // course row, and each is stamped with the current user as updater.
                int participantDeleted = _repo.DeleteBatchParticipantByCourseId(courseId, updatedBy);
                int facultiesDeleted = _repo.DeleteBatchFacultiesByCourseId(courseId, updatedBy);
                int batchesDeleted = _repo.DeleteBatchByCourseId(courseId, updatedBy);
                int contentsDeleted = _repo.DeleteCourseContentByCourseId(courseId, updatedBy);

                // Child counts only need to be non-negative, so a course with no batches or
                // contents still commits. The course delete must affect at least one row,
                // otherwise every step is rolled back.
                if (_repo.DeleteCourseByCourseId(course) > 0 && participantDeleted >= 0 && facultiesDeleted >= 0 && batchesDeleted >= 0 && contentsDeleted >= 0)
                {
                    transaction.Commit();
                    response.Status = ResponseStatus.Success;
                }
                else
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Error deleting course data.";
                }
            }
            catch (Exception ex)
            {
                // The transaction is null when the exception comes from the course lookup or from
                // opening the connection, so there is nothing to roll back.
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteCourseById");
            }
            finally
            {
                // Runs on every path, including the early return, so the connection is always
                // closed after the call.
                transaction?.Dispose();
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns the course with a single batch, but only when the user is a participant of that
        /// batch. Participants, faculties with their UserUid, and course contents are attached to
        /// that batch.
        /// </summary>
        public BaseResponse GetCourseBatchesByUserId(int userId, int courseId, int batchId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                CoursesDBO courses = _repo.GetCourseById(courseId);
                if (courses == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                courses.CourseBatch = new CourseBatchesDBO();
                // A null result means the user is not a participant of this batch for this course,
                // which is reported as 404 and not as an error.
                courses.CourseBatch = _repo.GetCourseBatchByCourseIdUserIdBatchIdWhereUserIsAParticipant(userId, courseId, batchId);

                if (courses.CourseBatch == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "User is not part of any batch";
                    response.HttpStatusCode = 404;
                    return response;
                }

                courses.CourseBatch.BatchParticipants = _repo.GetbatchParticipantsBybatchId(batchId);
                courses.CourseBatch.BatchFaculties = _repo.GetListOfBatchFacultiesByBatchId(batchId);
                if (courses.CourseBatch.BatchFaculties != null && courses.CourseBatch.BatchFaculties.Any())
                {
                    UsersRepo _usersRepo = new UsersRepo(_conn);
                    foreach (var batchFaculty in courses.CourseBatch.BatchFaculties)
                    {
                        // Each faculty UserId is expected to have a value. The UserUid is resolved
                        // in the course's own organisation, so a faculty member without a user
                        // record there gets whatever the repo returns for a missing match.
                        batchFaculty.UserUid = _usersRepo.GetUserUidByUserIdAndOrgId(batchFaculty.UserId.Value, courses.OrganisationId);
                    }
                }
                courses.CourseContents = _repo.GetCourseContentsByCourseId(courseId);

                response.Status = ResponseStatus.Success;
                response.Data = new Payload<CoursesDBO>(courses);
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "GetCourseBatchesByUserId");
            }

            return response;
        }

        /// <summary>
        /// Lists only the organisation's faculty users, sorted by DisplayName. When there are none,
        /// the response stays Fail with no message and no data.
        /// </summary>
        public BaseResponse GetUsersDropDownForBatchByOrganisationId(int organisationId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                List<UsersDropDownDBO> users = new List<UsersDropDownDBO>();
                var organisationFaculty = _repo.GetOrganisationFacultyByOrgId(organisationId);
                users.AddRange(organisationFaculty);

                if (users != null && users.Any())
                {
                    users = users.OrderBy(u => u.DisplayName).ToList();
                    response.Status = ResponseStatus.Success;
                    response.Data = users;
                }

            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "GetUsersDropDownForBatchByOrganisationId");
            }
            return response;
        }

        /// <summary>
        /// Collects one ErrorResponse per text field that exceeds its limit: name 100, description
        /// 1000, certification 500, prerequisites 1000 characters. Null or whitespace fields are
        /// skipped, so a course with all fields valid yields an empty list.
        /// </summary>
        public void GetErrorResponse(CoursesDBO course, out List<ErrorResponse> errorResponse)
        {
            errorResponse = new List<ErrorResponse>();
            ErrorResponse response1 = new ErrorResponse();
            Error error = new Error();

            // Example: a 101-character name adds one entry keyed "course.CourseName" with the code
            // COURSE_NAME_MAX_LENGTH_EXCEEDED. A 100-character name adds nothing.
            if (!string.IsNullOrWhiteSpace(course.CourseName) && course.CourseName.Length > 100)
            {
                error = new Error();
                error.ErrorCode = "COURSE_NAME_MAX_LENGTH_EXCEEDED";
                error.ErrorMessage = ErrorValues.GetMessage(ErrorValues.COURSE_NAME_MAX_LENGTH_EXCEEDED);
                response1 = new ErrorResponse();
                response1.Key = "course.CourseName";
                response1.ErrorCodes = new List<Error> { error };
                errorResponse.Add(response1);
            }

            if (!string.IsNullOrWhiteSpace(course.Description) && course.Description.Length > 1000)
            {
                error = new Error();
                error.ErrorCode = "DESCRIPTION_MAX_LENGTH_EXCEEDED";
                error.ErrorMessage = ErrorValues.GetMessage(ErrorValues.DESCRIPTION_MAX_LENGTH_EXCEEDED);
                response1 = new ErrorResponse();
                response1.Key = "course.Description";
                response1.ErrorCodes = new List<Error> { error };
                errorResponse.Add(response1);
            }

            if (!string.IsNullOrWhiteSpace(course.CourseCertification) && course.CourseCertification.Length > 500)
            {
                error = new Error();
                error.ErrorCode = "CERTIFICATION_MAX_LENGTH_EXCEEDED";
                error.ErrorMessage = ErrorValues.GetMessage(ErrorValues.CERTIFICATION_MAX_LENGTH_EXCEEDED);
                response1 = new ErrorResponse();
                response1.Key = "course.CourseCertification";
                response1.ErrorCodes = new List<Error> { error };
                errorResponse.Add(response1);
            }

            if (!string.IsNullOrWhiteSpace(course.CoursePrerequisites) && course.CoursePrerequisites.Length > 1000)
            {
                error = new Error();
                error.ErrorCode = "PREREQUISITES_MAX_LENGTH_EXCEEDED";
                error.ErrorMessage = ErrorValues.GetMessage(ErrorValues.PREREQUISITES_MAX_LENGTH_EXCEEDED);
                response1 = new ErrorResponse();
                response1.Key = "course.CoursePrerequisites";
                response1.ErrorCodes = new List<Error> { error };
                errorResponse.Add(response1);
            }

        }

        /// <summary>
        /// Builds a name from short codes, faculty name, start date and a running index. The index
        /// is the existing session count plus one, padded to at least two digits: 2 existing
        /// sessions give "03", 9 give "10", and 99 give "100".
        /// </summary>
        private string CreateBatchName(string courseShortCode, DateTime startDate, string siteShortCode, string facultyName, int numberOfSessions)
        {
            int sessionNumber = numberOfSessions + 1;
            string batchIndex = sessionNumber.ToString("00");
            // The date part is day-month-year with dashes, so the result looks like
            // CODE_SITE_Faculty_dd-MM-yyyy_03.
            return $"{courseShortCode}_{siteShortCode}_{facultyName}_{startDate:dd-MM-yyyy}_{batchIndex}";
        }

        /// <summary>
        /// Reads every file from the current HTTP request, saves them to the organisation's batch
        /// attachment folder, and records one attachment row per file. The inserted rows, with
        /// their new Ids, are returned as the payload.
        /// </summary>
        public BaseResponse UploadMedia(int batchId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<BatchAttachmentDBO> uploadedMedia = new List<BatchAttachmentDBO>();
            try
            {
                List<Attachment> mediaAttachments = new List<Attachment>();
                Attachment uploadedMedium = null;
                _logger.Debug($"Attachment count : {HttpContext.Current.Request.Files.Count};");
                // Every file is validated before any is saved. A single unrecognised file returns
                // Fail straight away, so nothing from that request is written to disk or to the
                // database.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    _logger.Debug($"Validating attachment : {HttpContext.Current.Request.Files[i].FileName};");
                    uploadedMedium = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                    if (uploadedMedium == null || uploadedMedium.AttachmentType == null)
                    {
                        _logger.Error($"Invalid attachment format: {HttpContext.Current.Request.Files[i].FileName}");
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    mediaAttachments.Add(uploadedMedium);
                }

                // The organisation comes from the batch, so the storage folder depends on the
                // batch's owner and not on the caller. A request with zero files still does this
                // lookup and succeeds with an empty list.
                int orgId = _repo.GetOrgIdByBatchId(batchId);

                for (int j = 0; j < mediaAttachments.Count; j++)
                {
                    // Files are saved first and rows inserted afterwards. The RelativePath
                    // returned by the save becomes the stored FilePath.
                    mediaAttachments[j].RelativePath = AttachmentsHelper.SaveAttachment(mediaAttachments[j], GetAttachmentFolder(orgId));
                }

                foreach (Attachment attachment in mediaAttachments)
                {
                    BatchAttachmentDBO batchAttachment = new BatchAttachmentDBO()
                    {
                        BatchId = batchId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow
                    };
                    batchAttachment.FilePath = attachment.RelativePath;
                    batchAttachment.AttachmentType = attachment.AttachmentType.ToString();
                    batchAttachment.Id = _repo.InsertAttachmentToBatch(batchAttachment);
                    uploadedMedia.Add(batchAttachment);
                }

                response.Status = ResponseStatus.Success;
                response.Data = new Payload<List<BatchAttachmentDBO>>(uploadedMedia);
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "UploadMedia");
            }

            return response;
        }

        /// <summary>
        /// Reads the app setting BATCH_ATTACHMENTS_FOLDER, which must be a format string, and
        /// substitutes the organisation id for {0}. If the setting is missing, string.Format
        /// receives null and throws.
        /// </summary>
        private string GetAttachmentFolder(int orgId)
        {
            string id = $"{"BATCH_ATTACHMENTS"}{"_FOLDER"}";
            return string.Format(ConfigurationManager.AppSettings[id], orgId);
        }

        /// <summary>
        /// Returns the batches the requested users hold as participant, as faculty, or both, within
        /// an optional date range. It only does so after checking that the organisation exists and
        /// that the current user is associated with it.
        /// </summary>
        public async Task<BaseResponse> GetUsersOwnedBatch(BatchOwnedFilter ownedBatchFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (ownedBatchFilter == null)
                {
                    response.Message = "Filter parameter missing";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // A missing OrganisationId becomes 0, which is then looked up like any other id
                // and normally ends in the 404 below.
                int orgId = ownedBatchFilter.OrganisationId ?? 0;

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var associatedOrgIds = new OrganisationRepo(_connectionString)
                    .GetAssociatedOrganisation(_currentUserDetails.CurentUserId);

                // This rejection keeps the default Fail status and sets no HTTP status code,
                // unlike the 400 and 404 cases above.
                if (associatedOrgIds == null || !associatedOrgIds.Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    return response;
                }

                UserOwnedBatches userOwnedBatches = new UserOwnedBatches();
                // An empty or missing UserIds list falls back to a single user: the filter's
                // UserId if set, otherwise the current user.
                var userIds = (ownedBatchFilter.UserIds == null || !ownedBatchFilter.UserIds.Any())
                    ? new List<int> { ownedBatchFilter.UserId ?? _currentUserDetails.CurentUserId }
                    : ownedBatchFilter.UserIds;

                int? organisationId = ownedBatchFilter.OrganisationId;
                // Changes the filter object in place, so FromDate and ToDate hold UTC bounds from
                // here on. It must run before the repo queries.
                NormaliseOwnedBatchDateRangeToUtc(ownedBatchFilter, orgId);

                // Each list is fetched only when its flag is true. With both flags false the call
                // still succeeds and returns an empty UserOwnedBatches.
                if (ownedBatchFilter?.AsParticipant == true)
                {
                    userOwnedBatches.UserBatchesAsParticipant =
                        _repo.GetBatchesByUserIdAsParticipant(userIds, organisationId, ownedBatchFilter?.FromDate, ownedBatchFilter?.ToDate);
                }

                if (ownedBatchFilter?.AsFaculty == true)
                {
                    userOwnedBatches.UserBatchesAsFaculty =
                        _repo.GetBatchesByUserIdAsFaculty(userIds, organisationId, ownedBatchFilter?.FromDate, ownedBatchFilter?.ToDate);
                }

                response.Status = ResponseStatus.Success;
                response.Data = new Payload<UserOwnedBatches>(userOwnedBatches);
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "GetUsersOwnedBatch");
            }

            return response;
        }

        /// <summary>
        /// Owned-batches filter dates are interpreted in the organisation's local calendar and
        /// stored as UTC bounds, so "Today" (00:00:00 to 23:59:59 local) maps to the exact
        /// corresponding UTC window.
        /// </summary>
        private void NormaliseOwnedBatchDateRangeToUtc(BatchOwnedFilter filter, int orgId)
        {
            // Nothing to convert, and the organisation's time zone is not looked up. An unknown
            // zone id makes FindSystemTimeZoneById throw, which the caller's catch turns into an
            // error response.
            if (filter.FromDate == null && filter.ToDate == null)
            {
                return;
            }

            string timeZoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

            // DateTime.MinValue counts as unset and becomes null. Any time of day on FromDate is
            // dropped, and local midnight of that day is converted.
            if (filter.FromDate != null && filter.FromDate != DateTime.MinValue)
            {
                DateTime localStart = DateTime.SpecifyKind(filter.FromDate.Value.Date, DateTimeKind.Unspecified);
                // Example with a zone at UTC+05:30: FromDate on day D becomes 18:30 UTC on day
                // D-1.
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(localStart, zone);
            }
            else
            {
                filter.FromDate = null;
            }

            if (filter.ToDate != null && filter.ToDate != DateTime.MinValue)
            {
                DateTime localEnd = DateTime.SpecifyKind(filter.ToDate.Value.Date, DateTimeKind.Unspecified);
                // The end bound is the last tick of the local day (day D+1 minus one tick). In the
                // UTC+05:30 zone, ToDate on day D becomes 18:29:59.9999999 UTC on day D, so the
                // whole local day is included.
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(localEnd.AddDays(1).AddTicks(-1), zone);
            }
            else
            {
                filter.ToDate = null;
            }
        }

        /// <summary>
        /// Shapes one faculty notification for a scheduled batch. The schedule's StartDate must
        /// have a value; it is converted to the organisation's local time and formatted with the
        /// BATCH_START_DATE_FORMAT app setting.
        /// </summary>
        private BatchFacultyNotificationDBO CreateBatchFacultyNotification(CoursesDBO course, CourseScheduleDBO courseSchedule, CourseBatchesDBO courseBatch, string organisationName, string timeZoneByOrgId)
        {
            var localStartDateTime = TimeConverter.LocalTime(courseSchedule.StartDate.Value, timeZoneByOrgId);
            return new BatchFacultyNotificationDBO
            {
                CourseName = course.CourseName,
                FacultyUserId = courseSchedule.FacultyUserId,
                FacultyUserName = courseSchedule.FacultyUserName,
                SiteName = courseSchedule.SiteName,
                StartDate = localStartDateTime.ToString(ConfigurationManager.AppSettings["BATCH_START_DATE_FORMAT"]),
                OrganisationName = organisationName,
                CountryCode = courseSchedule.CountryCode,
                WhatsappNumber = courseSchedule.WhatsappNumber,
                CourseId = courseSchedule.CourseId,
                OrganisationId = course.OrganisationId,
                BatchId = courseBatch.Id,
                BatchName = courseBatch.BatchName
            };
        }

        public void PushBatchFacultyNotificationToNSQ(List<BatchFacultyNotificationDBO> allBatchFacultyNotifications)
        {
            // A null or empty list sends nothing.
            if (allBatchFacultyNotifications != null && allBatchFacultyNotifications.Any())
            {
                // All notifications travel in one NEW_BATCH_CREATION event, as a single JSON
                // string under the key AllBatchFacultyNotifications, published to the topic named
                // by NOTIFICATIONS_TOPIC_NAME.
                Event @event = new Event(Events.NEW_BATCH_CREATION.ToString());
                @event.Add("AllBatchFacultyNotifications", JsonConvert.SerializeObject(allBatchFacultyNotifications));
                LogInfo("Pushing Batch Participant Notification to NSQ ", null, "PushBatchFacultyNotificationToNSQ");
                LogInfo("NotificationObject: {@Object}", @event, "PushBatchFacultyNotificationToNSQ");
                NsqHelper.AddToNSQ(@event, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: short-code uniqueness, then that a name is present, then
        /// name uniqueness within the organisation. The first failure is returned with its message
        /// in Data, not in Message.
        /// </summary>
        private BaseResponse ValidateCourseRequest(CoursesDBO course, int orgId, int? courseId = null)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            // A null courseId means a new course and uses the plain existence check. Otherwise the
            // current course id is passed along with the short code.
            bool isExists = courseId == null ? _repo.CheckCourseShortCodeExistence(course.CourseShortCode) : _repo.CheckCourseShortCode(course.CourseShortCode, courseId.Value);

            if (isExists)
            {
                response.Status = ResponseStatus.Error;
                response.Data = new Payload<string>("Course short code already exists");
                return response;
            }

            // Validate that the course has a name
            if (string.IsNullOrWhiteSpace(course.CourseName))
            {
                response.Status = ResponseStatus.Error;
                response.Data = new Payload<string>("Course name is required");
                response.HttpStatusCode = 400;
                return response;
            }

            var courseName = _repo.GetCourseByOrgIdAndCourseName(orgId, course.CourseName);
            // Names are compared case-insensitively. On create, courseId is null, so any course
            // found with the same name counts as a duplicate; on update, the course being edited
            // is excluded by its Id.
            if (courseName != null && courseName.Id != courseId && courseName.CourseName.ToLower() == course.CourseName.ToLower())
            {
                response.Status = ResponseStatus.Error;
                response.Data = new Payload<string>("Course name already exists");
                return response;
            }

            response.Status = ResponseStatus.Success;
            return response;
        }

        /// <summary>
        /// Applies face-recognition results to a batch's participant list once. After success the
        /// batch is flagged, and later calls return BATCH_PARTICIPANT_ALREADY_RECOGNIZED without
        /// making changes.
        /// </summary>
        public BaseResponse UpdateRecognizedBatchParticipantPhotos(int orgId, int courseId, int batchId, UpdateBatchParticipantRecognizedPhotosDTO batchParticipantRecognizedPhotos)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var courseBatch = _repo.GetExistingBatchParticipantPhotos(batchId);
                if (courseBatch != null && courseBatch.IsParticipantsPhotoUpdated == true)
                {
                    response.Message = DAL.Models.ErrorCode.BATCH_PARTICIPANT_ALREADY_RECOGNIZED.ToString();
                    return response;
                }

                // Each submitted photo is matched to stored rows by BatchFaceRecognitionId. The
                // three lists below are built independently, so one submitted entry can appear in
                // more than one of them.
                List<BatchParticipantRecognizedPhotosDBO> existingParticipantPhotos = _repo.BatchParticipantFaceImageDetails(batchId);
                //forupdateparticipants
                var forUpdateParticipants = batchParticipantRecognizedPhotos.BatchParticipantRecognizedPhotos.Where(p => existingParticipantPhotos.Any(ep => p.BatchFaceRecognitionId == ep.BatchFaceRecognitionId && ep.BatchParticipantId != 0 && ep.UserId != p.UserId)).ToList();

                //forinsertparticipants
                var forInsertParticipants = batchParticipantRecognizedPhotos.BatchParticipantRecognizedPhotos.Where(p => existingParticipantPhotos.Any(ep => p.BatchFaceRecognitionId == ep.BatchFaceRecognitionId && ep.UserId == 0 && ep.UserId != p.UserId)).ToList();

                //forupdateandinsertparticipants when reupload
                var forUpdateAndInsertParticipants = batchParticipantRecognizedPhotos.BatchParticipantRecognizedPhotos.Where(p => existingParticipantPhotos.Any(ep => p.BatchFaceRecognitionId == ep.BatchFaceRecognitionId && ep.ParticipantName != p.ParticipantName && ep.ParticipantName == "Unrecognized")).ToList();

                // The steps run in order without a transaction. An exception partway through
                // leaves the earlier steps applied and the flag unset, so the call can be
                // repeated.
                BulkUpdateBatchParticipants(forUpdateParticipants);
                BulkInsertOrUpdateBatchParticipants(batchId, forUpdateAndInsertParticipants);
                BulkInsertNewBatchParticipants(batchId, forInsertParticipants);
                // Clean-up and the flag update come last, after all updates and inserts, so the
                // flag is set only when every earlier step finished.
                _repo.DeleteUnusedBatchParticipants(batchId);
                _repo.UpdateBatchParticipantsPhotoUpdatedFlag(batchId);

                response.Status = ResponseStatus.Success;
                response.Message = "Batch participant recognized successfully";
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "UpdateRecognizedBatchParticipantPhotos");
            }
            return response;
        }

        /// <summary>
        /// Re-points existing participant rows to their newly recognised users. Each row gets that
        /// user's employee code and is stamped with the current user and the UTC time. An empty
        /// list returns before any repo is created.
        /// </summary>
        private void BulkUpdateBatchParticipants(List<BatchParticipantRecognizedPhotosDBO> participants)
        {
            if (!participants.Any())
            {
                return;
            }

            UsersRepo _usersRepo = new UsersRepo(_conn);
            // Employee codes are fetched in one call for all users, then read by UserId for each
            // participant.
            var usersEmployeeCode = _usersRepo.GetEmployeeCodesByUserIds(participants.Select(p => p.UserId).ToList());
            var forUpdateParticipantList = participants.Select(p => new BatchParticipantsDBO()
            {
                Id = p.BatchParticipantId,
                UserId = p.UserId,
                EmpCode = usersEmployeeCode[p.UserId],
                ModifiedBy = _currentUserDetails.CurentUserId,
                ModifiedOn = DateTime.UtcNow
            }).ToList();
            _repo.BulkUpdateBatchParticipants(forUpdateParticipantList);
        }
    }
}
