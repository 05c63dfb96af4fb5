/*
 * Builds the analytics widget and dashboard payloads of the reports layer. It pulls raw rows from
 * the `_repo` repository and reshapes them in memory with LINQ into nested DTOs. Most methods
 * follow one path: read the filters, sometimes widen or move the date window by frequency type,
 * fetch rows, then group, sum and zero-fill so every expected period, site, division or category
 * appears. Several repository calls are often started together and awaited with `Task.WhenAll`.
 * The timeline widgets share the private `TimelinePeriod` buckets and the same Monthly, Weekly and
 * Yearly slicing rules. The consolidated dashboard builds year-keyed maps with `BuildReadable`,
 * folds them into month buckets with `SumMetricForPeriod` and builds short-term tables with
 * `BuildTrendTables`. Frequency types are matched as exact, case-sensitive strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL;

namespace IncidentReporter.API.BLL
{
    public partial class ReportsBLL : BaseBLL
    {
        /// <summary>
        /// One bucket of a timeline widget. `From` is the bucket's first day. For Monthly and
        /// Yearly buckets `To` is the last day and is matched inclusively. Weekly buckets set `To`
        /// to the next bucket's `From`, so matching excludes `To` on every weekly bucket except the
        /// final one. `Title` is the group label and `Subtitle` is the shared Weekly caption, empty
        /// for the other types. `Order` is filled only by `GetDutyManagement15DaysWidget`.
        /// </summary>
        private class TimelinePeriod
        {
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public int Order { get; set; }
            public DateTime From { get; set; }
            public DateTime To { get; set; }
        }

        /// <summary>
        /// Turns flat lagging-indicator rows into one trend series per distinct module, category
        /// and site. Rows are not summed: each raw row becomes one `YearlyTrendDto` point, ordered
        /// by `Year`. Two rows with the same key and year therefore give two points with that year.
        /// An empty input gives an empty list. The category name comes from `GetCategoryName` with
        /// the group's module and category ids.
        /// </summary>
        private List<LaggingIndicatorTrendsResponseDto> AggregateQuarterLaggingTrends(List<LaggingIndicatorRawDataDto> data, Dictionary<int, Dictionary<int, string>> categoryNames, int currentYear)
        {
            // The anonymous-type key compares by value, so rows with equal `ModuleId`,
            // `CategoryId` and `SiteId` land in one group regardless of row order.
            var groupedData = data.GroupBy(x => new { x.ModuleId, x.CategoryId, x.SiteId });
            
            var finalResults = new List<LaggingIndicatorTrendsResponseDto>();

            foreach (var g in groupedData)
            {
                var dto = new LaggingIndicatorTrendsResponseDto
                {
                    ModuleId = g.Key.ModuleId,
                    CategoryId = g.Key.CategoryId,
                    CategoryName = GetCategoryName(categoryNames, g.Key.ModuleId, g.Key.CategoryId),
                    SiteId = g.Key.SiteId,
                    Trend = g.OrderBy(x => x.Year).Select(x => new YearlyTrendDto { Year = x.Year, Value = x.Count }).ToList()
                };

                finalResults.Add(dto);
            }

            return finalResults;
        }
        
        /// <summary>
        /// Produces one chart group per time bucket, each holding a count and hours entry per
        /// division. For Monthly, Weekly and Yearly it builds a gap-free timeline and lists every
        /// fetched division in every bucket, with zeros where there are no rows. Any other
        /// `frequencyType` falls through to a per-day grouping that only lists the days and
        /// divisions present in the data.
        /// </summary>
        public async Task<List<DivisionTrendWidgetResponseDto>> GetDivisionTrendWidget(int orgId, List<int> divisionIds, DateTime startDate, DateTime endDate, string frequencyType)
        {
            // The two calls are awaited one after the other. The trend rows may be fetched again
            // below when a Weekly window is moved.
            var divisions = await _repo.GetDivisionsByIds(orgId, divisionIds);
            var data = await _repo.GetTrendDataRaw(orgId, divisionIds, startDate, endDate);

            var grouped = new List<DivisionTrendWidgetResponseDto>();
            
            // Exact string match, so "monthly" or any other casing goes to the per-day branch in
            // the else.
            if (frequencyType == "Monthly" || frequencyType == "Yearly" || frequencyType == "Weekly")
            {
                // Stays null for Monthly and Yearly; only Weekly buckets carry this caption.
                string weekSubTitle = null;
                
                if (frequencyType == "Weekly")
                {
                    // Whole days between the bounds, truncated: a span of 6.9 days counts as 6.
                    int daysInPeriod = (int)(endDate - startDate).TotalDays;
                    
                    // 1. Shift window if exactly 7 days are selected
                    if (daysInPeriod == 7)
                    {
                        // The requested bounds are replaced by a window ending today. The rows are
                        // fetched again because the first fetch covered the old window.
                        startDate = DateTime.Today.AddDays(-6);
                        endDate = DateTime.Today;
                        data = await _repo.GetTrendDataRaw(orgId, divisionIds, startDate, endDate);
                    }

                    // 2. Recalculate days in period and set the dynamic "Last X days" message
                    daysInPeriod = (int)(endDate - startDate).TotalDays;
                    // After the shift the span is Today minus Today−6, which is 6, so the caption
                    // reads "Shows Last 6 days from Current day". An unshifted 10-day request
                    // reads "Shows Last 10 days from Current day".
                    weekSubTitle = $"Shows Last {daysInPeriod} days from Current day";
                }

                var timeline = new List<TimelinePeriod>();

                if (frequencyType == "Monthly")
                {
                    // Both bounds are snapped to the first of their month and compared
                    // inclusively. A window from the 15th of January to the 3rd of March yields
                    // January, February and March buckets, although the first and last months are
                    // only partly inside the request.
                    var cursor = new DateTime(startDate.Year, startDate.Month, 1);
                    var limit = new DateTime(endDate.Year, endDate.Month, 1);
                    while (cursor <= limit)
                    {
                        // Last day of the month: a cursor on the 1st of February gives the 28th or
                        // 29th. Rows are compared by `.Date` below, so the whole last day counts.
                        var monthEnd = cursor.AddMonths(1).AddDays(-1);
                        // Titles hold only the invariant month abbreviation, so buckets from
                        // different years share a title such as "Jan".
                        timeline.Add(new TimelinePeriod { Title = cursor.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture), Subtitle = "", From = cursor, To = monthEnd });
                        cursor = cursor.AddMonths(1);
                    }
                }
                else if (frequencyType == "Weekly")
                {
                    // Recomputed from the possibly shifted bounds. A zero-day window, where start
                    // and end fall on one day, is treated as 7 days. It then produces seven
                    // one-day slices that run forward past `endDate`.
                    int daysInPeriod = (int)(endDate - startDate).TotalDays;
                    if (daysInPeriod == 0) daysInPeriod = 7; 

                    // At most seven slices, one per day when the span is shorter. Days are split
                    // as evenly as whole days allow, and the leftover days go to the earliest
                    // slices. For 10 days, base is 1 and remainder is 3, giving slices of 2, 2, 2,
                    // 1, 1, 1, 1 days. For 5 days there are five 1-day slices.
                    int slicesCount = Math.Min(7, Math.Max(1, daysInPeriod));
                    int baseSliceDays = daysInPeriod / slicesCount;
                    int remainder = daysInPeriod % slicesCount;

                    // Slices are laid end to end from `startDate`, keeping its time of day. The
                    // last slice therefore ends exactly `daysInPeriod` whole days after
                    // `startDate`.
                    var cursor = startDate;
                    for (int i = 0; i < slicesCount; i++)
                    {
                        int currentSliceDays = baseSliceDays + (i < remainder ? 1 : 0);
                        var sliceEnd = cursor.AddDays(currentSliceDays);
                        
                        // The label is the slice's start day in invariant format, such as "Mar
                        // 05".
                        string weekTitle = $"{cursor.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture)} {cursor.ToString("dd", System.Globalization.CultureInfo.InvariantCulture)}";

                        timeline.Add(new TimelinePeriod
                        {
                            Title = weekTitle, 
                            Subtitle = weekSubTitle, 
                            From = cursor,
                            To = sliceEnd
                        });
                        
                        // The next slice starts where this one ended. That shared boundary day is
                        // why matching excludes `To` on every slice except the last.
                        cursor = sliceEnd;
                    }
                }
                else if (frequencyType == "Yearly")
                {
                    // Yearly buckets run from 1 January of `startDate`'s year through 31 December
                    // of `endDate`'s year. The days inside those years are ignored, so partial
                    // years become whole-year buckets.
                    var cursor = new DateTime(startDate.Year, 1, 1);
                    var limit = new DateTime(endDate.Year, 1, 1);
                    while (cursor <= limit)
                    {
                        var yearEnd = cursor.AddYears(1).AddDays(-1);
                        timeline.Add(new TimelinePeriod { Title = cursor.Year.ToString(), Subtitle = "", From = cursor, To = yearEnd });
                        cursor = cursor.AddYears(1);
                    }
                }

                // Every fetched division appears in every bucket, so all chart series have the
                // same length and stay aligned even where a division has no rows.
                foreach (var period in timeline)
                {
                    // Rows without a `Date` are never counted in this branch. For each bucket the
                    // whole data list is scanned once per division. The last-slice test compares
                    // `TimelinePeriod` references, which distinguishes the final slice because
                    // every slice is a separate object.
                    var divsDataForPeriod = divisions.Select(div => 
                    {
                        // All matching raw rows in the period are summed, so a division with
                        // several rows inside one month or year shows their total count and hours.
                        var divRawData = data.Where(d => 
                            d.Date.HasValue && 
                            d.Date.Value.Date >= period.From.Date && 
                            (frequencyType == "Weekly" && period != timeline[timeline.Count - 1] ? d.Date.Value.Date < period.To.Date : d.Date.Value.Date <= period.To.Date) && 
                            d.DivisionId == div.Id
                        ).ToList();

                        // `Sum` over no rows yields 0, so divisions without rows in the bucket get
                        // explicit zero entries.
                        return new MonthlyDivisionDataDto
                        {
                            DivisionName = div.DivisionName,
                            Count = divRawData.Sum(d => d.Count),
                            TotalHours = divRawData.Sum(d => d.TotalHours)
                        };
                    }).ToList();

                    grouped.Add(new DivisionTrendWidgetResponseDto
                    {
                        GroupTitle = period.Title,
                        GroupSubtitle = period.Subtitle, 
                        Data = divsDataForPeriod
                    });
                }
            }
            else
            {
                // Any other frequency type groups rows by calendar day in ascending order, filing
                // a missing `Date` under today. Within a day, rows without a `DivisionId` are
                // dropped. The rest are listed one entry per row without summing, so two rows for
                // one division on one day give two entries. A division id not in the fetched list
                // is named "Unknown". Titles use "MMM-dd" with the current culture, unlike the
                // invariant titles above.
                grouped = data.GroupBy(d => d.Date?.Date ?? DateTime.Today).OrderBy(g => g.Key).Select(g => new DivisionTrendWidgetResponseDto
                {
                    GroupTitle = g.Key.ToString("MMM-dd"), 
                    Data = g.Where(i => i.DivisionId.HasValue).Select(i => new MonthlyDivisionDataDto
                    {
                        DivisionName = divisions.FirstOrDefault(d => d.Id == i.DivisionId.Value)?.DivisionName ?? "Unknown",
                        Count = i.Count,
                        TotalHours = i.TotalHours
                    }).ToList()
                }).ToList();
            }

            return grouped;
        }

        /// <summary>
        /// Builds a full site × division × incident-type grid of counts: one grid per year for
        /// Quarterly, and one per distinct row date otherwise. Empty site or type filters mean all
        /// sites or all types of the organization. Divisions are always all of the company. Every
        /// cell is present, with 0 where no rows match. `DayCount` repeats the window length on
        /// each grid.
        /// </summary>
        public async Task<List<DivisionIncidentBySiteWidgetResponseDto>> GetIncidentsByDivisionAndSiteWidget(
            int orgId, 
            List<int> siteIds, 
            List<int> incidentTypeIds, 
            DateTime fromDate, 
            DateTime toDate, 
            string frequencyType)
        {
            // Window length in days counting both ends, with a partial day rounded up. Two
            // midnights 30 days apart give 31, and a 30.2-day gap gives 32.
            int daysDiff = (int)Math.Ceiling((toDate - fromDate).TotalDays) + 1;
            int currentYear = DateTime.Now.Year;

            if (frequencyType == "Quarterly")
            {
                // Quarterly ignores the requested start and covers six calendar years: a `toDate`
                // in year Y starts on 1 January of Y−5. `DayCount` is then recomputed with
                // truncation instead of ceiling.
                int startAnalyticYear = toDate.Year - 5;
                fromDate = new DateTime(startAnalyticYear, 1, 1);
                
                daysDiff = (int)(toDate - fromDate).TotalDays + 1;
            }

            // The four repository calls start without being awaited so they can run concurrently.
            // `Task.WhenAll` waits for all of them and rethrows if any fails; reading `.Result`
            // afterwards does not block.
            var trendDataTask = _repo.GetDailyMonthlyDivisionTrend(orgId, siteIds, incidentTypeIds, fromDate, toDate);
            var sitesTask = _repo.GetSitesByOrgId(orgId);
            var divisionsTask = _repo.GetAllDivisionsByCompanyId(orgId);
            var incidentTypesTask = _repo.GetAllIncidentTypes(orgId);

            await Task.WhenAll(trendDataTask, sitesTask, divisionsTask, incidentTypesTask);

            var data = trendDataTask.Result;
            var allSites = sitesTask.Result;
            var allDivisions = divisionsTask.Result;
            var dbIncidentTypes = incidentTypesTask.Result;

            // A null or empty `siteIds` means every site of the organization. The same rule
            // applies to `incidentTypeIds` just below.
            var targetSiteIds = siteIds != null && siteIds.Any() ? siteIds : allSites.Select(s => s.Id).ToList();
            var targetDivisionIds = allDivisions.Select(d => d.Id).ToList();
            var targetIncidentTypeIds = incidentTypeIds != null && incidentTypeIds.Any() 
                ? incidentTypeIds 
                : dbIncidentTypes.Select(t => t.Id).ToList();

            var responseList = new List<DivisionIncidentBySiteWidgetResponseDto>();

            if (frequencyType == "Quarterly")
            {
                // Rows without a `Year` are counted under the current year, and grids are emitted
                // in ascending year order.
                var groupedData = data.GroupBy(d => d.Year ?? currentYear).OrderBy(g => g.Key);

                foreach (var yearGroup in groupedData)
                {
                    // Each cell sums matching rows by scanning the whole year group, so work grows
                    // with sites × divisions × types × rows. Site order follows `allSites`. A
                    // requested site id that the organization lacks produces no site entry. A type
                    // id missing from the type list is named "Unknown".
                    responseList.Add(new DivisionIncidentBySiteWidgetResponseDto
                    {
                        Year = yearGroup.Key,
                        DayCount = daysDiff,
                        Sites = allSites.Where(s => targetSiteIds.Contains(s.Id)).Select(s => new DivisionIncidentSiteDto
                        {
                            SiteId = s.Id,
                            SiteName = s.LocationName,
                            Divisions = allDivisions.Select(d => new DivisionIncidentDivisionDto
                            {
                                DivisionId = d.Id,
                                DivisionName = d.DivisionName,
                                Types = targetIncidentTypeIds.Select(tId => new DivisionIncidentTypeDto
                                {
                                    IncidentTypeId = tId,
                                    IncidentTypeName = dbIncidentTypes.FirstOrDefault(t => t.Id == tId)?.Name ?? "Unknown",
                                    Count = yearGroup.Where(x => x.DivisionId == d.Id && x.SiteId == s.Id && x.IncidentTypeId == tId).Sum(x => x.Count)
                                }).ToList()
                            }).ToList()
                        }).ToList()
                    });
                }
            }
            else
            {
                // Non-quarterly grids are keyed by the exact `Date` value and ordered newest
                // first. Only dates that have at least one row get a grid.
                var groupedData = data.GroupBy(d => d.Date).OrderByDescending(g => g.Key);

                foreach (var dayGroup in groupedData)
                {
                    responseList.Add(new DivisionIncidentBySiteWidgetResponseDto
                    {
                        Date = dayGroup.Key,
                        DayCount = daysDiff,
                        Sites = allSites.Where(s => targetSiteIds.Contains(s.Id)).Select(s => new DivisionIncidentSiteDto
                        {
                            SiteId = s.Id,
                            SiteName = s.LocationName,
                            Divisions = allDivisions.Select(d => new DivisionIncidentDivisionDto
                            {
                                DivisionId = d.Id,
                                DivisionName = d.DivisionName,
                                Types = targetIncidentTypeIds.Select(tId => new DivisionIncidentTypeDto
                                {
                                    IncidentTypeId = tId,
                                    IncidentTypeName = dbIncidentTypes.FirstOrDefault(t => t.Id == tId)?.Name ?? "Unknown",
                                    Count = dayGroup.Where(x => x.DivisionId == d.Id && x.SiteId == s.Id && x.IncidentTypeId == tId).Sum(x => x.Count)
                                }).ToList()
                            }).ToList()
                        }).ToList()
                    });
                }
            }

            return responseList;
        }
        
        /// <summary>
        /// Lists per-day division counts, newest day first. Rows with no `Date` are filed under
        /// today's date, and each row becomes its own division entry without summing.
        /// `DivisionId.Value` throws `InvalidOperationException` for a row without a division id,
        /// so every repository row is expected to carry one.
        /// </summary>
        public async Task<List<DateIncidentCountWidgetResponseDto>> GetDateIncidentCountWidget(int orgId, List<int> divisionIds, DateTime fromDate, DateTime toDate)
        {
            var report = await _repo.GetDateIncidentCounts(fromDate, toDate, orgId, divisionIds);

            return report.GroupBy(x => x.Date ?? DateTime.Today).Select(dayGroup => new DateIncidentCountWidgetResponseDto
            {
                Date = dayGroup.Key,
                Divisions = dayGroup.Select(x => new DateIncidentDivisionDto
                {
                    DivisionId = x.DivisionId.Value,
                    DivisionName = x.DivisionName,
                    Count = x.Count
                }).ToList()
            }).OrderByDescending(x => x.Date).ToList();
        }

        /// <summary>
        /// Groups the monthly rows by month name, number and year, listing each row's division
        /// count under its month. Months are ordered chronologically by year, then month number.
        /// Months with no rows are absent, unlike the category widgets below, which zero-fill every
        /// month.
        /// </summary>
        public async Task<List<MonthlyIncidentWidgetResponseDto>> GetAllIncidentsMonthlyWidget(List<int> divisionIds, DateTime fromDate, DateTime toDate)
        {
            var data = await _repo.GetMonthlyIncidentCounts(fromDate, toDate, divisionIds);

            return data.GroupBy(x => new { x.MonthName, x.MonthNum, x.YearNum })
                .Select(g => new MonthlyIncidentWidgetResponseDto
                {
                    MonthName = g.Key.MonthName,
                    MonthNum = g.Key.MonthNum,
                    YearNum = g.Key.YearNum,
                    Divisions = g.Select(x => new MonthlyIncidentDivisionWidget
                    {
                        DivisionId = x.DivisionId,
                        DivisionName = x.DivisionName,
                        Count = x.Count
                    }).ToList()
                })
                .OrderBy(x => x.YearNum).ThenBy(x => x.MonthNum)
                .ToList();
        }

        /// <summary>
        /// Returns one entry per calendar month of the window, each listing every safety-alert
        /// category with its count or 0. The repository receives only month and year numbers, so
        /// the day parts of `fromDate` and `toDate` play no part in this query.
        /// </summary>
        public async Task<List<SafetyAlertCategoryMonthlyWidgetResponseDto>> GetSafetyAlertCategoriesWidget(List<int> divisionIds, DateTime fromDate, DateTime toDate, string ticketType)
        {
            var categories = await _repo.GetSafetyAlertCategories();
            var counts = await _repo.GetSafetyAlertCategoryCounts(fromDate.Month, toDate.Month, fromDate.Year, toDate.Year, divisionIds, ticketType);

            var response = new List<SafetyAlertCategoryMonthlyWidgetResponseDto>();
            // Inclusive month count: November of one year to February of the next gives 12 + 2 −
            // 11 + 1 = 4. If `toDate`'s month precedes `fromDate`'s, the count is zero or negative
            // and the loop adds nothing.
            int monthsCount = ((toDate.Year - fromDate.Year) * 12) + toDate.Month - fromDate.Month + 1;

            for (int i = 0; i < monthsCount; i++)
            {
                // `AddMonths` keeps the day where it can and clamps to the month's end, so a start
                // on the 31st still lands in each following month. Only `Month` and `Year` are
                // read afterwards.
                var monthDate = fromDate.AddMonths(i);
                // `MonthName` is formatted with the current culture, unlike the invariant titles
                // of the timeline widgets.
                response.Add(new SafetyAlertCategoryMonthlyWidgetResponseDto
                {
                    MonthName = monthDate.ToString("MMM"),
                    Categories = categories.Select(cat => {
                        // Only the first matching row is used, so duplicate rows for one category
                        // and month are not added together.
                        var count = counts.FirstOrDefault(c => c.SafetyAlertCategoryId == cat.TicketCategoryId && c.MonthNum == monthDate.Month && c.YearNum == monthDate.Year);
                        return new SafetyAlertCategoryWidget
                        {
                            SafetyAlertCatId = cat.TicketCategoryId,
                            SafetyAlertCatName = cat.TicketCategoryName,
                            Count = count?.Count ?? 0
                        };
                    }).ToList()
                });
            }
            return response;
        }
        
        /// <summary>
        /// Builds a grouped bar chart: one series per requested division, each with one point per
        /// site, plus matching x-axis labels. The division list and the counts are fetched
        /// concurrently.
        /// </summary>
        public async Task<SafetyAlertSitesWidgetResponseDto> GetSafetyAlertSitesWidget(
            int orgId, 
            List<int> siteIds, 
            List<int> divisionIds, 
            DateTime fromDate, 
            DateTime toDate)
        {
            var divisionsTask = _repo.GetDivisionsByIds(orgId, divisionIds);
            var countsTask = _repo.GetSafetyAlertSitesComparison(orgId, siteIds, divisionIds, fromDate, toDate);

            await Task.WhenAll(divisionsTask, countsTask);

            var divisions = divisionsTask.Result;
            var counts = countsTask.Result;

            // Sites come only from the returned count rows, so a site with no rows has neither a
            // bar nor a label. `Distinct` relies on the equality of the `Site` objects.
            var sites = counts.Select(c => c.Site).Distinct().ToList();

            var response = new SafetyAlertSitesWidgetResponseDto();

            foreach (var div in divisions)
            {
                response.SeriesData.Add(new SafetyAlertSitesGroupDto
                {
                    DivisionName = div.DivisionName,
                    SeriesData = sites.Select(site => new SafetyAlertSitesSeriesDto
                    {
                        SiteName = site.LocationName,
                        Count = counts.FirstOrDefault(count => count.SiteId == site.Id && count.TicketCategoryId == div.Id)?.Count ?? 0
                    }).ToList()
                });
            }

            // Labels are built from the same `sites` list, in the same order as every series'
            // points, so point i of each series belongs to label i.
            response.XAxisLabels = sites.Select(s => s.LocationName).ToList();

            return response;
        }

        /// <summary>
        /// Same month-by-month, zero-filled shape as `GetSafetyAlertCategoriesWidget`, for incident
        /// categories. Counts are filtered by organization, divisions and the requested category
        /// ids. The category list itself is fetched unfiltered, so every category appears in each
        /// month.
        /// </summary>
        public async Task<List<IncidentManagementCategoryMonthlyWidgetResponseDto>> GetIncidentCategoriesWidget(int orgId, List<int> divisionIds, List<int> incidentCategoryIds, DateTime fromDate, DateTime toDate)
        {
            var categories = await _repo.GetIncidentCategories();
            var counts = await _repo.GetIncidentCategoryCounts(orgId, divisionIds, incidentCategoryIds, fromDate.Month, toDate.Month, fromDate.Year, toDate.Year);

            var response = new List<IncidentManagementCategoryMonthlyWidgetResponseDto>();
            // Same inclusive month count as above; a window inside a single month gives 1.
            int monthsCount = ((toDate.Year - fromDate.Year) * 12) + toDate.Month - fromDate.Month + 1;

            for (int i = 0; i < monthsCount; i++)
            {
                var monthDate = fromDate.AddMonths(i);
                response.Add(new IncidentManagementCategoryMonthlyWidgetResponseDto
                {
                    MonthName = monthDate.ToString("MMM"),
                    Categories = categories.Select(cat => {
                        // First match only; duplicate rows for one category and month are not
                        // summed.
                        var count = counts.FirstOrDefault(c => c.IncidentCategoryId == cat.Id && c.MonthNum == monthDate.Month && c.YearNum == monthDate.Year);
                        return new IncidentManagementCategoryWidget
                        {
                            IncidentCategoryId = cat.Id,
                            IncidentCategoryName = cat.CategoryName,
                            Count = count?.Count ?? 0
                        };
                    }).ToList()
                });
            }
            return response;
        }

        // --- Consolidated Dashboard Methods ---
        private Dictionary<string, Dictionary<string, double>> BuildReadable<T>(
            List<T> raw, 
            Func<T, string> yearSelector, 
            Func<T, string> categorySelector, 
            Func<T, double> valueSelector)
        {
            // Builds a year → category → value map from string keys given by the selectors. A
            // later row with the same year and category overwrites the earlier one rather than
            // adding to it: rows ("Y", "A", 3) then ("Y", "A", 5) leave 5. An empty list gives an
            // empty map.
            var res = new Dictionary<string, Dictionary<string, double>>();
            foreach (var x in raw)
            {
                var yr = yearSelector(x);
                if (!res.ContainsKey(yr)) res[yr] = new Dictionary<string, double>();
                res[yr][categorySelector(x)] = valueSelector(x);
            }
            return res;
        }

        /// <summary>
        /// Always returns a list with exactly one table, named `displayName` or "Metrics". Each row
        /// of `rawCurrent` becomes a category in input order. `Ftm` comes from `ftmValueSelector`,
        /// or 0 when none is given. `Ytd` comes from `ytdValueSelector`, falling back to
        /// `currentValueSelector`.
        /// </summary>
        private List<TrendMetricDto> BuildTrendTables<T>(
            List<T> rawCurrent, 
            List<T> rawComparison, 
            Func<T, string> categorySelector, 
            Func<T, double> currentValueSelector, 
            Func<T, double> ftmValueSelector = null, 
            Func<T, double> ytdValueSelector = null,
            string displayName = null)
        {
            var trendTables = new List<TrendMetricDto>();
            var table = new TrendMetricDto { MetricName = displayName ?? "Metrics" };

            foreach (var x in rawCurrent)
            {
                table.Categories.Add(new TrendCategoryCountDto 
                {
                    CategoryName = categorySelector(x),
                    Ftm = ftmValueSelector != null ? ftmValueSelector(x) : 0,
                    Ytd = ytdValueSelector != null ? ytdValueSelector(x) : currentValueSelector(x)
                });
            }

            // An empty input still yields one "No Data" placeholder category with zeros, so the
            // table never has an empty category list.
            if (!table.Categories.Any())
            {
                table.Categories.Add(new TrendCategoryCountDto { CategoryName = "No Data", Ftm = 0, Ytd = 0 });
            }

            trendTables.Add(table);
            return trendTables;
        }
        
        /// <summary>
        /// Assembles every section of the consolidated dashboard in one response, with repository
        /// calls awaited one after another. Long-term sections are year-keyed maps from
        /// `BuildReadable`; previous scopes use the same window moved back one year. Monthly and
        /// Yearly requests also get month buckets. The short-term sections are trend tables pairing
        /// a 90-day window ending at `toDate`, as `Ftm`, with the full window, as `Ytd`.
        /// </summary>
        public async Task<DashboardConsolidatedResponseDto> GetConsolidatedDashboardData(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate, string frequencyType)
        {
            var result = new DashboardConsolidatedResponseDto();
            
            var rawTables = await _repo.DashboardTableCover(orgId, siteIds, divisionIds, fromDate, toDate, fromDate, fromDate);
            // `TableWidget` must be filled before the month loop, which reads its "safety_walk",
            // "corp_safety_audit" and "supv_safe_act_audit" entries. Those are found only when the
            // repository's `ModuleName` values equal these strings exactly.
            result.TableWidget = BuildReadable(rawTables, x => x.Year, x => x.ModuleName, x => x.Ytd);

            var rawCurrentIncident = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, fromDate, toDate, "Total Incidents");
            // The previous scope shifts both bounds back one year. `AddYears` maps 29 February to
            // 28 February.
            var rawPrevIncident = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, fromDate.AddYears(-1), toDate.AddYears(-1), "Total Incidents");
            
            result.OshaPreventableIncidents.CurrentScope = BuildReadable(rawCurrentIncident, x => x.Year, x => x.ModuleName, x => x.Count);
            result.OshaPreventableIncidents.PreviousScope = BuildReadable(rawPrevIncident, x => x.Year, x => x.ModuleName, x => x.Count);

            var rawCurrentInjured = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, fromDate, toDate, "Total Injured");
            var rawPrevInjured = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, fromDate.AddYears(-1), toDate.AddYears(-1), "Total Injured");

            result.InjuredPersonalIncidents.CurrentScope = BuildReadable(rawCurrentInjured, x => x.Year, x => x.ModuleName, x => x.Count);
            result.InjuredPersonalIncidents.PreviousScope = BuildReadable(rawPrevInjured, x => x.Year, x => x.ModuleName, x => x.Count);

            var rawTotalRecordables = await _repo.GetTotalRecordable(orgId, siteIds, divisionIds, fromDate, toDate);
            result.TotalRecordables.CurrentScope = BuildReadable(rawTotalRecordables, x => x.Year, x => x.Name, x => x.Count);

            var rawRaffHours = await _repo.GetRaffTotalHours(orgId, siteIds, divisionIds, fromDate, toDate);
            result.RaffTotalHours = BuildReadable(rawRaffHours, x => x.Year, x => x.ModuleName, x => x.Count);

            result.MinorTotalRecordables = BuildReadable(rawCurrentInjured, x => x.Year, x => x.ModuleName, x => x.Count);

            var rawSafetyAlerts = await _repo.GetSafetyAlertsAppComparison(orgId, siteIds, divisionIds, fromDate, toDate);
            // `CustomSafetyAlerts` must also exist before the month loop, which reads it under the
            // key "custom_safety_alerts".
            result.CustomSafetyAlerts = BuildReadable(rawSafetyAlerts, x => x.Year, x => x.ModuleName, x => x.Count);

            // Month buckets are built for Monthly and Yearly only. Other frequency types leave
            // this `CurrentScope` as the response DTO created it.
            if (frequencyType == "Monthly" || frequencyType == "Yearly")
            {
                var orderedData = new Dictionary<string, Dictionary<string, double>>();
                // Both bounds snap to the first of their month and the loop is inclusive, so
                // January through March gives three buckets.
                var currentFromDate = new DateTime(fromDate.Year, fromDate.Month, 1);
                var currentToDate = new DateTime(toDate.Year, toDate.Month, 1);

                while (currentFromDate <= currentToDate)
                {
                    var periodEnd = currentFromDate.AddMonths(1).AddDays(-1);
                    // Labels include the year, so the same month in different years stays a
                    // distinct key.
                    var periodLabel = currentFromDate.ToString("MMM-yyyy");
                    var periodData = new Dictionary<string, double>();

                    // Each month period starts and ends within one year, so `SumMetricForPeriod`
                    // only takes its same-year branch. Every month of year Y therefore receives
                    // year Y's whole value for the metric: a stored 40 shows 40 in each month of
                    // that year.
                    SumMetricForPeriod(periodData, "custom_safety_alerts", result.CustomSafetyAlerts, currentFromDate, periodEnd);
                    SumMetricForPeriod(periodData, "safety_walk", result.TableWidget, currentFromDate, periodEnd);
                    SumMetricForPeriod(periodData, "corp_safety_audit", result.TableWidget, currentFromDate, periodEnd);
                    SumMetricForPeriod(periodData, "supv_safe_act_audit", result.TableWidget, currentFromDate, periodEnd);

                    orderedData[periodLabel] = periodData;
                    currentFromDate = currentFromDate.AddMonths(1);
                }
                result.AllDashboardTablesShortTerm.CurrentScope = orderedData;
            }

            // The FTM window is the 90 days before `toDate`; YTD uses the full window. Results are
            // joined by `ModuleName`. A module missing from the 90-day rows gets `Ftm` 0, and
            // modules found only in the 90-day rows do not appear.
            var ftmTables = await _repo.DashboardTableCover(orgId, siteIds, divisionIds, toDate.AddDays(-90), toDate, fromDate, fromDate);
            var ytdTables = await _repo.DashboardTableCover(orgId, siteIds, divisionIds, fromDate, toDate, fromDate, fromDate);
            // Each section is cleared before `AddRange`, so it holds only what this call builds,
            // whatever the DTO started with.
            result.AllDashboardTablesShortTerm.TrendTables.Clear();
            result.AllDashboardTablesShortTerm.TrendTables.AddRange(BuildTrendTables(ytdTables, null, x => x.ModuleName, x => x.Ytd, x => ftmTables.FirstOrDefault(t => t.ModuleName == x.ModuleName)?.Ftm ?? 0, x => x.Ytd));

            var ftmRecordable = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, toDate.AddDays(-90), toDate, "Total Incidents");
            var ytdRecordable = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, fromDate, toDate, "Total Incidents");
            result.WorkerRecordable.TrendTables.Clear();
            result.WorkerRecordable.TrendTables.AddRange(BuildTrendTables(ytdRecordable, null, x => x.ModuleName, x => x.Count, x => ftmRecordable.FirstOrDefault(t => t.ModuleName == x.ModuleName)?.Count ?? 0, x => x.Count));

            var ftmInjured = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, toDate.AddDays(-90), toDate, "Total Injured");
            var ytdInjured = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, fromDate, toDate, "Total Injured");
            result.MinorRecordable.TrendTables.Clear();
            result.MinorRecordable.TrendTables.AddRange(BuildTrendTables(ytdInjured, null, x => x.ModuleName, x => x.Count, x => ftmInjured.FirstOrDefault(t => t.ModuleName == x.ModuleName)?.Count ?? 0, x => x.Count));

            var ftmSafetyAlerts = await _repo.GetSafetyAlertsAppComparison(orgId, siteIds, divisionIds, toDate.AddDays(-90), toDate);
            var ytdSafetyAlerts = await _repo.GetSafetyAlertsAppComparison(orgId, siteIds, divisionIds, fromDate, toDate);
            result.CustomSafetyAlertsShortTerm.TrendTables.Clear();
            result.CustomSafetyAlertsShortTerm.TrendTables.AddRange(BuildTrendTables(ytdSafetyAlerts, null, x => x.ModuleName, x => x.Count, x => ftmSafetyAlerts.FirstOrDefault(t => t.ModuleName == x.ModuleName)?.Count ?? 0, x => x.Count));

            var ftmSA = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, toDate.AddDays(-90), toDate, "Safety Walk");
            var ytdSA = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, fromDate, toDate, "Safety Walk");
            // Cleared once; the next two blocks append. This gives three tables in order: Safety
            // Walk, Corporate Safety Audit, Safety Field Audit.
            result.TotalSafetyAlert.TrendTables.Clear();
            // For these tables the category is the `Year` string, and the FTM match is by `Year`
            // rather than `ModuleName`.
            result.TotalSafetyAlert.TrendTables.AddRange(BuildTrendTables(ytdSA, null, x => x.Year, x => x.Count, x => ftmSA.FirstOrDefault(t => t.Year == x.Year)?.Count ?? 0, x => x.Count, "Safety Walk"));

            var ftmCSA = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, toDate.AddDays(-90), toDate, "Corporate Safety Audit");
            var ytdCSA = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, fromDate, toDate, "Corporate Safety Audit");
            result.TotalSafetyAlert.TrendTables.AddRange(BuildTrendTables(ytdCSA, null, x => x.Year, x => x.Count, x => ftmCSA.FirstOrDefault(t => t.Year == x.Year)?.Count ?? 0, x => x.Count, "Corporate Safety Audit"));

            var ftmSFA = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, toDate.AddDays(-90), toDate, "Safety Field Audit");
            var ytdSFA = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, fromDate, toDate, "Safety Field Audit");
            result.TotalSafetyAlert.TrendTables.AddRange(BuildTrendTables(ytdSFA, null, x => x.Year, x => x.Count, x => ftmSFA.FirstOrDefault(t => t.Year == x.Year)?.Count ?? 0, x => x.Count, "Safety Field Audit"));

            var ftmIR = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, toDate.AddDays(-90), toDate, "Total Incidents");
            var ytdIR = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, fromDate, toDate, "Total Incidents");
            var rawActionCurr = await _repo.GetTotalActionAndResolved(orgId, siteIds, divisionIds, fromDate, toDate, fromDate, fromDate);
            var rawActionPrev = await _repo.GetTotalActionAndResolved(orgId, siteIds, divisionIds, fromDate.AddYears(-1), toDate.AddYears(-1), fromDate, fromDate);

            // One table per current action row, titled with its `Year`. The "< 24 Hours" `Ftm` is
            // looked up by `Year` in the 90-day incident totals, with 0 when absent.
            result.IncidentRepotingSpeed.TrendTables.Clear();
            foreach(var item in rawActionCurr)
            {
                result.IncidentRepotingSpeed.TrendTables.Add(new TrendMetricDto 
                {
                    MetricName = item.Year,
                    Categories = new List<TrendCategoryCountDto>
                    {
                        new TrendCategoryCountDto { CategoryName = "< 24 Hours", Ftm = ftmIR.FirstOrDefault(t => t.Year == item.Year)?.Count ?? 0, Ytd = item.Count },
                        new TrendCategoryCountDto { CategoryName = "48 Hours", Ftm = rawActionPrev.FirstOrDefault(t => t.ModuleName == item.ModuleName)?.Count ?? 0, Ytd = item.Count2 },
                    }
                });
            }

            var rawSafetyWalkCurr = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, fromDate, toDate, "Safety Walk");
            // Both sections are built from the same rows but as separate dictionary instances, so
            // changing one does not change the other.
            result.SafetyWalkSafetyObservation.CurrentScope = BuildReadable(rawSafetyWalkCurr, x => x.Year, x => x.ModuleName, x => x.Count);
            result.MonthlyToYearlyTrend.CurrentScope = BuildReadable(rawSafetyWalkCurr, x => x.Year, x => x.ModuleName, x => x.Count);

            return result;
        }
        /// <summary>
        /// Builds an FTM/YTD table tree from one flat repository result: site → module →
        /// categories, and departments → categories. Names come from three lookup results fetched
        /// concurrently. Null `siteIds` or `divisionIds` are passed on as empty lists. Sites appear
        /// in the order their first row arrives; modules are ordered by id.
        /// </summary>
        public async Task<List<TableWidgetResponseDto>> GetTableWidget(int orgId, List<int> siteIds, List<int> divisionIds, DateTime currentDate, DateTime prevYearDate)
        {
            var siteDataTask = _repo.GetFtmYtd(orgId, siteIds ?? new List<int>(), divisionIds ?? new List<int>(), currentDate, prevYearDate);
            var siteNamesTask = _repo.GetSiteNamesOnly(orgId);
            var deptNamesTask = _repo.GetDepartmentNamesOnly(orgId);
            var categoryNamesTask = _repo.GetAllCategoryNames();

            await Task.WhenAll(siteDataTask, siteNamesTask, deptNamesTask, categoryNamesTask);

            var siteData = siteDataTask.Result;
            var siteNames = siteNamesTask.Result;
            var departmentNames = deptNamesTask.Result;
            var categoryNames = categoryNamesTask.Result;

            var responseList = siteData.GroupBy(r => r.SiteId).Select(siteGroup => new TableWidgetResponseDto
            {
                OrgId = orgId,
                SiteId = siteGroup.Key,
                SiteName = siteNames.ContainsKey(siteGroup.Key) ? siteNames[siteGroup.Key] : "Unknown Site",
                Modules = siteGroup.GroupBy(r => r.ModuleId).Select(moduleGroup => 
                {
                    // A module id unknown to the registry returns null here and is shown as
                    // "Unknown Module".
                    var moduleConfig = LaggingIndicatorModuleRegistry.GetModuleConfig(moduleGroup.Key);

                    // Rows with no department, or department 0, are module-level categories,
                    // summed per category and sorted by id. Rows with a negative `DepartmentId`
                    // fall into neither this list nor the department list.
                    var rootCategories = moduleGroup.Where(r => r.DepartmentId == null || r.DepartmentId == 0)
                        .GroupBy(r => r.CategoryId)
                        .Select(catGroup => new CategoryTableDataDto
                        {
                            CategoryId = catGroup.Key,
                            CategoryName = GetCategoryName(categoryNames, moduleGroup.Key, catGroup.Key),
                            Ftm = catGroup.Sum(r => r.Ftm),
                            Ytd = catGroup.Sum(r => r.Ytd)
                        }).OrderBy(c => c.CategoryId).ToList();

                    // Departments are sorted by name, with "Unknown Department" where the id has
                    // no name. Each department's categories are summed per category and sorted by
                    // id.
                    var departments = moduleGroup.Where(r => r.DepartmentId != null && r.DepartmentId > 0)
                        .GroupBy(r => r.DepartmentId.Value)
                        .Select(deptGroup => new DepartmentTableDataDto
                        {
                            DeptId = deptGroup.Key,
                            DeptName = departmentNames.ContainsKey(deptGroup.Key) ? departmentNames[deptGroup.Key] : "Unknown Department",
                            Categories = deptGroup.GroupBy(r => r.CategoryId).Select(catGroup => new CategoryTableDataDto
                            {
                                CategoryId = catGroup.Key,
                                CategoryName = GetCategoryName(categoryNames, moduleGroup.Key, catGroup.Key),
                                Ftm = catGroup.Sum(r => r.Ftm),
                                Ytd = catGroup.Sum(r => r.Ytd)
                            }).OrderBy(c => c.CategoryId).ToList()
                        }).OrderBy(d => d.DeptName).ToList(); 

                    // When a module has only department-level rows, its top-level categories are
                    // rebuilt by adding up the departments per category. Two departments with
                    // category 5 at `Ftm` 2 and 3 give a root category 5 with `Ftm` 5. When root
                    // rows exist, department rows are not added into them.
                    if (rootCategories.Count == 0 && departments.Count > 0)
                    {
                        rootCategories = departments.SelectMany(dept => dept.Categories)
                            .GroupBy(cat => cat.CategoryId)
                            .Select(catGroup => new CategoryTableDataDto
                            {
                                CategoryId = catGroup.Key,
                                CategoryName = catGroup.First().CategoryName,
                                Ftm = catGroup.Sum(c => c.Ftm),
                                Ytd = catGroup.Sum(c => c.Ytd)
                            }).OrderBy(c => c.CategoryId).ToList();
                    }

                    return new ModuleTableDataDto
                    {
                        ModuleId = moduleGroup.Key,
                        ModuleName = moduleConfig != null ? moduleConfig.ModuleName : "Unknown Module",
                        Categories = rootCategories,
                        Departments = departments
                    };
                }).OrderBy(m => m.ModuleId).ToList()
            }).ToList();

            return responseList;
        }
        /// <summary>
        /// Totals counts per site name, highest first. Rows are grouped by name, so two sites
        /// sharing a name are merged. All rows with a null name form a single "Unknown Site" total.
        /// </summary>
        public async Task<List<FrontPageAnalyticsDto>> GetSiteComparison(List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate)
        {
            var report = await _repo.GetSiteIncidentComparison(siteIds, divisionIds, fromDate, toDate);

            return report.GroupBy(x => x.SiteName).Select(g => new FrontPageAnalyticsDto
            {
                SiteName = g.Key ?? "Unknown Site",
                Total = g.Sum(x => x.Count)
            }).OrderByDescending(x => x.Total).ToList();
        }

        /// <summary>
        /// Totals per site, month and year, ordered by year, month, then site name. Null names
        /// become "Unknown Site" after grouping, so they sort as that text.
        /// </summary>
        public async Task<List<MinorIncidentFrontPageAnalyticsDto>> GetMinorIncidentMonthlyComparison(List<int> siteIds, List<int> divisionIds, DateTime currentFromDate, DateTime currentToDate)
        {
            var report = await _repo.GetMinorIncidentMonthlyComparison(siteIds, divisionIds, currentFromDate, currentToDate);

            return report.GroupBy(x => new { x.SiteName, x.MonthNum, x.YearNum })
                .Select(g => new MinorIncidentFrontPageAnalyticsDto
                {
                    SiteName = g.Key.SiteName ?? "Unknown Site",
                    MonthNum = g.Key.MonthNum,
                    YearNum = g.Key.YearNum,
                    Total = g.Sum(x => x.Count)
                })
                .OrderBy(x => x.YearNum)
                .ThenBy(x => x.MonthNum)
                .ThenBy(x => x.SiteName)
                .ToList();
        }
        /// <summary>
        /// Returns monthly near-miss totals for the current and previous calendar years, followed
        /// by two summary rows. The current-year row carries quarter and year-to-date fields and
        /// the average reporting time. The previous-year row carries only its average time. Years
        /// come from the server clock via `DateTime.Now`.
        /// </summary>
        public async Task<List<TrendingDataResponseDto>> GetTrendingData()
        {
            var monthlyTrendTask = _repo.GetTrendingMonthly();
            var reportingSpeedTask = _repo.GetReportingSpeedForTrend();
            
            await Task.WhenAll(monthlyTrendTask, reportingSpeedTask);

            var monthlyTrendResults = monthlyTrendTask.Result;
            var reportingSpeedResult = reportingSpeedTask.Result;

            int currentYear = DateTime.Now.Year;
            int prevYear = currentYear - 1;

            // Grouping by year, month number and name merges split rows into one total per month.
            // Months with no rows are absent from this list.
            var report = monthlyTrendResults
                .Where(x => x.Year == currentYear || x.Year == prevYear) 
                .GroupBy(x => new { x.Year, x.NumberMonth, x.MonthName })
                .Select(g => new TrendingDataResponseDto
                {
                    Year = g.Key.Year,
                    MonthNo = g.Key.NumberMonth,
                    MonthName = g.Key.MonthName ?? string.Empty,
                    NearMiss = g.Sum(x => x.Count)
                })
                .OrderBy(x => x.Year)
                .ThenBy(x => x.MonthNo)
                .ToList();

            // Reporting-speed rows are matched by a `ModuleName` equal to the year as text; a
            // missing row gives 0.
            var avgCurrentYearReportingSpeed = reportingSpeedResult.FirstOrDefault(x => x.ModuleName == currentYear.ToString())?.Count ?? 0;
            // Twelve slots, January to December, with 0 for months lacking rows. The Take/Skip
            // slices below are therefore always calendar quarters: months 1–3, 4–6, 7–9 and 10–12.
            var currentYearTrend = Enumerable.Range(1, 12).Select(m => report.Where(x => x.Year == currentYear && x.MonthNo == m).Sum(x => x.NearMiss)).ToList();
            var avgPreviousYearReportingSpeed = reportingSpeedResult.FirstOrDefault(x => x.ModuleName == prevYear.ToString())?.Count ?? 0;

            // Appended after the ordered monthly rows, so callers find both summary rows at the
            // end of the list.
            report.Add(new TrendingDataResponseDto
            {
                Year = currentYear,
                DIRQT1 = currentYearTrend.Take(3).Sum() * 2,
                DIRQT2 = currentYearTrend.Skip(3).Take(3).Sum() * 2,
                DIRQT3 = currentYearTrend.Skip(6).Take(3).Sum() * 2,
                DIRQT4 = currentYearTrend.Skip(9).Take(3).Sum() * 2,
                DIRYTD = currentYearTrend.Sum() * 2,
                AvgTime = avgCurrentYearReportingSpeed
            });

            report.Add(new TrendingDataResponseDto
            {
                Year = prevYear,
                AvgTime = avgPreviousYearReportingSpeed
            });

            return report;
        }
        /// <summary>
        /// Returns a positional list of headline figures. First comes the current year's near-miss
        /// total, then a row repeating that total with the year's average reporting time. The top
        /// division and top root cause follow when those queries return rows. The list has one to
        /// four entries, and callers read them by position.
        /// </summary>
        public async Task<List<PlotTablesDataResponseDto>> GetPlotTablesData()
        {
            var monthlyTrendTask = _repo.GetTrendingMonthly();
            var reportingSpeedTask = _repo.GetReportingSpeedForTrend();
            var regionDivTask = _repo.GetRegionDivBarCharts();
            var rootCauseTask = _repo.GetRootCauseKpiValues();

            await Task.WhenAll(monthlyTrendTask, reportingSpeedTask, regionDivTask, rootCauseTask);

            var monthlyTrendResults = monthlyTrendTask.Result;
            var reportingSpeedResult = reportingSpeedTask.Result;
            var regionDivResults = regionDivTask.Result;
            var rootCauseResults = rootCauseTask.Result;

            var reportingSpeedCurrentYear = reportingSpeedResult.FirstOrDefault(x => x.ModuleName == DateTime.Now.Year.ToString());

            var report = new List<PlotTablesDataResponseDto>();
            // Filtering to one year leaves at most one group, so this adds zero or one row. With
            // none, the next row carries a total of 0.
            var nearMissYearlyResults = monthlyTrendResults
                .Where(x => x.Year == DateTime.Now.Year)
                .GroupBy(x => x.Year)
                .Select(g => new PlotTablesDataResponseDto { TotalNearMiss = g.Sum(x => x.Count) })
                .ToList();

            report.AddRange(nearMissYearlyResults);
            report.Add(new PlotTablesDataResponseDto { 
                TotalNearMiss = report.FirstOrDefault()?.TotalNearMiss ?? 0, 
                AvgTime = reportingSpeedCurrentYear?.Count ?? 0 
            });

            // Sorting by count first makes the first group the highest-count row. Ties keep the
            // repository order because `OrderByDescending` is stable. The `GroupBy` wraps that
            // row's name and count as the key, which is read below.
            var topRegionDiv = regionDivResults
                .OrderByDescending(x => x.Count)
                .GroupBy(x => new { x.DivisionName, x.Count })
                .FirstOrDefault();

            if (topRegionDiv != null)
            {
                report.Add(new PlotTablesDataResponseDto
                {
                    DivisionName = topRegionDiv.Key.DivisionName,
                    Count = topRegionDiv.Key.Count
                });
            }

            // Same pattern: the first group holds the root cause with the highest `Total`, with
            // ties in repository order.
            var topRootCause = rootCauseResults
                .OrderByDescending(x => x.Total)
                .GroupBy(x => new { x.Total, x.ModuleName })
                .FirstOrDefault();

            if (topRootCause != null)
            {
                report.Add(new PlotTablesDataResponseDto
                {
                    TotalRootCause = topRootCause.Key.Total,
                    ModuleName = topRootCause.Key.ModuleName
                });
            }

            return report;
        }
        /// <summary>
        /// Returns every row of the configured-column query as column name / title pairs, turning
        /// null values into empty strings. No filtering happens in this method.
        /// </summary>
        public async Task<List<KeyValuePair<string, string>>> GetUnconfiguredColumn()
        {
            var allConfiguredColumns = await _repo.GetConfiguredColumnForBI();

            return allConfiguredColumns
                .Select(x => new KeyValuePair<string, string>(x.ColumnName ?? string.Empty, x.Title ?? string.Empty))
                .ToList();
        }

        /// <summary>
        /// This and the following methods up to `GetSafetyAlertReduceHours` pass their filters
        /// straight to the repository method of the same name and return its rows unchanged.
        /// </summary>
        public async Task<List<MonthlyTrendResponseDto>> GetAllCustomSafetyAlerts(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate, int month)
        {
            return await _repo.GetAllCustomSafetyAlerts(orgId, siteIds, divisionIds, fromDate, toDate, month); 
        }
        public async Task<List<CommonQueryDto>> GetAllCustomSafetyAlertSites(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate, int month)
        {
            return await _repo.GetAllCustomSafetyAlertSites(orgId, siteIds, divisionIds, fromDate, toDate, month);
        }
        public async Task<List<CommonQueryDto>> GetCustomSafetyAlertTotal(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate, int month)
        {
            return await _repo.GetCustomSafetyAlertTotal(orgId, siteIds, divisionIds, fromDate, toDate, month);
        }
        public async Task<List<MonthlyTrendResponseDto>> GetAllIncidentCategoriesDiv(int orgId, List<int> divisionIds, DateTime fromDate, DateTime toDate)
        {
            return await _repo.GetAllIncidentCategoriesDiv(orgId, divisionIds, fromDate, toDate);
        }
        public async Task<List<MonthlyTrendResponseDto>> GetSafetyWalkByCategory(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate, int month, string category)
        {
            return await _repo.GetSafetyWalkByCategory(orgId, siteIds, divisionIds, fromDate, toDate, month, category);
        }
        public async Task<List<CommonQueryDto>> GetSafetyWalkCategoryTotal(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate, string category)
        {
            return await _repo.GetSafetyWalkCategoryTotal(orgId, siteIds, divisionIds, fromDate, toDate, category);
        }
        public async Task<List<FrontPageAnalyticsDto>> GetSafetyAlertSites(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate)
        {
            return await _repo.GetSafetyAlertSites(orgId, siteIds, divisionIds, fromDate, toDate);
        }
        public async Task<List<SafetyAlertReduceHoursDto>> GetSafetyAlertReduceHours(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate)
        {
            return await _repo.GetSafetyAlertReduceHours(orgId, siteIds, divisionIds, fromDate, toDate);
        }
        /// <summary>
        /// Fetches rows and category names one after the other, then shapes them with
        /// `AggregateQuarterLaggingTrends`.
        /// </summary>
        public async Task<IEnumerable<LaggingIndicatorTrendsResponseDto>> GetLaggingIndicatorTrends(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate)
        {
            var data = await _repo.GetLaggingIndicatorTrends(orgId, siteIds, divisionIds, fromDate, toDate);
            var categoryNames = await _repo.GetAllCategoryNames();
            int currentYear = DateTime.Now.Year;

            return AggregateQuarterLaggingTrends(data, categoryNames, currentYear);
        }

        /// <summary>
        /// Writes one metric's total for the period into `periodData` from a year → metric map,
        /// overwriting any earlier value for that key. A null map leaves `periodData` untouched,
        /// while a map without the metric stores 0. Year keys must parse as integers, or
        /// `int.Parse` throws `FormatException`.
        /// </summary>
        private void SumMetricForPeriod(
            Dictionary<string, double> periodData, 
            string metricName, 
            Dictionary<string, Dictionary<string, double>> chartData, 
            DateTime startDate, 
            DateTime endDate)
        {
            if (chartData == null) return;

            double sum = 0;
            foreach (var yearKvp in chartData)
            {
                var yr = int.Parse(yearKvp.Key);
                
                // Check year boundaries
                if (yr < startDate.Year || yr > endDate.Year) continue; 

                // The start year adds its stored value unchanged.
                if (yr <= startDate.Year)
                {
                    if (yearKvp.Value.ContainsKey(metricName))
                    {
                        sum += Convert.ToDouble(yearKvp.Value[metricName]);
                    }
                }
                else if (yr > startDate.Year)
                {
                    if (yearKvp.Value.ContainsKey(metricName))
                    {
                        double currYtd = Convert.ToDouble(yearKvp.Value[metricName]);
                        double prevDateYtd = Convert.ToDouble(chartData.ContainsKey((yr - 1).ToString()) && chartData[(yr - 1).ToString()].ContainsKey(metricName) ? chartData[(yr - 1).ToString()][metricName] : 0);
                        double prevEnd = Convert.ToDouble(yearKvp.Value.ContainsKey("previous_year_ytd") ? yearKvp.Value["previous_year_ytd"] : 0);
                        
                        // The first year after the start adds its value minus the previous year's.
                        // With Y:10 and Y+1:25 the result is 10 + (25 − 10) = 25.
                        if (yr == startDate.Year + 1)
                        {
                            sum += currYtd - prevDateYtd;
                        }
                        else
                        {
                            // Later years also subtract their own "previous_year_ytd" entry, using
                            // 0 when it is absent.
                            sum += (currYtd - prevDateYtd) - prevEnd;
                        }
                    }
                }
            }
            periodData[metricName] = sum;
        }

        /// <summary>
        /// Compares two windows per module and category. For every key found in either window it
        /// sums `Ytd` in each, and returns a two-point trend: the current window's start year
        /// first, then the previous window's. A key present in only one window gets 0 for the
        /// other. Site is not part of the key, so sites are added together.
        /// </summary>
        public async Task<List<IncidentReporter.DAL.Models.LaggingIndicatorTrendsResponseDto>> GetLaggingIndicatorYtdData(int orgId, List<int> siteIds, List<int> divisionIds, DateTime currFromDate, DateTime currToDate, DateTime prevFromDate, DateTime prevToDate)
        {
            var rawCurr = await _repo.GetLaggingIndicatorTrends(orgId, siteIds, divisionIds, currFromDate, currToDate);
            var rawPrev = await _repo.GetLaggingIndicatorTrends(orgId, siteIds, divisionIds, prevFromDate, prevToDate);
            var categoryNames = await _repo.GetAllCategoryNames();

            var results = new List<IncidentReporter.DAL.Models.LaggingIndicatorTrendsResponseDto>();
            
            var groupedCurr = rawCurr.GroupBy(x => new { x.ModuleId, x.CategoryId }).ToList();
            var groupedPrev = rawPrev.GroupBy(x => new { x.ModuleId, x.CategoryId }).ToList();
            
            // `Concat` plus `Distinct` on the anonymous keys gives the union of keys, each
            // appearing once.
            foreach (var g in groupedCurr.Concat(groupedPrev).Select(x => x.Key).Distinct())
            {
                var siteId = g.ModuleId;
                var catId = g.CategoryId;
                var catName = GetCategoryName(categoryNames, siteId, catId);
                
                // Sums are doubles and are truncated by the int casts below, so 12.7 becomes 12.
                var currYtd = rawCurr.Where(x => x.ModuleId == siteId && x.CategoryId == catId).Sum(x => Convert.ToDouble(x.Ytd));
                var prevYtd = rawPrev.Where(x => x.ModuleId == siteId && x.CategoryId == catId).Sum(x => Convert.ToDouble(x.Ytd));
                
                results.Add(new LaggingIndicatorTrendsResponseDto
                {
                    ModuleId = siteId,
                    CategoryId = catId,
                    CategoryName = catName, 
                    Trend = new System.Collections.Generic.List<IncidentReporter.DAL.Models.YearlyTrendDto> 
                    { 
                        new IncidentReporter.DAL.Models.YearlyTrendDto { Year = currFromDate.Year, Value = (int)currYtd },
                        new IncidentReporter.DAL.Models.YearlyTrendDto { Year = prevFromDate.Year, Value = (int)prevYtd }
                    }
                });
            }
            
            return results;
        }

        /// <summary>
        /// Returns up to four anonymous rows labelled from the fixed category table, in id order 1
        /// to 4. `CurrCount` and `PrevCount` are taken from the repository's `Count` and `Count2`.
        /// The two repository queries run concurrently.
        /// </summary>
        public async Task<List<object>> GetReportingSpeedYtdData(
            int orgId, 
            List<int> siteIds, 
            List<int> divisionIds, 
            DateTime currFromDate, DateTime currToDate, 
            DateTime prevFromDate, DateTime prevToDate)
        {
            var categoryRowsTask = _repo.GetReportingSpeedYtdData(orgId, siteIds, divisionIds, currFromDate, currToDate);
            var totalIncidentRowsTask = _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, currFromDate, currToDate, "Total Incidents");

            await Task.WhenAll(categoryRowsTask, totalIncidentRowsTask);

            var categoryRows = categoryRowsTask.Result;
            var totalIncidentRows = totalIncidentRowsTask.Result;

            var results = new List<object>();
            var categoryNames = new Dictionary<int, string> { 
                { 1, "Current Year" }, { 2, "Reported Within = 24hrs" }, 
                { 3, "Reported Within > 24hrs" }, { 4, "Reported Within = 48hrs" }
            };

            foreach (var kvp in categoryNames)
            {
                // Only the first row per id is used, and ids without a row are skipped rather than
                // zero-filled.
                var row = categoryRows.FirstOrDefault(x => x.CategoryId == kvp.Key);

                if (row != null)
                {
                    results.Add(new
                    {
                        CatName = kvp.Value,
                        CurrCount = row.Count,
                        PrevCount = row.Count2
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Walks the registry's module categories. For each category id present in either window,
        /// it emits one row with the previous window's count in `Ftm` and the current window's in
        /// `Ytd`, both cast to int. Output order follows the registry's enumeration.
        /// </summary>
        public async Task<List<IncidentReporter.DAL.Models.DashboardConsolidatedTableDto>> GetSafetyWalkDashboardYtdData(int orgId, List<int> siteIds, List<int> divisionIds, DateTime currFromDate, DateTime currToDate, DateTime prevFromDate, DateTime prevToDate)
        {
            var currentData = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, currFromDate, currToDate, "Safety Walk");
            var prevData = await _repo.GetSafetyAlertSafetyWalkComparison(orgId, siteIds, divisionIds, prevFromDate, prevToDate, "Safety Walk");

            var results = new List<IncidentReporter.DAL.Models.DashboardConsolidatedTableDto>();

            foreach (var kvp in LaggingIndicatorModuleRegistry.ModuleCategories)
            {
                var currentCategoryRow = currentData.FirstOrDefault(x => x.CategoryId == kvp.Key);
                var prevCategoryRow = prevData.FirstOrDefault(x => x.CategoryId == kvp.Key);

                if (currentCategoryRow != null || prevCategoryRow != null)
                {
                    results.Add(new IncidentReporter.DAL.Models.DashboardConsolidatedTableDto
                    {
                        ModuleId = kvp.Value.ModuleId,
                        ModuleName = kvp.Value.ModuleName,
                        Ftm = (int)(prevCategoryRow?.Count ?? 0),
                        Ytd = (int)(currentCategoryRow?.Count ?? 0)
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Builds the business report from a filter. `IsKpiValue` adds KPI counts per module, and
        /// `IsHrsValue` adds hours with recordable counts; a section stays as the response DTO
        /// created it when its flag is off. Quarterly widens the window to six calendar years and
        /// groups by year, ascending. Every other frequency type groups by date, newest first.
        /// </summary>
        public async Task<BusinessReportResponseDto> GetBusinessReport(BusinessReportRequestDto filter)
        {
            var result = new BusinessReportResponseDto();
            int orgId = filter.OrgId;
            List<int> siteIds = filter.SiteIds;
            List<int> divisionIds = filter.DivisionIds;
            DateTime fromDate = filter.FromDate;
            DateTime toDate = filter.ToDate;
            string frequencyType = filter.FrequencyType;
            int currentYear = DateTime.Now.Year;

            if (frequencyType == "Quarterly")
            {
                int startAnalyticYear = toDate.Year - 5;
                fromDate = new DateTime(startAnalyticYear, 1, 1);
            }

            if (filter.IsKpiValue)
            {
                var rawKpis = await _repo.GetKpiCalculations(fromDate, toDate, orgId, siteIds, divisionIds, filter.FrequencyType);
                
                if (filter.FrequencyType == "Quarterly")
                {
                    // Rows without `ModuleId` are dropped, and a missing `CalYear` counts as the
                    // current year. Within a year, rows are grouped by module name, with null as
                    // "Unknown". `ModuleId` is taken from the group's first row, and null counts
                    // are treated as 0.
                    var groupedKpis = rawKpis.Where(r => r.ModuleId.HasValue).GroupBy(r => r.CalYear ?? currentYear).OrderBy(g => g.Key);
                
                    foreach (var yearGroup in groupedKpis)
                    {
                        result.KpiCalculations.Add(new BusinessReportKpiDto
                        {
                            Year = yearGroup.Key,
                            CountsPerModule = yearGroup
                                .Where(x => x.ModuleId.HasValue)
                                .GroupBy(x => x.ModuleName ?? "Unknown")
                                .Select(g => new BusinessReportModuleCountDto
                                {
                                    ModuleId = g.First().ModuleId ?? 0,
                                    ModuleName = g.Key,
                                    Count = g.Sum(x => x.Count ?? 0)
                                }).ToList()
                        });
                    }
                }
                else
                {
                    // Only rows with both a `CalDate` and a `ModuleId` are kept, grouped per date,
                    // newest first.
                    var groupedKpis = rawKpis.Where(r => r.CalDate != null && r.ModuleId.HasValue).GroupBy(r => r.CalDate).OrderByDescending(g => g.Key);
                
                    foreach (var dayGroup in groupedKpis)
                    {
                        result.KpiCalculations.Add(new BusinessReportKpiDto
                        {
                            Date = dayGroup.Key ?? DateTime.Today,
                            CountsPerModule = dayGroup
                                .Where(x => x.ModuleId.HasValue)
                                .GroupBy(x => x.ModuleName ?? "Unknown")
                                .Select(g => new BusinessReportModuleCountDto
                                {
                                    ModuleId = g.First().ModuleId ?? 0,
                                    ModuleName = g.Key,
                                    Count = g.Sum(x => x.Count ?? 0)
                                }).ToList()
                        });
                    }
                }
            }

            if (filter.IsHrsValue)
            {
                // Hours and recordable totals are fetched one after the other over the same,
                // possibly widened, window.
                var hrsData = await _repo.GetHrsCalculations(fromDate, toDate, orgId, siteIds, divisionIds, filter.FrequencyType);
                var totalIncidentData = await _repo.GetTotalSIFPlusMin(orgId, siteIds, divisionIds, fromDate, toDate, "Total Incidents");

                if (filter.FrequencyType == "Quarterly")
                {
                    var groupedHrs = hrsData.GroupBy(d => d.Year ?? currentYear).OrderBy(g => g.Key);
                    
                    foreach (var yearGroup in groupedHrs)
                    {
                        // Null hours are skipped. Recordables are matched by comparing each row's
                        // `Year` text with the group's year number as text.
                        result.HrsCalculations.Add(new BusinessReportHrsDto
                        {
                            Year = yearGroup.Key,
                            TotalHrs = yearGroup.Where(x => x.Hrs != null).Sum(x => x.Hrs ?? 0),
                            CountRecordable = totalIncidentData.Where(x => x.Year == yearGroup.Key.ToString()).Sum(x => x.Count)
                        });
                    }
                }
                else
                {
                    // Hours rows are grouped by exact `Date`, and recordables are matched on an
                    // equal `Date`.
                    var groupedHrs = hrsData.GroupBy(d => d.Date).OrderByDescending(g => g.Key);

                    foreach (var dayGroup in groupedHrs)
                    {
                        result.HrsCalculations.Add(new BusinessReportHrsDto
                        {
                            Date = dayGroup.Key,
                            TotalHrs = dayGroup.Where(x => x.Hrs != null).Sum(x => x.Hrs ?? 0),
                            CountRecordable = totalIncidentData.Where(d => d.Date == dayGroup.Key).Sum(x => x.Count),
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For Quarterly, returns one entry per `ModuleName` group, listing each row as a timeline
        /// point. For Monthly, Weekly and Yearly, returns a single entry whose timeline has one
        /// zero-filled point per bucket. Any other frequency type returns an empty list. The
        /// slicing rules match `GetDivisionTrendWidget`.
        /// </summary>
        public async Task<List<YearlyTrendDutyManagement15DaysWidgetResponseDto>> GetDutyManagement15DaysWidget(
            int orgId,
            int moduleId,
            DateTime fromDate,
            DateTime toDate,
            string frequencyType)
        {
            int currentYear = DateTime.Now.Year;

            if (frequencyType == "Quarterly")
            {
                int startAnalyticYear = toDate.Year - 5;
                fromDate = new DateTime(startAnalyticYear, 1, 1);
            }

            // For Quarterly this fetch already covers the widened six-year window set just above.
            var data = await _repo.DutyManagement15Days(orgId, moduleId, fromDate, toDate);
            
            var response = new List<YearlyTrendDutyManagement15DaysWidgetResponseDto>();

            if (frequencyType == "Quarterly")
            {
                // Groups follow the order in which their first row appears, and rows are listed,
                // not summed.
                var groupedData = data.GroupBy(d => d.ModuleName ?? currentYear.ToString());

                foreach (var yearGroup in groupedData)
                {
                    response.Add(new YearlyTrendDutyManagement15DaysWidgetResponseDto
                    {
                        Year = yearGroup.Key, // This will be the Year in our case
                        TimeLine = yearGroup.Select(t => new YearlyTrendDutyManagement15DaysTimelineWidgetResponseDto
                        {
                            TimeLineTitle = t.SkillName,
                            Count = t.Count
                        }).ToList()
                    });
                }
            }
            else if (frequencyType == "Monthly" || frequencyType == "Yearly" || frequencyType == "Weekly")
            {
                string weekSubTitle = null;

                if (frequencyType == "Weekly")
                {
                    int daysInPeriod = (int)(toDate - fromDate).TotalDays;
                    
                    // Same shift as in `GetDivisionTrendWidget`. A 7-day request becomes the six
                    // days back to today, the data is fetched again, and the caption reads "Shows
                    // Last 6 days from Current day".
                    if (daysInPeriod == 7)
                    {
                        fromDate = DateTime.Today.AddDays(-6);
                        toDate = DateTime.Today;
                        data = await _repo.DutyManagement15Days(orgId, moduleId, fromDate, toDate);
                    }

                    daysInPeriod = (int)(toDate - fromDate).TotalDays;
                    weekSubTitle = $"Shows Last {daysInPeriod} days from Current day";
                }

                var timeline = new List<TimelinePeriod>();
                
                if (frequencyType == "Monthly")
                {
                    // Same inclusive month count as the category widgets. Each month steps from
                    // `fromDate` by `AddMonths` and is snapped to the 1st, running through its
                    // last day. `Order` holds the month number.
                    int monthsCount = ((toDate.Year - fromDate.Year) * 12) + toDate.Month - fromDate.Month + 1;
                    
                    for (int i = 0; i < monthsCount; i++)
                    {
                        var monthDate = fromDate.AddMonths(i);
                        timeline.Add(new TimelinePeriod
                        {
                            Title = monthDate.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture), 
                            Subtitle = "",
                            Order = monthDate.Month,
                            From = new DateTime(monthDate.Year, monthDate.Month, 1),
                            To = new DateTime(monthDate.Year, monthDate.Month, 1).AddMonths(1).AddDays(-1)
                        });
                    }
                }
                else if (frequencyType == "Weekly")
                {
                    // Same slicing as the division widget: a zero-day window becomes seven one-day
                    // slices, and leftover days go to the earliest slices. `Order` is the 1-based
                    // slice index.
                    int daysInPeriod = (int)(toDate - fromDate).TotalDays;
                    if (daysInPeriod == 0) daysInPeriod = 7; 

                    int slicesCount = Math.Min(7, Math.Max(1, daysInPeriod));
                    int baseSliceDays = daysInPeriod / slicesCount;
                    int remainder = daysInPeriod % slicesCount;
                    
                    var cursor = fromDate;
                    for (int i = 0; i < slicesCount; i++)
                    {
                        int currentSliceDays = baseSliceDays + (i < remainder ? 1 : 0);
                        var sliceEnd = cursor.AddDays(currentSliceDays);
                        
                        string weekTitle = $"{cursor.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture)} {cursor.ToString("dd", System.Globalization.CultureInfo.InvariantCulture)}";

                        timeline.Add(new TimelinePeriod
                        {
                            Title = weekTitle, 
                            Subtitle = weekSubTitle, 
                            Order = i + 1,
                            From = cursor,
                            To = sliceEnd
                        });
                        
                        cursor = sliceEnd;
                    }
                }
                else if (frequencyType == "Yearly")
                {
                    // Years are counted inclusively; each bucket runs 1 January–31 December, and
                    // `Order` holds the year.
                    int yearsCount = toDate.Year - fromDate.Year + 1;
                    for (int i = 0; i < yearsCount; i++)
                    {
                        var yearDate = fromDate.AddYears(i);
                        timeline.Add(new TimelinePeriod
                        {
                            Title = yearDate.Year.ToString(), 
                            Subtitle = "",
                            Order = yearDate.Year,
                            From = new DateTime(yearDate.Year, 1, 1),
                            To = new DateTime(yearDate.Year, 12, 31)
                        });
                    }
                }

                // A single entry covers the whole timeline; its label text depends only on
                // `moduleId`.
                response.Add(new YearlyTrendDutyManagement15DaysWidgetResponseDto
                {
                    Year = moduleId == 40 ? "Spill Statistics" : "Duty Management Violation",
                    GroupSubtitle = "", 
                    TimeLine = timeline.Select(t => {
                        // Weekly slices exclude their end, except the last one, so a row on a
                        // shared weekly boundary day counts in one slice only.
                        var matchedData = data.Where(d => d.CalDate >= t.From && (frequencyType == "Weekly" && t != timeline[timeline.Count - 1] ? d.CalDate < t.To : d.CalDate <= t.To)).ToList();
                        
                        // Each point sums `Count` over its matched rows, 0 when none match, and
                        // carries its slice's subtitle.
                        return new YearlyTrendDutyManagement15DaysTimelineWidgetResponseDto
                        {
                            TimeLineTitle = t.Title,
                            GroupSubtitle = t.Subtitle, 
                            Count = matchedData.Sum(d => d.Count)
                        };
                    }).ToList()
                });
            }

            return response;
        }
    }
}
