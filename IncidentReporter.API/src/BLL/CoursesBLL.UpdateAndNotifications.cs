/*
 * Updates an organisation's course from a multipart request: a JSON "Request" form field carries
 * the course, and uploaded files carry module content and quiz reference images. UpdateCourse
 * validates the body, sorts uploads by form field name and saves the files. It then opens a
 * transaction on _conn and rewrites the course row, quiz questions, sites, content modules,
 * schedules and the per-faculty, per-site batches built from those schedules.
 * HandleQuizQuestionReferenceImages and IsQuizReferenceImageKey share one rule: a file whose field
 * name equals a question's ReferenceImageKey belongs to that question. An exception rolls the
 * transaction back and yields a generic error response.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL
    {
        /// <summary>
        /// Saves each uploaded file whose form field name matches a pre- or post-training
        /// question's ReferenceImageKey, and stores the saved relative path in that question's
        /// ReferenceImage. Questions with a blank key or no matching upload are left untouched, and
        /// so are matches that do not convert to an attachment with a type. Null question lists
        /// count as empty. It reads the files of the current HTTP request, so it only has work to
        /// do inside a request.
        /// </summary>
        private void HandleQuizQuestionReferenceImages(CoursesDBO course, int orgId)
        {
            var files = HttpContext.Current?.Request?.Files;
            // HttpContext.Current is null outside a request; the null-conditional chain turns
            // that, like an upload with no files, into a quiet return.
            if (files == null || files.Count == 0)
            {
                return;
            }

            // The setting is used as a format string with the organisation id as its argument, so
            // a {0} in it becomes orgId.
            var contentFolder = string.Format(
                ConfigurationManager.AppSettings["ORGANISATION_COURSE_CONTENT_FOLDER"], orgId);

            foreach (var question in course.PreTrainingQuizQuestions ?? new List<CourseQuizQuestionDBO>())
            {
                if (string.IsNullOrWhiteSpace(question.ReferenceImageKey) ||
                    !files.AllKeys.Contains(question.ReferenceImageKey))
                {
                    continue;
                }

                var image = AttachmentsHelper.ConvertToAttachment(files[question.ReferenceImageKey]);
                if (image != null && image.AttachmentType.HasValue)
                {
                    image.RelativePath = AttachmentsHelper.SaveAttachment(image, contentFolder, orgId);
                    question.ReferenceImage = image.RelativePath;
                }
            }

            // Same steps for post-training questions; a key used by several questions saves that
            // upload once for each of them.
            foreach (var question in course.PostTrainingQuizQuestions ?? new List<CourseQuizQuestionDBO>())
            {
                if (string.IsNullOrWhiteSpace(question.ReferenceImageKey) ||
                    !files.AllKeys.Contains(question.ReferenceImageKey))
                {
                    continue;
                }

                var image = AttachmentsHelper.ConvertToAttachment(files[question.ReferenceImageKey]);
                if (image != null && image.AttachmentType.HasValue)
                {
                    image.RelativePath = AttachmentsHelper.SaveAttachment(image, contentFolder, orgId);
                    question.ReferenceImage = image.RelativePath;
                }
            }
        }

        /// <summary>
        /// Whether an uploaded file's form field name is a quiz question's ReferenceImageKey, which
        /// makes it that question's reference image and no content file.
        /// </summary>
        private static bool IsQuizReferenceImageKey(CoursesDBO course, string fieldName)
        {
            // Null lists count as empty; the match is an exact, case-sensitive string comparison.
            return (course.PreTrainingQuizQuestions ?? new List<CourseQuizQuestionDBO>())
                .Concat(course.PostTrainingQuizQuestions ?? new List<CourseQuizQuestionDBO>())
                .Any(q => q.ReferenceImageKey == fieldName);
        }

        /// <summary>
        /// Applies the update for courseId within orgId and reports the outcome in a BaseResponse.
        /// It returns 404 when the course is not in that organisation, 400 when the Request field
        /// is missing or IsOnlineTraining is null, the validator's response when that reports an
        /// error, and Success after commit. These request-level checks run before any file is saved
        /// or the transaction starts.
        /// </summary>
        public BaseResponse UpdateCourse(int orgId, int courseId)
        {
            // Starts as Fail, but ValidateCourseRequest replaces it wholesale below, so later
            // early returns carry whatever status that call set unless they set their own.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            var errors = new List<ErrorResponse>();
            UsersRepo usersRepo = new UsersRepo(_conn);
            IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
            try
            {
                // The lookup is scoped to orgId, so a course id from another organisation is
                // treated as not found.
                var existingCourse = _repo.GetCourseByIdAndOrgId(orgId, courseId);
                var organisationName = new OrganisationRepo(_conn).GetOrganisationName(orgId);
                var timeZoneByOrgId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                if (existingCourse == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var request = HttpContext.Current.Request.Form.Get("Request");
                CoursesDBO course = new CoursesDBO();
                if (!string.IsNullOrWhiteSpace(request))
                {
                    // The body's Id and OrganisationId are not used as sent; both are overwritten
                    // from the route values once the transaction starts.
                    course = JsonConvert.DeserializeObject<CoursesDBO>(request);
                }
                else
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = new { Request = "Request body is not found" };
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The cast lets the null check work on the deserialised flag; an absent flag
                // rejects the request before validation runs.
                if ((bool?) course.IsOnlineTraining == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = new { IsOnlineTraining = "IsOnlineTraining is required" };
                    response.HttpStatusCode = 400;
                    return response;
                }

                response = ValidateCourseRequest(course, orgId, courseId);
                if (response.Status == ResponseStatus.Error)
                {
                    return response;
                }

                // Uploads are split by form field name. Files under "ExistingContent" replace the
                // files of existing modules; files under a quiz question's ReferenceImageKey are its
                // reference images; all other files belong to new modules. Each list keeps upload
                // order, and that order is what pairs files with modules further down.
                List<Attachment> contents = new List<Attachment>();
                List<Attachment> newContents = new List<Attachment>();
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    var attachMent =
                        AttachmentsHelper.ConvertToAttachment(
                            HttpContext.Current.Request.Files[i]);
                    // One bad file aborts the whole request before anything is saved, including
                    // files meant as quiz reference images. The response keeps the status set by
                    // validation and gains only this message.
                    if (attachMent == null || attachMent.AttachmentType == null)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }

                    // The ExistingContent name is checked first, so it takes precedence even if a
                    // quiz question uses that name as its key.
                    if (HttpContext.Current.Request.Files.AllKeys[i] ==
                        "ExistingContent")
                    {
                        contents.Add(attachMent);
                    }
                    else if (!IsQuizReferenceImageKey(course, HttpContext.Current.Request.Files.AllKeys[i]))
                    {
                        newContents.Add(attachMent);
                    }
                }

                // Files are written before the connection opens, so a later rollback leaves them
                // in place. Each RelativePath is what the modules below store as FileUrl.
                for (int i = 0; i < contents.Count; i++)
                {
                    //Save Each Course Content
                    contents[i].RelativePath = AttachmentsHelper.SaveAttachment(
                        contents[i],
                        ConfigurationManager.AppSettings[
                            "ORGANISATION_COURSE_CONTENT_FOLDER"], orgId);
                }

                for (int i = 0; i < newContents.Count; i++)
                {
                    //Save Each Course Content
                    newContents[i].RelativePath = AttachmentsHelper.SaveAttachment(
                        newContents[i],
                        ConfigurationManager.AppSettings[
                            "ORGANISATION_COURSE_CONTENT_FOLDER"], orgId);
                }

                // From here on, every early return or exception must roll back transaction. The
                // catch handles exceptions, and the module-name check rolls back before its own
                // return.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // Route values win over the body, and ModifiedBy always comes from the current
                // user.
                course.Id = courseId;
                course.OrganisationId = orgId;
                course.ModifiedBy = _currentUserDetails
                    .CurentUserId;
                _repo.UpdateCourse(course);

                // Runs after the course row update and before the soft deletes and question
                // updates, so the questions written below already carry the paths of newly
                // uploaded images.
                HandleQuizQuestionReferenceImages(course, orgId);
                PreserveExistingReferenceImagesForQuizQuestions(course, courseId);
                // The soft deletes run for both quiz types even when a list is null or empty,
                // while the updates below run only for non-empty lists.
                SoftDeleteObsoleteQuizQuestions(courseId, course.PreTrainingQuizQuestions, CourseQuizType.PreTraining);
                SoftDeleteObsoleteQuizQuestions(courseId, course.PostTrainingQuizQuestions, CourseQuizType.PostTraining);

                if (course.PreTrainingQuizQuestions != null && course.PreTrainingQuizQuestions.Any())
                {
                    UpdateCourseQuizQuestions(courseId, course.ModifiedBy, course.PreTrainingQuizQuestions, CourseQuizType.PreTraining);
                }

                if (course.PostTrainingQuizQuestions != null && course.PostTrainingQuizQuestions.Any())
                {
                    UpdateCourseQuizQuestions(courseId, course.ModifiedBy, course.PostTrainingQuizQuestions, CourseQuizType.PostTraining);
                }

                // Sites are replaced only when the request names at least one; a null or empty
                // list keeps the current course sites.
                if (course.SiteIds != null && course.SiteIds.Any())
                {
                    _repo.DeleteCourseSites(courseId, orgId);
                    _repo.InsertCourseSites(courseId, orgId, course.SiteIds);
                }

                if (course.DeletedCourseContentIds != null &&
                    course.DeletedCourseContentIds.Any())
                {
                    // Each id is looked up within courseId, so ids that are unknown or belong to
                    // another course are skipped without error.
                    foreach (var id in course.DeletedCourseContentIds)
                    {
                        var courseContent =
                            _repo.GetCourseContentByIdAndCourseId(id,
                                courseId);
                        if (courseContent != null)
                        {
                            courseContent.ModifiedBy =
                                course.ModifiedBy;
                            _repo.DeleteCourseContentByIdAndBatchId(
                                courseContent);
                        }
                    }
                }

                if (course.CourseContents != null &&
                    course.CourseContents.Any())
                {
                    int i = 0;
                    foreach (var courseContent in course.CourseContents)
                    {
                        // A blank module name rolls back everything done so far in the transaction
                        // and returns Error without setting HttpStatusCode; files already saved
                        // stay on disk.
                        if (string.IsNullOrWhiteSpace(courseContent.ModuleName))
                        {
                            transaction.Rollback();
                            response.Status = ResponseStatus.Error;
                            response.Data = new { ModuleName = "Module name is required" };
                            return response;
                        }

                        courseContent.CourseId = course.Id.Value;
                        courseContent.CreatedBy =
                            course.ModifiedBy;
                        // Uploads pair with FILE modules by position, and i advances only when a
                        // FILE module receives a file. For modules [LINK, FILE, FILE] and two new
                        // uploads, the first FILE gets newContents[0] and the second gets
                        // newContents[1]. With one upload, the second FILE is added without a
                        // FileUrl from this request.
                        if (courseContent.ContentType == CourseContentType.FILE && newContents != null &&
                            i < newContents.Count)
                        {
                            courseContent.FileUrl = newContents[i].RelativePath;
                            i++;
                        }

                        courseContent.Id = _repo.AddCourseContent(courseContent);
                    }
                }

                if (course.ExistingCourseContents != null &&
                    course.ExistingCourseContents.Any())
                {
                    int i = 0;
                    foreach (var courseContent in course.ExistingCourseContents)
                    {
                        // A missing Id, or an id not found under courseId, makes this lookup or
                        // the assignments below throw. The catch turns that into a rollback.
                        var content =
                            _repo.GetCourseContentByIdAndCourseId(
                                courseContent.Id.Value,
                                courseId);
                        // ModuleName is always overwritten, even with a blank value, while
                        // ModuleDuration and LinkUrl keep their stored values when the request
                        // leaves them blank.
                        content.ModuleName = courseContent.ModuleName;
                        content.ModifiedBy =
                            course.ModifiedBy;
                        content.ModuleDuration =
                            !string.IsNullOrWhiteSpace(courseContent
                                .ModuleDuration)
                                ? courseContent.ModuleDuration
                                : content.ModuleDuration;
                        // Same positional pairing as for new modules, here against the uploads
                        // sent under ExistingContent.
                        if (courseContent.ContentType == CourseContentType.FILE && contents != null &&
                            i < contents.Count)
                        {
                            content.FileUrl = contents[i].RelativePath;
                            i++;
                        }

                        content.LinkUrl =
                            !string.IsNullOrWhiteSpace(courseContent.LinkUrl)
                                ? courseContent.LinkUrl
                                : content.LinkUrl;
                        _repo.UpdateCourseContent(content);
                    }
                }

                // Collects the schedule ids removed at the end: the ones the request deletes plus
                // the ids of schedules it resends.
                List<int> courseScheduleIds = new List<int>();
                if (course.DeleteCourseScheduleIds != null && course.DeleteCourseScheduleIds.Any())
                {
                    courseScheduleIds.AddRange(course.DeleteCourseScheduleIds);
                }
                
                // Gets one entry per generated batch and faculty pair further down.
                List<BatchFacultyNotificationDBO> batchFacultyNotifierList = new List<BatchFacultyNotificationDBO>();

                if (course.CourseSchedule != null && course.CourseSchedule.Any())
                {
                    var newBatchCreationEvent = new Event(Events.NEW_BATCH_CREATION.ToString());

                    // Read before the insert loop below replaces each Id with a newly inserted
                    // one, so this holds the old ids. Resent schedules are therefore inserted as
                    // new rows, and their old rows, mappings and batches are deleted at the end.
                    var existingScheduleIds = course.CourseSchedule
                        .Where(cs => cs.Id.HasValue)
                        .Select(cs => cs.Id.Value)
                        .ToList();

                    if (existingScheduleIds != null && existingScheduleIds.Any())
                    {
                        courseScheduleIds.AddRange(existingScheduleIds);
                    }

                    foreach (var courseSchedule in course.CourseSchedule)
                    {
                        // NextScheduleDate is StartDate plus one period. AddMonths clamps to the
                        // last day of the target month, so a Monthly schedule starting on day 31
                        // before a 30-day month gets day 30. StartDate must be set for the listed
                        // frequencies; any other frequency keeps the NextScheduleDate sent in the
                        // request.
                        switch (courseSchedule.Frequency)
                        {
                            case CourseScheduleFrequency.Daily:
                                courseSchedule.NextScheduleDate = courseSchedule.StartDate.Value.AddDays(1);
                                break;
                            case CourseScheduleFrequency.Weekly:
                                courseSchedule.NextScheduleDate = courseSchedule.StartDate.Value.AddDays(7);
                                break;
                            case CourseScheduleFrequency.Monthly:
                                courseSchedule.NextScheduleDate =
                                    courseSchedule.StartDate.Value.AddMonths(1);
                                break;
                            case CourseScheduleFrequency.Yearly:
                                courseSchedule.NextScheduleDate =
                                    courseSchedule.StartDate.Value.AddYears(1);
                                break;
                            case CourseScheduleFrequency.Quarterly:
                                courseSchedule.NextScheduleDate =
                                    courseSchedule.StartDate.Value.AddMonths(3);
                                break;
                            case CourseScheduleFrequency.Fortnightly:
                                courseSchedule.NextScheduleDate =
                                    courseSchedule.StartDate.Value.AddDays(14);
                                break;
                            case CourseScheduleFrequency.HalfYearly:
                                courseSchedule.NextScheduleDate =
                                    courseSchedule.StartDate.Value.AddMonths(6);
                                break;
                            default:
                                break;
                        }

                        courseSchedule.CourseId = course.Id.Value;
                        courseSchedule.CreatedBy = _currentUserDetails.CurentUserId;
                        // The returned id replaces the request's id and keys every mapping and
                        // batch built below.
                        courseSchedule.Id = _repo.AddIntoCourseSchedule(courseSchedule);
                    }

                    // Faculty links are keyed by the new schedule id. Schedules without faculty
                    // are left out, and the repository call is skipped when no schedule has any.
                    Dictionary<int, List<int>> courseScheduleFaculty =
                        new Dictionary<int, List<int>>();
                    foreach (var courseSchedule in course.CourseSchedule)
                    {
                        if ((courseSchedule.FacultyUserIds != null) &&
                            (courseSchedule.FacultyUserIds.Any()))
                            if (courseSchedule.Id != null)
                                courseScheduleFaculty[courseSchedule.Id.Value] =
                                    courseSchedule.FacultyUserIds;
                    }

                    if (courseScheduleFaculty.Any())
                    {
                        _repo.AddCourseScheduleFacultiesMappings(
                            courseScheduleFaculty, _currentUserDetails.CurentUserId);
                    }

                    // Same shape for schedule sites, keyed by the new schedule id.
                    Dictionary<int, List<int>> courseScheduleSite = new Dictionary<int, List<int>>();
                    foreach (var courseSchedule in course.CourseSchedule)
                    {
                        if ((courseSchedule.SiteIds != null) &&
                            (courseSchedule.SiteIds.Any()))
                            if (courseSchedule.Id != null)
                                courseScheduleSite[courseSchedule.Id.Value] =
                                    courseSchedule.SiteIds;
                    }

                    if (courseScheduleSite.Any())
                    {
                        _repo.AddCourseScheduleSitesMappings(
                            courseScheduleSite, _currentUserDetails.CurentUserId);
                    }

                    // Maps schedule id to faculty user id to the distinct site ids GetBatchSiteIds
                    // returns for that faculty from the schedule's sites. Only schedules with both
                    // faculty and sites take part, and a faculty with no returned sites is
                    // dropped.
                    var facultySiteMapping = new Dictionary<int, Dictionary<int, List<int>>>();
                    foreach (var courseSchedule in course.CourseSchedule)
                    {
                        if (courseSchedule.FacultyUserIds != null &&
                            courseSchedule.FacultyUserIds.Any() &&
                            courseSchedule.SiteIds != null &&
                            courseSchedule.SiteIds.Any())
                        {
                            if (courseSchedule.Id != null)
                            {
                                var siteMap = new Dictionary<int, List<int>>();
                                foreach (var faculty in courseSchedule.FacultyUserIds)
                                {
                                    var siteIds = GetBatchSiteIds(faculty, courseSchedule.SiteIds);
                                    if (siteIds.Any())
                                    {
                                        siteMap[faculty] = siteIds.Distinct().ToList();
                                    }
                                }

                                if (siteMap.Any())
                                {
                                    facultySiteMapping[courseSchedule.Id.Value] = siteMap;
                                }
                            }
                        }
                    }

                    var facultyUserNameMapping = new Dictionary<int, string>();
                    var siteShortCodeMapping = new Dictionary<int, string>();
                    // These sets take the union of all faculty and site ids across schedules, so
                    // each name and short code is fetched once.
                    var facultyUserIds = new HashSet<int>();
                    var siteIdsAll = new HashSet<int>();
                    foreach (var scheduleMapping in facultySiteMapping)
                    {
                        foreach (var facultyMapping in scheduleMapping.Value)
                        {
                            facultyUserIds.Add(facultyMapping.Key);
                            siteIdsAll.UnionWith(facultyMapping.Value);
                        }
                    }

                    var facultyUserDetailsList = usersRepo.GetUserNamesByIds(facultyUserIds);
                    // ToDictionary throws if the repository returns the same Id twice; the catch
                    // then rolls everything back.
                    facultyUserNameMapping = facultyUserDetailsList.ToDictionary(u => u.Id.Value,u => u.DisplayName);

                    var siteList = incidentsRepo.GetLocationsByOrgIdAndIds(orgId, siteIdsAll);
                    // Sites missing from this result have no short code and get no batch below.
                    siteShortCodeMapping = siteList.ToDictionary(s => s.Id.Value,s => s.SiteShortCode);

                    List<CourseBatchesDBO> batches = new List<CourseBatchesDBO>();
                    List<BatchFacultiesDBO> batchFaculties = new List<BatchFacultiesDBO>();
                    batchFacultyNotifierList = new List<BatchFacultyNotificationDBO>();
                    // Temporary ids: the pre-decrement gives -2, -3 and so on, one per batch. They
                    // cannot clash with stored ids, and they let faculty rows refer to batches
                    // before those are inserted.
                    int tempBatchId = -1;
                    foreach (var courseSchedule in course.CourseSchedule.Where(cs => cs.Id.HasValue))
                    {
                        if (facultySiteMapping.ContainsKey(courseSchedule.Id.Value))
                        {
                            // Builds one batch per faculty and site pair. If faculty A maps to
                            // sites {1, 2} and faculty B to site {2}, three batches with ids -2,
                            // -3 and -4 are created, each with a single site and the designation
                            // "Testing " plus that site's short code. ToList runs the query once;
                            // enumerating it again would decrement tempBatchId again and build new
                            // batch objects with new ids.
                            var scheduleBatches = facultySiteMapping[courseSchedule.Id.Value]
                                .SelectMany(facultyMapping => facultyMapping.Value
                                    .Where(siteId => siteShortCodeMapping.ContainsKey(siteId))
                                    .Select(siteId => new
                                    {
                                        FacultyUserId = facultyMapping.Key,
                                        Batch = new CourseBatchesDBO
                                        {
                                            Id = --tempBatchId,
                                            CourseId = courseId,
                                            BatchName = ResolveCourseTitle(course),
                                            CourseScheduleId = courseSchedule.Id.Value,
                                            CreatedBy = _currentUserDetails.CurentUserId,
                                            SiteIds = new List<int> { siteId },
                                            BatchDesignation = string.Format("Testing {0}", siteShortCodeMapping[siteId])
                                        }
                                    })).ToList();

                            // Add batches, faculties and notifications
                            batches.AddRange(scheduleBatches.Select(b => b.Batch));
                            // Faculty rows point at the temporary batch ids.
                            batchFaculties.AddRange(scheduleBatches.Select(b => 
                                new BatchFacultiesDBO
                                {
                                    UserId = b.FacultyUserId,
                                    BatchId = b.Batch.Id.Value,
                                    CreatedBy = _currentUserDetails.CurentUserId
                                }));
                            // The schedule's frequency is carried as on course creation.
                            batchFacultyNotifierList.AddRange(scheduleBatches.Select(b => new BatchFacultyNotificationDBO
                            {
                                BatchId = b.Batch.Id.Value,
                                OrganisationId = orgId,
                                UserId = b.FacultyUserId,
                                BatchSchedule = courseSchedule.Frequency
                            }));
                        }
                    }

                    // The returned mapping is passed with the faculty rows so they can be tied to
                    // the inserted batches.
                    var batchIdMapping = _repo.BulkInsertBatches(batches);

                    _repo.BulkInsertBatchFaculties(batchFaculties, batchIdMapping);

                    List<BatchSitesDBO> batchSites = new List<BatchSitesDBO>();
                    // Each row takes the batch object's Id as it stands after BulkInsertBatches;
                    // no id mapping is passed for sites.
                    foreach (var batch in batches)
                    {
                        batchSites.AddRange(batch.SiteIds.Select(siteId => new BatchSitesDBO
                        {
                            SiteId = siteId,
                            BatchId = batch.Id.Value,
                            CreatedBy = _currentUserDetails.CurentUserId
                        }));
                    }

                    _repo.BulkInsertBatchSites(batchSites);
                }

                // Removes the collected schedules and the rows that depend on them. Batch ids are
                // read before schedules and batches are deleted, since the lookup goes through the
                // schedule ids.
                if (courseScheduleIds != null && courseScheduleIds.Any())
                {
                    //Delete Course Schedule Sites mapping
                    _repo.DeleteCourseScheduleSites(courseScheduleIds, _currentUserDetails.CurentUserId);

                    //Delete Course Schedule Faculty Mapping
                    _repo.DeleteCourseScheduleFaculties(courseScheduleIds, _currentUserDetails.CurentUserId);

                    var batchIds = _repo.GetBatchIdsByCourseScheduleIds(courseScheduleIds);

                    //Delete Batch Sites Mapping
                    _repo.DeleteBatchSitesAssociation(batchIds, _currentUserDetails.CurentUserId);

                    _repo.DeleteCourseScheduleByIds(courseScheduleIds);

                    //Delete Batches
                    _repo.DeleteBatchesByCourseScheduleByIds(courseScheduleIds);
                }

                // Success is reported only after commit.
                transaction.Commit();
                response.Status = ResponseStatus.Success;
            }
            catch (Exception e)
            {
                // transaction is null when the failure came before the connection opened, such as
                // a failed lookup or file save; nothing is rolled back then.
                if (transaction != null)
                {
                    transaction.Rollback();
                }

                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                // Details go only to the log; the caller gets a generic message.
                LogError(e, null, "UpdateCourse");
                return response;
            }

            return response;
        }
    }
}
