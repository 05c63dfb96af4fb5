/*
 * Closes Work Permit V2 records on a schedule for each organisation that has the Work Permit V2
 * module visible and auto close switched on in its preferences. The execution method first builds
 * the repos, a workflow handler and a business-logic object that acts as the system user. Then,
 * for each organisation, it finds the states named Closed and Start Work, queries permits with
 * those ids and one run-wide UTC time, and hands them to ProcessPermitsAsync. Every async call is
 * blocked on, so the run is sequential, and any exception ends the whole run.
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
    public class WorkPermitV2AutoCloseHelper : PelrivoHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");
        /// <summary>
        /// The same comment text is attached to every permit this run closes.
        /// </summary>
        private const string AutoCloseComment = "Work permit is moved to closed by system.";

        public void WorkPermitV2AutoCloseExecution()
        {
            // This is read outside the try, so an exception here escapes the catch below.
            string connectionString = AppConfig.Get("CONNECTION_STRING");
            try
            {
                LogInfo("## Started Work Permit V2 auto close cron execution ##", null, nameof(WorkPermitV2AutoCloseExecution));

                WorkPermitV2Repo workPermitV2Repo = new WorkPermitV2Repo(connectionString);
                var workflowHandler = new EntityStateWorkflowHandler();

                    // Organisations are filtered before the module and user lookups. If the list
                    // is empty, the return inside the try skips the end log.
                    List<int> orgIds = GetWorkPermitV2EnabledOrgIds(connectionString);
                if (orgIds == null || !orgIds.Any())
                {
                        LogInfo("## No organisations found with Work Permit V2 auto close enabled. ##", null, nameof(WorkPermitV2AutoCloseExecution));
                    return;
                }

                var taltetorRepo = new TaltetorRepo(connectionString);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit V2");
                var usersRepo = new UsersRepo(connectionString);
                // The id of the user with this uid goes into RequestParams, so the business-logic
                // object closes permits as that user.
                var systemUserId = usersRepo.GetUserIdByUserUid("SYSTEM_USER_001");
                var systemRequestParams = new RequestParams
                {
                    CurentUserId = systemUserId
                };
                WorkPermitV2Bll workPermitV2Bll = new WorkPermitV2Bll(connectionString, systemRequestParams);

                // The time is taken once, so every organisation's query uses the same moment even
                // if the run is long.
                DateTime currentUtcDateTime = DateTime.UtcNow;
                int finalAffectedRows = 0;

                foreach (int orgId in orgIds)
                {
                    // Blocking keeps organisations one at a time. An exception here falls to the
                    // outer catch and stops every remaining organisation.
                    var stateTypes = workflowHandler.GetStateTypesAsync(orgId, moduleId).GetAwaiter().GetResult();
                    if (stateTypes == null || !stateTypes.Any())
                    {
                        LogInfo($"## No workflow state types found for Organisation ID: {orgId}. Skipping. ##", null, nameof(WorkPermitV2AutoCloseExecution));
                        continue;
                    }

                    // Names are compared ignoring case, so "CLOSED" also matches; if several
                    // states share a name, the first one wins.
                    var closedState = stateTypes.FirstOrDefault(state => string.Equals(state.Name, "Closed", StringComparison.OrdinalIgnoreCase));
                    var startWorkState = stateTypes.FirstOrDefault(state => string.Equals(state.Name, "Start Work", StringComparison.OrdinalIgnoreCase));
                    if (closedState == null || startWorkState == null)
                    {
                        LogInfo($"## One or more required state types not found for Organisation ID: {orgId}. Skipping. ##", null, nameof(WorkPermitV2AutoCloseExecution));
                        continue;
                    }

                    List<WorkPermitV2Dbo> listOfWorkPermit = workPermitV2Repo.GetWorkPermitsV2ExceedingEndTimeNotClosed(currentUtcDateTime, orgId, closedState.Id, startWorkState.Id);
                if (listOfWorkPermit != null && listOfWorkPermit.Any())
                {
                        LogInfo($"## Updating Work Permit V2 Ids to closed for Organisation ID {orgId}: {JsonConvert.SerializeObject(listOfWorkPermit.Select(p => p.Id))} ##", null, nameof(WorkPermitV2AutoCloseExecution));
                        // Only closes that returned true are counted, so the total can be smaller
                        // than the number of ids logged above.
                        finalAffectedRows += ProcessPermitsAsync(workPermitV2Bll, listOfWorkPermit, closedState.Id, closedState.Name).GetAwaiter().GetResult();
                    }
                }

                if (finalAffectedRows == 0)
                {
                    LogInfo("## No Work Permit V2 records found for auto close execution ##", null, nameof(WorkPermitV2AutoCloseExecution));
                }
                else
                {
                    LogInfo($"## Number of rows affected for Work Permit V2 auto close execution: {finalAffectedRows} ##", null, nameof(WorkPermitV2AutoCloseExecution));
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process Work Permit V2 auto close execution");
                LogError(ex, null, nameof(WorkPermitV2AutoCloseExecution));
                // Returning here skips the end log, so a failed run leaves error entries but no
                // "Ended" line.
                return;
            }
            LogInfo("## Ended Work Permit V2 auto close execution ##", null, nameof(WorkPermitV2AutoCloseExecution));
        }

        /// <summary>
        /// Keeps preference rows with auto close on whose organisation has the module visible.
        /// Example: the module is visible for orgs 1, 2 and 3, and preference rows are 1 (on), 2
        /// (off) and 4 (on); the result is [1]. An organisation with several enabled rows appears
        /// once per row.
        /// </summary>
        public static List<int> GetWorkPermitV2EnabledOrgIds(string connectionString)
        {
            PtwRepo ptwRepo = new PtwRepo(connectionString);
            OrganisationRepo organisationRepo = new OrganisationRepo(connectionString);

            List<int> workPermitV2OrgIds = organisationRepo.GetOrganisationIdsWithVisibleModule("Work Permit V2");
            var allOrgPreferences = ptwRepo.GetAllOrganisationPreferences();

            return allOrgPreferences
                .Where(org => org.EnableAutoClose && workPermitV2OrgIds.Contains(org.OrganisationId))
                .Select(org => org.OrganisationId)
                .ToList();
        }

        /// <summary>
        /// Awaits each close before starting the next and counts those that returned true. It
        /// passes null as the last argument, where the lifecycle helper passes its trigger. An
        /// exception stops the loop and the count so far is lost.
        /// </summary>
        private async Task<int> ProcessPermitsAsync(WorkPermitV2Bll workPermitV2Bll, List<WorkPermitV2Dbo> permits, int closedStateTypeId, string closedStateName)
        {
            if (permits == null || !permits.Any())
            {
                return 0;
            }

            int affectedRows = 0;
            foreach (WorkPermitV2Dbo workPermit in permits)
            {
                var autoClosed = await workPermitV2Bll.AutoCloseWorkPermitV2Async(workPermit.OrganisationId, workPermit, closedStateTypeId, closedStateName, AutoCloseComment, null).ConfigureAwait(false);
                if (autoClosed)
                {
                    affectedRows++;
                }
            }

            return affectedRows;
        }


    }
}
