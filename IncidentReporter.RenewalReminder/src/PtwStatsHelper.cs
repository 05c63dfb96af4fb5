/*
 * Runs three daily permit-to-work (PTW) statistics jobs against the MySQL database named by the
 * CONNECTION_STRING setting. Each job builds its own repository and catches its own exceptions, so
 * a failure is logged and never reaches the caller. The first job reads each active organisation's
 * JSON preferences and splits organisations by whether PtwRenderVersion is "V2". It then works out
 * each organisation's local date and inserts that organisation's stats, drawn from checks or from
 * worker counts. The other two jobs use the current UTC date and pass fetching and bulk writing to
 * the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class PtwStatsHelper: PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A separately named logger that receives only the per-organisation failures raised inside
        /// the aggregation loop, with the full exception attached.
        /// </summary>
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// An exception for one organisation, such as an unknown time zone id, is logged and skips
        /// only that organisation; the others still get their stats in this run.
        /// </summary>
        public void AggregateAndInsertActivePtwStats()
        {

            var connStr = AppConfig.Get("CONNECTION_STRING");
            MySqlConnection conn = new MySqlConnection(connStr);

            try
            {

                _logger.Debug("## [PTW Aggregation] Started PTW statistics aggregation ##");

                PtwRepo ptwStatsRepo = new PtwRepo(connStr);
                OrganisationRepo organisationRepo = new OrganisationRepo(conn);
                var activeOrganisations = organisationRepo.GetAllActiveOrganisations();
                _logger.Debug($"## [PTW Aggregation] Found {activeOrganisations.Count} active organisations ##");

                var preferencesList = ptwStatsRepo.GetAllPtwOrganisationPreferences(activeOrganisations);

                // Parse preferences into dictionary: orgId → PtwPreferences
                var orgPreferences = new Dictionary<int, PtwPreferences>();

                // Rows are dynamic, so the id and the JSON are each read under either column
                // spelling, taking the first non-null value.
                foreach (dynamic row in preferencesList)
                {
                    object orgId = row.organisationid ?? row.organisationId;
                    string prefsJson = row.preferences ?? row.ptw_preferences;

                    int orgIdValue;

                    // Rows with a null id, blank JSON or an id that is not an integer are skipped
                    // without a log entry; an id of "12" parses to 12.
                    if (orgId != null && !string.IsNullOrWhiteSpace(prefsJson) &&
                        int.TryParse(orgId.ToString(), out orgIdValue))
                    {
                        try
                        {
                            var ptwPrefs = JsonConvert.DeserializeObject<PtwPreferences>(prefsJson);
                            if (ptwPrefs != null)
                            {
                                // Assigning through the indexer means a repeated organisation id
                                // keeps the preferences of the last row instead of throwing as Add
                                // would.
                                orgPreferences[orgIdValue] = ptwPrefs;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Malformed JSON only leaves this organisation out of both groups
                            // below; the remaining rows are still parsed.
                            _logger.Warn($"[PTW Aggregation] Failed to parse preferences for OrgId={orgIdValue}: {ex.Message}");
                        }
                    }
                }

                // With no parsed preferences the whole run ends here, before any time zone lookup
                // or insert.
                if (orgPreferences.Count == 0)
                {
                    _logger.Warn("## [PTW Aggregation] No valid PTW preferences found. Skipping. ##");
                    return;
                }

                // Separate orgs into two groups:
                // 1. Orgs with PtwRenderVersion = "V2" → use checks_json
                // 2. Orgs without PtwRenderVersion = "V2" → use direct approach
                var jsonBasedOrgsIds = orgPreferences
                    .Where(kv => kv.Value.PtwRenderVersion == "V2")
                    .Select(kv => kv.Key)
                    .ToList();

                // This is the exact complement of the V2 test above, so every parsed organisation
                // lands in one list only and gets a single stats source. The comparison is
                // case-sensitive, so "v2" goes to the direct list.
                var directBasedOrgIds = orgPreferences
                    .Where(kv => string.IsNullOrEmpty(kv.Value.PtwRenderVersion) || kv.Value.PtwRenderVersion != "V2")
                    .Select(kv => kv.Key)
                    .ToList();

                _logger.Debug($"## [PTW Aggregation] JSON-based orgs: {jsonBasedOrgsIds.Count}, Direct-based orgs: {directBasedOrgIds.Count} ##");

                // Loops over all active organisations, not just those with preferences. One in
                // neither list still has its time zone looked up but collects no stats, so nothing
                // is inserted for it.
                foreach (var organisationId in activeOrganisations)
                {
                    try
                    {
                        // Calculate local date for this organization
                        var tz = TimeZoneInfo.FindSystemTimeZoneById(organisationRepo.GetTimeZoneByOrgId(organisationId));
                        // The date is local to the organisation. At 22:30 UTC, a zone at UTC+3
                        // gives 01:30 on the next day, so organisations in different zones can get
                        // different collection dates in one run.
                        var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
                        var collectionDate = localNow.Date;

                        var orgStats = new List<PtwStatsDBO>();

                        // JSON-based orgs (PtwRenderVersion = "V2"): use checks_json approach
                        if (jsonBasedOrgsIds.Contains(organisationId))
                        {
                            var jsonStats = ptwStatsRepo.GetAggregatedPtwStatsFromChecks(organisationId, collectionDate);
                            orgStats.AddRange(jsonStats);
                        }

                        // Direct-based orgs (no PtwRenderVersion = "V2"): use direct approach
                        if (directBasedOrgIds.Contains(organisationId))
                        {
                            var directStats = ptwStatsRepo.GetAggregatedPtwStatsFromNoOfWorkers(organisationId, collectionDate);
                            orgStats.AddRange(directStats);
                        }

                        // An organisation whose queries return no rows is passed over without any
                        // log entry.
                        if (orgStats.Any())
                        {
                            foreach (var stats in orgStats)
                            {
                                // Rows are inserted one at a time. If one throws, rows already
                                // written for this organisation stay, and the rest are skipped by
                                // the catch below.
                                ptwStatsRepo.InsertActivePtwStats(stats, collectionDate);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        _exceptionLogger.Error(ex, $"## [PTW Aggregation] Error while aggregating OrgId {organisationId} ##");
                    }
                }

                _logger.Debug("## [PTW Aggregation] Completed PTW statistics aggregation ##");
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-organisation loop, such as loading
                // organisations or preferences, which end the whole run.
                _logger.Error($"## [PTW Aggregation] Error occurred during PTW stats aggregation ##");
                LogError(ex);
            }
        }

        /// <summary>
        /// Uses one UTC date for every organisation, unlike the local dates of the aggregation
        /// above. Status stats are fetched and then bulk-inserted only when the list is non-empty.
        /// </summary>
        public async Task PtwStatusStatsExecution()
        {
            var connStr = AppConfig.Get("CONNECTION_STRING");
            MySqlConnection conn = new MySqlConnection(connStr);

            try
            {
                _logger.Debug("## Started PTW Status Stats Aggregation ##");

                PtwRepo ptwStatsRepo = new PtwRepo(connStr);
                var processingDate = DateTime.UtcNow.Date;

                LogInfo($"## Fetching aggregated PTW status stats for today ##");
                var statsList = await ptwStatsRepo.GetAggregatedPtwStatusStats(processingDate);

                if (statsList.Any())
                {
                    await ptwStatsRepo.InsertPtwStatusStatsBulk(statsList, processingDate);
                    LogInfo($"## Inserted aggregated PTW status stats into ptw_statuses_stats ##");
                }

                LogInfo($"## Completed PTW Status Stats Execution ##");
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process PTW Status Stats Aggregation");
                LogError(ex);
            }

            // Logged even after a failure, because the catch above swallows the exception.
            _logger.Debug("## Ended PTW Status Stats Aggregation ##");
        }

        /// <summary>
        /// Fetches today's totals by UTC date and passes them to an insert-or-update call. An empty
        /// result is logged and nothing is written.
        /// </summary>
        public async Task AggregateAndInsertTotalPtwStatsAsync()
        {
            var connStr = AppConfig.Get("CONNECTION_STRING");
            MySqlConnection conn = new MySqlConnection(connStr);

            try
            {
                _logger.Debug("## Started Total PTW Stats Aggregation ##");

                PtwRepo ptwStatsRepo = new PtwRepo(connStr);
                var processingDate = DateTime.UtcNow.Date;

                LogInfo($"## Fetching total PTW stats for today ##");
                var ptwStatsList = ptwStatsRepo.GetTotalPtwStatsByDate(processingDate);

                if (ptwStatsList.Any())
                {
                    LogInfo($"## Inserting {ptwStatsList.Count} total PTW records ##");
                    // The logged figure is the count returned by the repository, which is logged
                    // separately from the number of records fetched above.
                    var insertedCount = await ptwStatsRepo.InsertOrUpdateTotalPtwStatsAsync(ptwStatsList);
                    LogInfo($"## Successfully inserted {insertedCount} total PTW stats ##");
                }
                else
                {
                    LogInfo($"## No PTW data found for today ##");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not process Total PTW Stats Aggregation");
                LogError(ex);
            }

            _logger.Debug("## Ended Total PTW Stats Aggregation ##");
        }

    }
}
