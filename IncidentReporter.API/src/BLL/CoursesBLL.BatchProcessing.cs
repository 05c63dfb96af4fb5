/*
 * Runs the background allocation of a TNI's nominated users into course batches: for each course
 * it spreads the users across that course's batches, bulk-writes participant and
 * contractor-company rows, and sets the TNI allocation status to Completed or, on any exception,
 * Failed. The other helpers prepare batch list filters (default org and sites, page offset,
 * local-day dates turned into UTC) and sync a batch's contractor companies with the UI's company
 * ids on create and on update. They also queue a course-completion notification to NSQ and resolve
 * on-roll and off-roll ids from the organisation's page-flags JSON.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.Nominations;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        #region private Helpers

        /// <summary>
        /// Works through repositories built from the given connection string rather than through
        /// the instance's _repo. The TNI is marked Completed only after every read and insert
        /// succeeds; any exception in the try block moves it to Failed.
        /// </summary>
        private void ProcessAllocationsInBackground(string connString, int orgId, TrainingNeedIdentificationResponseDTO tniDetails, int currentUserId)
        {
            var backgroundRepo = new CoursesRepo(connString);
            var nomRepo = new NominationsRepo(connString);

            try
            {
                int tniId = tniDetails.Id;
                string tniName = tniDetails.Name;

                // GetAwaiter().GetResult() blocks until the task finishes and rethrows the task's
                // own exception, not an AggregateException, so the catch below logs the real
                // error.
                var batches = backgroundRepo.GetBatchesByTniIdAsync(tniId).GetAwaiter().GetResult();
                var nominatedUsers = nomRepo.GetTniSchedulingUsersAsync(orgId, tniId).GetAwaiter().GetResult();

                // With no batches or no nominated users, nothing can be allocated; the throw is
                // caught below and the TNI is marked Failed.
                if (!batches.Any() || !nominatedUsers.Any())
                {
                    throw new InvalidOperationException("Missing batches or nominated users for this TNI. Cannot allocate.");
                }

                // Dictionary to map UserId -> CompanyId (Needed later for contractors)
                var userCompanyMap = nominatedUsers
                    .Where(u => u.CompanyId > 0)
                    .GroupBy(u => u.UserId)
                    .ToDictionary(g => g.Key, g => g.First().CompanyId);

                var allNewParticipants = new List<BatchParticipantsDBO>();
                var allNewContractors = new List<BatchContractorsDBO>();
                var currentTime = DateTime.UtcNow;

                // A user nominated for two courses appears in both groups and can be placed in a
                // batch of each course.
                var nominatedUsersGroupedByCourse = nominatedUsers.GroupBy(u => u.CourseId).ToList();

                foreach (var courseUserGroup in nominatedUsersGroupedByCourse)
                {
                    int courseId = courseUserGroup.Key;

                    var courseUsers = courseUserGroup
                        .GroupBy(u => u.UserId)
                        .Select(g => g.First())
                        .Select(u => new UserDepartment
                        {
                            UserId = u.UserId.ToString(),
                            UserName = u.UserName,
                            DepartmentId = u.DepartmentId.ToString()
                        }).ToList();

                    // A BatchSize of zero or less is treated as a capacity of 40, e.g. BatchSize 0
                    // gives MaxCapacity 40 and BatchSize 25 stays 25.
                    var courseBatches = batches
                        .Where(b => b.CourseId == courseId)
                        .Select(b => new BatchSchedule
                        {
                            Id = b.BatchId,
                            BatchName = b.BatchName,
                            MaxCapacity = b.BatchSize > 0 ? b.BatchSize : 40
                        }).ToList();

                    // Courses with nominated users but no batches are skipped, so those users get
                    // no participant rows.
                    if (!courseBatches.Any()) continue;

                    // The loop below reads each batch's AssignedUsers after this call, so the
                    // helper must fill them in on the BatchSchedule objects in courseBatches.
                    BatchDistributionHelper.AllocateUsersRoundRobin(courseBatches, courseUsers);

                    foreach (var batch in courseBatches)
                    {
                        // The set gives one contractor row per company per batch. For example,
                        // three assigned users from company 7 produce a single row for company 7
                        // in that batch.
                        var distinctCompaniesInThisBatch = new HashSet<int>();

                        foreach (var user in batch.AssignedUsers)
                        {
                            int userId = Convert.ToInt32(user.UserId);

                            allNewParticipants.Add(new BatchParticipantsDBO
                            {
                                BatchId = batch.Id,
                                UserId = userId,
                                ParticipantName = user.UserName,
                                CreatedBy = currentUserId
                            });

                            // Users without a positive CompanyId are missing from userCompanyMap,
                            // so they add no contractor row.
                            if (userCompanyMap.TryGetValue(userId, out int companyId))
                            {
                                distinctCompaniesInThisBatch.Add(companyId);
                            }
                        }

                        foreach (var companyId in distinctCompaniesInThisBatch)
                        {
                            allNewContractors.Add(new BatchContractorsDBO
                            {
                                BatchId = batch.Id,
                                PtwCompanyId = companyId,
                                CreatedOn = currentTime,
                                CreatedBy = currentUserId,
                                Status = RecordStatus.Active 
                            });
                        }
                    }
                }

                // Participants are inserted before contractors. A false result from the
                // participant insert throws, which skips the contractor insert and the Completed
                // update.
                if (allNewParticipants.Any())
                {
                    bool dbSuccess = backgroundRepo.InsertBatchParticipantsBulkAsync(allNewParticipants).GetAwaiter().GetResult();
                    if (!dbSuccess) throw new Exception("Database bulk insert failed for batch participants.");
                }

                if (allNewContractors.Any())
                {
                    // The result of this insert is not checked, unlike the participant insert
                    // above.
                    backgroundRepo.AddBatchContractorsBulk(allNewContractors);
                }

                backgroundRepo.UpdateTniAllocationStatusAsync(tniId, AttendeeAllocationStatus.Completed, currentUserId).GetAwaiter().GetResult();

            }
            catch (Exception ex)
            {
                LogError(ex, null, "ProcessAllocationsInBackground");
                // tniDetails.Id is used here because tniId is declared inside the try block and is
                // out of scope.
                backgroundRepo.UpdateTniAllocationStatusAsync(tniDetails.Id, AttendeeAllocationStatus.Failed, currentUserId).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The filter is passed by ref so that a null argument can be replaced with a new
        /// BatchFilters the caller then sees. The method turns PageNumber into a row offset, so it
        /// must run only once per filter object.
        /// </summary>
        private void PrepareBatchFilters(ref BatchFilters batchFilters)
        {
            // An AppSettings key that is absent yields null, and Convert.ToInt32(null) returns 0.
            int MAX_PAGE_LIMIT = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
            if (batchFilters == null)
                batchFilters = new BatchFilters();
            if (batchFilters.OrgId == null)
            {
                batchFilters.OrgId = _currentUserDetails.OwnedOrgs;
            }
            if (batchFilters.SiteId == null || !batchFilters.SiteId.Any())
            {
                var siteRepo = new IncidentsRepo(_conn);
                // Sites come from the first org only, even when several org ids are set.
                batchFilters.SiteId = siteRepo.GetUserAccessibleSites(batchFilters.OrgId.FirstOrDefault(), _currentUserDetails.CurentUserId);
            }
            batchFilters.PageLimit = (batchFilters.PageLimit > MAX_PAGE_LIMIT) ? MAX_PAGE_LIMIT : batchFilters.PageLimit;
            // The page number becomes a row offset. For example, page 3 with a limit of 20 gives
            // (3 - 1) * 20 = 40.
            batchFilters.PageNumber = (batchFilters.PageNumber - 1) * batchFilters.PageLimit;

            var orgRepo = new OrganisationRepo(_conn);
            var timezone = orgRepo.GetTimeZoneByOrgId(batchFilters.OrgId.FirstOrDefault());
            // FindSystemTimeZoneById throws if the stored id is not a time zone known to the
            // system.
            var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezone);
            // Convert dates to UTC
            if (batchFilters.FromDate.HasValue)
            {
                // The time part is dropped and the kind is set to Unspecified, so ConvertTimeToUtc
                // reads the date as midnight in the org's zone rather than as UTC or server-local
                // time.
                var fromDateLocal = DateTime.SpecifyKind(batchFilters.FromDate.Value.Date, DateTimeKind.Unspecified);
                batchFilters.FromDate = TimeZoneInfo.ConvertTimeToUtc(fromDateLocal, timezoneInfo);
            }
            if (batchFilters.ToDate.HasValue)
            {
                // The end date is pushed to its last tick so the whole local day is included. For
                // example, in a UTC+05:30 zone, ToDate on the 5th becomes 23:59:59.9999999 local,
                // which is 18:29:59.9999999 UTC on the 5th.
                var toDateLocal = DateTime.SpecifyKind(batchFilters.ToDate.Value.Date, DateTimeKind.Unspecified);
                batchFilters.ToDate = TimeZoneInfo.ConvertTimeToUtc(
                    toDateLocal.AddDays(1).AddTicks(-1),
                    timezoneInfo
                );
            }
        }

        /// <summary>
        /// Only adds companies and never removes them. It needs batch.Id to be set, since Id.Value
        /// throws when Id is null.
        /// </summary>
        private void ProcessBatchCompanies(CourseBatchesDBO batch)
        {
            if (batch.CompanyIds == null || !batch.CompanyIds.Any())
                return;

            var batchId = batch.Id.Value;
            var createdBy = _currentUserDetails.CurentUserId;
            var createdOn = DateTime.UtcNow;

            // Ids of zero or less are dropped and duplicates collapse. For example, UI ids [3, 3,
            // 0, 5] with existing company {5} lead to inserting only company 3.
            var uiIds = batch.CompanyIds
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            var existingContractors = _repo.GetBatchContractorsByBatchId(batchId) ?? new List<BatchContractorsDBO>();
            var existingCompanyIds = new HashSet<int>(
                existingContractors.Where(x => x.PtwCompanyId > 0).Select(x => x.PtwCompanyId)
            );

            // Skipping companies that already have a row keeps each company to one contractor row
            // per batch on repeated calls.
            var companiesToInsert = uiIds.Where(id => !existingCompanyIds.Contains(id)).ToList();
            if (!companiesToInsert.Any())
                return;

            var dbosToInsert = companiesToInsert.Select(cid => new BatchContractorsDBO
            {
                BatchId = batchId,
                PtwCompanyId = cid,
                CreatedOn = createdOn,
                CreatedBy = createdBy,
                Status = RecordStatus.Active
            }).ToList();

            _repo.AddBatchContractorsBulk(dbosToInsert);
        }
        /// <summary>
        /// Makes the batch's contractor rows match the UI list exactly: rows for removed companies
        /// are deleted and new companies are inserted. For example, existing {2, 4} with UI {4, 9}
        /// deletes company 2 and inserts company 9.
        /// </summary>
        private void ProcessBatchCompaniesOnUpdate(CourseBatchesDBO batch)
        {
            var batchId = batch.Id.Value;
            var createdBy = _currentUserDetails.CurentUserId;
            var createdOn = DateTime.UtcNow;

            var existingContractors =
                _repo.GetBatchContractorsByBatchId(batchId) ?? new List<BatchContractorsDBO>();

            var existingCompanyIds = existingContractors
                .Where(x => x.PtwCompanyId > 0)
                .Select(x => x.PtwCompanyId)
                .Distinct()
                .ToList();

            // A null CompanyIds list counts as empty, so it falls into the delete-all case below.
            var uiCompanyIds = (batch.CompanyIds ?? new List<int>())
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            //CASE 1: UI empty → DELETE ALL contractors
            if (!uiCompanyIds.Any())
            {
                if (existingContractors.Any())
                {
                    // Deletes every existing row by its row Id, including rows whose PtwCompanyId
                    // is zero or less, which the comparisons below ignore.
                    var deleteIds = existingContractors.Select(m => m.Id).ToList();
                    _repo.DeleteBatchContractorsByIds(deleteIds);
                }
                return;
            }

            //CASE 2: DELETE companies removed in UI
            var companiesToDelete = existingCompanyIds
                .Except(uiCompanyIds)
                .ToList();

            if (companiesToDelete.Any())
            {
                // Every row of a removed company is deleted, including duplicate rows for the same
                // company.
                var deleteIds = existingContractors
                    .Where(m => companiesToDelete.Contains(m.PtwCompanyId))
                    .Select(m => m.Id)
                    .ToList();

                if (deleteIds.Any())
                    _repo.DeleteBatchContractorsByIds(deleteIds);
            }

            //CASE 3: INSERT NEW companies only
            var companiesToInsert = uiCompanyIds
                .Except(existingCompanyIds)
                .ToList();

            // Deletes run before inserts, and only companies with no row yet are added, so
            // unchanged companies keep their original rows and CreatedOn values.
            if (companiesToInsert.Any())
            {
                var newContractors = companiesToInsert.Select(cid => new BatchContractorsDBO
                {
                    BatchId = batchId,
                    PtwCompanyId = cid,
                    CreatedOn = createdOn,
                    CreatedBy = createdBy,
                    Status = RecordStatus.Active
                }).ToList();

                _repo.AddBatchContractorsBulk(newContractors);
            }
        }

        /// <summary>
        /// Creates completion event and pushes it to NSQ
        /// </summary>
        /// <param name="participantId"></param>
        /// <param name="batchId"></param>
        /// <param name="completionDateTime"></param>
        /// <param name="qrCodeRelativePath"></param>
        private void AddCompletionNotificationEventToQueue(int participantId, int batchId, DateTime completionDateTime, string qrCodeRelativePath = null)
        {
            // OrganisationId, SiteNames and OrganisationName in the event all come from this
            // lookup.
            var batchDetails = _repo.GetBatchDetailsByIdForNotification(batchId);

            var notificationObject = new Event(Events.NOTIFICATION_FOR_COURSE_COMPLETION.ToString());

            // The date uses the format string from configuration and the server's current culture;
            // it is sent to the queue as text, not as a DateTime.
            string formattedDate = completionDateTime.ToString(ConfigurationManager.AppSettings["BATCH_START_DATE_FORMAT"]);

            notificationObject.Add("ParticipantId", participantId);
            notificationObject.Add("OrganisationId", batchDetails.OrganisationId);
            notificationObject.Add("SiteName", batchDetails.SiteNames);
            notificationObject.Add("OrganisationName", batchDetails.OrganisationName);
            notificationObject.Add("CompletionDateTime", formattedDate);

            // QrCodeRelativePath is added only when it is non-blank, so the event may lack that
            // key.
            if (!string.IsNullOrWhiteSpace(qrCodeRelativePath))
            {
                notificationObject.Add("QrCodeRelativePath", qrCodeRelativePath);
            }

            LogInfo("Pushing Course Completion Notification to NSQ.");
            LogInfo("NotificationObject: {@Object}", notificationObject);
            // Events go to the topic named in configuration.
            var topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"];
            NsqHelper.AddToNSQ(notificationObject, topicName);
        }

        /// <summary>
        /// Returns an empty list when the filter or its roll values are missing, when the org has
        /// no page flags, when no entry matches the training report module, or when filtering by
        /// roll is disabled. Otherwise it returns the configured on-roll and/or off-roll ids.
        /// </summary>
        private async Task<List<int>> FilterOnOfRoll(ParticipantTrainingFilter filter, int orgId)
        {
            if (filter == null || filter.Roll == null || !filter.Roll.Any())
            {
                return new List<int>();
            }
            // The module id is looked up by the module's display name and then matched against
            // each page-flag entry's mimetoModuleId.
            int trainingReportModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Training report");
            var orgPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(orgPreferences?.PageFlags))
            {
                return new List<int>();
            }

            // PageFlags holds a JSON array of objects, one per module, each read as a
            // string-to-object dictionary.
            var mimetoConfigurations = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);

            // Only the first matching entry is used. Convert.ToInt32 accepts the numeric value
            // Newtonsoft produces for the JSON number.
            var trainingReportModule = mimetoConfigurations
            .FirstOrDefault(p => p.ContainsKey("mimetoModuleId") &&
                Convert.ToInt32(p["mimetoModuleId"]) == trainingReportModuleId);

            if (trainingReportModule == null)
            {
                return new List<int>();
            }

            if (!IsFilterByRollEnabled(trainingReportModule))
            {
                return new List<int>();
            }

            return GetOfRollIds(trainingReportModule, filter.Roll);

        }
        /// <summary>
        /// The ids come from the module's RollConfiguration value, and the rollFilter values choose
        /// which list or lists are returned.
        /// </summary>
        private static List<int> GetOfRollIds(Dictionary<string, object> trainingReportModule, List<OnOffRoll> rollFilter)
        {


            if (!trainingReportModule.ContainsKey("RollConfiguration") || trainingReportModule["RollConfiguration"] == null)
            {
                return new List<int>();
            }
            // The RollConfiguration value is nested JSON left as an object by the first
            // deserialize; ToString gives its JSON text, which is deserialized again into
            // RollConfigurationDto.
            var rollConfiguration = JsonConvert.DeserializeObject<RollConfigurationDto>(trainingReportModule["RollConfiguration"].ToString());
            var onRollIds = rollConfiguration.OnRoll ?? new List<int>();
            var offRollIds = rollConfiguration.OffRoll ?? new List<int>();
            var hasOnFilter = rollFilter.Contains(OnOffRoll.OnRoll);
            var hasOffFilter = rollFilter.Contains(OnOffRoll.OffRoll);


            // With both filters set, the two lists are merged without duplicates. For example,
            // OnRoll [1, 2] and OffRoll [2, 3] give [1, 2, 3].
            if (hasOnFilter && hasOffFilter)
            {
                return onRollIds.Union(offRollIds).Distinct().ToList();
            }
            if (hasOnFilter)
            {
                // Returns the deserialized list as it is, not a copy.
                return onRollIds;
            }
            if (hasOffFilter)
            {
                return offRollIds;
            }
            return new List<int>();
        }
        /// <summary>
        /// Enabled only when the flag exists, is not null, and its text parses as a boolean true.
        /// </summary>
        private static bool IsFilterByRollEnabled(Dictionary<string, object> trainingReportModule)
        {
            if (!trainingReportModule.ContainsKey("EnableFilterByRoll") ||
                trainingReportModule["EnableFilterByRoll"] == null)
            {
                return false;
            }

            // A JSON true comes back as a bool whose ToString is "True", which bool.TryParse
            // accepts without regard to case. Values that do not parse, such as "yes" or 1, count
            // as disabled.
            return bool.TryParse(
                trainingReportModule["EnableFilterByRoll"].ToString(),
                out bool enabled) && enabled;
        }
        #endregion

    }
}
