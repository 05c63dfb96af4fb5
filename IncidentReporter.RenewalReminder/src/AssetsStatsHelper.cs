/*
 * Produces one monthly statistics row per asset for incidents resolved during the previous
 * calendar month. AssetsStatsExecution gets from the asset repository the asset and organisation
 * pairs to report on. For each pair it fetches that asset's resolved incidents in the window from
 * the incident repository, works out resolution-day figures, and stores the row through the asset
 * repository. Assets with no resolved incidents in the window get no row. Any exception stops the
 * run for all remaining assets and is logged, not rethrown.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Data;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class AssetsStatsHelper:PelrivoHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        public void AssetsStatsExecution()
        {
            var connectionString = AppConfig.Get("CONNECTION_STRING");
            try
            {
                _logger.Debug("## Started Cron Execution ##");
                var assetRepo = new AssetsRepo(connectionString);
                var incidentRepo= new IncidentsRepo(connectionString);

                var assetOrgList = assetRepo.GetAssetIdsOfAssetStatsReport();

                // The window comes from the UTC date and spans the whole previous calendar month.
                // Run on any day, startDate is the 1st of the prior month at 00:00:00, and endDate
                // is one second before the current month's 1st, i.e. the prior month's last day at
                // 23:59:59. AddMonths rolls a January run back to December of the year before.
                // Both values are passed as 24-hour "yyyy-MM-dd HH:mm:ss" strings.
                var today = DateTime.UtcNow.Date;
                var firstDayOfCurrentMonth = new DateTime(today.Year, today.Month, 1);
                var startDate = firstDayOfCurrentMonth.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss");
                var endDate = new DateTime(today.Year, today.Month, 1).AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss");

                foreach (var assetOrg in assetOrgList)
                {
                    var incidentIds = incidentRepo.GetResolvedIncidentIds(assetOrg, startDate, endDate);

                    if (incidentIds != null && incidentIds.Any())
                    {
                        // AssetId.Value throws when a pair has no asset id, which lands in the
                        // outer catch and ends the run. IncidentsList comes from a separate
                        // repository query over the same window, not from incidentIds.
                        var assetStatsRow = new AssetStatsDBO
                        {
                            AssetTypeId = assetRepo.GetAssetTypeIdByAssetId(assetOrg.AssetId.Value),
                            OrganisationId = assetOrg.OrganisationId,
                            AssetId = assetOrg.AssetId,
                            TotalResolvedIncidents = incidentIds.Count(),
                            IncidentsList = assetRepo.GetIncidentIdByAssetId(assetOrg,startDate,endDate),
                            
                        };

                        // Each duration is rounded to whole days with Math.Round's default
                        // round-half-to-even rule, so 2.5 days counts as 2 and 3.5 as 4.
                        var resolvedDaysList = incidentIds
                            .Where(item => item.ResolvedOn.HasValue && item.Created.HasValue)
                            .Select(item => (int)Math.Round((item.ResolvedOn.Value - item.Created.Value).TotalDays))
                            .ToList();

                        // If every incident lacks Created or ResolvedOn, the list is empty and the
                        // day figures stay null; the row still records the resolved incidents.
                        if (resolvedDaysList.Any())
                        {
                            assetStatsRow.MaxResolvedDays = resolvedDaysList.Max();
                            assetStatsRow.MinResolvedDays = resolvedDaysList.Min();
                            // The mean is taken over already rounded day counts and then rounded
                            // up: for 1, 2 and 4 days the mean 2.33 becomes 3.
                            assetStatsRow.AvgResolveDays = Convert.ToInt32(Math.Ceiling(resolvedDaysList.Average()));
                            assetStatsRow.TotalResolvedDays = resolvedDaysList.Sum();
                        }
                        // The JSON text is stored next to the list, so both are set on the row
                        // before it is saved.
                        assetStatsRow.IncidentsListStr = JsonConvert.SerializeObject(assetStatsRow.IncidentsList);

                        assetRepo.AddAssetStats(assetStatsRow);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process asset status generation");
                LogError(ex, methodNameOrCallerName: nameof(AssetsStatsExecution));
                return;
            }
            // Reached only when every asset was processed, because the catch returns before this
            // point.
            _logger.Debug("## Ended asset stats generation execution ##");
            return;
        }
    }
}
