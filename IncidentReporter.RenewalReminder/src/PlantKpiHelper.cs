/*
 * Runs the plant KPI batch. For each organisation with the plant KPI feature on, it loads the
 * plant KPI lookup rows and maps them to DTOs with MapToPlantKPIConfigDTO. It then runs the stored
 * procedure mapped from each KPI's description. It reuses EmployeeKpiRepo over a single
 * MySqlConnection built in the constructor. Unlike the employee batch, no rating procedure follows
 * the per-KPI calls. An exception anywhere ends the run for all remaining organisations and is
 * only logged.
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
    public class PlantKpiHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        private readonly EmployeeKpiRepo kpiRepo;
        private static readonly string _connectionString = AppConfig.Get("CONNECTION_STRING");
        private MySqlConnection _conn;
        private RequestParams _currentUserDetails;


        public PlantKpiHelper()
        {
            // This connection is shared by every call kpiRepo makes for the lifetime of this
            // instance.
            _conn = new MySqlConnection(_connectionString);
            kpiRepo = new EmployeeKpiRepo(_conn);


        }

        public async Task PlantKpiCalculation()
        {
            try
            {
                _logger.Debug("## Started Plant KPI Calculation Execution ##");
                LogInfo("## Fetching all the orgs with Plant KPI feature enabled ##", null);

                var orgIds = kpiRepo.GetorgsWithPlantKPIEnable();
                // One try surrounds the loop, so a failure in one org stops processing of every
                // org after it.
                foreach (var orgId in orgIds)
                {
                    LogInfo($"## Fetching Plant KPIs for org: ##{orgId}", null);

                    var plantKpis = kpiRepo.GetPlantKPIMasterLookUpByOrgId(orgId);

                    LogInfo("## Mapping KPIs with proper configs ##", null);

                    var mappedConfig = MapToPlantKPIConfigDTO(plantKpis);

                    // Orgs without KPI rows get a null config and are skipped without any
                    // procedure call.
                    if (mappedConfig != null && mappedConfig.KPIs != null)
                    {
                        // Descriptions must match the stored text exactly, including case and the
                        // category wording in brackets, because the default comparer is
                        // case-sensitive.
                        var descriptionAndSpMap = new Dictionary<string, string>
                        {
                            { "Safety Alert Raised", "sp_plantkpi_incidents" },
                            { "Action Tracker Closure for Whole Plant (YTD)", "sp_plantkpi_action_tracker_closure" },
                            { "Safety Walkthrough Conducted by HoDs", "sp_plantkpi_safety_walkthrough_by_hod" },
                            { "Reportable Accident (Cat 1, 2 & 3)", "sp_plantkpi_reportable_accidents" },
                            { "First Aid Case (Cat 4 & 5)", "sp_plantkpi_non_reportable_accidents" },
                            { "Fire Accidents", "sp_plantkpi_incident_management_fire_accidents" },
                            { "Safety Committee Meeting Conducted & Action Entered (1 Time)", "sp_plantkpi_safety_committee_meeting" },
                        };

                        foreach (var kpi in mappedConfig.KPIs)
                        {
                            LogInfo($"## Executing SP for KPI config Id: ##{kpi.KpiMasterConfigId}", null);

                            string message;
                            // Unmapped descriptions are logged and skipped. Each mapped KPI gets
                            // its own call with the kpi and the org id.
                            if (descriptionAndSpMap.TryGetValue(kpi.KpiLookUpDescription, out message))
                            {
                                kpiRepo.ExecutePlantKpiStoredProcedure(kpi, orgId, message /* stored procedure name */);
                            }
                            else
                            {
                                LogInfo($"No stored procedure mapping found for Description: {kpi.KpiLookUpDescription}, skipping execution.", null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process Plant KPI Calculation Execution");
                LogError(ex, null);
            }

            // Reached after a failure too, because the catch logs and does not rethrow.
            _logger.Debug("## Ended Plant KPI Calculation Execution ##");
        }


        /// <summary>
        /// Null or empty input gives null. Otherwise each PlantKpiMasterLookupDBO becomes one
        /// PlantKpiDTO in list order, taking its config id from PlantKpiMasterConfigId; for
        /// example, two rows for an org produce a KPIs list of two.
        /// </summary>
        public PlantKPIConfigDTO MapToPlantKPIConfigDTO(List<PlantKpiMasterLookupDBO> plantKpis)
        {
            if (plantKpis == null || plantKpis.Count == 0)
            {
                return null;
            }

            return new PlantKPIConfigDTO
            {
                KPIs = plantKpis.Select(x => new PlantKpiDTO
                {
                    KpiMasterLookUpId = x.Id,
                    MimetoModuleId = x.MimetoModuleId,
                    ModuleCategoryId = x.CategoryId,
                    KpiMasterConfigId = x.PlantKpiMasterConfigId,
                    KpiLookUpDescription = x.Description,

                }).ToList(),


            };



        }

    }
}
