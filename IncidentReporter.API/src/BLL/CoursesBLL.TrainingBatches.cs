/*
 * Handles training batch work for courses. It saves the recognized participants of a group photo,
 * and stores group photos and attendance sheets against a batch. It exports a per-course batch
 * summary as CSV, lists a participant's quiz results against a pass mark, creates a batch (and,
 * when asked, its course) around one MySQL transaction, and renders a batch link as a QR code PNG.
 * The methods that return a BaseResponse start it at Fail, set Success only after every step
 * passes, and set Error with a generic message when an exception is caught. The upload methods,
 * the export and the QR generator read HttpContext.Current, so they only work inside an ASP.NET
 * request.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Creates one participant row per entry, keyed by ParticipantName with no user link. It
        /// then copies the generated ids back onto the recognized-photo records and saves their
        /// face recognition data. An empty list returns at once, so neither repository call is
        /// made.
        /// </summary>
        private void BulkInsertOrUpdateBatchParticipants(int batchId, List<BatchParticipantRecognizedPhotosDBO> participants)
        {
            // Check if participants list is empty
            if (!participants.Any())
                return;

            // Map BatchParticipantRecognized to BatchParticipant for inserting in the Participants table
            // This object will be updated with inserted state id inside this method
            List<BatchParticipantsDBO> batchParticipants = participants
                .Select(p => new BatchParticipantsDBO
                {
                    BatchId =             batchId,
                    ParticipantName=      p.ParticipantName,
                    CreatedBy =           _currentUserDetails.CurentUserId,
                    ModifiedBy =           _currentUserDetails.CurentUserId,
                    CreatedOn =            DateTime.UtcNow,
                    ModifiedOn =           DateTime.UtcNow,
                }).ToList();

            // Bulk insert new participants to load in the database and get list of inserted ids back from the database
            List<int> batchParticipantIds = _repo.BulkInsertBatchParticipants(batchParticipants);

            // Ids are paired with entries by position, so the second returned id goes to
            // participants[1]. This relies on BulkInsertBatchParticipants returning one id per row
            // in list order; fewer ids make the indexer throw ArgumentOutOfRangeException.
            for (int i = 0; i < participants.Count; i++)
            {
                participants[i].BatchParticipantId = batchParticipantIds[i];
            }

            // Runs only after every entry carries its new BatchParticipantId, so the update
            // receives records linked to the rows just inserted.
            _repo.BulkUpdateBatchParticipantFaceRecognition(participants, _currentUserDetails.CurentUserId);
        }

        /// <summary>
        /// Counterpart for entries already linked to a user: rows are keyed by UserId and carry
        /// that user's employee code instead of a name. The insert, the positional id copy-back and
        /// the face recognition update run in the same order as in
        /// BulkInsertOrUpdateBatchParticipants.
        /// </summary>
        private void BulkInsertNewBatchParticipants(int batchId, List<BatchParticipantRecognizedPhotosDBO> participants)
        {
            // Check if participants list is empty
            if (!participants.Any())
                return;

            // Get employee codes for all the users inside the group photo
            UsersRepo _userRepo = new UsersRepo(_conn);
            // Uses one lookup for every user in the photo. A UserId missing from the returned
            // dictionary makes usersEmployeeCodes[p.UserId] throw KeyNotFoundException during the
            // mapping below, so nothing is inserted.
            Dictionary<int, string> usersEmployeeCodes =  _userRepo.GetEmployeeCodesByUserIds(participants.Select(p => p.UserId).ToList());

            // Map BatchParticipantRecognized to BatchParticipant for inserting in the Participants table
            // This object will be updated with inserted state id inside this method
            List<BatchParticipantsDBO> batchParticipants = participants
                .Select(p => new BatchParticipantsDBO
                {
                    BatchId =           batchId,
                    UserId =            p.UserId,
                    EmpCode =           usersEmployeeCodes[p.UserId],
                    CreatedBy =         _currentUserDetails.CurentUserId,
                    ModifiedBy =        _currentUserDetails.CurentUserId,
                    CreatedOn =         DateTime.UtcNow,
                    ModifiedOn =        DateTime.UtcNow,
                }).ToList();

            // Bulk insert new participants to load in the database and get list of inserted ids back from the database
            List<int> batchParticipantIds = _repo.BulkInsertBatchParticipants(batchParticipants);

            for (int i = 0; i < participants.Count; i++)
            {
                participants[i].BatchParticipantId = batchParticipantIds[i];
            }

            _repo.BulkUpdateBatchParticipantFaceRecognition(participants, _currentUserDetails.CurentUserId);
        }

        /// <summary>
        /// Stores the request's first file as the batch's group photo, then starts face recognition
        /// on it. Only Files[0] is read. The org id is looked up from the batch first because the
        /// save folder is scoped by org.
        /// </summary>
        public BaseResponse UploadBatchGroupPhoto(int batchId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Save Photo in File System
                if (HttpContext.Current.Request.Files.Count == 0)
                {
                    _logger.Error("No file uploaded.");

                    response.Message = "No file uploaded.";
                    return response;
                }

                Attachment AttachmentData = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[0]);
                // Anything that is not converted into an Image attachment is rejected before any
                // lookup or write.
                if (AttachmentData == null || AttachmentData.AttachmentType != AttachmentType.Image)
                {
                    response.Message = "Upload request contains invalid attachment.";
                    return response;
                }

                int orgId = _repo.GetOrgIdByBatchId(batchId);
                string relativePath = AttachmentsHelper.SaveAttachment(AttachmentData, ConfigurationManager.AppSettings["BATCH_GROUP_PHOTO_FOLDER"], orgId);

                // Face recognition starts only when the update reports at least one changed row.
                // If it reports zero, the file stays saved but the response remains Fail with no
                // message.
                if (_repo.UpdateBatchGroupPhoto(relativePath, batchId, _currentUserDetails.CurentUserId) > 0)
                {
                    // Runs inside the try, so an exception here turns the response into Error even
                    // though the photo and its path are already stored.
                    SendGroupPhotoForFaceRecognition(batchId);

                    response.Status = ResponseStatus.Success;
                    response.Data = relativePath;
                }
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";

                response.Status = ResponseStatus.Error;
                LogError(ex, null, nameof(UploadBatchGroupPhoto));
            }

            return response;
        }


        /// <summary>
        /// Builds a CSV of all batches of one course in an organisation and returns its relative
        /// path. A missing org or course returns status Error with a 404 code before batches are
        /// queried. A null batch list returns Fail with 404, while an empty list still goes on to
        /// write a file with headers only.
        /// </summary>
        public async Task<BaseResponse> ExportTrainingSummary(int orgId , int courseId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try 
            {
                OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
                var organisation = await _orgRepo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                string baseFolderPath = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];

                var course = _repo.GetCourseByIdAndOrgId(orgId,courseId);
                if(course == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                var resp = await _repo.GetBatchDetailsByOrgId(orgId,courseId);
                if (resp == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "No data availabe for the particular organisation";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                foreach (var item in resp)
                {
                    // Turns a stored relative path into a full media URL by trimming the base's
                    // trailing slash and turning backslashes into forward slashes. Base "M/" with
                    // "org1\sheet.jpg" gives "M/org1/sheet.jpg". A blank path becomes an empty
                    // string, so the table's ?? "-" fallback, which only catches null, does not
                    // replace it.
                    item.AttendanceSheetPath = !string.IsNullOrWhiteSpace(item.AttendanceSheetPath)
                        ? $"{baseFolderPath.TrimEnd('/')}/{item.AttendanceSheetPath.Replace("\\", "/")}"
                        : string.Empty;

                }

                var dataTable = ConvertCoursesDataToDataTable(resp);
                // The org's time zone is used only for the file name stamp; row dates are
                // converted separately per batch.
                string tiemeZoneId = _orgRepo.GetTimeZoneByOrgId(orgId);
                var currentTime = TimeConverter.LocalTime(DateTime.UtcNow, tiemeZoneId);

                string exportsFolderPath = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];

                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The name is the fixed prefix, an underscore, the current local time in
                // EXPORTED_FILE_DATE_FORMAT, and ".csv", joined under EXPORTS_FOLDER. Two exports
                // that format to the same stamp get the same name.
                string fileName = Path.Combine(exportsFolderPath, $"{"TELMEVO_Course_Training_Summary"}_{currentTime.ToString(dateFormat)}{".csv"}");

                // The relative name is mapped under the site root for writing. The same relative
                // name is passed to UploadFileToS3 and returned in ExportResponse.
                string serverPath = HttpContext.Current.Server.MapPath(Path.Combine("~", fileName));
                ExcelHelper.WriteDataToCSV(dataTable, serverPath);
                AttachmentsHelper.UploadFileToS3(serverPath, fileName);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = fileName }
                };

            }
            catch(Exception ex) 
            {
                LogError(ex, null, nameof(ExportTrainingSummary));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Builds one row per batch, in list order, under twelve columns whose names become the CSV
        /// headers. Null text fields fall back to "-" and null counts to 0, and the location
        /// prefers SiteName over Location.
        /// </summary>
        private DataTable ConvertCoursesDataToDataTable(List<CourseBatchesDBO> batches)
        {
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);

            DataTable courseDataTable = new DataTable();
            courseDataTable.Columns.Add("Sl. No.");
            courseDataTable.Columns.Add("Date & Time");
            courseDataTable.Columns.Add("Batch Name");
            courseDataTable.Columns.Add("Location (Site)");
            courseDataTable.Columns.Add("Training Topic");
            courseDataTable.Columns.Add("Duration");
            courseDataTable.Columns.Add("Sessions Conducted");
            courseDataTable.Columns.Add("No. of Participants");
            courseDataTable.Columns.Add("Training Given By");
            courseDataTable.Columns.Add("Image");
            courseDataTable.Columns.Add("Remarks");
            courseDataTable.Columns.Add("Attendance Sheet");

            string exportedDateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];

            for (int index = 0; index < batches.Count; index++)

            {
                // Get a batch by its index
                CourseBatchesDBO batch = batches[index];

                // The time zone is fetched per row from each batch's own OrganisationId, so there
                // is one query per batch. A null OrganisationId makes .Value throw
                // InvalidOperationException.
                string timeZone = orgRepo.GetTimeZoneByOrgId(batch.OrganisationId.Value);

                var batchRow = courseDataTable.NewRow();
                // Serial numbers are 1-based, so the first batch gets 1.
                batchRow["Sl. No."] = index + 1;
                // Wrapping the value as ="..." makes spreadsheet programs read the cell as a text
                // formula, so the formatted date is shown as written rather than reparsed.
                batchRow["Date & Time"] = $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime(batch.StartDate, timeZone), exportedDateFormat)}\"";
                batchRow["Batch Name"] = batch.BatchName;
                batchRow["Location (Site)"] = batch.SiteName ?? batch.Location;
                batchRow["Training Topic"] = batch.CourseName;
                batchRow["Duration"] = $"{batch.CourseHrs} hours";
                batchRow["Sessions Conducted"] = batch.NumberOfSessions ?? 0;
                batchRow["No. of Participants"] = batch.NoOfParticipants ?? 0;
                batchRow["Training Given By"] = batch.BatchFacultyNames ?? "-";
                // Only the first attachment's path is exported. A batch with no attachments, or a
                // null list, gets "-".
                batchRow["Image"] = batch.BatchAttachments?.FirstOrDefault()?.FilePath ?? "-";
                batchRow["Remarks"] = batch.Comments ?? "-";
                batchRow["Attendance Sheet"] = batch.AttendanceSheetPath ?? "-";

                courseDataTable.Rows.Add(batchRow);
            }

            return courseDataTable;
        }     

        /// <summary>
        /// Returns the quiz attempts of one participant in a batch, after confirming that the org
        /// and course exist. Unlike the export, the not-found cases keep status Fail while setting
        /// a 404 code. batchId itself is not checked here; it is only passed to the query.
        /// </summary>
        public async Task<BaseResponse> GetUserQuizesAsync(int orgId, int courseId, int batchId, int participantId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
                var organisation = await _orgRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var course = _repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (course == null)
                {
                    response.Message = "Course not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var userQuizes = await _repo.GetQuizAnswersAsync(courseId, batchId,participantId);

                var result = new List<ParticipantUserQuizDTO>();

                foreach (var userQuiz in userQuizes)
                {

                    // An attempt passes when TotalMarksInPercentage is 80 or more, so 80 gives
                    // "Pass" and 79 gives "Fail". A null BatchId or CourseId on any row makes
                    // .Value throw, which turns the whole response into Error.
                    result.Add(new ParticipantUserQuizDTO
                    {
                        QuizId = userQuiz.Id,
                        BatchId = userQuiz.BatchId.Value,
                        CourseId = userQuiz.CourseId.Value,
                        TotalMarks = userQuiz.TotalMarks,
                        TotalMarksInPercentage = userQuiz.TotalMarksInPercentage,
                        Result = userQuiz.TotalMarksInPercentage >= 80 ? "Pass" : "Fail",
                        QuizType=userQuiz.QuizType.ToString(),
                        ParticipantId = userQuiz.ParticipantId,

                    });
                }

                response.Status=ResponseStatus.Success;
                response.Data=result;


            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetUserQuizesAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Uploads one or multiple attendance sheet photos to a specific batch.
        /// Associates the uploaded files with the specified batch and inserts attachment records in the database.
        /// </summary>
        /// <param name="orgId">Organization ID to scope the upload.</param>
        /// <param name="batchId">Batch ID to which the attendance sheet(s) belong.</param>
        /// <returns>
        /// <see cref="BaseResponse"/> containing batch ID and list of relative file paths if successful,  
        /// or an error message if validation or processing fails.
        /// </returns>
        public async Task<BaseResponse> UploadBatchAttendanceSheet(int orgId, int batchId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Files are handled in two passes. Every file is first converted and size-checked, so
            // one bad file rejects the request before anything is written. Only then are all files
            // saved.
            List<Attachment> attachments = new List<Attachment>();
            List<string> filePaths = new List<string>(); // Collect all file paths for response
            try
            {
                bool hasImageForOcr = false; // Tracks if at least one image is uploaded for Document Extractor
                // Validate batch existence
                if (_repo.GetBatchById(batchId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Batch not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // Validate file upload
                if (HttpContext.Current == null || HttpContext.Current.Request == null || HttpContext.Current.Request.Files == null ||
                    HttpContext.Current.Request.Files.Count == 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Upload request contains invalid attachment.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }
                var organisationRepo = new OrganisationRepo(_conn);
                // Settings are loaded once and reused for every file's size check.
                OrganisationSettings orgSettings = await organisationRepo.GetOrganisationSettings(orgId);
                // Loop through uploaded files
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    var file = HttpContext.Current.Request.Files[i];
                    // Convert to attachment model and save file
                    Attachment attachmentData = AttachmentsHelper.ConvertToAttachment(file);
                    // A missing AttachmentType rejects the file. Unlike the group photo upload,
                    // any recognized type is accepted, not only images.
                    if (attachmentData == null || !attachmentData.AttachmentType.HasValue)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Upload request contains invalid attachment.";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }

                    // File size validation
                    if (!AttachmentsHelper.ValidateFileSize(attachmentData.AttachmentType.Value, attachmentData.FileSize, orgSettings))
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "File size exceeds the allowed limit";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }

                    attachments.Add(attachmentData);
                }
                // Every file of the request is saved into the same org folder.
                string folderPath = GetAttachmentFolder(orgId);
                
                for (int j = 0; j < attachments.Count; j++)
                {
                    attachments[j].RelativePath = AttachmentsHelper.SaveAttachment(attachments[j], folderPath);
                    // Saving returns at the first file that yields a blank path, before any
                    // database record is inserted for this request.
                    if (string.IsNullOrWhiteSpace(attachments[j].RelativePath))
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Attachment Path Cannot be null.";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }
                    filePaths.Add(attachments[j].RelativePath); // Collect path for response
                    // Check for supported images
                    string extension = Path.GetExtension(attachments[j].FileName).ToLower();
                    // The comparison uses the lowercased extension, so "Sheet.JPG" counts. Files
                    // with other extensions are stored and recorded but do not queue extraction.
                    if (extension == ".jpg" || extension == ".jpeg" || extension == ".png")
                    {
                        hasImageForOcr = true;
                    }
                }
                // Prepare attachment records
                List<BatchAttendanceAttachmentDBO> attachmentDBOs = new List<BatchAttendanceAttachmentDBO>();
                for (int k = 0; k < attachments.Count; k++)
                {
                    attachmentDBOs.Add(new BatchAttendanceAttachmentDBO
                    {
                        AttachmentTypeName = attachments[k].AttachmentType.ToString(),
                        Path = attachments[k].RelativePath,
                        EntityType = EntityType.BatchAttendance,
                        EntityId = Convert.ToInt32(batchId),
                        Created = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        FileName= attachments[k].FileName
                    });
                }
                // Insert attachment records
                _repo.InsertBatchAttendanceAttachments(attachmentDBOs);
                // At most one extractor job is queued per request, however many images were
                // uploaded.
                if (hasImageForOcr)
                    _repo.InsertDocumentExtractorJob(batchId);
                // At least one file was saved with a non-blank path by this point, so the last
                // saved file always becomes the batch's attendance sheet path. The null branch
                // only guards the index.
                string latestPath = filePaths.Count > 0 ? filePaths[filePaths.Count - 1] : null;
                if (!string.IsNullOrWhiteSpace(latestPath))
                {
                    _repo.UpdateAttendanceSheetPath(batchId, latestPath,_currentUserDetails.CurentUserId);
                }

                response.Status = ResponseStatus.Success;
                response.Data = new { BatchId = batchId, FilePaths = filePaths };
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UploadBatchAttendanceSheet));
                return response;
            }
        }
        /// <summary>
        /// Builds a visitor check-in link from the base link and VISITOR_MANAGEMENT_RECORD_LINK,
        /// formatted with {0} as the visitor management id and {1} as the org id. "&amp;otp=" and
        /// the otp are added as given, and only when the otp is not blank.
        /// </summary>
        private string BuildVisitorGateCheckInQrUrl(int visitorManagementId, int orgId, string otp)
        {
            string portalUrl = AppConfig.Get("TELMEVO_BASE_LINK");
            string queryPortion = string.Format(System.Configuration.ConfigurationManager.AppSettings["VISITOR_MANAGEMENT_RECORD_LINK"]
                , visitorManagementId, orgId);
            StringBuilder urlBuilder = new StringBuilder(portalUrl);
            urlBuilder.Append(queryPortion);
            if (!string.IsNullOrWhiteSpace(otp))
            {
                urlBuilder.Append("&otp=").Append(otp);
            }
            return urlBuilder.ToString();
        }
        /// <summary>
        /// Creates a batch on an existing course (CourseId &gt; 0) or on a new course built from
        /// BatchCourse (CourseId == 0); sending both or neither is rejected. A negative CourseId
        /// matches neither flag, so it skips those checks and course creation. Lookups and
        /// validation run before the connection opens. Course, site, batch and company writes
        /// happen between BeginTransaction and Commit, and notifications follow the commit.
        /// </summary>
        public BaseResponse CreateTrainingBatch(CourseBatchesDBO batch, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (batch == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Request body is missing.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                bool useExistingCourse = batch.CourseId > 0;
                bool createNewCourse = batch.CourseId == 0;

                if (createNewCourse && batch.BatchCourse == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "InlineCourse is required when CourseId is 0 or not provided.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }
                if (useExistingCourse && batch.BatchCourse != null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "InlineCourse is not be required when using an existing CourseId.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // ✅ 1️⃣ CHECK EXISTING COURSE & OVERLAP *BEFORE COURSE CREATION*
                if (useExistingCourse)
                {
                    var existingCourse = _repo.GetCourseByIdAndOrgId(orgId, batch.CourseId);

                    // ❗ OVERLAP CHECK FIRST (NO course creation yet)
                    HandleTniBatchOverlap(orgId, batch, batch.CourseId);

                    if (existingCourse == null)
                    {
                        response.Status = ResponseStatus.Fail;
                        response.Message = "Course not found.";
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }
                }

                // ✅ 2️⃣ VALIDATE START/END DATE BEFORE ANY WRITE
                var validationResult = ValidateBatchRequest(batch);
                // A non-null result is returned unchanged before the connection opens, so a failed
                // validation causes no writes.
                if (validationResult != null)
                {
                    return validationResult;
                }

                // The finally block closes the connection for every exit, including the returns
                // made before this line.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // ✅ 3️⃣ CREATE COURSE ONLY NOW (AFTER OVERLAP PASSES)
                if (createNewCourse)
                {
                    // BatchCourse.IsOnlineTraining must be set. A null value makes .Value throw,
                    // and the catch then rolls the open transaction back.
                    var courseDBO = new CoursesDBO()
                    {
                        OrganisationId = orgId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CourseName = batch.BatchCourse.CourseName,
                        CourseShortCode = batch.BatchCourse.CourseShortCode,
                        CourseWeeks = batch.BatchCourse.CourseWeeks,
                        CourseDays = batch.BatchCourse.CourseDays,
                        CourseHrs = batch.BatchCourse.CourseHrs,
                        IsOnlineTraining = batch.BatchCourse.IsOnlineTraining.Value,
                    };

                    var courseValidationResult = ValidateCourseRequest(courseDBO, orgId);
                    // Only a result with status Error stops creation. A non-null result with any
                    // other status is ignored and the course is still created.
                    if (courseValidationResult != null && courseValidationResult.Status == ResponseStatus.Error)
                    {
                        transaction.Rollback();
                        return courseValidationResult;
                    }

                    int newCourseId = _repo.CreateCourse(courseDBO);
                    // The new id is written back into batch, so the batch creation below and the
                    // returned CourseId both use it.
                    batch.CourseId = newCourseId;

                    // Sites are linked to the course by this step only when the course is new.
                    if (batch.SiteIds != null && batch.SiteIds.Any())
                    {
                        _repo.InsertCourseSites(newCourseId, orgId, batch.SiteIds);
                    }
                }

                //  4️⃣ CREATE BATCH
                List<int> facultyUserIds = ProcessBatchCreation(batch, batch.CourseId, orgId);

                ProcessBatchCompanies(batch);

                // Clearing the reference after commit is what tells the catch block that nothing
                // is left to roll back.
                transaction.Commit();
                transaction = null;

                // Runs after the commit, so a failure here leaves the batch saved while the
                // response still reports Error.
                SendBatchNotifications(batch, facultyUserIds);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Batch = batch,
                    CourseId = batch.CourseId
                };
                return response;
            }
            catch (Exception ex)
            {
                // Is null when the failure happens before the transaction opens or after it
                // commits, so there is nothing to roll back.
                if (transaction != null)
                    transaction.Rollback();

                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateTrainingBatch));
                return response;
            }
            finally
            {
                _conn.Close();
            }
        }

        /// <summary>
        /// Generates a QR code PNG for a training batch and saves it to File System.
        /// </summary>
        /// <param name="batchId">Batch ID to include in the QR code URL.</param>
        /// <returns>Path to saved batch QR code PNG.</returns>
        public string GenerateBatchQrPng(int batchId, int orgId, int courseId)
        {
            string portalUrl;
            OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
            // GetResult blocks this thread until the async org lookup finishes.
            var organisation = _orgRepo.GetOrgById(orgId).GetAwaiter().GetResult();
            // A missing org or a null SubDomain falls back to "portal", which fills {0} of
            // TELMEVO_BASE_LINK_DOMAIN.
            portalUrl = organisation?.SubDomain ?? "portal";
            StringBuilder sbUrl = new StringBuilder(String.Format(ConfigurationManager.AppSettings["TELMEVO_BASE_LINK_DOMAIN"], portalUrl));
            // The route ends with org, course and batch ids in that order, so org 3, course 7 and
            // batch 12 give "/#/batches/view/3/7/12?dlType=viewBatch".
            sbUrl.Append(string.Format("/#/batches/view/{0}/{1}/{2}?dlType=viewBatch"
                , orgId, courseId, batchId));

            // Generate QR code
            var qrGenerator = new QRCodeGenerator();
            // ECC level Q lets a reader recover roughly a quarter of damaged codewords.
            // GetGraphic(20) draws each module as a 20 by 20 pixel square.
            var qrCodeData = qrGenerator.CreateQrCode(sbUrl.ToString(), QRCodeGenerator.ECCLevel.Q);
            var qrCode = new QRCode(qrCodeData);
            using (Bitmap qrCodeBitmap = qrCode.GetGraphic(20))
            {
                // Construct directory path and save
                string fileName = $"BatchQrCode_{batchId}_{Guid.NewGuid()}.png";
                // The GUID gives every call a new file name, so regenerating the code for the same
                // batch leaves earlier PNGs in place.
                string filePath = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["TRAINING_BATCH_QR_CODE_FOLDER"], fileName);
                string mappedPath = HttpContext.Current.Server.MapPath(Path.Combine("~", filePath));

                // Ensure directory exists
                string fullDir = Path.GetDirectoryName(mappedPath);
                // Directory.CreateDirectory also creates any missing parent folders of the mapped
                // path.
                if (!Directory.Exists(fullDir))
                    Directory.CreateDirectory(fullDir);

                qrCodeBitmap.Save(mappedPath, ImageFormat.Png);
                AttachmentsHelper.UploadFileToS3(mappedPath, filePath);

                // Returns the relative path rather than the mapped disk path, which is the same
                // value passed to UploadFileToS3.
                return filePath;
            }
        }
    }
}
