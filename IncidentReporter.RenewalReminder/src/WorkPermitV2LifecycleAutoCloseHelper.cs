/*
 * Closes Work Permit V2 records according to per-organisation lifecycle configs for the module,
 * and records a lifecycle row for each permit it closes. The execution method loads the module's
 * auto-close configs and builds shared repos and a business-logic object that acts as the system
 * user. For each config it resolves the configured from and to state ids against the
 * organisation's workflow states, then queries permits with one run-wide UTC time. It passes those
 * permits with the config to ProcessPermitsAsync, which closes them one by one and then upserts
 * lifecycle rows whose deadlines come from the config's renewal window.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class WorkPermitV2LifecycleAutoCloseHelper : PelrivoHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");
        private const string AutoCloseComment = "Work permit is moved to closed by system.";

        public void WorkPermitV2LifecycleAutoCloseExecution()
        {
            string connectionString = AppConfig.Get("CONNECTION_STRING");
            try
            {
                LogInfo("## Started Work Permit V2 lifecycle auto close cron execution ##", null, nameof(WorkPermitV2LifecycleAutoCloseExecution));

                WorkPermitV2Repo workPermitV2Repo = new WorkPermitV2Repo(connectionString);
                ModuleLifecycleConfigRepo lifecycleConfigRepo = new ModuleLifecycleConfigRepo(connectionString);
                var workflowHandler = new EntityStateWorkflowHandler();
                var taltetorRepo = new TaltetorRepo(connectionString);
                // The module id is looked up by name once and used both to select configs and to
                // fetch each organisation's state types.
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit V2");

                // The configs drive the loop directly, so an organisation with several configs is
                // processed once per config, each time with that config's state pair and trigger.
                List<OrgModuleLifecycleConfigDbo> configs = lifecycleConfigRepo.GetAutoCloseConfigsByModuleAsync(moduleId).GetAwaiter().GetResult();
                if (configs == null || !configs.Any())
                {
                    LogInfo("## No lifecycle configs found with Work Permit V2 auto close enabled. ##", null, nameof(WorkPermitV2LifecycleAutoCloseExecution));
                    // This return is inside the try, so the end log is skipped when there are no
                    // configs.
                    return;
                }

                var usersRepo = new UsersRepo(connectionString);
                // The id of the user with this uid becomes the current user for the closes and the
                // CreatedBy and ModifiedBy of every lifecycle row.
                var systemUserId = usersRepo.GetUserIdByUserUid("SYSTEM_USER_001");
                var systemRequestParams = new RequestParams
                {
                    CurentUserId = systemUserId
                };
                WorkPermitV2Bll workPermitV2Bll = new WorkPermitV2Bll(connectionString, systemRequestParams);

                // The time is taken once, so all configs query with the same moment.
                DateTime currentUtcDateTime = DateTime.UtcNow;
                int finalAffectedRows = 0;

                foreach (OrgModuleLifecycleConfigDbo config in configs)
                {
                    int orgId = config.OrganisationId;
                    // The call blocks, and an exception here reaches the outer catch and stops
                    // every remaining config.
                    var stateTypes = workflowHandler.GetStateTypesAsync(orgId, moduleId).GetAwaiter().GetResult();
                    if (stateTypes == null || !stateTypes.Any())
                    {
                        LogInfo($"## No workflow state types found for Organisation ID: {orgId}. Skipping. ##", null, nameof(WorkPermitV2LifecycleAutoCloseExecution));
                        continue;
                    }

                    // States are matched by the configured ids rather than by name. A config whose
                    // ids are not in the organisation's current state list is skipped.
                    var closedState = stateTypes.FirstOrDefault(state => state.Id == config.AutoCloseToStateTypeId);
                    var fromState = stateTypes.FirstOrDefault(state => state.Id == config.AutoCloseFromStateTypeId);
                    if (closedState == null || fromState == null)
                    {
                        LogInfo($"## Configured lifecycle state types not found for Organisation ID: {orgId}. Skipping. ##", null, nameof(WorkPermitV2LifecycleAutoCloseExecution));
                        continue;
                    }

                    List<WorkPermitV2Dbo> listOfWorkPermit = workPermitV2Repo.GetWorkPermitsV2ExceedingEndTimeNotClosed(currentUtcDateTime, orgId, closedState.Id, fromState.Id);
                    if (listOfWorkPermit != null && listOfWorkPermit.Any())
                    {
                        LogInfo($"## Lifecycle auto closing Work Permit V2 Ids for Organisation ID {orgId}: {JsonConvert.SerializeObject(listOfWorkPermit.Select(p => p.Id))} ##", null, nameof(WorkPermitV2LifecycleAutoCloseExecution));
                        // The config is passed so each lifecycle row gets that config's trigger
                        // and renewal window.
                        finalAffectedRows += ProcessPermitsAsync(connectionString, workPermitV2Bll, listOfWorkPermit, config, moduleId, systemUserId, closedState.Id, closedState.Name).GetAwaiter().GetResult();
                    }
                }

                // Zero is also the result when permits were found but no close returned true.
                if (finalAffectedRows == 0)
                {
                    LogInfo("## No Work Permit V2 records found for lifecycle auto close execution ##", null, nameof(WorkPermitV2LifecycleAutoCloseExecution));
                }
                else
                {
                    LogInfo($"## Number of rows affected for Work Permit V2 lifecycle auto close execution: {finalAffectedRows} ##", null, nameof(WorkPermitV2LifecycleAutoCloseExecution));
                }
            }
            catch (Exception ex)
            {
                // Returning from the catch skips the end log, so a failed run has error entries
                // but no "Ended" line.
                _logger.Error("Could not process Work Permit V2 lifecycle auto close execution");
                LogError(ex, null, nameof(WorkPermitV2LifecycleAutoCloseExecution));
                return;
            }
            LogInfo("## Ended Work Permit V2 lifecycle auto close execution ##", null, nameof(WorkPermitV2LifecycleAutoCloseExecution));
        }

        private async Task<int> ProcessPermitsAsync(string connectionString, WorkPermitV2Bll workPermitV2Bll, List<WorkPermitV2Dbo> permits, OrgModuleLifecycleConfigDbo config, int moduleId, int systemUserId, int closedStateTypeId, string closedStateName)
        {
            if (permits == null || !permits.Any())
            {
                return 0;
            }

            int affectedRows = 0;
            // Rows are held until every permit has been tried. If a later close throws, the
            // rows collected so far are still written before the exception is passed on.
            var closedLifecycles = new List<ModuleEntityLifecycleDbo>();
            try
            {
                foreach (WorkPermitV2Dbo workPermit in permits)
                {
                    // The config's trigger is passed through to the close call, where the other
                    // auto-close helper passes null.
                    var autoClosed = await workPermitV2Bll.AutoCloseWorkPermitV2Async(
                        workPermit.OrganisationId,
                        workPermit,
                        closedStateTypeId,
                        closedStateName,
                        AutoCloseComment,
                        config.AutoCloseTrigger).ConfigureAwait(false);
                    if (autoClosed)
                    {
                        // The timestamp is taken per permit after its close succeeds, not from the
                        // run-wide time. Example: RenewalWindowDays 7 gives a RenewalDeadline
                        // exactly seven days after ClosedOn, and 0 makes the two equal.
                        var closedOn = DateTime.UtcNow;
                        // Each row treats the closed permit as its own root, with no parent, zero
                        // renewals and no renewed successor.
                        closedLifecycles.Add(new ModuleEntityLifecycleDbo
                        {
                            OrganisationId = workPermit.OrganisationId,
                            ModuleId = moduleId,
                            EntityId = workPermit.Id,
                            ParentEntityId = null,
                            RootEntityId = workPermit.Id,
                            RenewalCount = 0,
                            IsRenewed = false,
                            RenewedEntityId = null,
                            ClosedOn = closedOn,
                            RenewalDeadline = closedOn.AddDays(config.RenewalWindowDays),
                            CreatedOn = closedOn,
                            ModifiedOn = closedOn,
                            CreatedBy = systemUserId,
                            ModifiedBy = systemUserId,
                            Status = RecordStatus.Active
                        });
                        affectedRows++;
                    }
                }
            }
            finally
            {
                // This runs whether the loop finished or threw, and also when nothing closed, in
                // which case an empty list is passed. If the upsert throws, its exception replaces
                // one thrown by the loop.
                var moduleEntityLifecycleRepo = new ModuleEntityLifecycleRepo(connectionString);
                await moduleEntityLifecycleRepo.UpsertClosedLifecyclesAsync(closedLifecycles, null).ConfigureAwait(false);
            }

            // This is reached only when both the loop and the upsert complete, so the count equals
            // the number of rows upserted.
            return affectedRows;
        }
    }
}
