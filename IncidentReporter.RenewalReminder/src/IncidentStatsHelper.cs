/*
 * Builds monthly per-division incident statistics in two passes over last month's data.
 * IncidentStatsExecution loads the previous month's incidents, groups them by organisation and
 * then division, and inserts one stat row per division through BuildIncidentStatsForDivision. It
 * then loads incidents resolved in that month, groups them by organisation and then by division,
 * month and year, and merges each group into the matching stored stat row. Both passes compute
 * days-to-resolve the same way and store the incident ids as a JSON array. An exception in either
 * pass ends the run and is logged.
 */
using IncidentReporter.DAL.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using MySql.Data.MySqlClient;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using IncidentReporter.DAL.Repositories;
using System.Net.Http;
using IncidentReporter.DAL;
using Newtonsoft.Json.Converters;
using NLog;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class IncidentStatsHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public void IncidentStatsExecution()
        {
            string connectionString = AppConfig.Get("CONNECTION_STRING");
            var conn = new MySqlConnection(connectionString);
            
            try
            {
                _logger.Debug("## Started Cron Execution ##");
                var assetRepo = new AssetsRepo(connectionString);
                var incidentRepo = new IncidentsRepo(connectionString);

                // Both repo queries receive this same instant, one month before now in UTC.
                var previousMonth = DateTime.UtcNow.AddMonths(-1);

                // Process incidents from previous month
                var incidents = incidentRepo.GetAllIncidentsOfDivisionsInOrg(previousMonth);
                if (incidents != null && incidents.Any())
                {
                    ProcessCurrentMonthIncidents(incidentRepo, incidents, previousMonth);
                }


                // Process resolved incidents from past months
                var resolvedIncidents = incidentRepo.GetResolvedIncidentsByDateMonth(previousMonth);
                if (resolvedIncidents != null && resolvedIncidents.Any())
                {
                    ProcessResolvedIncidents(incidentRepo, resolvedIncidents);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process incident stats generation");
                LogError(ex);
                // The early return skips the closing debug line, so a run without that line in the
                // log did not finish.
                return;
            }
            _logger.Debug("## Ended incident stats generation execution ##");
        }

        private void ProcessCurrentMonthIncidents(IncidentsRepo incidentsRepo, List<IncidentDBO> incidents, DateTime previousMonth)
        {
            var organisationWiseGrouping = incidents
                .GroupBy(incident => incident.OrganisationId)
                .ToList();
            foreach (var organisationIncidents in organisationWiseGrouping)
            {
                var organisationId = organisationIncidents.Key;
                // Each organisation's incidents are split again by division, so each stat row
                // covers one division within one organisation.
                var divisionWiseGrouping = organisationIncidents.ToList().GroupBy(incident => incident.DivisionId).ToList();

                foreach (var divisionIncidents in divisionWiseGrouping)
                {
                    var divisionId = divisionIncidents.Key;
                    // A group always holds at least one incident, so the Max and Min calls inside
                    // BuildIncidentStatsForDivision never see an empty list.
                    var stats = BuildIncidentStatsForDivision(incidentsRepo, divisionIncidents.ToList(), divisionId, organisationId, previousMonth);
                    _logger.Info("Inserting Data In Incident_stats table");
                    incidentsRepo.AddIncidentStats(stats, previousMonth);
                }
            }
        }

        private void ProcessResolvedIncidents(IncidentsRepo incidentsRepo, List<ResolvedIncidentStatDBO> resolvedIncidents)
        {
            var organisationWiseResolution = resolvedIncidents
                .GroupBy(incident => incident.OrganisationId)
                .ToList();
            foreach (var organisationIncidents in organisationWiseResolution)
            {
                // Grouping on the month and year carried by each row lets one division produce
                // several updates, one per month and year its resolved incidents fall in.
                var divisionAndMonthWiseResolution = organisationIncidents.ToList().GroupBy(incident => new { incident.DivisionId, incident.Month, incident.Year }).ToList();
                foreach (var resolvedDivisionIncidents in divisionAndMonthWiseResolution)
                {
                    var divisionId = resolvedDivisionIncidents.Key.DivisionId;
                    var month = resolvedDivisionIncidents.Key.Month;
                    var year = resolvedDivisionIncidents.Key.Year;

                    UpdateIncidentStatsForResolvedIncidents(incidentsRepo, divisionId, month, year, resolvedDivisionIncidents.ToList());
                }
            }
            }

        private IncidentStatDBO BuildIncidentStatsForDivision(IncidentsRepo incidentsRepo, List<IncidentDBO> incidents, int? divisionId, int? organisationId, DateTime previousMonth)
        {
            // TotalIncidentsCount comes from a separate repo count, while TotalResolvedIncidents
            // is just the number of incidents passed in for this division.
            var incidentStat = new IncidentStatDBO
            {
                OrganisationId = organisationId,
                DivisionId = divisionId,
                TotalIncidentsCount = incidentsRepo.GetTotalIncidentCountByDivisionId(divisionId.Value, organisationId.Value, previousMonth),
                TotalResolvedIncidents = incidents.Count,
                IncidentsList = incidents.Select(x => x.Id).ToList()
            };

            incidentStat.IncidentsListStr = JsonConvert.SerializeObject(incidentStat.IncidentsList);

            // Days are rounded from the exact time span with Math.Round's default to-even rule: a
            // 60-hour span is 2.5 days and gives 2, and a 36-hour span is 1.5 days and also gives
            // 2. A missing created or resolved time counts as 0 days.
            var resolvedIncidents = incidents.Select(x => new IncidentsResolved
            {
                IncidentId = x.Id,
                CreatedOn = x.CreatedOn,
                ResolvedOn = x.ResolvedOn,
                ResolvedInDays = x.ResolvedOn == null || x.CreatedOn == null ? 0 : (int)Math.Round((x.ResolvedOn.Value - x.CreatedOn.Value).TotalDays)
            }).ToList();

            incidentStat.MaxResolvedDays = resolvedIncidents.Max(x => x.ResolvedInDays);
            incidentStat.MinResolvedDays = resolvedIncidents.Min(x => x.ResolvedInDays);
            incidentStat.TotalResolvedDays = resolvedIncidents.Sum(x => x.ResolvedInDays);

            return incidentStat;
        }

        /// <summary>
        /// Only changes a stat row that already exists; when none is found it logs and writes
        /// nothing.
        /// </summary>
        private void UpdateIncidentStatsForResolvedIncidents(IncidentsRepo incidentsRepo, int? divisionId, int month, int year, List<ResolvedIncidentStatDBO> incidents)
        {
            // OrganisationId is left unset here because the stored row is looked up by division,
            // month and year alone.
            var incidentStat = new IncidentStatDBO
            {
                DivisionId = divisionId,
                Month = month,
                Year = year,
                TotalResolvedIncidents = incidents.Count,
                IncidentsList = incidents.Select(i => i.Id).ToList()
            };

            incidentStat.IncidentsListStr = JsonConvert.SerializeObject(incidentStat.IncidentsList);

            var resolvedIncidents = incidents.Select(i => new IncidentsResolved
            {
                IncidentId = i.Id,
                CreatedOn = i.CreatedOn,
                ResolvedOn = i.ResolvedOn,
                ResolvedInDays = i.ResolvedOn == null || i.CreatedOn == null ? 0 : (int)Math.Round((i.ResolvedOn.Value - i.CreatedOn.Value).TotalDays)
            }).ToList();

            incidentStat.MaxResolvedDays = resolvedIncidents.Max(x => x.ResolvedInDays);
            incidentStat.MinResolvedDays = resolvedIncidents.Min(x => x.ResolvedInDays);
            incidentStat.TotalResolvedDays = resolvedIncidents.Sum(x => x.ResolvedInDays);

            var existingIncidentStatDBO = incidentsRepo.GetIncidentStatByDivisionIdAndResolvedDate(divisionId.Value, month, year);
            if (existingIncidentStatDBO != null)
            {
                if (!string.IsNullOrWhiteSpace(existingIncidentStatDBO.IncidentsListStr))
                {
                    // Rebuilds the stored id list from its JSON text by stripping the brackets and
                    // splitting on commas, so "[3,7]" becomes 3 and 7, and "[]" yields an empty
                    // list once blank parts are dropped.
                    existingIncidentStatDBO.IncidentsList = existingIncidentStatDBO.IncidentsListStr.Replace("[", string.Empty).Replace("]", string.Empty).Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).Select(long.Parse).ToList();
                }
                else
                {
                    existingIncidentStatDBO.IncidentsList = new List<long>();
                }
                // Merges by keeping the wider range and adding totals: stored max 9, min 2, total
                // 20 days, count 4 with new max 5, min 1, total 8, count 3 gives max 9, min 1,
                // total 28, count 7.
                if (existingIncidentStatDBO.MaxResolvedDays > incidentStat.MaxResolvedDays)
                    incidentStat.MaxResolvedDays = existingIncidentStatDBO.MaxResolvedDays;
                if (existingIncidentStatDBO.MinResolvedDays < incidentStat.MinResolvedDays)
                    incidentStat.MinResolvedDays = existingIncidentStatDBO.MinResolvedDays;
                incidentStat.TotalResolvedDays = incidentStat.TotalResolvedDays + existingIncidentStatDBO.TotalResolvedDays;

                // New ids are appended after the stored ids, and the combined list replaces the
                // JSON text.
                existingIncidentStatDBO.IncidentsList.AddRange(incidentStat.IncidentsList);

                incidentStat.IncidentsList = existingIncidentStatDBO.IncidentsList;

                incidentStat.IncidentsListStr = JsonConvert.SerializeObject(incidentStat.IncidentsList);

                incidentStat.TotalResolvedIncidents = incidentStat.TotalResolvedIncidents + existingIncidentStatDBO.TotalResolvedIncidents;
                _logger.Info("Update incident stat record with newly resolved incidents data");

                incidentsRepo.UpdateIncidentStatWithResolvedIncidents(incidentStat);
            }
            else
            {
                _logger.Info($"No existing incident stat found for division: {divisionId}, month: {month}, year: {year}");
            }
        }
    }
    }
