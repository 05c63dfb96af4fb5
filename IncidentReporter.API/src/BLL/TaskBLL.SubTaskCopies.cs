/*
 * Copies a parent task's related rows onto each of a set of sub-tasks: reminders with their
 * per-user pending statuses, asset links, attachment records, checklist responses with their
 * answers, and entity-module links. Each copy method reads the parent's rows and builds one new
 * row per parent row per sub-task. It stamps the creator and modifier fields with the current user
 * and the current UTC time, and writes the batch through bulk inserts on the caller's MySQL
 * transaction. When the parent has no rows, the method returns without writing. A private helper
 * reads role ids from the organisation's page-flag preferences JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    public partial class TaskBLL : BaseBLL
    {

        #region Copy data helpers for Sub-Tasks

        /// <summary>
        /// Fans each parent reminder out to every sub-task, then inserts all reminders in one batch
        /// and their status rows in a second batch, because the status rows need the reminder ids
        /// that the first insert returns.
        /// </summary>
        public async Task CopyRemindersToSubTasksAsync(int parentTaskId, List<int> subTaskIds, MySqlTransaction transaction)
        {
            var parentReminders = await _repo.GetRemindersByTaskIdAsync(parentTaskId, transaction);
            if (!parentReminders.Any()) return;

            var allRemindersToInsert = new List<TaskReminderDBO>();
            var statusesToInsert = new List<TaskReminderStatusDBO>();

            foreach (var subTaskId in subTaskIds)
            {
                foreach (var pr in parentReminders)
                {
                    // The copy keeps the parent's offsets, channels, ReminderTime, ParentUid and
                    // Status, but takes the sub-task id and fresh audit fields; UserId is a
                    // one-element list built from the parent's UserIdInt.
                    var reminder = new TaskReminderDBO
                    {
                        OrganisationId = pr.OrganisationId,
                        TaskId = subTaskId,
                        UserId = new List<int> { pr.UserIdInt },
                        Days = pr.Days,
                        Hours = pr.Hours,
                        Minutes = pr.Minutes,
                        Notification = pr.Notification,
                        Email = pr.Email,
                        Whatsapp = pr.Whatsapp,
                        ReminderTime = pr.ReminderTime,
                        ParentUid = pr.ParentUid,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        Status = pr.Status
                    };
                    allRemindersToInsert.Add(reminder);

                    // Compute reminder fire time
                    DateTime localDateTime = DateTime.UtcNow;
                    // ReminderTime 0 places the fire time before now by the offset, and 1 places
                    // it after; any other value leaves it at now. Example: Days 1, Hours 2,
                    // Minutes 30 with ReminderTime 0 gives now minus 1 day, 2 hours and 30
                    // minutes.
                    if (pr.ReminderTime == 0)
                    {
                        localDateTime = localDateTime.AddDays(-pr.Days).AddHours(-pr.Hours).AddMinutes(-pr.Minutes);
                    }
                    else if (pr.ReminderTime == 1)
                    {
                        localDateTime = localDateTime.AddDays(pr.Days).AddHours(pr.Hours).AddMinutes(pr.Minutes);
                    }

                    // A repository is built on the shared connection and the zone is looked up for
                    // every parent reminder on every sub-task; FindSystemTimeZoneById throws if
                    // the stored id is not a zone known to the host.
                    var orgRepo = new OrganisationRepo(_conn);
                    var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(orgRepo.GetTimeZoneByOrgId(pr.OrganisationId));
                    // localDateTime is built from DateTime.UtcNow, so its Kind is Utc.
                    // ConvertTimeToUtc throws an ArgumentException when a Utc-kind value is paired
                    // with a zone other than UTC, so the UTC zone is used for a Utc-kind value.
                    var utcReminderDateTime = TimeZoneInfo.ConvertTimeToUtc(localDateTime, localDateTime.Kind == DateTimeKind.Utc ? TimeZoneInfo.Utc : orgTimeZone);

                    foreach (var userId in reminder.UserId)
                    {
                        // Each sub-task gets one status row per reminder user; its TaskReminderId
                        // is set below to the id of the reminder inserted alongside it.
                        statusesToInsert.Add(new TaskReminderStatusDBO
                        {
                            OrganisationId = pr.OrganisationId,
                            TaskId = subTaskId,
                            UserId = userId,
                            ReminderStatus = (int)ReminderStatus.Pending,
                            TaskReminderDate = utcReminderDateTime,
                            TriggeredOn = DateTime.UtcNow,
                            CreatedOn = DateTime.UtcNow
                        });
                    }
                }
            }

            var reminderIds = await _repo.BulkInsertRemindersAsync(allRemindersToInsert, transaction);
            // Pairs by position: each reminder has exactly one user, so status i belongs to
            // reminder i. This needs the returned ids to come back in the same order as the list
            // passed in.
            for (int i = 0; i < statusesToInsert.Count; i++) statusesToInsert[i].TaskReminderId = reminderIds[i];

            // Statuses exist only when reminders were built, so with an empty sub-task list this
            // check skips the status insert.
            if (statusesToInsert.Any())
            {
                await _repo.BulkInsertReminderStatusAsync(statusesToInsert, transaction);
            }
        }

        /// <summary>
        /// Copies every parent asset link to each sub-task, keeping the asset id and status; two
        /// sub-tasks and three assets give six rows in one insert.
        /// </summary>
        public async Task CopyAssetsToSubTasksAsync(int parentTaskId, List<int> subTaskIds, MySqlTransaction transaction)
        {
            var parentAssets = await _repo.GetAssetsByTaskIdAsync(parentTaskId, transaction);
            if (!parentAssets.Any()) return;

            var allAssetsToInsert = new List<TaskAssetDBO>();

            foreach (var subTaskId in subTaskIds)
            {
                allAssetsToInsert.AddRange(parentAssets.Select(asset => new TaskAssetDBO
                {
                    TaskId = subTaskId,
                    AssetId = asset.AssetId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = asset.Status
                }));
            }

            await _repo.BulkInsertTaskAssetsAsync(allAssetsToInsert, transaction);
        }

        /// <summary>
        /// Copies attachment records, not files: each copy points at the parent's Path and FileName
        /// and keeps its EntityType, with EntityId set to the sub-task.
        /// </summary>
        public async Task CopyAttachmentsToSubTasksAsync(int parentTaskId, List<int> subTaskIds, MySqlTransaction transaction)
        {
            var parentAttachments = await _repo.GetTaskAttachmentsByTaskId(parentTaskId);
            if (!parentAttachments.Any()) return;

            var allAttachmentsToInsert = new List<TaskAttachmentDBO>();

            foreach (var subTaskId in subTaskIds)
            {
                allAttachmentsToInsert.AddRange(parentAttachments.Select(att => new TaskAttachmentDBO
                {
                    AttachmentTypeName = att.AttachmentTypeName,
                    Path = att.Path,
                    EntityType = att.EntityType,
                    EntityId = subTaskId,
                    Created = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    FileName = att.FileName
                }));
            }

            await _repo.BulkInsertTaskAttachmentsAsync(allAttachmentsToInsert, transaction);
        }

        /// <summary>
        /// Copies checklist data in two passes. It first inserts a response with no answer for each
        /// parent response row on each sub-task. It then reloads the sub-tasks' responses to learn
        /// their new ids and attaches the parent's answers to them.
        /// </summary>
        public async Task CopyTaskChecklistData(int parentTaskId, List<int> subTaskIds, MySqlTransaction transaction)
        {
            var parentResponses = _repo.GetCheckListResponsesRawByTaskId(parentTaskId);
            if (parentResponses == null || !parentResponses.Any()) return;

            var allResponsesToInsert = new List<TaskChecklistResponseDBO>();

            foreach (var subTaskId in subTaskIds)
            {
                allResponsesToInsert.AddRange(parentResponses.Select(resp => new TaskChecklistResponseDBO
                {
                    TaskId = subTaskId,
                    ChecklistId = resp.CheckListId,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId
                }));
            }

            if (allResponsesToInsert.Any())
            {
                await _repo.BulkInsertChecklistResponsesAsync(allResponsesToInsert, transaction);
            }

            // Copy answers
            var childResponses = await _repo.GetChecklistResponsesByTaskIds(subTaskIds);
            var answersToInsert = new List<TaskChecklistResponseAnswerDBO>();

            foreach (var subTaskId in subTaskIds)
            {
                // Child responses are matched to parent rows by ChecklistId. FirstOrDefault picks
                // the first child row, so several parent rows for one checklist all attach their
                // answers to that same child response.
                var childRespsForTask = childResponses.Where(r => r.TaskId == subTaskId).ToList();

                foreach (var parentResp in parentResponses)
                {
                    var matchingChildResp = childRespsForTask.FirstOrDefault(r => r.ChecklistId == parentResp.CheckListId);
                    if (matchingChildResp != null)
                    {
                        // A parent row with neither an option nor free text produces no answer
                        // row, so the sub-task keeps only the response with no answer.
                        if (parentResp.OptionId.HasValue || !string.IsNullOrEmpty(parentResp.FreeTextAnswer))
                        {
                            answersToInsert.Add(new TaskChecklistResponseAnswerDBO
                            {
                                ResponseId = matchingChildResp.Id,
                                TextValue = parentResp.FreeTextAnswer,
                                OptionId = parentResp.OptionId,
                                CreatedOn = DateTime.UtcNow,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                ModifiedOn = DateTime.UtcNow,
                                ModifiedBy = _currentUserDetails.CurentUserId
                            });
                        }
                    }
                }
            }

            if (answersToInsert.Any())
            {
                await _repo.BulkInsertChecklistResponseAnswersAsync(answersToInsert, transaction);
            }
        }

        /// <summary>
        /// Moves the parent's entity-module links to the sub-tasks. Every link is copied to each
        /// sub-task with the same module, entity, category, section, assigner and status, and then
        /// the parent's links are soft-deleted.
        /// </summary>
        public async Task CopyTaskAssociateModules(int parentTaskId, List<int> subTaskIds, MySqlTransaction transaction)
        {
            var parentEntityTasks = await _repo.GetEntityTasksByTaskId(parentTaskId);

            if (parentEntityTasks != null && parentEntityTasks.Any())
            {
                var allEntityTasksToInsert = new List<EntityTaskDBO>();

                foreach (var subTaskId in subTaskIds)
                {
                    allEntityTasksToInsert.AddRange(parentEntityTasks.Select(e => new EntityTaskDBO
                    {
                        TaskId = subTaskId,
                        MimetoModuleId = e.MimetoModuleId,
                        EntityId = e.EntityId,
                        EntityUid = e.EntityUid,
                        AssignedBy = e.AssignedBy,
                        EntityCategoryId = e.EntityCategoryId,
                        EntitySectionId = e.EntitySectionId,
                        Status = e.Status
                    }));
                }

                await _repo.BulkInsertEntityTasksAsync(allEntityTasksToInsert, transaction);
                // The soft delete comes after the insert, so if the insert throws, the parent's
                // links are not deleted.
                await _repo.SoftDeleteEntityTasksByTaskId(parentTaskId, transaction);
            }
        }

        /// <summary>
        /// Reads the role ids from the first PageFlags entry that has the
        /// AutoAssignAuditTaskMimetoRoleId key. A missing preference, blank flags, an empty list or a
        /// null value gives an empty list.
        /// </summary>
        private async Task<List<int>> GetAutoAssignAuditTaskRoleIdsAsync(int organisationId)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var preferences = await orgRepo.GetOrganisationPreferences(organisationId);
            if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags)) return new List<int>();

            var flagList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            if (flagList == null || flagList.Count == 0) return new List<int>();

            // Only the first dictionary holding the key is used; later entries with the same key
            // are ignored.
            var flagItem = flagList.FirstOrDefault(x => x.ContainsKey("AutoAssignAuditTaskMimetoRoleId"));
            if (flagItem == null || flagItem["AutoAssignAuditTaskMimetoRoleId"] == null) return new List<int>();

            // The value is deserialised as a plain object, so it is turned back into text and
            // parsed as a JSON array, and each element is cast to int. Example: PageFlags
            // [{"AutoAssignAuditTaskMimetoRoleId":[3,7]}] gives 3 and 7. A value whose text is not
            // a JSON array makes Parse throw.
            return Newtonsoft.Json.Linq.JArray.Parse(flagItem["AutoAssignAuditTaskMimetoRoleId"].ToString()).Select(id => (int)id).ToList();
        }

        #endregion
    }
}
