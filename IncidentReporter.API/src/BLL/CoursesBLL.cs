/*
 * Builds the course responses and writes new courses for an organisation. The listing path caps
 * and converts paging, falls back to the current user's accessible sites, then attaches site names
 * to each course in one extra lookup. The create path reads a JSON course from the form field
 * "Request", validates it, and saves uploaded files. It then writes the course, quiz questions,
 * sites, content, schedules and batches in one MySQL transaction on the shared connection. Batches
 * get temporary negative ids so faculty rows can be linked before the real ids exist.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;

namespace IncidentReporter.API.BLL
{

    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Repository for course reads and writes, built from the connection string rather than
        /// from the shared _conn.
        /// </summary>
        private CoursesRepo _repo;
        /// <summary>
        /// Identity of the calling user; CurentUserId is stamped as creator on every inserted row
        /// and scopes default site access.
        /// </summary>
        private RequestParams _currentUserDetails;
        private string _connectionString;
        /// <summary>
        /// One connection shared by the incidents, users and organisation repositories created per
        /// call; CreateCourse opens it, runs its transaction on it and closes it in finally.
        /// </summary>
        private MySqlConnection _conn;
        private readonly AuditLogHelper _auditLogHelper;
        Logger _logger = LogManager.GetCurrentClassLogger();

        public CoursesBLL(string connectionString, RequestParams currentUserDetails)
        {
            // The connection is created but not opened here; each method decides when to open it.
            _conn = new MySqlConnection(connectionString);
            _repo = new CoursesRepo(connectionString);
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _auditLogHelper = new AuditLogHelper();
        }

        public BaseResponse GetCoursesByOrgId(CourseFilters courseFilters, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                int totalRecords = 0;
                // Get max page limit from config
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);

                // Initialize filters if null
                if (courseFilters == null)
                {
                    // A null filter object becomes defaults, so the later property reads and
                    // writes cannot throw.
                    courseFilters = new CourseFilters();
                }

                // Set default site filters if not provided
                if (courseFilters.SiteIds == null || !courseFilters.SiteIds.Any())
                {
                    IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
                    // With no sites requested, the listing is limited to the sites the current
                    // user can access in this organisation.
                    courseFilters.SiteIds = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // Handle pagination
                courseFilters.PageLimit = courseFilters.PageLimit > maxPageLimit ? maxPageLimit : courseFilters.PageLimit;
                // Converts the page number into a row offset for the repository, e.g. page 3 with
                // limit 20 becomes 40; page 1 becomes 0, and after this the field no longer holds
                // a page number.
                courseFilters.PageNumber = (courseFilters.PageNumber - 1) * courseFilters.PageLimit;

                // Get courses with filters
                var courses = _repo.GetCoursesByOrgId(courseFilters, orgId, out totalRecords);

                if (courses.Any())
                {
                    // Get site names for all courses in one go
                    var courseIds = courses.Select(c => c.Id).ToList();
                    // One query fetches site names for every course on the page instead of one
                    // query per course.
                    var sitesByCourseDict = _repo.GetSitesByCourseIds(courseIds, orgId);

                    // Assign site names to each course
                    foreach (var course in courses)
                    {
                        // Courses with no mapped sites get an empty list, so SiteNames is never
                        // null in the response.
                        if (sitesByCourseDict.ContainsKey(course.Id.Value))
                        {
                            course.SiteNames = sitesByCourseDict[course.Id.Value];
                        }
                        else
                        {
                            course.SiteNames = new List<string>();
                        }
                    }
                }
                // PageNumber now holds the offset, so the total count is returned whenever a limit
                // was given or the offset is past the first row.
                if (courseFilters.PageNumber > 0 || courseFilters.PageLimit > 0)
                {
                    response.Data = new { courses, totalRecords };
                }
                else
                {
                    response.Data = new { courses };
                }
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // The caller only sees a generic message; the exception details go to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: "GetCoursesByOrgId");
            }
            return response;
        }

        /// <summary>
        /// Returns the sites in allSiteIds that are also assigned to the faculty user, e.g.
        /// schedule sites [3,5,7] and faculty locations [5,7,9] give [5,7]. Intersect also drops
        /// duplicates.
        /// </summary>
        private List<int> GetBatchSiteIds(int batchFacultyUserId, List<int> allSiteIds)
        {
            UsersRepo usersRepo = new UsersRepo(_conn);

            // Get all LocationIds assigned for the faculty
            var facultyLocationIds = usersRepo.GetExistingLocationIdsByUserId(batchFacultyUserId);

            // Find common Ids: Intersect allSiteIds with facultyLocationIds
            return allSiteIds.Intersect(facultyLocationIds).ToList();
        }

        public BaseResponse CreateCourse(int orgId)
        {
            // Starts as Fail and is replaced by the result of ValidateCourseRequest. Later early
            // returns and the success path change that returned object.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Start a transaction to ensure atomicity
            MySqlTransaction transaction = null;
            // List to capture validation error
            var errorResponse = new List<ErrorResponse>();

            try
            {
                // Repo object
                IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
                UsersRepo usersRepo = new UsersRepo(_conn);

                // Read course JSON Request body
                string requestBody = HttpContext.Current.Request.Form.Get("Request");
                // Placeholder only; it is replaced by the deserialized request when one is
                // present.
                var course = new CoursesDBO();

                // Set organization name
                var organisationName = new OrganisationRepo(_conn).GetOrganisationName(orgId);
                // The organisation time zone is stamped on every batch created below.
                var timeZoneByOrgId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

                // A missing or blank "Request" form field ends the call with HTTP 400 before any
                // validation or database work.
                if (!string.IsNullOrWhiteSpace(requestBody))
                {
                    course = JsonConvert.DeserializeObject<CoursesDBO>(requestBody);
                    HandleQuizQuestionReferenceImages(course, orgId);
                }
                else
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = new { Message = "Request body is not found" };
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Validate IsOnlineTraining field is provided
                if (!course.IsOnlineTraining.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = new { Message = "IsOnlineTraining is required" };
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Validate course request
                GetErrorResponse(course, out errorResponse);
                if (errorResponse != null && errorResponse.Any())
                {
                    response.Errors = new List<ErrorResponse>();
                    response.Errors.AddRange(errorResponse);
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Validate course request
                response = ValidateCourseRequest(course, orgId, null);
                if (response.Status == ResponseStatus.Error)
                {
                    return response;
                }

                // Read and validate multiple attachments
                List<Attachment> attachments = new List<Attachment>();
                // Every uploaded file must convert to a typed attachment; one bad file rejects the
                // whole request before anything is saved or written.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    var file = HttpContext.Current.Request.Files[i];
                    // Only the Message is changed on this early return; the status stays whatever
                    // validation returned.
                    Attachment attachment = AttachmentsHelper.ConvertToAttachment(file);

                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }

                    // A quiz question's reference image, under its ReferenceImageKey, is no
                    // content file.
                    if (!IsQuizReferenceImageKey(course, HttpContext.Current.Request.Files.AllKeys[i]))
                    {
                        attachments.Add(attachment);
                    }
                }

                // Save all attachments and get their URLs
                for (int i = 0; i < attachments.Count; i++)
                {
                    // Files are saved to the course content folder before the transaction starts,
                    // and RelativePath is what image contents later point to.
                    attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], ConfigurationManager.AppSettings["ORGANISATION_COURSE_CONTENT_FOLDER"], orgId);
                }

                // Open database connection
                _conn.Open();

                // Begin SQL transaction
                transaction = _conn.BeginTransaction();

                // Organisation and creator come from the route and the caller, overriding any
                // values sent in the request body.
                course.OrganisationId = orgId;
                course.CreatedBy = _currentUserDetails.CurentUserId;

                // Insert course into db
                course.Id = _repo.CreateCourse(course);

                // Insert pre training quiz questions
                if (course.PreTrainingQuizQuestions != null && course.PreTrainingQuizQuestions.Any())
                {
                    // Pre- and post-training questions go through the same bulk path and differ
                    // only by the quiz type stamped on each question.
                    InsertCourseQuizQuestions(course.Id.Value, course.CreatedBy, course.PreTrainingQuizQuestions, CourseQuizType.PreTraining);
                }

                // Insert post training quiz questions
                if (course.PostTrainingQuizQuestions != null && course.PostTrainingQuizQuestions.Any())
                {
                    InsertCourseQuizQuestions(course.Id.Value, course.CreatedBy, course.PostTrainingQuizQuestions, CourseQuizType.PostTraining);
                }

                if (course.SiteIds != null && course.SiteIds.Any())
                {
                    //Insert sites related to course
                    _repo.InsertCourseSites(course.Id.Value, orgId, course.SiteIds);
                }

                // Insert course details if any
                if (course.CourseContents != null && course.CourseContents.Any())
                {
                    // Image contents take the saved attachments in upload order. With contents
                    // [Text, Image, Video, Image] and two files, the first Image gets file 0 and
                    // the second gets file 1. An Image with no file left keeps its FileUrl from
                    // the request.
                    int imageIndex = 0;
                    // Insert course content details
                    foreach (var content in course.CourseContents)
                    {
                        // Returns without committing the transaction; the finally block still
                        // closes the connection.
                        if (string.IsNullOrWhiteSpace(content.ModuleName))
                        {
                            response.Status = ResponseStatus.Error;
                            response.Data = new { Message = "Module name is required" };
                            return response;
                        }
                        content.CourseId = course.Id.Value;
                        content.CreatedBy = course.CreatedBy;

                        // Handle image content type
                        if (content.ContentType == CourseContentType.Image &&
                            attachments != null &&
                            imageIndex < attachments.Count)
                        {
                            // Assign FileUrl of the next attachment based on imageIndex
                            content.FileUrl = attachments[imageIndex].RelativePath;
                            imageIndex++; // Move to the next image
                        }

                        content.Id = _repo.AddCourseContent(content);
                    }
                }

                // Insert course schedule
                var allBatchRecipients = new List<BatchFacultyNotificationDBO>();
                if (course.CourseSchedule != null && course.CourseSchedule.Any())
                {
                    // First, collect all faculty mappings into lists for bulk insertions
                    foreach (var schedule in course.CourseSchedule)
                    {
                        // Calculate NextScheduleDate based on Frequency
                        if (schedule.Frequency.HasValue)
                        {
                            // NextScheduleDate is StartDate plus one period, e.g. a start of 10
                            // January with Quarterly gives 10 April. A Frequency that matches no
                            // case leaves the value from the request. A set Frequency with no
                            // StartDate throws and rolls back.
                            switch (schedule.Frequency)
                            {
                                case CourseScheduleFrequency.Daily:
                                    schedule.NextScheduleDate = schedule.StartDate.Value.AddDays(1);
                                    break;
                                case CourseScheduleFrequency.Monthly:
                                    schedule.NextScheduleDate = schedule.StartDate.Value.AddMonths(1);
                                    break;
                                case CourseScheduleFrequency.HalfYearly:
                                    schedule.NextScheduleDate = schedule.StartDate.Value.AddMonths(6);
                                    break;
                                case CourseScheduleFrequency.Yearly:
                                    schedule.NextScheduleDate = schedule.StartDate.Value.AddYears(1);
                                    break;
                                case CourseScheduleFrequency.Quarterly:
                                    schedule.NextScheduleDate = schedule.StartDate.Value.AddMonths(3);
                                    break;
                                case CourseScheduleFrequency.Fortnightly:
                                    schedule.NextScheduleDate = schedule.StartDate.Value.AddDays(14);
                                    break;
                                case CourseScheduleFrequency.Weekly:
                                    schedule.NextScheduleDate = schedule.StartDate.Value.AddDays(7);
                                    break;
                                default:
                                    break;
                            }
                        }

                        schedule.CourseId = course.Id;
                        schedule.CreatedBy = _currentUserDetails.CurentUserId;
                        // Each schedule is inserted one at a time so its new Id is available as
                        // the key for the faculty, site and batch maps below.
                        schedule.Id = _repo.AddIntoCourseSchedule(schedule);
                    }

                    // Bulk insert faculty mappings
                    var courseScheduleFacultyMap = new Dictionary<int, List<int>>();
                    foreach (var schedule in course.CourseSchedule)
                    {
                        if (schedule.FacultyUserIds != null && schedule.FacultyUserIds.Any() && schedule.Id.HasValue)
                        {
                            courseScheduleFacultyMap[schedule.Id.Value] = schedule.FacultyUserIds;
                        }
                    }

                    if (courseScheduleFacultyMap.Any())
                    {
                        _repo.AddCourseScheduleFacultiesMappings(courseScheduleFacultyMap, _currentUserDetails.CurentUserId);
                    }

                    // Bulk insert site mappings
                    var courseScheduleSiteMap = new Dictionary<int, List<int>>();
                    foreach (var schedule in course.CourseSchedule)
                    {
                        if (schedule.SiteIds != null && schedule.SiteIds.Any() && schedule.Id.HasValue)
                        {
                            courseScheduleSiteMap[schedule.Id.Value] = schedule.SiteIds;
                        }
                    }

                    if (courseScheduleSiteMap.Any())
                    {
                        _repo.AddCourseScheduleSitesMappings(courseScheduleSiteMap, _currentUserDetails.CurentUserId);
                    }

                    // Create a dictionary to track which batches need to be created for each user creation
                    var batchCreationUsers = new Dictionary<int, Dictionary<int, List<int>>>();

                    // Build the mapping of schedules to faculty-sites (who need batches)
                    foreach (var schedule in course.CourseSchedule)
                    {
                        if (schedule.FacultyUserIds != null && schedule.FacultyUserIds.Any() &&
                            schedule.SiteIds != null && schedule.SiteIds.Any() && schedule.Id.HasValue)
                        {
                            var facultySiteMap = new Dictionary<int, List<int>>();

                            foreach (var facultyUserId in schedule.FacultyUserIds)
                            {
                                // Get the matching SiteIds for this faculty user
                                var matchingSiteIds = GetBatchSiteIds(facultyUserId, schedule.SiteIds);
                                if (matchingSiteIds.Any())
                                {
                                    // Each faculty user keeps one entry per shared site, and each
                                    // such site becomes one batch.
                                    facultySiteMap[facultyUserId] = matchingSiteIds.Distinct().ToList();
                                }
                            }

                            if (facultySiteMap.Any())
                            {
                                batchCreationUsers[schedule.Id.Value] = facultySiteMap;
                            }
                        }
                    }

                    // Fetch faculty names and site codes in bulk
                    var facultyUserNameMapping = new Dictionary<int, string>();
                    var siteShortCodeMapping = new Dictionary<int, string>();

                    // Collect all unique user ids and site ids
                    var allFacultyUserIds = new HashSet<int>();
                    var allSiteIds = new HashSet<int>();

                    foreach (var scheduleMap in batchCreationUsers)
                    {
                        foreach (var userSitePair in scheduleMap.Value)
                        {
                            allFacultyUserIds.Add(userSitePair.Key);
                            allSiteIds.UnionWith(userSitePair.Value);
                        }
                    }

                    // Get faculty names
                    var facultyUsers = usersRepo.GetUserNamesByIds(allFacultyUserIds);
                    // Batch names index these dictionaries directly. A faculty user or site
                    // missing from the lookup throws KeyNotFoundException, which rolls back the
                    // whole create. ToDictionary also throws on a repeated Id.
                    facultyUserNameMapping = facultyUsers.ToDictionary(u => u.Id.Value, u => u.DisplayName);

                    // Get site codes
                    var sites = incidentsRepo.GetLocationsByOrgIdAndIds(orgId, allSiteIds);
                    siteShortCodeMapping = sites.ToDictionary(s => s.Id.Value, s => s.SiteShortCode);

                    // Prepare bulk lists for batches and faculty assignments
                    var batchesToInsert = new List<CourseBatchesDBO>();
                    var batchFacultiesToInsert = new List<BatchFacultiesDBO>();

                    // Create temporary IDs to track batches during bulk processing
                    int tempBatchId = -1;

                    // Create a list to store recipients for each batch
                    allBatchRecipients = new List<BatchFacultyNotificationDBO>();

                    // Prepare batch data for bulk inserts
                    foreach (var courseSchedule in course.CourseSchedule.Where(cs => cs.Id.HasValue))
                    {
                        if (batchCreationUsers.ContainsKey(courseSchedule.Id.Value))
                        {
                            var facultySites = batchCreationUsers[courseSchedule.Id.Value];
                            // Create all batches for this schedule in one step
                            var newBatches = facultySites.SelectMany(userSitePair =>
                            {
                                var facultyUserId = userSitePair.Key;
                                var siteIds = userSitePair.Value;

                                // Each batch name is "faculty display name - organisation name /
                                // site short code". The schedule's timing, notification setting
                                // and quiz timer are copied onto the batch.
                                return siteIds.Select(siteId => new
                                {
                                    FacultyUserId = facultyUserId,
                                    Batch = new CourseBatchesDBO
                                    {
                                        Id = tempBatchId--,
                                        CourseId = course.Id.Value,
                                        CourseScheduleId = courseSchedule.Id,
                                        BatchName = $"{facultyUserNameMapping[facultyUserId]} - {organisationName} / {siteShortCodeMapping[siteId]}",
                                        FacultyUserNotification = courseSchedule.FacultyUserNotification,
                                        CreatedBy = _currentUserDetails.CurentUserId,
                                        BatchSchedule = courseSchedule.Frequency,
                                        NextScheduleDate = courseSchedule.NextScheduleDate,
                                        BatchDate = courseSchedule.StartDate,
                                        BatchStartTime = courseSchedule.StartTime,
                                        BatchEndTime = courseSchedule.EndTime,
                                        BatchTimeZone = timeZoneByOrgId,
                                        SiteIds = new List<int> { siteId },
                                        BatchQuizTimer = courseSchedule.Timer,
                                        BatchIsOnlineTraining = course.IsOnlineTraining
                                    }
                                });
                            }).ToList();

                            // After you've created the batches, add them all to batchesToInsert
                            batchesToInsert.AddRange(newBatches.Select(b => b.Batch));

                            // Prepare faculty assignments
                            batchFacultiesToInsert.AddRange(newBatches.Select(b => new BatchFacultiesDBO
                            {
                                UserId = b.FacultyUserId,
                                BatchId = b.Batch.Id.Value,
                                CreatedBy = _currentUserDetails.CurentUserId
                            }));

                            // Prepare recipients for each batch
                            var batchRecipients = newBatches.Select(b => new BatchFacultyNotificationDBO
                            {
                                TempBatchId = tempBatchId,
                                Batch = b.Batch,
                                FacultyUserNotification = courseSchedule.FacultyUserNotification,
                                BatchSchedule = courseSchedule.Frequency,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                FacultyUserDBO = new UserDBO
                                {
                                    Id = b.FacultyUserId
                                }
                            }).ToList();
                            // Each recipient holds the batch object and the faculty user id for
                            // that batch.
                            allBatchRecipients.AddRange(batchRecipients);
                        }
                    }

                    // Bulk insert batches and get ID Mapping
                    var batchIdMapping = _repo.BulkInsertBatches(batchesToInsert);

                    // Bulk insert faculty assignments with updated batch IDs
                    _repo.BulkInsertBatchFaculties(batchFacultiesToInsert, batchIdMapping);

                    // Bulk insert site assignments
                    var batchSitesToInsert = new List<BatchSitesDBO>();

                    // Every batch built above carries exactly one site id, so this adds one site
                    // row per batch.
                    foreach (var batch in batchesToInsert)
                    {
                        batchSitesToInsert.AddRange(batch.SiteIds.Select(siteId => new BatchSitesDBO
                        {
                            BatchId = batch.Id.Value,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            SiteId = siteId
                        }));
                    }

                    _repo.BulkInsertBatchSites(batchSitesToInsert);
                }

                // Commit transaction on success
                transaction.Commit();
                // Successful response
                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Course = course
                };
            }
            catch (Exception ex)
            {
                // Rollback transaction on failure
                if (transaction != null)
                {
                    transaction.Rollback();
                }

                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: "CreateCourse");
            }
            finally
            {
                // Runs on every path, including the early returns before the connection was
                // opened; Close on a closed MySqlConnection does nothing.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Inserts course quiz questions and their options in bulk
        /// </summary>
        private void InsertCourseQuizQuestions(int courseId, int createdBy, List<CourseQuizQuestionDBO> questions, CourseQuizType quizType)
        {
            // Null or empty lists return early, so callers may pass either.
            if (questions == null || !questions.Any())
                return;

            // Set course ID, created by, and quiz type for all questions
            foreach (var question in questions)
            {
                // Every question gets the same course, creator and quiz type before the bulk
                // insert. CreatedOn is taken in UTC.
                question.CourseId = courseId;
                question.CreatedBy = createdBy;
                question.CreatedOn = DateTime.UtcNow;
                question.QuizType = quizType;
            }

            // Insert all questions in bulk
            var questionIdMapping = _repo.BulkInsertCourseQuestions(questions);

            // Collect all options from all questions
            var allOptions = new List<CourseQuizOptionDBO>();
            for (int i = 0; i < questions.Count; i++)
            {
                if (questions[i].QuestionOptions != null)
                {
                    foreach (var option in questions[i].QuestionOptions)
                    {
                        // questionIdMapping[i] is the stored id of the question at position i,
                        // e.g. the options of the third question get questionIdMapping[2].
                        option.QuestionId = questionIdMapping[i];
                        option.CreatedBy = createdBy;
                        option.CreatedOn = DateTime.UtcNow;
                        allOptions.Add(option);
                    }
                }
            }

            // Insert all options in bulk
            if (allOptions.Any())
            {
                // All options from all questions go in one call, and only when at least one
                // question has options.
                _repo.BulkInsertCourseQuestionOptions(allOptions);
            }
        }
    }
}
