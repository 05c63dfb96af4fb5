/*
 * Business-layer queries for course batches and courses. Most methods start a BaseResponse as
 * Fail, call the shared _repo and _conn, build the result object, and turn any exception into an
 * Error status with a log entry. GetBatch first normalises its filters: organisation, sites,
 * paging, dates converted from the organisation's time zone to UTC, and department filtering
 * switched on by an organisation preference. Only then does it query batches and attach attendance
 * file paths. The delete method checks that the course and batch exist, then removes dependent
 * rows and the batch inside one transaction. GetBatchById and GetCourseById fill one record with
 * related lists, and GetCourseById uses GetCourseSchedulesDetails to attach site and faculty
 * mappings to each schedule.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using IncidentReporter.API.Models;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Repositories;
using System.IO;
using IncidentReporter.DAL.Models;
using System.Data;
using System.Security.Cryptography;
using System.Web;
using NLog;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using DocumentService;
using System.Web.Compilation;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        #region Course Batches

        /// <summary>
        /// Mutates the filters object it receives, so the caller's instance comes back normalised
        /// and with PageNumber turned into a row offset.
        /// </summary>
        public BaseResponse GetBatch(BatchFilters batchFilters)
        {
            // The response stays Fail unless the try block reaches its end; exceptions switch it
            // to Error.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                int totalNumRows = 0;
                // Convert.ToInt32 yields 0 when the setting is absent.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                if (batchFilters == null)
                {
                    // A null filter means "no filters", so a fresh instance lets the property
                    // accesses below run without null checks.
                    batchFilters = new BatchFilters();
                }
                if (batchFilters.OrgId == null)
                {
                    // Without an explicit organisation list, the filter covers every organisation
                    // the current user owns.
                    batchFilters.OrgId = _currentUserDetails.OwnedOrgs;
                }
                if (batchFilters.SiteId == null || !batchFilters.SiteId.Any())
                {
                    // Only the first organisation is used to look up the user's accessible sites,
                    // even when OrgId holds several.
                    var orgId_Site = batchFilters.OrgId.FirstOrDefault();
                    batchFilters.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId_Site, _currentUserDetails.CurentUserId);
                }
                // Clamps the page size, e.g. a requested 500 with a configured maximum of 100
                // becomes 100.
                batchFilters.PageLimit = batchFilters.PageLimit > maxPageLimit ? maxPageLimit : batchFilters.PageLimit;
                // Turns the 1-based page number into a row offset, e.g. page 3 with limit 20 gives
                // 40 and page 1 gives 0; from here on PageNumber holds the offset.
                batchFilters.PageNumber = (batchFilters.PageNumber - 1) * batchFilters.PageLimit;
                // Getting timezone for converting received dates in UTC format
                var orgId = batchFilters.OrgId.FirstOrDefault();
                // The time zone comes from the first organisation only; FindSystemTimeZoneById
                // throws for an unknown id, and the catch below turns that into an Error response.
                var timeZoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                if (batchFilters.FromDate.HasValue)
                {
                    // Keeps only the date and marks it Unspecified so ConvertTimeToUtc reads it as
                    // midnight in the organisation's zone rather than server local time.
                    var fromDate = DateTime.SpecifyKind(batchFilters.FromDate.Value.Date, DateTimeKind.Unspecified);
                    batchFilters.FromDate = TimeZoneInfo.ConvertTimeToUtc((DateTime)fromDate, tz);
                }
                if (batchFilters.ToDate.HasValue)
                {
                    var toDate = DateTime.SpecifyKind(batchFilters.ToDate.Value.Date, DateTimeKind.Unspecified);
                    // Moves to the next midnight minus one tick, i.e. 23:59:59.9999999 local, so
                    // the whole ToDate day is included before the UTC conversion.
                    toDate = toDate.AddDays(1).AddTicks(-1);
                    batchFilters.ToDate = TimeZoneInfo.ConvertTimeToUtc((DateTime)toDate, tz);
                }
                // Get PageFlags from organization preferences
                var preference = new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).GetAwaiter().GetResult();

                // Deserialize PageFlags JSON into a step-by-step list
                var stepsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preference.PageFlags);


                // Get training register module ID

                var trainingRegisterModuleId = new TaltetorRepo(_conn)
                       .GetMimetoModuleIdByModuleName("Training register");

                // Filter the list to find the object for the training register module
                var trainingRegisterStep = stepsList?
                    .FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == trainingRegisterModuleId);


                // Check if enableDepartmentAssociation exists and is true for the training register step
                bool EnableDepartmentAssociation = false;
                // Looked up with this exact casing in the training-register step dictionary taken
                // from the PageFlags JSON.
                var key = "EnableDepartmentAssociation";

                // A missing training-register step or a missing key leaves association disabled;
                // Convert.ToBoolean accepts a JSON boolean or a "true"/"false" string.
                if (trainingRegisterStep != null && trainingRegisterStep.ContainsKey(key))
                {
                    EnableDepartmentAssociation = Convert.ToBoolean(trainingRegisterStep[key]);
                }

                // If department association is disabled, ignore department IDs in batch filters
                if (!EnableDepartmentAssociation)
                {
                    // Clearing the ids means any department filter sent by the caller is not
                    // passed on to the batch query.
                    batchFilters.DepartmentIds = null;
                }

                // The repository returns the page of batches and reports the unpaged row count
                // through totalNumRows.
                var batchList = this._repo.GetAllBatches(batchFilters, out totalNumRows);
                // Compute resolved attendance attachment paths for each batch (new multi-file + legacy fallback)
                batchList = batchList.Select(batch =>
                {
                    // A null IsOnlineTraining maps to an empty string rather than a guess of
                    // Online or Offline.
                    batch.TypeOfCourse = (batch.IsOnlineTraining.HasValue ? (batch.IsOnlineTraining.Value ? "Online" : "Offline") : string.Empty);
                    if (batch.Id.HasValue)
                    {
                        // One extra query per batch. The multi-file attachment table wins, the
                        // single legacy AttendanceSheetPath is the fallback, and otherwise the
                        // list is empty. Batches with no Id keep whatever the repository set.
                        var multiFileAttachments = _repo.GetBatchAttendanceAttachmentsByBatchId(batch.Id.Value);
                        if (multiFileAttachments != null && multiFileAttachments.Any())
                        {
                            batch.AttendanceSheetPaths = multiFileAttachments.Select(a => a.Path).ToList();
                        }
                        else if (!string.IsNullOrWhiteSpace(batch.AttendanceSheetPath))
                        {
                            batch.AttendanceSheetPaths = new List<string> { batch.AttendanceSheetPath };
                        }
                        else
                        {
                            batch.AttendanceSheetPaths = new List<string>();
                        }
                    }
                    return batch;
                }).ToList();

                // The total is returned only when paging is in effect, tested on the offset and
                // limit computed above; page 1 has offset 0, so it relies on PageLimit being
                // positive.
                if (batchFilters.PageNumber > 0 || batchFilters.PageLimit > 0)
                    response.Data = new BaseResponseData { CourseBatches = batchList, TotalNumberOfRecords = totalNumRows };
                else
                    response.Data = new BaseResponseData { CourseBatches = batchList };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Unlike the other methods here, the raw exception message is sent back to the
                // caller.
                _logger.Error(ex);
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        #endregion

        /// <summary>
        /// Returns 404 when the course is not in the organisation or the batch is not in the
        /// course; otherwise Success only when the batch row delete affects at least one row.
        /// </summary>
        public BaseResponse DeleteBatchByCourseIdAndBatchId(int orgId, int courseId, int batchId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // Looking the course up by organisation as well as id ties the delete to a course
                // of the given organisation.
                var courseDetails = this._repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (courseDetails == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "Course not found.";
                    return response;
                }
                // The batch must belong to that course, so a valid batch id under a different
                // course gives 404.
                var batchDetails = this._repo.GetCourseBatchByIdAndCourseId(courseId, batchId);
                if (batchDetails == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "Batch not found.";
                    return response;
                }
                // The connection is opened and the transaction begun only after both existence
                // checks pass, so an early 404 never leaves a transaction open.
                this._conn.Open();
                transaction = this._conn.BeginTransaction();
                int curentUserId = this._currentUserDetails.CurentUserId;
                // Child rows (participants, faculties, contractor participants) are deleted before
                // the batch row itself, each with the current user id passed along.
                this._repo.DeleteBatchParticipantByBatchId(batchId, curentUserId);
                this._repo.DeleteBatchFacultiesByBatchId(batchId, curentUserId);
                this._repo.DeleteContractorParticipantsByBatchId(batchId, curentUserId);
                var result = this._repo.DeleteBatchByBatchId(batchDetails.Id.Value, curentUserId);

                // The OCR job row is deleted whatever the batch delete returned, before the result
                // is checked.
                this._repo.DeleteBatchAttendanceOcrJobByBatchId(batchId);
                // When the batch delete affects no rows, Commit is not called and the response
                // stays Fail.
                if (result > 0)
                {
                    transaction.Commit();
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // The transaction is null when the failure happened before BeginTransaction, e.g.
                // in the lookups or in Open.
                if(transaction != null)
                {
                    transaction.Rollback();
                }
                response.Status = ResponseStatus.Error;
                // Callers get a generic message; the exception details go only to the log.
                response.Message = "An unexpected error occurred.";
                base.LogError(ex, null, nameof(DeleteBatchByCourseIdAndBatchId));
            }
            return response;
        }

        /// <summary>
        /// Returns an anonymous object holding the batch (possibly null) and an isReleaseSchedule
        /// flag. Only a missing course gives 404.
        /// </summary>
        public BaseResponse GetBatchById(int orgId, int courseId, int batchId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var courseData = this._repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (courseData == null)
                {
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var batchDetails = _repo.GetCourseBatchByIdAndCourseId(courseId, batchId);
                if (batchDetails == null)
                {
                    // A missing batch only sets a message; execution continues and the response
                    // ends as Success with a null batchDetails.
                    response.Message = "Batch not found.";
                }
                else
                {
                    batchDetails.BatchParticipants = this._repo.GetbatchParticipantsBybatchId(batchId);
                    batchDetails.ContractorParticipants = _repo.GetContractorParticipantsByBatchId(batchId);
                    batchDetails.BatchAttachments = this._repo.GetBatchAttachmentsByBatchId(batchId);
                    batchDetails.BatchAttendanceAttachments = this._repo.GetBatchAttendanceAttachmentsByBatchId(batchId);
                    // Site ids are resolved with orgId as well as the batch id.
                    var siteIds = _repo.GetSiteIdsForBatch(batchId,orgId);
                    batchDetails.SiteIds = siteIds;
                    batchDetails.BatchParticipantRecognizedPhotos = _repo.BatchParticipantFaceImageDetails(batchId);
                    var contractors = this._repo.GetBatchContractorsByBatchId(batchId);
                    if (contractors != null && contractors.Any())
                    {
                        // Company ids of zero or less are dropped and duplicates removed before
                        // one bulk lookup, e.g. contractors with ids 5, 5, 0 query only 5.
                        var companyIds = contractors
                            .Where(x => (x.PtwCompanyId > 0))
                            .Select(x => x.PtwCompanyId)
                            .Distinct()
                            .ToList();
                        var companies = this._repo.GetBatchCompaniesByIds(companyIds, orgId);
                        // A null from the repository becomes an empty list, and companies are
                        // sorted by name for display.
                        batchDetails.Companies = (companies ?? new List<BatchCompanyDTO>())
                            .OrderBy(c => c.CompanyName)
                            .ToList();
                    }
                    else
                    {
                        batchDetails.Companies = new List<BatchCompanyDTO>();
                    }
                    // A null participant list is treated as empty so both projections below yield
                    // empty lists instead of throwing.
                    var participants = batchDetails.BatchParticipants ?? new List<BatchParticipantsDBO>();

                    // Contractor-type participants with a user id, reduced to one entry per user
                    // (the first row wins, e.g. two rows for user 7 give one entry) and sorted by
                    // display name.
                    batchDetails.BatchContractor = participants
                        .Where(p => p.UserId.HasValue
                                    && p.UserType.HasValue
                                    && p.UserType.Value == UserType.Contractor)
                        .Select(p => new BatchContractorUserDTO
                        {
                            Id = p.UserId.Value,
                            DisplayName = p.DisplayName
                        })
                        .GroupBy(x => x.Id)
                        .Select(g => g.First())
                        .OrderBy(x => x.DisplayName)
                        .ToList();

                    // Same projection as above but for employee participants, stored under
                    // EmployeeContractor.
                    batchDetails.EmployeeContractor = participants
                        .Where(p => p.UserId.HasValue
                                    && p.UserType.HasValue
                                    && p.UserType.Value == UserType.Employee)
                        .Select(p => new BatchContractorUserDTO
                        {
                            Id = p.UserId.Value,
                            DisplayName = p.DisplayName
                        })
                        .GroupBy(x => x.Id)
                        .Select(g => g.First())
                        .OrderBy(x => x.DisplayName)
                        .ToList();
                }
                //Below code is for Releasing/Freezing the Schedule
                bool isReleaseSchedule = false;
                // The flag is raised only for a frozen batch whose participants include someone in
                // one of the current user's departments who has no ScheduleConfirmedBy yet.
                if (batchDetails != null && batchDetails.IsFrozen)
                {
                    if (batchDetails?.BatchParticipants != null && batchDetails.BatchParticipants.Any())
                    {
                        var curentUserId = _currentUserDetails.CurentUserId;
                        // Department ids are looked up for the current user within this
                        // organisation; no departments leaves the flag false.
                        var currentUserDeptIds = new DepartmentsRepo(_conn).GetDepartmentIdsByUserId(curentUserId, orgId);
                        if (currentUserDeptIds != null && currentUserDeptIds.Any())
                        {
                            isReleaseSchedule = batchDetails.BatchParticipants.Any(p =>
                            p.Departments != null &&
                            p.Departments.Any(d => currentUserDeptIds.Contains(d.DepartmentId)) &&
                            !p.ScheduleConfirmedBy.HasValue);
                        }
                    }

                }
                // Add top-level boolean flag `isReleaseSchedule` when current user's department is not confirmed
                response.Data = new
                {
                    batchDetails,
                    isReleaseSchedule
                };

                // Success is set even when the batch was not found, with the message above kept.
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                base.LogError(ex, null, nameof(GetBatchById));
            }
            return response;
        }

        #region Courses
        /// <summary>
        /// Lists the organisation's courses. An empty or missing site filter is replaced by the
        /// current user's accessible sites.
        /// </summary>
        public BaseResponse GetCourseListForOrganisation(int orgId, CourseFilters courseFilters)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (courseFilters == null)
                {
                    courseFilters = new CourseFilters();
                }
                if (courseFilters.SiteIds == null || !courseFilters.SiteIds.Any())
                {
                    courseFilters.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                List<CourseNameDTO> courseList = this._repo.GetCourseListByOrganisationId(orgId, courseFilters);
                // A null result becomes an empty list so callers always receive a CourseList
                // array.
                if (courseList == null)
                {
                    courseList = new List<CourseNameDTO>();
                }
                response.Data = new { CourseList = courseList };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                base.LogError(ex, null, nameof(GetCourseListForOrganisation));
            }
            return response;
        }

        /// <summary>
        /// Returns the repository's batch list for the organisation unchanged, with no enrichment
        /// or null handling.
        /// </summary>
        public BaseResponse GetCourseBatchesByOrgId(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var batchList = this._repo.GetBatchesByOrgId(orgId);
                response.Data = new { BatchList = batchList };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                base.LogError(ex, null, nameof(GetCourseBatchesByOrgId));
            }
            return response;
        }

        /// <summary>
        /// Has no try block, so repository exceptions reach the caller; GetCourseById's catch
        /// handles them on that path.
        /// </summary>
        public List<CourseScheduleDBO> GetCourseSchedulesDetails(int courseId)
        {
            var schedules = _repo.GetCourseSchedulesByCourseId(courseId);
            // An empty schedule list returns at once, so the mapping queries never run with an
            // empty id list.
            if (!schedules.Any()) return schedules;
            var scheduleIds = schedules.Where(s => s.Id.HasValue).Select(s => s.Id.Value).ToList();
            // Two bulk lookups keyed by schedule id replace per-schedule queries; a null result is
            // treated as an empty map.
            var siteMappings = _repo.GetSiteMappingsByScheduleIds(scheduleIds) ?? new Dictionary<int, List<int>>();
            var facultyInfo = _repo.GetFacultyMappingsByScheduleIds(scheduleIds) ?? new Dictionary<int, List<int>>();
            foreach (var schedule in schedules)
            {
                // Schedules with no entry in a map get an empty list rather than null, e.g. a
                // schedule with sites but no faculty gets FacultyUserIds = [].
                schedule.SiteIds = siteMappings.ContainsKey(schedule.Id.Value)
                    ? siteMappings[schedule.Id.Value]
                    : new List<int>();

                schedule.FacultyUserIds = facultyInfo.ContainsKey(schedule.Id.Value)
                    ? facultyInfo[schedule.Id.Value]
                    : new List<int>();
            }
            return schedules;
        }

        /// <summary>
        /// Builds the full course graph: contents, batches with participants, schedules, sites and
        /// both quiz types with their options.
        /// </summary>
        public BaseResponse GetCourseById(int orgId, int courseId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var courseDetails = this._repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (courseDetails != null)
                {
                    var courseContents = this._repo.GetCourseContentsByCourseId(courseId);
                    var batches = this._repo.GetCourseBatchesByCourseId(courseId);
                    var courseSchedules = GetCourseSchedulesDetails(courseId);
                    courseDetails.CourseSchedule = courseSchedules;
                    // Fetch participant user details for each batch
                    foreach (var batch in batches)
                    {
                        // One participant query per batch, so the cost grows with the number of
                        // batches.
                        batch.BatchParticipants = this._repo.GetUserDetailsByBatchId(batch.Id);
                    }

                    courseDetails.CourseContents = courseContents;
                    courseDetails.Batches = batches;
                    var siteIds = _repo.GetSiteIdsForCourse(courseId,orgId);
                    courseDetails.SiteIds = siteIds;
                    // Fetch PRE_TRAINING quiz questions with options and set them inside the same course object
                    var preTrainingQuestions = _repo.GetCourseQuizQuestionsByCourseId(courseId, CourseQuizType.PreTraining);
                    // Questions without an Id are left out of the option lookup and end up with an
                    // empty option list.
                    var preTrainingQuestionIds = preTrainingQuestions
                        .Where(q => q.Id.HasValue)
                        .Select(q => q.Id.Value)
                        .ToList();
                    var preTrainingOptions = _repo.GetCourseQuizOptionsByQuestionIds(preTrainingQuestionIds);
                    foreach (var question in preTrainingQuestions)
                    {
                        // Options are matched to questions in memory by QuestionId after one bulk
                        // fetch for all questions.
                        question.QuestionOptions = preTrainingOptions
                            .Where(o => o.QuestionId == question.Id)
                            .ToList();
                    }
                    courseDetails.PreTrainingQuizQuestions = preTrainingQuestions;
                    // Fetch POST_TRAINING quiz questions with options and set them inside the same course object
                    var postTrainingQuestions = _repo.GetCourseQuizQuestionsByCourseId(courseId, CourseQuizType.PostTraining);
                    var postTrainingQuestionIds = postTrainingQuestions
                        .Where(q => q.Id.HasValue)
                        .Select(q => q.Id.Value)
                        .ToList();
                    var postTrainingOptions = _repo.GetCourseQuizOptionsByQuestionIds(postTrainingQuestionIds);
                    foreach (var question in postTrainingQuestions)
                    {
                        // Same in-memory matching as for pre-training, using the post-training
                        // option set.
                        question.QuestionOptions = postTrainingOptions
                            .Where(o => o.QuestionId == question.Id)
                            .ToList();
                    }
                    courseDetails.PostTrainingQuizQuestions = postTrainingQuestions;
                    response.Data = new { Course = courseDetails };
                }
                else
                {
                    // Unlike the batch methods, a missing course here sets no 404 and the response
                    // still ends as Success without data.
                    response.Message = "Course not found.";
                }
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                base.LogError(ex, null, nameof(GetCourseById));
            }
            return response;
        }
        #endregion
    }
}
