/*
 * Runs the employee KPI batch. For each organisation with the employee KPI feature on, it loads
 * that organisation's KPI lookup rows and maps them to DTOs through MapToUserKPIConfigDTO. It then
 * runs the stored procedure named for each KPI description, and after that runs the rating
 * procedure once for the organisation. The constructor builds one MySqlConnection, which the
 * repository and the module lookup repo share. Any exception stops the run for every remaining
 * organisation and is only logged.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using MySql.Data.MySqlClient;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class EmployeeKpiHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Created in the constructor over _conn, so every query and procedure call in this class
        /// goes through that one connection.
        /// </summary>
        private readonly EmployeeKpiRepo employeeKpiRepo;
        private static readonly string _connectionString = AppConfig.Get("CONNECTION_STRING");
        private MySqlConnection _conn;
        private RequestParams _currentUserDetails;


        public EmployeeKpiHelper()
        {
            // One connection per helper instance, reused for every organisation in a run.
            _conn = new MySqlConnection(_connectionString);
            employeeKpiRepo = new EmployeeKpiRepo(_conn);


        }

        public async Task EmployeeKpiCalculation()
        {
            try
            {
                _logger.Debug("## Started Employee KPI Calculation Execution ##");
                LogInfo("## Fetching all the orgs with Employee KPI feature enabled ##", null);

                var orgIds = employeeKpiRepo.GetorgsWithEmployeeKPIEnable();

                TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);

                var ticketsModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");
                var tasksModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tasks");
                var trainingModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Training");

                // Organisations are processed one after another on the shared connection, and the
                // try surrounds the whole loop, so an exception in one leaves the rest
                // unprocessed.
                foreach (var orgId in orgIds)
                {
                    LogInfo($"## Fetching Employee KPIs for org: ##{orgId}", null);

                    var userKpis = employeeKpiRepo.GetUserKPIMasterLookUpByOrgId(orgId);

                    LogInfo("## Mapping KPIs with proper configs ##", null);

                    var mappedConfig = MapToUserKPIConfigDTO(userKpis);

                    // A null config means the org has no KPI rows, so neither the per-KPI
                    // procedures nor the rating procedure runs for it.
                    if (mappedConfig != null && mappedConfig.KPIs != null)
                    {
                        // Keys must equal the stored description exactly, because the default
                        // string comparer is case-sensitive. Two descriptions map to
                        // sp_employeekpi_tasks, and each of those calls passes its own kpi.
                        var descriptionAndSpMap = new Dictionary<string, string>
                        {
                            { "Safety Alert Raised", "sp_employeekpi_incidents" },
                            { "Action Tracker Closure assigned to Him/Her", "sp_employeekpi_tasks" },
                            { "Reportable Accident in His/Her Department", "sp_employeekpi_incidents_category123" },
                            { "Safety Walkthrough Conducted", "sp_employeekpi_tasks" },
                            { "Fire Accident in His/Her Department", "sp_employeekpi_incidents_fire_accident" },
                            { "Action Closure - Pertaining to their Department", "sp_employeekpi_tasks_hod_department" },
                        };



                        foreach (var kpi in mappedConfig.KPIs)
                        {
                            LogInfo($"## Executing SP for KPI config Id: ##{kpi.KpiMasterConfigId}", null);

                            string message;
                            // A KPI whose description is not a key is logged and skipped, and the
                            // loop moves on. A null description would make TryGetValue throw and
                            // end the run through the catch.
                            if (descriptionAndSpMap.TryGetValue(kpi.KpiLookUpDescription, out message))
                            {
                                employeeKpiRepo.ExecuteKpiStoredProcedure(kpi, orgId, message /* stored procedure name */);
                            }
                            else
                            {
                                LogInfo($"No stored procedure mapping found for Description: {kpi.KpiLookUpDescription}, skipping execution.", null);
                            }
                        }
                        // Calculate KPI rating

                        LogInfo("## Executing SP for KPI rating calculation: ##", null);

                        // Runs once per org after the loop over its KPIs, including when some KPIs
                        // were skipped.
                        employeeKpiRepo.ExecuteKpiRatingStoredProcedure(orgId, "sp_employeekpi_rating");

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process Employee KPI Calculation Execution");
                LogError(ex, null);
            }

            // Logged on both success and failure, since the catch does not rethrow.
            _logger.Debug("## Ended Employee KPI Calculation Execution ##");
        }


        /// <summary>
        /// Returns null for a null or empty list, which the caller treats as nothing to run.
        /// Otherwise it returns one EmployeeKpiDTO per row in the same order; for example, three
        /// lookup rows give a KPIs list of three, each copying the row's id, module, category,
        /// config id and description.
        /// </summary>
        public EmployeeKPIConfigDTO MapToUserKPIConfigDTO(List<UserKpiMasterLookupDBO> userKpis)
        {
            if (userKpis == null || userKpis.Count == 0)
            {
                return null;
            }

            return new EmployeeKPIConfigDTO
            {
                KPIs = userKpis.Select(x => new EmployeeKpiDTO
                {
                    KpiMasterLookUpId = x.Id,
                    MimetoModuleId = x.MimetoModuleId,
                    ModuleCategoryId = x.CategoryId,
                    KpiMasterConfigId = x.UserKpiMasterConfigId,
                    KpiLookUpDescription = x.Description,

                }).ToList(),


            };



        }

    }
}
