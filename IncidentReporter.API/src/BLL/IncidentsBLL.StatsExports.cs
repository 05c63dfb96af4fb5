/*
 * Builds downloadable incident reports and paged dashboard and ticket lists for the incidents
 * business layer. GetIncidentStatsReportToCSV pulls monthly statistic rows from the repository
 * into a dictionary with one list per division, keyed by id or by name. It parses each row's
 * packed incident id string and fills in a rounded-up average resolution time. It then hands the
 * dictionary to ConvertMonthlyReportToDataTable or OverallReportToDataTable, which lay the months
 * out as "MMMM yyyy" columns. The table is written to a CSV file under the configured exports
 * folder and uploaded to S3, and so is the OSHA workbook that ExportOSHA300Excel fills from a
 * template; both return the relative path, and the two list methods turn a one-based page number
 * into a skip count before calling the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Configuration;
using MySql.Data.MySqlClient;
using System.Web;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Helpers;
using System.IO;
using NLog;
using System.Data;
using System.Text.RegularExpressions;
using OfficeOpenXml;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Validates the report type, loads and post-processes statistics into
        /// incidentStatsReportData, builds a DataTable from them, writes it to a timestamped CSV
        /// file, uploads it and returns the relative path in ExportResponse. Any exception is
        /// logged and becomes an Error response with a generic message.
        /// </summary>
        public BaseResponse GetIncidentStatsReportToCSV(int orgId, int reportType, IncidentStatReportFilter reportFilter, bool extractDataToCSV = false)
        {
            var result = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Any other report type returns at once, with the message in Data and the initial
                // Fail status.
                if (reportType != (int)IncidentStatReportType.DIVISION && reportType != (int)IncidentStatReportType.MULTIPLE_DIVISION && reportType != (int)IncidentStatReportType.MULTIPLE_DIVISION_V2)
                {
                    result.Data = "Invalid report type.";
                    return result;
                }

                Dictionary<string, List<IncidentStatDBO>> incidentStatsReportData = new Dictionary<string, List<IncidentStatDBO>>();
                // Maps lower-cased English month names to month numbers. The filter months go
                // through ToLower, so "March" and "MARCH" both map to 3, and the same dictionary
                // goes to the table builders to rebuild the first day of each end of the range.
                Dictionary<string, int> months = new Dictionary<string, int>()
                {
                    { "january", 1 },
                    { "february", 2 },
                    { "march", 3 },
                    { "april", 4 },
                    { "may", 5 },
                    { "june", 6 },
                    { "july", 7 },
                    { "august", 8 },
                    { "september", 9 },
                    { "october", 10 },
                    { "november", 11 },
                    { "december", 12 }
                };
                int currentYear = DateTime.Now.Year;
                if (months.ContainsKey(reportFilter.StartMonth.ToLower()) && months.ContainsKey(reportFilter.EndMonth.ToLower()))
                {
                    // Both years must be no later than the current server year; months later in
                    // the current year still pass this check.
                    if (reportFilter.StartYear <= currentYear && reportFilter.EndYear <= currentYear)
                    {
                        if (reportType == (int)IncidentStatReportType.DIVISION)
                        {
                            // Each returned row carries a Year and Month, which the table builders
                            // match to a month column, plus resolution totals and a packed
                            // IncidentsListStr.
                            var inicidentStatsReport = _repo.GetIncidentStatReportsByDivisionId(orgId, reportFilter);
                            foreach (IncidentStatDBO issDBO in inicidentStatsReport)
                            {
                                string incListStr = issDBO.IncidentsListStr;
                                // Drops the first and last character before splitting on commas,
                                // so a value of [3,7,9] becomes 3,7,9, then the list {3,7,9} and a
                                // TotalIncidentsCount of 3. Clearing IncidentsListStr leaves only
                                // the parsed list on the object. An item that is not a number
                                // makes long.Parse throw, which ends in the catch below.
                                incListStr = incListStr.Substring(1, incListStr.Length - 2);
                                issDBO.IncidentsList = Array.ConvertAll(incListStr.Split(','), long.Parse).ToList();
                                issDBO.IncidentsListStr = null;
                                issDBO.TotalIncidentsCount = issDBO.IncidentsList.Count();
                            }
                            foreach (IncidentStatDBO isDBO in inicidentStatsReport)
                            {
                                if (isDBO.TotalResolvedIncidents > 0 && isDBO.TotalResolvedIncidents != null)
                                {
                                    // Average days per resolved incident, always rounded up: 10
                                    // resolved days over 4 resolved incidents gives 2.5 and so 3.
                                    // Rows with no resolved incidents, or a null count, get 0
                                    // instead of dividing by zero.
                                    isDBO.AvgResolutionTime = Convert.ToInt32(Math.Ceiling((double)isDBO.TotalResolvedDays / (double)isDBO.TotalResolvedIncidents));
                                }
                                else
                                {
                                    isDBO.AvgResolutionTime = 0;
                                }
                            }
                            // An empty result adds no entry, so the table builder then receives an
                            // empty dictionary.
                            if (inicidentStatsReport.Count > 0)
                                incidentStatsReportData.Add(reportFilter.DivisionId.ToString(), inicidentStatsReport);
                        }

                        else if (reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION || reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION_V2)
                        {
                            // Supplies the division ids that have statistics for this organisation
                            // and filter; each one gets its own repository call below.
                            var incidentIdDivisionIdMappings = _repo.GetDivisionIdsOfInicidentStatReport(orgId, reportFilter);

                            foreach (int divisionId in incidentIdDivisionIdMappings)
                            {
                                // The shared filter object is changed so that the per-division
                                // query uses this id. After the loop it still holds the last
                                // division id, which is what the incident name lookup further down
                                // receives.
                                reportFilter.DivisionId = divisionId; //setting the division id every time
                                var incidentStatsReport = _repo.GetIncidentStatReportsByDivisionId(orgId, reportFilter);

                                #region converting the idlist from string to List
                                foreach (IncidentStatDBO issDBO in incidentStatsReport)
                                {
                                    string incidentListStr = issDBO.IncidentsListStr;
                                    incidentListStr = incidentListStr.Substring(1, incidentListStr.Length - 2);
                                    issDBO.IncidentsList = Array.ConvertAll(incidentListStr.Split(','), long.Parse).ToList();
                                    issDBO.IncidentsListStr = null;
                                    issDBO.TotalIncidentsCount = issDBO.IncidentsList.Count();
                                }
                                #endregion

                                if (reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION)
                                {
                                    foreach (IncidentStatDBO isDBO in incidentStatsReport)
                                    {
                                        if (isDBO.TotalResolvedIncidents > 0 && isDBO.TotalResolvedIncidents != null)
                                        {
                                            isDBO.AvgResolutionTime = Convert.ToInt32(Math.Ceiling((double)isDBO.TotalResolvedDays / (double)isDBO.TotalResolvedIncidents));
                                        }
                                        else
                                        {
                                            isDBO.AvgResolutionTime = 0;
                                        }
                                    }
                                    incidentStatsReportData.Add(divisionId.ToString(), incidentStatsReport);
                                }
                                else if (reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION_V2)
                                {
                                    // The V2 report keys its entry by the division name from the
                                    // first row instead of the numeric id, so that name is shown
                                    // in the IncidentType column of the overall table.
                                    // Dictionary.Add throws if two divisions share a name.
                                    string divisionName = incidentStatsReport[0].DivisionName;
                                    foreach (IncidentStatDBO isDBO in incidentStatsReport)
                                    {
                                        if (isDBO.TotalResolvedIncidents > 0 && isDBO.TotalResolvedIncidents != null)
                                        {
                                            isDBO.AvgResolutionTime = Convert.ToInt32(Math.Ceiling((double)isDBO.TotalResolvedDays / (double)isDBO.TotalResolvedIncidents));
                                        }
                                        else
                                        {
                                            isDBO.AvgResolutionTime = 0;
                                        }
                                    }
                                    incidentStatsReportData.Add(divisionName, incidentStatsReport);
                                }

                            }
                        }

                    }
                    else
                    {
                        result.Message = "The report cannot be calculated for a future dates, Please enter valid start/end year";
                    }
                }
                else
                {
                    result.Message = "Please Enter valid Month";
                }

                #region Export To CSV - Generating CSV File
                // Looks up the name by whatever DivisionId the filter holds at this point; in the
                // monthly table it becomes the header of the first column.
                string incidentName = _repo.GetIncidentNameByDivisionId(reportFilter.DivisionId.ToString());
                DataTable dataTable = null;
                if (reportType == (int)IncidentStatReportType.DIVISION)
                {
                    // One division gives five metric rows with one cell per month; several
                    // divisions give two rows per division.
                    dataTable = ConvertMonthlyReportToDataTable(incidentName, reportFilter, incidentStatsReportData, months);
                }
                else if (reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION || reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION_V2)
                {
                    dataTable = OverallReportToDataTable(incidentName, reportFilter, incidentStatsReportData, months);
                }
                #endregion

                #region Export To CSV - Getting timezone by orgid and converting utc to local
                // The organisation's time zone is read so that the file name carries the
                // organisation's local time rather than server time.
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                string timezone = organisationRepo.GetTimeZoneByOrgId(orgId);

                DateTime utcNow = DateTime.UtcNow;
                DateTime localDateTime = TimeConverter.LocalTime(utcNow, timezone);
                #endregion

                #region Export To CSV -- Write Data To CSV file
                string incidentExportFolder = ConfigurationManager.AppSettings["INCIDENTS_EXPORTS_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];

                // The configured exports folder is combined with the local timestamp in the
                // EXPORTED_FILE_DATE_FORMAT setting. That one relative path serves as the physical
                // file location under the site root, as the S3 key and as the FilePath returned to
                // the caller.
                string fileName = Path.Combine(incidentExportFolder, string.Format("IR365_Incidents_{0}{1}", localDateTime.ToString(dateFormat), ".csv"));
                // MapPath needs a live HttpContext, so this method only works inside a web
                // request.
                string exportedFilePhysicalPath = HttpContext.Current.Server.MapPath(Path.Combine("~", fileName));
                // The file is written before the upload because the upload reads from the physical
                // path just written.
                ExcelHelper.WriteDataToCSV(dataTable, exportedFilePhysicalPath);
                AttachmentsHelper.UploadFileToS3(exportedFilePhysicalPath, fileName);
                #endregion

                result.Status = ResponseStatus.Success;
                result.Data = new BaseResponseData()
                {
                    ExportResponse = new ExportResponse()
                    {
                        FilePath = fileName
                    }
                };

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, repository calls, file writing or upload all end here;
                // the caller gets Error and the generic message, while the details go to the log.
                LogError(ex, null, "GetIncidentStatsReportToCSV");
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }

        /// <summary>
        /// Builds a table with IncidentType and Stats columns followed by one column per month of
        /// the filter range. Each dictionary entry gets two rows, average resolution time and
        /// resolved count, and months with no statistic row stay 0.
        /// </summary>
        public DataTable OverallReportToDataTable(string incidentName, IncidentStatReportFilter reportFilter,
            Dictionary<string, List<IncidentStatDBO>> incidentStatsReportData, Dictionary<string, int> months)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("IncidentType");
            dataTable.Columns.Add("Stats");

            // Both bounds are the first day of their month, so the loop below includes the end
            // month; a start after the end leaves no month columns.
            DateTime startDate = new DateTime(reportFilter.StartYear, months[reportFilter.StartMonth.ToLower()], 1);
            DateTime endDate = new DateTime(reportFilter.EndYear, months[reportFilter.EndMonth.ToLower()], 1);

            List<string> monthsYear = new List<string>();
            // Example: November through February of the next year gives four columns, each named
            // with ToString("MMMM yyyy") under the current culture.
            while (startDate <= endDate)
            {
                string monthName = startDate.ToString("MMMM yyyy");
                monthsYear.Add(monthName);
                startDate = startDate.AddMonths(1);
            }

            for (int i = 0; i < monthsYear.Count; i++)
            {
                dataTable.Columns.Add(monthsYear[i]);
            }

            DataRow dataRow, dataRow1 = null;
            foreach (string key in incidentStatsReportData.Keys.ToList())
            {
                dataRow = dataTable.NewRow();
                dataRow1 = dataTable.NewRow();

                dataRow["IncidentType"] = key;
                // The second row's type cell is blank, so each division name appears once, above
                // its pair of rows.
                dataRow1["IncidentType"] = string.Empty;
                dataRow["Stats"] = "Average Resolution Time (in days)";
                dataRow1["Stats"] = "Total Incidents Resolved";

                foreach (var cols in monthsYear)
                {
                    // Every month cell starts at 0, so months without statistics still export as
                    // zero.
                    dataRow[cols] = 0;
                    dataRow1[cols] = 0;
                }

                foreach (IncidentStatDBO isDBO in incidentStatsReportData[key])
                {
                    // Each statistic row is formatted like the column names and matched
                    // case-insensitively. Rows outside the range match no column and are skipped,
                    // and a later row for the same month overwrites an earlier one. A null Year or
                    // Month gives a year or month of 0, which the DateTime constructor rejects
                    // with an exception.
                    DateTime startMonth = new DateTime(isDBO.Year ?? 0, isDBO.Month ?? 0, 1);
                    string filterdate = startMonth.ToString("MMMM yyyy");
                    foreach (string date in monthsYear)
                    {
                        if (filterdate.ToLower().Equals(date.ToLower()))
                        {
                            dataRow[date] = isDBO.AvgResolutionTime ?? 0;
                            dataRow1[date] = isDBO.TotalResolvedIncidents ?? 0;
                        }
                    }
                }
                dataTable.Rows.Add(dataRow);
                dataTable.Rows.Add(dataRow1);
            }

            return dataTable;
        }

        /// <summary>
        /// Builds the single-division table. The first column is headed by incidentName and holds
        /// five metric labels, followed by one column per month in the range. The cells hold the
        /// monthly total incidents, resolved incidents, and the maximum, minimum and average days
        /// to resolve.
        /// </summary>
        public DataTable ConvertMonthlyReportToDataTable(string incidentName, IncidentStatReportFilter reportFilter,
            Dictionary<string, List<IncidentStatDBO>> incidentStatsReportData, Dictionary<string, int> months)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add(incidentName);

            DateTime startDate = new DateTime(reportFilter.StartYear, months[reportFilter.StartMonth.ToLower()], 1);
            DateTime endDate = new DateTime(reportFilter.EndYear, months[reportFilter.EndMonth.ToLower()], 1);
            List<string> monthsYear = new List<string>();
            while (startDate <= endDate)
            {
                string monthName = startDate.ToString("MMMM yyyy");
                monthsYear.Add(monthName);
                startDate = startDate.AddMonths(1);
            }

            for (int i = 0; i < monthsYear.Count; i++)
            {
                dataTable.Columns.Add(monthsYear[i]);
            }

            // The five rows are created once, outside the key loop, so this layout expects the
            // single entry at most that the DIVISION path stores.
            DataRow dataRow, dataRow1, dataRow2, dataRow3, dataRow4 = null;
            List<string> keys = incidentStatsReportData.Keys.ToList();

            dataRow = dataTable.NewRow();
            dataRow1 = dataTable.NewRow();
            dataRow2 = dataTable.NewRow();
            dataRow3 = dataTable.NewRow();
            dataRow4 = dataTable.NewRow();

            dataRow[incidentName] = "Total Number of Incidents";
            dataRow1[incidentName] = "Total Number of Incidents Resolved";
            dataRow2[incidentName] = "Maximum time to resolve";
            dataRow3[incidentName] = "Minimum time to resolve";
            dataRow4[incidentName] = "Average time to resolve";

            foreach (string key in keys)
            {
                foreach (string cols in monthsYear)
                {
                    dataRow[cols] = 0;
                    dataRow1[cols] = 0;
                    dataRow2[cols] = 0;
                    dataRow3[cols] = 0;
                    dataRow4[cols] = 0;
                }

                foreach (IncidentStatDBO isDBO in incidentStatsReportData[key])
                {
                    DateTime startMonth = new DateTime(isDBO.Year ?? 0, isDBO.Month ?? 0, 1);
                    string filterdate = startMonth.ToString("MMMM yyyy");

                    foreach (string date in monthsYear)
                    {
                        if (filterdate.ToLower().Equals(date.ToLower()))
                        {
                            // TotalIncidentsCount comes from the parsed id list, not from a
                            // repository count; nullable figures fall back to 0.
                            dataRow[date] = isDBO.TotalIncidentsCount;
                            dataRow1[date] = isDBO.TotalResolvedIncidents != null ? (int)isDBO.TotalResolvedIncidents : 0;
                            dataRow2[date] = isDBO.MaxResolvedDays != null ? (int)isDBO.MaxResolvedDays : 0;
                            dataRow3[date] = isDBO.MinResolvedDays != null ? (int)isDBO.MinResolvedDays : 0;
                            dataRow4[date] = isDBO.AvgResolutionTime != null ? (int)isDBO.AvgResolutionTime : 0;
                        }
                    }
                }
                dataTable.Rows.Add(dataRow);
                dataTable.Rows.Add(dataRow1);
                dataTable.Rows.Add(dataRow2);
                dataTable.Rows.Add(dataRow3);
                dataTable.Rows.Add(dataRow4);
            }

            return dataTable;
        }
        /// <summary>
        /// Returns one page of dashboard incidents for the filter. When the filter names no
        /// organisations, it defaults to the organisations the current user owns.
        /// </summary>
        public BaseResponse GetAllIncidentsForDashboard(IncidentsFilter objIncidentFilter)
        {
            BaseResponse result = new BaseResponse(ResponseStatus.Success);
            try
            {
                int maxPageSize = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int totalCount = 0;

                // A null filter is replaced by a default one rather than rejected.
                if (objIncidentFilter == null) objIncidentFilter = new IncidentsFilter();

                if (objIncidentFilter.OrgId == null) objIncidentFilter.OrgId = _currentUserDetails.OwnedOrgs;

                // Caps the page size at MAX_PAGE_LIMIT; for example, a request for 500 with a
                // limit of 100 becomes 100. A missing setting converts to 0.
                objIncidentFilter.PageLimit = (objIncidentFilter.PageLimit > maxPageSize) ? maxPageSize : objIncidentFilter.PageLimit;
                #region Need to calculate skip count as repo is doing new pagination
                // PageNumber is overwritten with the number of rows to skip: page 3 with 20 per
                // page gives (3 - 1) * 20 = 40, and page 1 gives 0.
                objIncidentFilter.PageNumber = (((objIncidentFilter.PageNumber - 1) * objIncidentFilter.PageLimit));
                #endregion

                List<DashboardIncidentDBO> incidents = _repo.GetAllIncidentsForDashboard(objIncidentFilter, out totalCount);

                // The total record count is attached only when the skip count or the page size is
                // positive.
                if (objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0)
                {
                    result.Data = new BaseResponseData()
                    {
                        DashboardIncidents = incidents,
                        TotalNumberOfRecords = totalCount
                    };
                }
                else
                {
                    result.Data = new BaseResponseData()
                    {
                        DashboardIncidents = incidents
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }
        /// <summary>
        /// Lists product support tickets whose checklist answers match both the requested
        /// organisation id and the requested user id, then adds the description and severity
        /// answers to each ticket.
        /// </summary>
        public BaseResponse GetAllTickets(TicketsFilter ticketsFilter)
        {
            BaseResponse result = new BaseResponse(ResponseStatus.Fail);
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            DivisionsRepo divRepo = new DivisionsRepo(_conn);
            AppointmentsRepo appRepo = new AppointmentsRepo(_conn);
            try
            {
                int maxPageSize = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int totalCount = 0;
                int? incidentTypeIdForProductSupport = Convert.ToInt32(ConfigurationManager.AppSettings["PRODUCT_SUPPORT_DEFAULT_DIVISION_ID"]);

                if (incidentTypeIdForProductSupport == null)
                {
                    result.Message = "Incident type for product support is not present";
                    result.Status = ResponseStatus.Error;
                    return result;
                }

                if (ticketsFilter == null) ticketsFilter = new TicketsFilter();

                ticketsFilter.PageLimit = (ticketsFilter.PageLimit > maxPageSize) ? maxPageSize : ticketsFilter.PageLimit;
                #region Need to calculate skip count as repo is doing new pagination
                ticketsFilter.PageNumber = (((ticketsFilter.PageNumber - 1) * ticketsFilter.PageLimit));
                #endregion
               
                // Each call returns the incident ids whose answer to the named checklist question
                // matches the given value, within the product support incident type taken from
                // configuration.
                List<int> orgIds = _repo.GetIncidentIdsByChecklistAnswers(incidentTypeIdForProductSupport.Value, "Organisation id", ticketsFilter.OrganisationId);
                List<int> userIds = _repo.GetIncidentIdsByChecklistAnswers(incidentTypeIdForProductSupport.Value, "Login user id", ticketsFilter.UserId);

                // Intersect keeps only incidents that match both answers; for example, {4,9,12}
                // and {9,12,20} give {9,12}.
                List<int> incidentIds = orgIds.Intersect(userIds).ToList();
                // With no matching ids the repository is not called, the list is empty and
                // totalCount stays 0.
                List<TicketsDBO> incidentsFromDb = (incidentIds != null && incidentIds.Any()) ? _repo.GetIncidentsByIds(ticketsFilter, incidentIds, out totalCount) : new List<TicketsDBO>();

                foreach (TicketsDBO t in incidentsFromDb)
                {
                    // Makes one repository call per ticket for the description, plus one more when
                    // severity is missing, so the cost grows with the page size.
                    t.TicketDescription = _repo.GetChecklistAnswersByQuestion("Description", (int)t.Id);

                    if (t.TicketSeverity == null)
                        t.TicketSeverity = _repo.GetChecklistAnswersByQuestion("Severity", (int)t.Id);
                }

                // Sorting by TicketDescription happens in memory after the description lookup, so
                // it orders only the rows already on this page; other sort columns keep the order
                // the repository returned.
                if (ticketsFilter.SortingColumn == "TicketDescription" && ticketsFilter.SortingOrder == "desc")
                {
                    incidentsFromDb = incidentsFromDb.OrderByDescending(t => t.TicketDescription).ToList();
                }
                else if (ticketsFilter.SortingColumn == "TicketDescription" && ticketsFilter.SortingOrder == "asc")
                {
                    incidentsFromDb = incidentsFromDb.OrderBy(t => t.TicketDescription).ToList();
                }

                result.Status = ResponseStatus.Success;
                result.Data = (ticketsFilter.PageNumber > 0 || ticketsFilter.PageLimit > 0) ? new BaseResponseData() { Tickets = incidentsFromDb, TotalNumberOfRecords = totalCount }
                                                                                            : new BaseResponseData() { Tickets = incidentsFromDb };
                result.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }
        /// <summary>
        /// Fills the OSHA 300 Excel template from the incidents in the filter's date range, saves a
        /// timestamped copy in the exports folder, uploads it and returns its relative path.
        /// </summary>
        public BaseResponse ExportOSHA300Excel( OSHAExcelFilter oSHAExcelFilter)
        {
            BaseResponse result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Adds 23 hours, 59 minutes and 59 seconds, so a ToDate given as midnight covers
                // its whole day and becomes 23:59:59 of the same day.
                oSHAExcelFilter.ToDate = oSHAExcelFilter.ToDate.AddHours(TimeSpan.FromDays(1).TotalHours -1).AddMinutes(TimeSpan.FromHours(1).TotalMinutes - 1).AddSeconds(TimeSpan.FromMinutes(1).TotalSeconds - 1);

                var incidents = _repo.GetIncidentByDateRange(oSHAExcelFilter);
                // When no incidents fall in the range, the method returns Fail with
                // ErrorCode.DateRangeInvalid and writes no file.
                if(incidents == null || incidents.Count == 0) {
                    result.ErrorCode = ErrorCode.DateRangeInvalid;
                    return result;
                }
                // The template is opened from the path in INCIDENTS_EXCEL_OSHA_300_TEMPLATE, and
                // the filled workbook is saved under a new name below.
                using (ExcelPackage excelPackage = new ExcelPackage(new FileInfo(HttpContext.Current.Server.MapPath(Path.Combine("~", ConfigurationManager.AppSettings["INCIDENTS_EXCEL_OSHA_300_TEMPLATE"])))))
                {
                    // Holds state shared by the two sheet fillers, passed to both in order: first
                    // sheet, then second sheet, with orgOwnerID read in between. The keys hold a
                    // start row index, per-category counters and organisation details.
                    Dictionary<string, object> occurrenceData = new Dictionary<string, object>() {
                        { "divisionStartIndex", 25 },
                        { "others", 0 },
                        { "hearingLoss", 0 },
                        { "poisoning", 0 },
                        { "respiratoryCondition", 0 },
                        { "skinDisorderCount", 0 },
                        { "injuryCount", 0 },
                        { "totalCount", 0 },
                        { "orgOwnerID", 0 },
                        { "organisationName", "" },
                        { "orgAddress", "" }
                    };
                    //Fill First Sheet of excel Form 300       
                    FillForm300(excelPackage.Workbook.Worksheets[0], incidents, occurrenceData);
                    //Second sheet of form 300A
                    UserDBO userDetail = new UsersRepo(_conn).GetUserById((int)occurrenceData["orgOwnerID"]);
                    //fill 2nd sheet
                    FillForm300A(excelPackage.Workbook.Worksheets[1], oSHAExcelFilter, occurrenceData);

                    string incidentExportFolder = ConfigurationManager.AppSettings["INCIDENTS_EXPORTS_FOLDER"];
                    string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                    // Uses a UTC timestamp here, unlike the CSV export, which uses the
                    // organisation's local time.
                    string excelRelativePath = Path.Combine(incidentExportFolder, string.Format("Osha_300_form_{0}.xlsx", DateTime.UtcNow.ToString(dateFormat)));
                    string physicalPath = HttpContext.Current.Server.MapPath(Path.Combine("~", excelRelativePath));
                    // Creates the exports folder if it is absent, so the save does not depend on
                    // the folder already existing.
                    Directory.CreateDirectory(Path.GetDirectoryName(physicalPath));
                    excelPackage.SaveAs(new FileInfo(physicalPath));
                    AttachmentsHelper.UploadFileToS3(physicalPath, excelRelativePath);

                    result.Data = new BaseResponseData()
                    {
                        ExportResponse = new ExportResponse()
                        {
                            FilePath = excelRelativePath
                        }
                    };

                    result.Status = ResponseStatus.Success;
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportOSHA300Excel");
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }
    }
}
