/*
 * Turns the course schedules due on the current UTC day into planned course batches, and queues
 * one faculty notification for each new batch. BatchSchedulerExecution first moves each schedule
 * row's next date forward by its frequency and saves it. It then keeps, for each trainer, only the
 * schedule's sites where that trainer already has a location, and creates one batch per session
 * for each trainer. Batches get negative placeholder ids so that faculty links and notifications
 * can refer to them before the bulk insert returns the mapping used to replace those ids. The
 * notifications are finally sent as one event by PushBatchFacultyNotificationToNSQ.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class BatchSchedulerHelper
    {
        /// <summary>
        /// The class logger records progress messages, while the logger named "ExceptionLogger"
        /// receives the full exception object when execution fails.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        public void BatchSchedulerExecution()
        {
            string connectionString = AppConfig.Get("CONNECTION_STRING");

            var _dbConn = new MySqlConnection(connectionString);
            var incidentsRepo = new IncidentsRepo(_dbConn);
            var courseRepo = new CoursesRepo(_dbConn);
            try
            {
                _logger.Debug("## Started Batch Scheduler Execution ##");

                // This id is stamped as CreatedBy on every schedule update, batch, batch faculty
                // and batch site row written below.
                var systemUserId = new UsersRepo(connectionString).GetUserIdByUserUid("SYSTEM_USER_001");

                // Both bounds are UTC calendar dates in yyyy-MM-dd form, today and tomorrow, so a
                // run at 23:30 UTC still queries today's date and the next one.
                var now = DateTime.UtcNow;
                var startOfDay = now.Date.ToString("yyyy-MM-dd");
                var endOfDay = now.Date.AddDays(1).ToString("yyyy-MM-dd");

                _logger.Info("## Fetching all the asset maintenance logs that are scheduled on the defined date fall on the current hour ##");
                var courseSchedules = new CoursesRepo(_dbConn).GetAllCourseSchedulesByCurrentDate(startOfDay, endOfDay);

                // Returning here is inside the try, so the closing "Ended" debug message is not
                // written on an empty day.
                if (!courseSchedules.Any())
                {
                    _logger.Info("## No CourseSchedule found, ending Batch Scheduler Execution ##");
                    return;
                }

                var allBatchFacultyNotifications = new List<BatchFacultyNotificationDBO>();
                foreach (var courseSchedule in courseSchedules)
                {
                    _logger.Info("## Setting up the next course schedule ##");
                    // Each row's NextScheduleDate is advanced by its own frequency, for example
                    // Quarterly moves a date three months on. A frequency not listed leaves the
                    // date as it is, and a null NextScheduleDate throws on .Value and ends the
                    // whole run in the catch below.
                    switch (courseSchedule.Frequency)
                    {
                        case CourseScheduleFrequency.Daily:
                            courseSchedule.NextScheduleDate = courseSchedule.NextScheduleDate.Value.AddDays(1);
                            break;
                        case CourseScheduleFrequency.Monthly:
                            courseSchedule.NextScheduleDate = courseSchedule.NextScheduleDate.Value.AddMonths(1);
                            break;
                        case CourseScheduleFrequency.HalfYearly:
                            courseSchedule.NextScheduleDate = courseSchedule.NextScheduleDate.Value.AddMonths(6);
                            break;
                        case CourseScheduleFrequency.Yearly:
                            courseSchedule.NextScheduleDate = courseSchedule.NextScheduleDate.Value.AddYears(1);
                            break;
                        case CourseScheduleFrequency.Quarterly:
                            courseSchedule.NextScheduleDate = courseSchedule.NextScheduleDate.Value.AddMonths(3);
                            break;
                        case CourseScheduleFrequency.Fortnightly:
                            courseSchedule.NextScheduleDate = courseSchedule.NextScheduleDate.Value.AddDays(14);
                            break;
                        case CourseScheduleFrequency.Weekly:
                            courseSchedule.NextScheduleDate = courseSchedule.NextScheduleDate.Value.AddDays(7);
                            break;
                    }
                    // Every fetched row is updated, including rows that share a schedule Id, and
                    // each gets the same run time and system user.
                    courseSchedule.CreatedOn = now;
                    courseSchedule.CreatedBy = systemUserId;

                    _logger.Info("## Inserting next course schedule ##");
                    courseRepo.UpdateCourseSchedule(courseSchedule);
                }

                // Course schedule -> faculty
                var facultySitesMapping = new Dictionary<int, List<int>>();
                foreach (var courseSchedule in courseSchedules)
                {
                    if (courseSchedule.FacultyUserIds != null && courseSchedule.FacultyUserIds.Any())
                    {
                        if (courseSchedule.Id.HasValue)
                        {
                            facultySitesMapping[courseSchedule.Id.Value] = courseSchedule.FacultyUserIds;
                        }
                    }
                }

                // Course schedule -> sites
                var courseScheduleSitesMapping = new Dictionary<int, List<int>>();
                foreach (var courseSchedule in courseSchedules)
                {
                    if (courseSchedule.SiteIds != null && courseSchedule.SiteIds.Any())
                    {
                        if (courseSchedule.Id.HasValue)
                        {
                            courseScheduleSitesMapping[courseSchedule.Id.Value] = courseSchedule.SiteIds;
                        }
                    }
                }

                // Course schedule -> faculty -> valid sites
                var courseScheduleFacultySiteMapping = new Dictionary<int, Dictionary<int, List<int>>>();
                // For a schedule with sites [3, 5, 7] and a trainer whose existing locations are
                // [5, 7, 9], the trainer is kept with sites [5, 7]. A trainer with no overlap is
                // dropped, and a schedule left with no trainers gets no entry. Later rows with the
                // same schedule Id overwrite the entry written by earlier rows.
                foreach (var courseSchedule in courseSchedules)
                {
                    if ((courseSchedule.FacultyUserIds != null && courseSchedule.FacultyUserIds.Any()) && (courseSchedule.SiteIds != null && courseSchedule.SiteIds.Any()))
                    {
                        if (courseSchedule.Id.HasValue)
                        {
                            var facultySiteMap = new Dictionary<int, List<int>>();
                            foreach (var facultyId in courseSchedule.FacultyUserIds)
                            {
                                // This makes one database query per trainer per schedule row.
                                var existingSites = new UsersRepo(_dbConn).GetExistingLocationIdsByUserId(facultyId);
                                var validSites = courseSchedule.SiteIds.Intersect(existingSites).ToList();
                                if (validSites.Any())
                                {
                                    facultySiteMap[facultyId] = validSites.Distinct().ToList();
                                }
                            }
                            if (facultySiteMap.Any())
                            {
                                courseScheduleFacultySiteMapping[courseSchedule.Id.Value] = facultySiteMap;
                            }
                        }
                    }
                }


                var facultyUserNameMapping = new Dictionary<int, string>();
                var siteShortCodeMapping = new Dictionary<int, string>();

                // 1) Gather all faculty IDs and sites IDs
                var allFacultyIds = new HashSet<int>();
                var allSiteIds = new HashSet<int>();
                // Only trainers and sites that survived the intersection are gathered, so names
                // and short codes are fetched just for what batch names will use.
                foreach (var scHmap in courseScheduleFacultySiteMapping)
                {
                    foreach (var facultyEntry in scHmap.Value)
                    {
                        allFacultyIds.Add(facultyEntry.Key);
                        allSiteIds.UnionWith(facultyEntry.Value);
                    }
                }

                // 2) Fetch all faculty names in one query
                var facultyDetails = new UsersRepo(_dbConn).GetUserNamesByIds(allFacultyIds);
                // ToDictionary throws if two returned users share an Id or an Id is null, and that
                // aborts the run through the catch below.
                facultyUserNameMapping = facultyDetails.ToDictionary(u => u.Id.Value, u => u.DisplayName);

                // 3) Fetch site details, one DB call, and store in siteShortCodeMapping
                var siteDetails = courseSchedules.Select(cs => cs.OrganisationId.Value).Distinct().SelectMany(orgId => new IncidentsRepo(_dbConn).GetLocationsByOrgIdAndIds(orgId, allSiteIds)).ToList();
                siteShortCodeMapping = siteDetails.ToDictionary(s => s.Id.Value, s => s.SiteShortCode);

                var allCourseBatches = new List<CourseBatchesDBO>();
                var allBatchFaculties = new List<BatchFacultiesDBO>();
                // Placeholder ids count down from -1 (-1, -2, -3, ...), so they cannot be confused
                // with ids from the database. They link batches to their faculty rows and
                // notifications until the bulk insert gives real ids.
                var tempBatchId = -1;
                _logger.Info("## Creating new batches according to the sessions ##");
                // The schedules come one row per site and trainer pair, so each schedule is taken
                // once here.
                foreach (var courseSchedule in courseSchedules.Where(cs => cs.Id.HasValue).GroupBy(cs => cs.Id).Select(g => g.First()))
                {
                    // Only schedules with at least one trainer who has a matching site produce
                    // batches.
                    if (courseScheduleFacultySiteMapping.ContainsKey(courseSchedule.Id.Value))
                    {
                        var timeZoneByOrgId = new OrganisationRepo(_dbConn).GetTimeZoneByOrgId(courseSchedule.OrganisationId.Value);
                        var courseShortCode = courseRepo.GetCourseByIdAndOrgId(courseSchedule.OrganisationId.Value, courseSchedule.CourseId.Value).CourseShortCode;
                        // Each trainer gets NumberOfSessions batches that share the schedule's
                        // StartDate and that trainer's site list. For example, two trainers and
                        // three sessions give six batches, named with suffixes _01 to _03 for each
                        // trainer. The ToList below runs the lambdas once, which fixes each
                        // batch's placeholder id. Enumerating the query again would decrement
                        // tempBatchId further and give the same batches new ids.
                        var allBatches = courseScheduleFacultySiteMapping[courseSchedule.Id.Value]
                        .SelectMany(facultyEntry =>
                            Enumerable.Range(0, courseSchedule.NumberOfSessions.Value)
                                .Select(session =>
                                {
                                    var validSiteIds = facultyEntry.Value;
                                    var batch = new CourseBatchesDBO
                                    {
                                        CourseId = courseSchedule.CourseId.Value,
                                        StartDate = courseSchedule.StartDate.Value,
                                        BatchStatus = CourseBatchStatus.PLANNED,
                                        CreatedBy = systemUserId,
                                        Location = string.Empty,
                                        CourseScheduleId = courseSchedule.Id,
                                        SiteIds = validSiteIds,
                                        BatchName = CreateBatchName(
                                            courseShortCode,
                                            courseSchedule.StartDate.Value,
                                            string.Join(
                                                "_",
                                                validSiteIds.Select(id => siteShortCodeMapping.ContainsKey(id) ? siteShortCodeMapping[id] : "NA")
                                            ),
                                            facultyUserNameMapping.ContainsKey(facultyEntry.Key)
                                                ? facultyUserNameMapping[facultyEntry.Key]
                                                : "Unknown",
                                            session
                                        ),
                                        Id = tempBatchId--
                                    };

                                    return new
                                    {
                                        FacultyUserId = facultyEntry.Key,
                                        Batch = batch
                                    };
                                })
                        )
                        .ToList();

                        // Add generated batches to list
                        allCourseBatches.AddRange(allBatches.Select(b => b.Batch));
                        // Each faculty row refers to its batch by placeholder id here, and
                        // BulkInsertBatchFaculties is given the id mapping alongside.
                        allBatchFaculties.AddRange(allBatches.Select(b => new BatchFacultiesDBO
                        {
                            UserId = b.FacultyUserId,
                            BatchId = b.Batch.Id.Value,
                            CreatedBy = systemUserId
                        }));
                        // Each batch's notification is built from the schedule's row of the batch's
                        // own trainer, at one of the batch's sites where such a row exists.
                        allBatchFacultyNotifications.AddRange(allBatches.Select(b => CreateBatchFacultyNotification(courseSchedules.Where(cs => cs.Id == courseSchedule.Id && cs.FacultyUserId == b.FacultyUserId).OrderByDescending(cs => b.Batch.SiteIds.Contains(cs.SiteId.Value)).First(), b.Batch, timeZoneByOrgId)));
                    }
                }

                // Bulk insert batches
                var batchIdsFacultyIdsMapping = courseRepo.BulkInsertBatches(allCourseBatches);
                // The mapping returned by the bulk insert is indexed by placeholder id here. A
                // notification whose placeholder is missing from it throws KeyNotFoundException.
                allBatchFacultyNotifications.ForEach(n => n.BatchId = batchIdsFacultyIdsMapping[n.BatchId.Value]);
                courseRepo.BulkInsertBatchFaculties(allBatchFaculties, batchIdsFacultyIdsMapping);

                // Extract all batch sites for bulk insert
                var allBatchSites = new List<BatchSitesDBO>();
                // One site row is written per site of each batch, with the organisation taken from
                // the first fetched row of that batch's schedule.
                foreach (var batch in allCourseBatches)
                {
                    allBatchSites.AddRange(batch.SiteIds.Select(siteId => new BatchSitesDBO
                    {
                        BatchId = batch.Id.Value,
                        SiteId = siteId,
                        OrganisationId = courseSchedules.First(cs => cs.Id == batch.CourseScheduleId).OrganisationId.Value,
                        CreatedBy = systemUserId
                    }));
                }

                // Bulk Insert all batch sites in one go
                courseRepo.BulkInsertBatchSites(allBatchSites);

                // Push all batch faculty notifications to NSQ
                PushBatchFacultyNotificationToNSQ(allBatchFacultyNotifications);

            }
            catch (Exception ex)
            {
                // Any failure at any step ends up here, and it is only logged. Updates and inserts
                // that finished before the failure have already been written by their repository
                // calls.
                _logger.Error("Could not process batch schedule execution");
                _exceptionLogger.Error(ex);
                return;
            }

            _logger.Debug("## Ended batch schedule execution ##");
        }

        /// <summary>
        /// The number is the 1-based session padded to two digits, and the date is written as
        /// dd-MM-yyyy. For example, course "C1", sites "S1_S2", trainer "Unknown" and session index
        /// 0 give "C1_S1_S2_Unknown_&lt;dd-MM-yyyy&gt;_01".
        /// </summary>
        private string CreateBatchName(string courseShortCode, DateTime createdOn, string siteShortCode, string facultyName, int sessionIndex)
        {
            var batchNumber = (sessionIndex + 1).ToString("00");
            return string.Format("{0}_{1}_{2}_{3:dd-MM-yyyy}_{4}", courseShortCode, siteShortCode, facultyName, createdOn, batchNumber);
        }

        /// <summary>
        /// The batch's start date is converted with the organisation's time zone id and then
        /// formatted with the BATCH_START_DATE_FORMAT app setting. BatchId is still the placeholder
        /// when this runs, and the caller replaces it after the bulk insert.
        /// </summary>
        private BatchFacultyNotificationDBO CreateBatchFacultyNotification(CourseScheduleDBO courseSchedule, CourseBatchesDBO courseBatch, string timeZoneByOrgId)
        {
            var localStartDate = TimeConverter.LocalTime(courseBatch.StartDate, timeZoneByOrgId);
            return new BatchFacultyNotificationDBO
            {
                CourseName = courseSchedule.CourseName,
                FacultyUserId = courseSchedule.FacultyUserId,
                FacultyUserName = courseSchedule.FacultyUserName,
                SiteName = courseSchedule.SiteName,
                StartDate = localStartDate.ToString(ConfigurationManager.AppSettings["BATCH_START_DATE_FORMAT"]),
                OrganisationName = courseSchedule.OrganisationName,
                CountryCode = courseSchedule.CountryCode,
                WhatsappNumber = courseSchedule.WhatsappNumber,
                CourseId = courseSchedule.CourseId,
                OrganisationId = courseSchedule.OrganisationId,
                BatchId = courseBatch.Id,
                BatchName = courseBatch.BatchName
            };
        }

        /// <summary>
        /// A null or empty list sends nothing. Otherwise the whole list is serialized to one JSON
        /// string in a single event and published to the topic named by the
        /// NOTIFICATIONS_TOPIC_NAME app setting.
        /// </summary>
        public void PushBatchFacultyNotificationToNSQ(List<BatchFacultyNotificationDBO> allBatchFacultyNotifications)
        {
            if (allBatchFacultyNotifications != null && allBatchFacultyNotifications.Any())
            {
                Event eventObj = new Event(IncidentReporter.API.Models.Events.NEW_BATCH_CREATION.ToString());
                eventObj.Add("AllBatchFacultyNotifications", JsonConvert.SerializeObject(allBatchFacultyNotifications));

                _logger.Info("Pushing Batch Participant Notification to NSQ ");

                _logger.Info("NotificationObject: {@Object}", eventObj);
                NsqHelper.AddToNSQ(eventObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
            }
        }
    }
}
