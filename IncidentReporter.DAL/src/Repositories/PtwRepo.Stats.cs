/*
 * Produces daily permit statistics for three stats tables. For live permits, GetActivePtwRows
 * reads every live permit covering a date, and AggregateActivePtws turns workers times the daily
 * window into man-hours per site and company. InsertActivePtwStats then stores each result row;
 * the two public Get methods differ only in where the worker count comes from. Status counts and
 * created totals follow the same read-then-write order: GetAggregatedPtwStatusStats feeds
 * InsertPtwStatusStatsBulk, which replaces the day's rows in one transaction, and
 * GetTotalPtwStatsByDate feeds InsertOrUpdateTotalPtwStatsAsync, which updates or adds a row per
 * site and company.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class PtwRepo
    {
        /// <summary>The statuses of a live permit, as the listing's Live filter (GetPtw) names them.</summary>
        private static readonly List<int> LivePtwStatuses = new List<int>
        {
            (int)WorkPermitStatus.Reviewed,
            (int)WorkPermitStatus.ExtReviewed,
            (int)WorkPermitStatus.ValidationApproved,
            (int)WorkPermitStatus.ReApproved,
            (int)WorkPermitStatus.PendingClosure
        };

        /// <summary>
        /// One row of the live-permit query: a permit's grouping keys, its daily start and end
        /// times, its worker count and the raw JSON of its checks.
        /// </summary>
        private class ActivePtwRow
        {
            public int OrganisationId { get; set; }
            public int LocationId { get; set; }
            public int CompanyId { get; set; }
            /// <summary>
            /// These are times of day, not dates. When either is null the permit adds no man-hours
            /// but is still counted as live.
            /// </summary>
            public TimeSpan? StartTime { get; set; }
            public TimeSpan? EndTime { get; set; }
            public int? NoOfWorkers { get; set; }
            /// <summary>
            /// Null when the permit has no ptw_checks row, because the checks table is LEFT joined.
            /// </summary>
            public string PermitToWorkChecksString { get; set; }
        }

        /// <summary>The organisation's live permits whose date range covers the date, with their workers and checks.</summary>
        private List<ActivePtwRow> GetActivePtwRows(int organisationId, DateTime collectionDate)
        {
            // A permit is live on the date when its status is one of LivePtwStatuses and
            // DATE(start) <= date <= DATE(end), with both ends inclusive. A permit running from
            // the 1st to the 3rd therefore counts on each of those three days.
            const string sql = @"SELECT p.organisation_id AS OrganisationId, p.site_id AS LocationId, p.company_id AS CompanyId,
                                        p.ptw_start_time AS StartTime, p.ptw_end_time AS EndTime, p.no_of_workers AS NoOfWorkers,
                                        pk.permit_to_work_checks AS PermitToWorkChecksString
                                 FROM permit_to_work p
                                 LEFT JOIN ptw_checks pk ON pk.permit_to_work_id = p.id
                                 WHERE p.organisation_id = @OrganisationId AND p.status = @Status
                                   AND p.ptw_status IN @LiveStatuses
                                   AND DATE(p.ptw_start_date) <= @CollectionDate AND DATE(p.ptw_end_date) >= @CollectionDate";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // collectionDate.Date drops the time, so the comparison with the DATE() values is
                // day against day.
                return _conn.Query<ActivePtwRow>(sql, new
                {
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active,
                    LiveStatuses = LivePtwStatuses,
                    CollectionDate = collectionDate.Date
                }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Live permits and their man-hours per site and company: each permit's workers times its
        /// daily window (an end time before the start runs past midnight).
        /// </summary>
        private static List<PtwStatsDBO> AggregateActivePtws(List<ActivePtwRow> rows, Func<ActivePtwRow, int> workers, DateTime collectionDate)
        {
            // Grouping by organisation, site and company gives one stats row for each pair of site
            // and company. The organisation is fixed by the query but kept in the key so it can be
            // copied to the output row.
            return rows.GroupBy(r => new { r.OrganisationId, r.LocationId, r.CompanyId })
                .Select(g =>
                {
                    long seconds = g.Sum(r =>
                    {
                        // A row without both times adds 0 seconds, yet g.Count() below still
                        // counts it as a live permit.
                        if (!r.StartTime.HasValue || !r.EndTime.HasValue) return 0L;
                        var window = r.EndTime.Value - r.StartTime.Value;
                        // A negative window means the shift crosses midnight: 22:00 to 06:00 gives
                        // -16 h, and adding 24 h makes 8 h. Equal start and end times give 0, not
                        // a full day.
                        if (window < TimeSpan.Zero) window += TimeSpan.FromDays(1);
                        // The cast drops fractional seconds before the multiplication, and long
                        // holds the sum: 8 h is 28800 s, and times 5 workers that is 144000 s.
                        return (long)window.TotalSeconds * workers(r);
                    });
                    return new PtwStatsDBO
                    {
                        OrganisationId = g.Key.OrganisationId,
                        LocationId = g.Key.LocationId,
                        CompanyId = g.Key.CompanyId,
                        TotalManHoursInSeconds = seconds,
                        ActivePtwManHoursDecimal = Math.Round(seconds / 3600m, 4),
                        ActivePtwsTotal = g.Count(),
                        Date = collectionDate.Date
                    };
                }).ToList();
        }

        /// <summary>Live permit stats of an organisation whose permits keep the workers in the "Number of Workers" check (PTW render version V2).</summary>
        public List<PtwStatsDBO> GetAggregatedPtwStatsFromChecks(int organisationId, DateTime collectionDate)
        {
            return AggregateActivePtws(GetActivePtwRows(organisationId, collectionDate), r => WorkersFromChecks(r.PermitToWorkChecksString), collectionDate);
        }

        /// <summary>Live permit stats of an organisation whose permits keep the workers in no_of_workers.</summary>
        public List<PtwStatsDBO> GetAggregatedPtwStatsFromNoOfWorkers(int organisationId, DateTime collectionDate)
        {
            return AggregateActivePtws(GetActivePtwRows(organisationId, collectionDate), r => r.NoOfWorkers ?? 0, collectionDate);
        }

        /// <summary>The first "Number of Workers" check value that is a number, else 0.</summary>
        private static int WorkersFromChecks(string checksJson)
        {
            // No checks text gives 0 workers, so the permit adds no man-hours.
            if (string.IsNullOrWhiteSpace(checksJson)) return 0;
            List<PermitToWorkSection> sections;
            try
            {
                // A JsonException gives 0 workers, so one malformed permit does not stop the
                // aggregation of the others.
                sections = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(checksJson);
            }
            catch (JsonException)
            {
                return 0;
            }
            // Null sections, null check lists and null checks are skipped, and the name match
            // trims and ignores case. Each value is turned into text and parsed, so 12 or "12"
            // gives 12, while "12.5" or "twelve" is passed over for the next matching check.
            var value = sections?.Where(s => s?.Checks != null).SelectMany(s => s.Checks)
                .Where(c => c?.Check != null && c.Check.Trim().Equals("Number of Workers", StringComparison.OrdinalIgnoreCase) && c.Value != null)
                .Select(c => int.TryParse(Convert.ToString(c.Value), out int n) ? (int?)n : null)
                .FirstOrDefault(n => n.HasValue);
            return value ?? 0;
        }

        /// <summary>Stores one day's live permit stats row of a site and company.</summary>
        public void InsertActivePtwStats(PtwStatsDBO stats, DateTime collectionDate)
        {
            // Only the decimal hours and the permit count are stored. TotalManHoursInSeconds and
            // stats.Date are not written; the date comes from collectionDate as yyyy-MM-dd text,
            // and created_on is in UTC.
            const string sql = @"INSERT INTO active_ptw_stats (organisation_id, location_id, company_id, active_ptw_man_hours_decimal, active_ptws_total, date, created_on)
                                 VALUES (@OrganisationId, @LocationId, @CompanyId, @ActivePtwManHoursDecimal, @ActivePtwsTotal, @Date, @CreatedOn)";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                _conn.Execute(sql, new
                {
                    stats.OrganisationId,
                    stats.LocationId,
                    stats.CompanyId,
                    stats.ActivePtwManHoursDecimal,
                    stats.ActivePtwsTotal,
                    Date = collectionDate.ToString("yyyy-MM-dd"),
                    CreatedOn = DateTime.UtcNow
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The day's permits (created on the date) per organisation, site, company, job type and
        /// status, counted as the PTW status report counts them.
        /// </summary>
        public async Task<List<PtwStatusStatDBO>> GetAggregatedPtwStatusStats(DateTime processingDate)
        {
            // The inner join on active job types counts a permit with two such job types once
            // under each, and does not count a permit with none. created_on is half-open, from
            // midnight up to but not including the next midnight, and all organisations are read
            // at once.
            const string sql = @"SELECT ptw.organisation_id AS OrganisationId, ptw.site_id AS LocationId, ptw.company_id AS CompanyId,
                                        jt.job_type_id AS JobTypeId, ptw.ptw_status AS PtwStatusId, COUNT(*) AS TotalPtws
                                 FROM permit_to_work ptw
                                 INNER JOIN permit_to_work_job_types jt ON ptw.id = jt.permit_to_work_id AND jt.status = @Status
                                 WHERE ptw.status = @Status AND ptw.created_on >= @DayStart AND ptw.created_on < @DayEnd
                                 GROUP BY ptw.organisation_id, ptw.site_id, ptw.company_id, jt.job_type_id, ptw.ptw_status";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<PtwStatusStatDBO>(sql, new
                {
                    Status = (int)RecordStatus.Active,
                    DayStart = processingDate.Date,
                    DayEnd = processingDate.Date.AddDays(1)
                })).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>Stores the day's status counts in ptw_statuses_stats, replacing the rows already stored for that day.</summary>
        public async Task InsertPtwStatusStatsBulk(List<PtwStatusStatDBO> statsList, DateTime processingDate)
        {
            // With nothing to store the method returns before the delete, so rows already stored
            // for that day are kept.
            if (statsList == null || !statsList.Any()) return;

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The delete and the inserts share one transaction. If either fails, the
                // transaction is disposed without Commit and rolled back, which leaves the
                // previous rows for the day in place.
                using (var transaction = _conn.BeginTransaction())
                {
                    // The delete covers every organisation for the date, matching
                    // GetAggregatedPtwStatusStats, which reads all organisations at once.
                    await _conn.ExecuteAsync("DELETE FROM ptw_statuses_stats WHERE stats_date = @StatsDate",
                        new { StatsDate = processingDate.Date }, transaction);
                    var now = DateTime.UtcNow;
                    // Passing a sequence makes Dapper run the insert once per element inside the
                    // transaction, and all rows share one timestamp for created_on and
                    // modified_on.
                    await _conn.ExecuteAsync(@"INSERT INTO ptw_statuses_stats
                                                   (organisation_id, location_id, company_id, job_type_id, ptw_status_id, total_ptws, stats_date, status, created_on, modified_on)
                                               VALUES (@OrganisationId, @LocationId, @CompanyId, @JobTypeId, @PtwStatusId, @TotalPtws, @StatsDate, @Status, @Now, @Now)",
                        statsList.Select(s => new
                        {
                            s.OrganisationId,
                            s.LocationId,
                            s.CompanyId,
                            s.JobTypeId,
                            s.PtwStatusId,
                            s.TotalPtws,
                            StatsDate = processingDate.Date,
                            Status = (int)RecordStatus.Active,
                            Now = now
                        }), transaction);
                    transaction.Commit();
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>The permits created on the date per organisation, site and company.</summary>
        public List<TotalPtwStatsDBO> GetTotalPtwStatsByDate(DateTime processingDate)
        {
            // @DayStart AS CreatedOn gives every row the day's midnight, which
            // InsertOrUpdateTotalPtwStatsAsync then matches on as part of its key.
            const string sql = @"SELECT organisation_id AS OrganisationId, site_id AS LocationId, company_id AS CompanyId,
                                        COUNT(*) AS TotalPtwsCreated, @DayStart AS CreatedOn
                                 FROM permit_to_work
                                 WHERE status = @Status AND created_on >= @DayStart AND created_on < @DayEnd
                                 GROUP BY organisation_id, site_id, company_id";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<TotalPtwStatsDBO>(sql, new
                {
                    Status = (int)RecordStatus.Active,
                    DayStart = processingDate.Date,
                    DayEnd = processingDate.Date.AddDays(1)
                }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Stores each day's count of a site and company in total_ptw_stats: the row of that day is
        /// updated, else one is added. Returns the rows written.
        /// </summary>
        public async Task<int> InsertOrUpdateTotalPtwStatsAsync(List<TotalPtwStatsDBO> ptwStatsList)
        {
            // An empty or null list writes nothing and returns 0 without opening the connection.
            if (ptwStatsList == null || !ptwStatsList.Any()) return 0;

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                int written = 0;
                using (var transaction = _conn.BeginTransaction())
                {
                    foreach (var stats in ptwStatsList)
                    {
                        // The update runs first, and the insert only when no row matched. For
                        // organisation 1, site 2, company 3 and a day already stored, the update
                        // touches 1 row and no insert runs.
                        var updated = await _conn.ExecuteAsync(@"UPDATE total_ptw_stats SET total_ptws_created = @TotalPtwsCreated
                                                                 WHERE organisation_id = @OrganisationId AND location_id = @LocationId
                                                                   AND company_id = @CompanyId AND created_on = @CreatedOn", stats, transaction);
                        if (updated == 0)
                        {
                            updated = await _conn.ExecuteAsync(@"INSERT INTO total_ptw_stats (organisation_id, location_id, company_id, total_ptws_created, created_on)
                                                                 VALUES (@OrganisationId, @LocationId, @CompanyId, @TotalPtwsCreated, @CreatedOn)", stats, transaction);
                        }
                        // written adds the rows updated or inserted for each item, so with one
                        // stored row per key it equals the number of list items.
                        written += updated;
                    }
                    // All updates and inserts commit together, so a failure part way through rolls
                    // back every row of the list.
                    transaction.Commit();
                }
                return written;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
