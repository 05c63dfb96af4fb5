/*
 * Builds the API responses for reading, listing, deleting and exporting sites, and for
 * per-category incident statistics reports. GetLocationById combines one site row with calendar
 * JSON, per-module category selections, attachments, role ids, geometry, user count and images.
 * ExportActiveSitesToCSV projects the filtered sites, turns them into a DataTable through
 * ConvertSitesToDataTableAsync and EscapeCsv, writes a CSV and uploads it. GetIncidentStatsReport
 * validates months and years, then dispatches through ProcessReport to the single- or
 * multi-category builders, which parse each row's incident id string and compute average
 * resolution days. Every public method catches exceptions and reports them in the BaseResponse it
 * returns rather than throwing.
 */
using IncidentReporter.API.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net;
using System.Net.Http;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Helpers;
using System.IO;
using Twilio.Rest.Api.V2010.Account;
using NLog;
using MySql.Data.MySqlClient;
using System.Configuration;
using DataTable = System.Data.DataTable;
using Path = System.IO.Path;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Retrieves site-specific settings based on organisation ID and site ID, returning detailed site configuration.
        /// including saved categories (module metadata + selected category IDs) for all active modules.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="id"></param>
        /// <returns>Site configuration data or error status with appropriate messages</returns>
        public BaseResponse GetLocationById(int orgId, int id)
        {
            // Starts as Fail so any path that neither succeeds nor hits the catch still reports
            // failure; only the not-found branch and the catch change it to Error.
            var result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The lookup is scoped by both organisation and site id, so a site id from another
                // organisation returns null and takes the 404 branch below.
                LocationDBO location = _repo.GetLocationByOrgIdAndId(orgId, id);
                if (location == null)
                {
                    result.Status = ResponseStatus.Error;
                    result.Message = "No Site found for the given Id";
                    result.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return result;
                }

                // Turns the stored calendar JSON string into a JToken and clears the string, so
                // the response carries only the parsed form; malformed JSON throws and ends in the
                // catch with the parser's message.
                DeserializeCalendarConfig(location);

                // The mapping is keyed by module id, matching the Id values of the modules parsed
                // from the organisation preferences below.
                var moduleMapping = _repo.GetSiteModuleAssociationsV2(orgId, id);

                string prefsJson = _repo.GetOrganisationPreferencesJson(orgId);
                // Only modules whose preference entry has IsVisible equal to 1 are returned; an
                // empty or whitespace preferences string yields no modules.
                var activeModules = ParseActiveModules(prefsJson);

                // The Investigation entry with id 500 is appended whatever the preferences say, so
                // it is always considered as long as module metadata exists for that name.
                activeModules.Add(new ModulePreferenceDto { Id = 500, Name = "Investigation" });

                // Result keyed by module id; a module that is skipped below gets no key at all,
                // which differs from a key with an empty category list.
                var moduleCategorySelections = new Dictionary<int, List<SiteModuleTypeCategoryDto>>();
                foreach (var module in activeModules)
                {
                    string moduleName = module.Name;
                    // Module metadata is looked up by name, so a preference entry whose name has
                    // no metadata is skipped and produces no categories.
                    if (!_moduleMetaByName.ContainsKey(moduleName))
                        continue; // module not available
                    var meta = _moduleMetaByName[moduleName];
                    SiteModuleMappingResult mappingResult;
                    if (moduleMapping.ContainsKey(module.Id))
                    {
                        mappingResult = moduleMapping[module.Id];
                    }
                    else
                    {
                        // A module with no mapping row gets a default result, which is treated
                        // below as having no mapping.
                        mappingResult = new SiteModuleMappingResult();
                    }
                    bool hasAnyMapping = mappingResult.HasAnyMapping;
                    List<int> activeIds = mappingResult.ActiveTypeIds;

                    // The selection is three-state: null means every category counts as selected,
                    // an empty list means none are, and a non-empty list names the selected ones.
                    List<int> selectedTypeIds;

                    if (!hasAnyMapping)
                    {
                        selectedTypeIds = null; // no mapping at all → all are selected
                    }
                    else
                    {
                        if (activeIds == null || activeIds.Count == 0)
                            selectedTypeIds = new List<int>();   // all unselected
                        else
                            selectedTypeIds = activeIds;        // return actual selected ones
                    }

                    // The metadata supplies the table, id, name and organisation column names used
                    // for this module's category query, together with the three-state selection.
                    var categories = _repo.GetCategoriesForModule(
                        orgId,
                        meta.Table,
                        meta.IdCol,
                        meta.NameCol,
                        meta.OrgCol,
                        selectedTypeIds
                    );
                    moduleCategorySelections[module.Id] = categories;
                }

                location.ModuleCategorySelections = moduleCategorySelections;

                // Fetch site attachments and sites-associated documents
                int locationId = (int)location.Id;
                // The same attachment lookup is called twice with different entity types, once for
                // the site's own attachments and once for its associated documents.
                location.Attachments = _repo.GetLocationAttachments(locationId, IncidentReporter.DAL.Models.EntityType.IncidentLocations);
                location.SitesAssociatedDocuments = _repo.GetLocationAttachments(locationId, IncidentReporter.DAL.Models.EntityType.SitesAssociatedDocuments);

                // for MimetoRoleIds
                location.MimetoRoleIds = _repo.GetSiteRoleIdsByLocationId(id);

                // The WKT-style text columns are converted to point and polygon objects and the
                // text is nulled, so callers receive only the parsed geometry; blank text leaves
                // both untouched.
                if (!string.IsNullOrWhiteSpace(location.CenterText))
                {
                    location.Center = Helpers.Utils.ConvertTextToPoint(location.CenterText);
                    location.CenterText = null;
                }
                if (!string.IsNullOrWhiteSpace(location.GeoFenceText))
                {
                    location.GeoFence = Helpers.Utils.ConvertTextToPolygon(location.GeoFenceText);
                    location.GeoFenceText = null;
                }

                // Counts are looked up with the id argument rather than the row's Id; both refer
                // to the same site because the row was fetched by that id.
                location.UsersCount = _repo.GetUsersCount(id, orgId);

                location.SiteImages = _repo.GetSiteImages(id);

                result.Data = new BaseResponseData()
                {
                    Location = location
                };

                result.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetLocationById");
                // Unlike the other methods here, the raw exception message is returned to the
                // caller rather than a generic text.
                result.Message = ex.Message;
                result.Status = ResponseStatus.Error;
            }
            return result;
        }

        private static string SerializeCalendarConfig(JToken calendarConfig)
        {
            // Treats both a C# null and a JSON null token as absent, so neither is stored as the
            // literal text "null".
            if (calendarConfig == null || calendarConfig.Type == JTokenType.Null)
            {
                return null;
            }

            // Compact serialisation without indentation, for example {"a":1} rather than a
            // multi-line layout.
            return calendarConfig.ToString(Formatting.None);
        }

        private void DeserializeCalendarConfig(LocationDBO location)
        {
            // A blank string or the literal text "null" in any letter case leaves CalendarConfig
            // unset, so the response does not carry a JSON null parsed from the stored text.
            if (location == null || string.IsNullOrWhiteSpace(location.CalendarConfigString) || string.Equals(location.CalendarConfigString, "null", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            location.CalendarConfig = JsonConvert.DeserializeObject<JToken>(location.CalendarConfigString);
            // Clearing the string after parsing keeps the raw and parsed forms from both appearing
            // in the response.
            location.CalendarConfigString = null;
        }

        /// <summary>
        /// Parses the preferences JSON and returns a list of active modules (IsVisible == 1).
        /// </summary>
        private List<ModulePreferenceDto> ParseActiveModules(string prefsJson)
        {
            // An empty or whitespace preferences value means no modules are active; the parse
            // below is only reached with text.
            if (string.IsNullOrWhiteSpace(prefsJson))
                return new List<ModulePreferenceDto>();

            // Every module entry is read, and only those with IsVisible exactly 1 are kept; for
            // example, entries with IsVisible 0 or 2 are dropped.
            var allModules = JsonConvert.DeserializeObject<List<PreferenceModuleJson>>(prefsJson);
            return allModules
                .Where(m => m.IsVisible == 1)   // حدد فقط المفعلة
                .Select(m => new ModulePreferenceDto
                {
                    Id = m.Id,
                    Name = m.ModuleName
                })
                .ToList();
        }

        public BaseResponse DeleteSite(int orgId, int siteId)
        {
            var result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Associations are soft-deleted before the site row, and this runs even when the
                // site does not belong to the organisation or does not exist.
                _repo.SoftDeleteSiteAssociations(orgId, siteId);

                // The returned row count decides the outcome: zero leaves the status as Fail with
                // no message, so the caller cannot tell "not found" from other failures.
                int affectedCount = _repo.DeleteSiteById(orgId, siteId);
                // Incident links are removed only when a site row matched the organisation.
                if (affectedCount > 0)
                {
                    _repo.DeletefromIncidentSites(siteId);
                }

                if (affectedCount > 0)
                {
                    // Success is only reported when at least one site row was deleted for this
                    // organisation.
                    result.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                result.Status = ResponseStatus.Error;
                result.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteSite");
            }
            return result;
        }

        public BaseResponse GetActiveSites(int orgId)
        {
            var result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The repository applies the active filter; this method only wraps the list and
                // sets Success.
                var incidentLocations = _repo.GetActiveSites(orgId);

                result.Data = new BaseResponseData()
                {
                    IncidentLocations = incidentLocations
                };
                result.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                result.Status = ResponseStatus.Error;
                LogError(ex, null, "GetActiveSites");
                result.Message = "An unexpected error occurred.";
            }
            return result;
        }

        /// <summary>
        /// Format string
        /// </summary>
        /// <param name="tempData"></param>
        /// <returns></returns>
        public string FormatString(string tempData)
        {
            //remove quotation & replace '\/' by '/' & remove line feed, carriage return and tabs
            tempData = tempData.Replace("\"", string.Empty).Replace("\\/", "/")
                .Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\r\n", string.Empty).Replace("\n\r", string.Empty).Trim();
            // Example: the input "a\/b" with surrounding quotes and a trailing CRLF becomes a/b; a
            // null input throws before any replacement runs.
            return tempData;
        }

        /// <summary>
        /// Builds an eleven-column table of import rows with their error text, one row per item in
        /// list order; a null list throws on Count.
        /// </summary>
        public DataTable ConvertIncidentsithErrorsToDataTable(List<ImportDBO> incidents)
        {
            DataTable dt = new DataTable();

            dt.Columns.Add("Category");
            dt.Columns.Add("Description");
            dt.Columns.Add("Site");
            dt.Columns.Add("Reported by");
            dt.Columns.Add("Latitude");
            dt.Columns.Add("Longitude");
            dt.Columns.Add("Created");
            dt.Columns.Add("Anonymously reported");
            dt.Columns.Add("Country code");
            dt.Columns.Add("Phone number");
            dt.Columns.Add("Error(s)");

            DataRow row = null;
            for (int i = 0; i < incidents.Count; i++)
            {
                row = dt.NewRow();
                // The "Category" column is filled from the Division field, so the header and the
                // source property differ in name.
                row["Category"] = incidents[i].Division;
                row["Description"] = incidents[i].Description;
                row["Site"] = incidents[i].Site;
                row["Reported by"] = incidents[i].ReportedBy;
                row["Latitude"] = incidents[i].Latitude;
                row["Longitude"] = incidents[i].Longitude;
                row["Created"] = incidents[i].Created;
                row["Anonymously reported"] = incidents[i].AnonymouslyReported;
                row["Country code"] = incidents[i].CountryCode;
                row["Phone number"] = incidents[i].MobileNumber;
                // The error text is copied unchanged, whether it holds one or several messages.
                row["Error(s)"] = incidents[i].Errors;
                dt.Rows.Add(row);
            }

            return dt;
        }

        public BaseResponse GetIncidentStatsReport(int orgId, int reportType, IncidentStatReportFilter reportFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only the single-category and the two multi-category report types are accepted;
                // any other value returns at once with status Fail and an anonymous message object
                // as Data.
                if (!(reportType == (int)IncidentStatReportType.DIVISION || reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION || reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION_V2))
                {
                    response.Data = new { Message = "Invalid report type." };
                    return response;
                }
                Dictionary<string, IncidentCountStats> incidentStatsReportData = new Dictionary<string, IncidentCountStats>();
                // Month names are matched after lowercasing, so "March" and "MARCH" both map to 3;
                // a null month name throws inside the condition and ends in the catch.
                Dictionary<string, int> monthDict = new Dictionary<string, int>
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

                // Only years are compared with the current year, so for example StartYear 2020 and
                // EndYear equal to the current year pass regardless of month.
                int currentYear = DateTime.Now.Year;
                // Conditional block to ensure the report isn't requested for future dates
                if (monthDict.ContainsKey(reportFilter.StartMonth.ToLower()) && monthDict.ContainsKey(reportFilter.EndMonth.ToLower()) && reportFilter.StartYear <= currentYear && reportFilter.EndYear <= currentYear)
                {
                    // The builders add entries to incidentStatsReportData and may set
                    // response.Message; the dictionary is attached to the response after this
                    // call.
                    ProcessReport(orgId, reportType, reportFilter, incidentStatsReportData, ref response);
                }
                else
                {
                    // Invalid month names take priority over future years in choosing the message;
                    // a valid month with a future year yields the future-dates message.
                    string errorMessage = monthDict.ContainsKey(reportFilter.StartMonth.ToLower()) && monthDict.ContainsKey(reportFilter.EndMonth.ToLower()) ? "The report cannot be calculated for a future dates, Please enter valid start/end year" : "Please Enter valid Month";
                    response.Message = errorMessage;
                }
                // Success is set even after a validation or "No report found" message, so callers
                // must check Message and the dictionary, which stays empty in those cases.
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData()
                {
                    IncidentStatsReport = incidentStatsReportData
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> ExportActiveSitesToCSV(int orgId, ExportSitesFilter exportFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                // A separate organisation repository shares the same connection; an unknown
                // organisation stops the export with 404 before any site query runs.
                var organisationRepo = new OrganisationRepo(_conn);

                var organization = await organisationRepo.GetOrgById(orgId);

                if (organization == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }


                int totalCountSites = 0;
                // The current user id is passed to the site query together with the export filter;
                // the total count output is not used further.
                int? curentUserId = _currentUserDetails.CurentUserId;
                var sites = _repo
                    .GetLocation(orgId, exportFilter, curentUserId, out totalCountSites);

                if (sites == null || sites.Count == 0)
                {
                    response.Message = "No Site found for the given Id";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The projection copies the listed fields and forces Status to Active; the CSV
                // Status column is derived from IsActive, not from this field.
                List<IncidentLocationDBO> projectedSites = sites.Select(site => new IncidentLocationDBO
                    {
                        Id = site.Id,
                        LocationName = site.LocationName,
                        OrganisationId = site.OrganisationId,
                        OrganisationName = site.OrganisationName,
                        UsersCount = site.UsersCount,
                        LocationAddress = site.LocationAddress,
                        NumberOfDivisions = site.NumberOfDivisions,
                        NumberOfCompanies = site.NumberOfCompanies,
                        NumberOfContractorWorkers = site.NumberOfContractorWorkers,
                        CreatedOn = site.CreatedOn,
                        ModifiedOn = site.ModifiedOn,
                        AllowSiteAllUsers = site.AllowSiteAllUsers,
                        IsActive = site.IsActive,
                        Status = (int)RecordStatus.Active
                    }).ToList();

                // The table's columns follow either the requested column keys or all default
                // columns, depending on the organisation's export preference.
                DataTable dataTable = await ConvertSitesToDataTableAsync(projectedSites, exportFilter, orgId).ConfigureAwait(false);

               
                // A missing organisation time zone falls back to UTC, both for the file timestamp
                // and as the reference for local time conversion.
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId) ?? "UTC";
                DateTime currentDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string siteExportFolderPath = ConfigurationManager.AppSettings["INCIDENTS_LOCATION_EXPORTS_FOLDER"];
                string timeFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The file name is a fixed prefix plus the local time formatted with the
                // configured pattern, placed under the configured export folder as a relative
                // path.
                string exportedFilePath = Path.Combine(siteExportFolderPath, $"{"TELMEVO_Sites_"}{currentDateTime.ToString(timeFormat)}{".csv"}");

                // Inside a web request the relative path is mapped under the site root; outside
                // one, for example in a background job, it is resolved against the application
                // base directory.
                string destinationPath = HttpContext.Current != null ? HttpContext.Current.Server.MapPath(Path.Combine("~", exportedFilePath)) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exportedFilePath);
                
                // The directory is created from the relative path's folder, while the CSV is
                // written to the resolved absolute destination.
                AttachmentsHelper.CreateDirectory(Path.GetDirectoryName(exportedFilePath));
                ExcelHelper.WriteDataToCSV(dataTable, destinationPath);
                // The local file is uploaded with the relative path as its second argument, and
                // that same relative path is what the response returns.
                AttachmentsHelper.UploadFileToS3(destinationPath, exportedFilePath);


                response.Status = ResponseStatus.Success;
                response.Message = "Site data Exported Successfully.";
                response.Data = new BaseResponseData()
                {
                    ExportResponse = new ExportResponse()
                    {
                        FilePath = exportedFilePath
                    }
                };

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "ExportActiveSitesToCSV");
            }
            return response;
        }


        private async Task<DataTable> ConvertSitesToDataTableAsync(List<IncidentLocationDBO> siteList, ExportSitesFilter exportFilter, int orgId)
        {

            // The date format comes from configuration and is applied after each date is converted
            // to the organisation's time zone.
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            var organisationRepo = new OrganisationRepo(_conn);
            var taltetorRepo = new TaltetorRepo(_conn);
            string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
            // The custom display name of the Tickets module becomes part of the category-count
            // column header, for example "No. Of Issues Categories" if the name is "Issues".
            string divisionName = taltetorRepo.GetCustomNameForModuleByModuleName(orgId, "Tickets");

            // Maps the column keys a caller may request to CSV header text; the order of keys here
            // is the column order used when all columns are exported.
            var defaultColumns = new Dictionary<string, string>
            {
                { "SiteId", "Site ID" },
                { "LocationName", "Site Name" },
                { "LocationAddress", "Address" },
                { "Status", "Status" },
                { "UsersCount", "No. of Users" },
                { "NumberOfDivisions", $"No. Of {divisionName} Categories" },
                { "NumberOfCompanies", "No. Of Companies" },
                { "NumberOfContractorWorkers", "No. Of Company Workers" },
                { "PermitAllUsers", "Permit All Users" },
                { "CreatedOn", "Created On" },
                { "ModifiedOn", "Modified On" }
            };

            var response = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);


            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Sites");

            // When the organisation's preferences for the Sites module say to export all columns
            // by default, the caller's column choice is replaced below by every default key.
            bool fetchAllColumnsByDefault = Utils.GetExportAllColumnsByDefaultFlag(response, moduleId);


            if (fetchAllColumnsByDefault)
            {
                // A new filter object is built rather than modifying the caller's, and it carries
                // only the column list.
                exportFilter = new ExportSitesFilter
                {
                    Column = defaultColumns.Keys.ToList()
                };
            }

            DataTable dataTable = new DataTable();

            // Unknown keys are used as their own header text; requesting the same key twice throws
            // when the duplicate column is added, and the catch in the export method reports an
            // error.
            foreach (var column in exportFilter.Column)
            {
                dataTable.Columns.Add(defaultColumns.ContainsKey(column) ? defaultColumns[column] : column);
            }

            foreach (var site in siteList)
            {
                var row = dataTable.NewRow();

                foreach (var column in exportFilter.Column)
                {
                    // The header is recomputed with the same rule as above so each value lands in
                    // the column created for its key.
                    string columnName = defaultColumns.ContainsKey(column) ? defaultColumns[column] : column;

                    switch (column)
                    {
                        case "SiteId":
                            row[columnName] = site.Id;
                            break;
                        case "LocationName":
                            // Text fields are quoted here when they contain commas, quotes or line
                            // breaks; numeric and date fields are not passed through EscapeCsv.
                            row[columnName] = EscapeCsv(site.LocationName);
                            break;
                        case "LocationAddress":
                            row[columnName] = EscapeCsv(site.LocationAddress);
                            break;
                        case "Status":
                            // Only IsActive equal to 1 counts as Active; any other value,
                            // including 0, prints InActive.
                            row[columnName] = site.IsActive == 1 ? "Active" : "InActive";
                            break;
                        case "UsersCount":
                            row[columnName] = site.UsersCount;
                            break;
                        case "NumberOfDivisions":
                            // Missing counts print as 0 instead of an empty cell.
                            row[columnName] = site.NumberOfDivisions ?? 0;
                            break;
                        case "NumberOfCompanies":
                            row[columnName] = site.NumberOfCompanies ?? 0;
                            break;
                        case "NumberOfContractorWorkers":
                            row[columnName] = site.NumberOfContractorWorkers ?? 0;
                            break;
                        case "PermitAllUsers":
                            // Only the value 1 prints Yes; any other value prints No.
                            row[columnName] = site.AllowSiteAllUsers == 1 ? "Yes" : "No";
                            break;
                        case "CreatedOn":
                            // Null or DateTime.MinValue dates print as empty; other dates are
                            // converted to local time, formatted and wrapped as ="..." so
                            // spreadsheet programs show the text as written rather than
                            // reinterpreting it as a date.
                            row[columnName] = site.CreatedOn.HasValue && site.CreatedOn.Value != DateTime.MinValue
                                ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime((DateTime)site.CreatedOn, timeZone), dateFormat)}\""
                                : "";
                            break;
                        case "ModifiedOn":
                            row[columnName] = site.ModifiedOn.HasValue && site.ModifiedOn.Value != DateTime.MinValue
                                ? $"=\"{Utils.FormatDateTime(TimeConverter.LocalTime((DateTime)site.ModifiedOn, timeZone), dateFormat)}\""
                                : "";
                            break;
                        default:
                            // Keys not in the switch still get a column, but every row holds an
                            // empty string in it.
                            row[columnName] = string.Empty;
                            break;
                    }
                }

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        private string EscapeCsv(string value)
        {
            // Null, empty and whitespace-only values all become an empty string, so a name of
            // three spaces prints as an empty cell.
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Escape quotes and wrap in quotes if necessary
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                // Embedded quotes are doubled and the whole value wrapped, for example a,"b"
                // becomes "a,""b""".
                return $"\"{value.Replace("\"", "\"\"")}\"";
            }

            return value;
        }

        private void ProcessReport(int orgId, int reportType, IncidentStatReportFilter reportFilter, Dictionary<string, IncidentCountStats> incidentStatsReportData, ref BaseResponse response)
        {
            // Dispatches on the already validated report type; MULTIPLE_DIVISION and
            // MULTIPLE_DIVISION_V2 share one builder that branches on the type internally.
            if (reportType == (int)IncidentStatReportType.DIVISION)
            {
                ProcessDivisionReports(orgId, reportFilter, incidentStatsReportData, ref response);
            }
            else if (reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION || reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION_V2)
            {
                ProcessMultiDivisionReports(orgId, reportType, reportFilter, incidentStatsReportData, ref response);
            }
        }

        private void ProcessDivisionReports(int orgId, IncidentStatReportFilter reportFilter, Dictionary<string, IncidentCountStats> incidentStatsReportData, ref BaseResponse response)
        {
            var certificateStatsData = new IncidentCountStats
            {
            };
            // The report for the single category named in the filter's DivisionId; a null list
            // sets the message and adds nothing to the dictionary.
            List<IncidentStatDBO> incidentReportByDivision = _repo.GetIncidentStatReportsByDivisionId(orgId, reportFilter);

            if (incidentReportByDivision is null)
            {
                response.Message = "No report found";
                return;
            }

            // Incident id parsing and open counts must run before averages are attached to the
            // response data; both mutate the rows in place.
            ProcessIncidentReports(incidentReportByDivision);
            ProcessAverageResolutionTime(incidentReportByDivision);

            certificateStatsData.IncidentStats = incidentReportByDivision;
            certificateStatsData.TotalIncidentCount = _repo.GetTotalIncidentCount(orgId, reportFilter);


            if (incidentReportByDivision.Count > 0)
            {
                // The key is the requested category id as text, and the entry is added only when
                // at least one stat row exists.
                incidentStatsReportData.Add($"{reportFilter.DivisionId}", certificateStatsData);
            }
        }

        private void ProcessMultiDivisionReports(int orgId, int reportType, IncidentStatReportFilter reportFilter, Dictionary<string, IncidentCountStats> incidentStatsReportData, ref BaseResponse response)
        {
            // The list of category ids that have report data for the filter decides how many
            // entries the report can contain.
            List<int> reportDivisionIds = _repo.GetDivisionIdsOfInicidentStatReport(orgId, reportFilter);
            if (reportDivisionIds is null)
            {
                response.Message = "No report found";
                return;
            }

            foreach (int divisionId in reportDivisionIds)
            {
                // The shared filter is modified for each category so both repository calls below
                // see that id; after the loop the caller's filter holds the last category id.
                reportFilter.DivisionId = divisionId;
                var divisionReportData = new IncidentCountStats
                {
                };

                divisionReportData.TotalIncidentCount = _repo.GetTotalIncidentCount(orgId, reportFilter);

                List<IncidentStatDBO> incidentReportByDivision = _repo.GetIncidentStatReportsByDivisionId(orgId, reportFilter);
                ProcessIncidentReports(incidentReportByDivision);
                
                if (reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION)
                {
                    ProcessAverageResolutionTime(incidentReportByDivision);
                    
                    divisionReportData.IncidentStats = incidentReportByDivision;
                    
                    // This type keys entries by category id, so each distinct id gives one entry.
                    incidentStatsReportData.Add($"{divisionId}", divisionReportData);
                }
                else if (reportType == (int)IncidentStatReportType.MULTIPLE_DIVISION_V2)
                {
                    // This type keys entries by the first row's category name; an empty row list
                    // throws here, and two categories with the same name throw on Add, both ending
                    // in the caller's generic error.
                    string divisionName = incidentReportByDivision[0].DivisionName;
                    ProcessAverageResolutionTime(incidentReportByDivision);

                    divisionReportData.IncidentStats = incidentReportByDivision;
                    incidentStatsReportData.Add(divisionName, divisionReportData);
                }
            }
        }

        private void ProcessIncidentReports(List<IncidentStatDBO> reports)
        {
            foreach (IncidentStatDBO reportByDivId in reports)
            {
                var tempIncidentsList = reportByDivId.IncidentsListStr;
                // Drops the first and last characters before splitting, so for example "[3,7,9]"
                // becomes "3,7,9" and then the ids 3, 7 and 9; an empty list string or a
                // non-numeric item throws.
                tempIncidentsList = tempIncidentsList.Substring(1, tempIncidentsList.Length - 2);
                reportByDivId.IncidentsList = new List<Int64>(Array.ConvertAll(tempIncidentsList.Split(','), long.Parse));
                // The raw string is cleared so only the parsed id list goes into the response.
                reportByDivId.IncidentsListStr = null;
                // Open count is total minus resolved, for example 12 total and 9 resolved gives 3
                // open; a null resolved count throws here.
                reportByDivId.OpenIncidentCount = reportByDivId.TotalIncidentsCount - reportByDivId.TotalResolvedIncidents.Value;
            }
        }
        private void ProcessAverageResolutionTime(List<IncidentStatDBO> reports)
        {
            foreach (IncidentStatDBO reportByDivId in reports)
            {
                 // Average days are rounded up, for example 10 resolved days over 4 resolved
                 // incidents is 2.5, which becomes 3; zero or null resolved incidents give 0
                 // without dividing.
                 reportByDivId.AvgResolutionTime = reportByDivId.TotalResolvedIncidents > 0 ? Convert.ToInt32(Math.Ceiling((double)reportByDivId.TotalResolvedDays.Value / reportByDivId.TotalResolvedIncidents.Value)) : 0;
            }    
        }
    }
}
