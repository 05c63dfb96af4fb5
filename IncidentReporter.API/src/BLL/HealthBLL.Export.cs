/*
 * Builds an Excel export of an organisation's health requests, stores it on local disk and in S3,
 * and returns the relative path of the file. It also turns stored checklist JSON into
 * question/answer text and publishes a health-incident notification event. ExportHealthList drives
 * the export in order: it checks the org exists, narrows the caller's filter by site access and
 * accessible health types, fetches matching requests, and builds the overview table. An org
 * preference decides whether that table has every column or only the requested ones. Per-record
 * detail sheets are added, the workbook is written, and it is uploaded under the same relative
 * path. Any exception is logged and returned as an Error response carrying the exception message.
 */
using IncidentReporter.API.Models;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class HealthBLL : BaseBLL
    {
        /// <summary>
        /// The caller's filter object is modified in place: it is handed to the site-scoping check
        /// and may have HealthTypeId replaced, so after the call it holds the effective scope.
        /// Results: 404 when the org is unknown or nothing matches, 403 when site scoping returns
        /// false, and otherwise Success with the relative file path.
        /// </summary>
        public async Task<BaseResponse> ExportHealthList(int orgId, HealthExportFilter filters)
        {
            // The response starts as Fail, so the org and site early returns report failure
            // without setting Status, while the empty-data branch sets Error explicitly.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Get timezone from org for time conversions
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Apply SiteIds filter if not provided
                // If no site IDs are provided in the filter, fetch all accessible sites for the current user
                if (!ScopeToAccessibleSites(orgId, filters))
                {
                    response.Message = "Access denied to one or more requested sites.";
                    response.HttpStatusCode = 403;
                    return response;
                }
                
                // Apply HealthTypeId filter if not provided
                if (filters.HealthTypeId == null || !filters.HealthTypeId.Any())
                {
                    // This block runs only when the caller asked for no health types. If the
                    // module id lookup gives 0 or less, HealthTypeId is left as it was passed in.
                    var taltetorRepo = new TaltetorRepo(_conn);
                    var healthModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Health");
                    if (healthModuleId > 0)
                    {
                        var usersRepo = new UsersRepo(_conn);
                        var accessibleHealthTypeIds = usersRepo.ResolveAccessibleModuleTypeIds(
                            _currentUserDetails.CurentUserId,
                            orgId,
                            healthModuleId,
                            false);
                        // The null or empty list is replaced with the types resolved for the
                        // current user in this org. The final false argument is passed through
                        // unchanged.
                        filters.HealthTypeId = accessibleHealthTypeIds;
                    }
                }
                
                // Fetch health data using filter
                var healthData = await _repo.GetHealthRequestsPagedAsync(orgId, filters);
                // Only HealthRequestList from the paged result is used below. A null result or an
                // empty list is reported as not found instead of producing an empty workbook.
                if (healthData == null || healthData.HealthRequestList == null || !healthData.HealthRequestList.Any())
                {
                    response.Message = "Health request not found.";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }
                
                // The extension matches the workbook written by the Excel helper; both
                // the local file and the S3 key use this name.
                var exportFileExtension = ".xls";
                
                //to get values from web.config
                var folderPath = ConfigurationManager.AppSettings["HELATH_EXPORT_CSV_FOLDER"];
                // The folder and the file-name date format both come from app settings. If one of
                // those keys is missing, the Path.Combine or ToString calls can throw, and the
                // catch block then reports the exception message.
                var dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var orgTimeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                var localDateTime = TimeConverter.LocalTime(DateTime.UtcNow, orgTimeZone);
                // The name carries the current time in the org's time zone, formatted with
                // EXPORTED_FILE_DATE_FORMAT. Two exports that format to the same timestamp
                // therefore resolve to the same local path and the same S3 key.
                string fileName = $"TELMEVO_Health_{localDateTime.ToString(dateFormat)}";

                
                //get page file path
                string relativePath = Path.Combine(folderPath, $"{fileName}{exportFileExtension}");
                
                //get local path
                string filePath = HttpContext.Current.Server.MapPath($"~/{relativePath}");
                
                // Ensure directory exists
                string directoryPath2 = Path.GetDirectoryName(filePath);
                // MapPath maps the app-relative path to a physical path under the site root. The
                // folder is created on demand so that writing the workbook does not fail when the
                // configured folder is not there yet.
                if (!Directory.Exists(directoryPath2))
                {
                    Directory.CreateDirectory(directoryPath2);
                }
                
                // get organisation preferences before proceeding
                var orgPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                
                // The Health module id is looked up again because the earlier value only exists
                // inside the health-type branch, and that branch is skipped when the caller
                // supplied types.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Health");

                DataTable dataTable;
                // The org preference chooses the overview layout. True gives the fixed ten-column
                // table. False gives only the columns named in filters.Column, which is a table
                // with no columns when none are named.
                if (Utils.GetExportAllColumnsByDefaultFlag(orgPreferences, moduleId))
                {
                    dataTable = ConvertHealthToDataTable(healthData.HealthRequestList, orgId);
                }
                else
                {
                    dataTable = ConvertHealthToDataTableWithCustomColumns(healthData.HealthRequestList, filters, orgId);
                }


                // Build health-details sheet data (per-health rows) to be written as a second sheet
                Dictionary<string, DataTable> healthDetailsDataTables = GetDataSheetsByHealthId(healthData.HealthRequestList, orgId);

                // Produce dual-sheet Excel (Overview + Health_Details)
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, dataTable), healthDetailsDataTables, filePath);

                // Upload file to S3
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);
                
                // This line is reached only after the workbook has been written and uploaded.
                // FilePath is the relative path, the same string used as the S3 key, not the
                // physical path.
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData{ExportResponse = new ExportResponse{ FilePath = relativePath}};
            } 
            catch (Exception ex)
            {
                // Failures from configuration, repository calls, file writing, the Excel helper or
                // the upload all land here. The exception message goes back to the caller, and no
                // HTTP status code is set in this branch.
                LogError(ex);
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Parses the JSON field health_checks and extracts question text -> formatted answer mapping.
        /// Handles these check types:
        ///   radio, dynamicradiobutton  → resolves OptionId to OptionText from CheckOptions
        ///   select                     → uses DisplayValue (string or array)
        ///   singleselect               → uses Value[0].OptionText
        ///   multiselect                → joins all OptionText in Value array with ", "
        ///   checkbox                   → "Checked" / "Unchecked"
        ///   date                       → parsed from DD-MM-YYYY and formatted by DateConversionHelper
        ///   time, datetime, freetext,
        ///   text, number               → uses Value directly
        /// </summary>
        private Dictionary<string, string> GetHealthChecklistQuestionsAndAnswers(string healthChecks, string timeZoneByOrgId)
        {
            // A blank input string or JSON that fails to parse returns an empty dictionary, and so
            // does JSON without a Sections entry. Keys are question texts and values are display
            // text.
            var result = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(healthChecks))
                return result;

            Newtonsoft.Json.Linq.JToken jsonObj;
            try
            {
                jsonObj = Newtonsoft.Json.Linq.JToken.Parse(healthChecks);
            }
            catch
            {
                return result;
            }

            var sections = jsonObj["Sections"];
            if (sections == null)
                return result;

            // Sections without a Checks entry are skipped. Every check in the remaining sections
            // is formatted in the order it appears.
            foreach (var section in sections)
            {
                var checks = section["Checks"];
                if (checks == null) continue;

                foreach (var check in checks)
                {
                    // A missing Check or Type becomes an empty string. An empty Type falls to the
                    // default branch, and an empty or whitespace Check name is dropped when
                    // results are stored.
                    string checkName = check.Value<string>("Check") ?? string.Empty;
                    string type = check.Value<string>("Type") ?? string.Empty;
                    var valueToken = check["Value"];

                    string formattedValue = string.Empty;

                    try
                    {
                        // Type matching ignores case through ToLowerInvariant, so "Radio" and
                        // "RADIO" both take the radio branch.
                        switch (type.ToLowerInvariant())
                        {
                            case "radio":
                                // Value is the OptionId string; resolve to OptionText via CheckOptions
                                string selectedRadioId = valueToken?.ToString() ?? string.Empty;
                                var radioOptions = check["CheckOptions"];
                                var matchedRadio = radioOptions?.FirstOrDefault(o =>
                                    o["OptionId"]?.ToString() == selectedRadioId);
                                // When no option matches, or CheckOptions is missing, the raw id
                                // is kept. Example: Value "3" with options
                                // [{OptionId:"3",OptionText:"Yes"}] gives "Yes", while Value "9"
                                // gives "9". Ids are compared as strings, so a numeric 3 also
                                // matches "3".
                                formattedValue = matchedRadio?["OptionText"]?.ToString() ?? selectedRadioId;
                                break;

                            case "select":
                                // DisplayValue holds human-readable text (string or Array)
                                // Value holds raw option Id(s) — prefer DisplayValue
                                var displayValue = check["DisplayValue"];
                                if (displayValue != null)
                                {
                                    // An array display value is joined with a comma and a space,
                                    // so ["Red","Blue"] becomes "Red, Blue". Value is read only
                                    // when DisplayValue is absent, and an array Value is joined
                                    // the same way.
                                    if (displayValue.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                                        formattedValue = string.Join(", ", displayValue.Values<string>());
                                    else
                                        formattedValue = displayValue.ToString();
                                }
                                else if (valueToken != null)
                                {
                                    if (valueToken.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                                        formattedValue = string.Join(", ", valueToken.Values<string>());
                                    else
                                        formattedValue = valueToken.ToString();
                                }
                                break;

                            case "singleselect":
                                // Value is an array of option objects; take the first OptionText
                                var singleFirstOption = valueToken?.FirstOrDefault();
                                // Only the first element of the array is used. An empty array, a
                                // missing Value, or a first element without OptionText gives an
                                // empty string.
                                formattedValue = singleFirstOption?["OptionText"]?.ToString() ?? string.Empty;
                                break;

                            case "multiselect":
                                // Value is an array of option objects; collect all OptionText values
                                var multiOptions = valueToken?
                                    .Select(v => v["OptionText"]?.ToString())
                                    .Where(s => !string.IsNullOrEmpty(s));
                                // Options whose OptionText is missing or empty are skipped, so
                                // [{OptionText:"A"},{},{OptionText:"B"}] gives "A, B". If nothing
                                // remains, the answer is an empty string.
                                formattedValue = multiOptions != null && multiOptions.Any()
                                    ? string.Join(", ", multiOptions)
                                    : string.Empty;
                                break;

                            case "dynamicradiobutton":
                                // Value is the OptionId; resolve to OptionText via CheckOptions
                                string dynSelectedId = valueToken?.ToString() ?? string.Empty;
                                var dynOptions = check["CheckOptions"];
                                var matchedDyn = dynOptions?.FirstOrDefault(o =>
                                    o["OptionId"]?.ToString() == dynSelectedId);
                                // Resolved the same way as radio: the OptionId is matched in
                                // CheckOptions, and the raw id is kept when there is no match.
                                formattedValue = matchedDyn?["OptionText"]?.ToString() ?? dynSelectedId;
                                break;

                            case "checkbox":
                                // Value is "1" (checked) or "0" (unchecked)
                                string cbVal = valueToken?.ToString() ?? string.Empty;
                                // Values other than "1" or "0" pass through unchanged, so "true"
                                // stays "true" and a missing value stays empty.
                                formattedValue = cbVal == "1" ? "Checked" : cbVal == "0" ? "Unchecked" : cbVal;
                                break;

                            case "date":
                                // Value is DD-MM-YYYY; reformat for export, else keep raw value
                                DateTime dateVal;
                                // Only the exact pattern of two-digit day, two-digit month and
                                // four-digit year separated by dashes parses. A one-digit day or a
                                // different separator fails and is exported as stored.
                                if (valueToken != null && DateTime.TryParseExact(
                                        valueToken.ToString(), "dd-MM-yyyy",
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.None, out dateVal))
                                {
                                    formattedValue = DateConversionHelper.ConvertDateToString(dateVal);
                                }
                                else
                                {
                                    formattedValue = valueToken?.ToString() ?? string.Empty;
                                }
                                break;

                            case "time":
                            case "datetime":
                            case "freetext":
                            case "text":
                            case "number":
                                // These types use the token's text as-is. A string value gives its
                                // content, and an object or array gives its JSON text.
                                formattedValue = valueToken?.ToString() ?? string.Empty;
                                break;

                            // This branch covers unknown types and an empty Type. An object Value
                            // that has OptionText gives that text; anything else gives its raw
                            // text.
                            default:
                                // Unknown type — fall back to OptionText if the token is an object, else raw value
                                if (valueToken != null && valueToken.Type == Newtonsoft.Json.Linq.JTokenType.Object && valueToken["OptionText"] != null)
                                    formattedValue = valueToken["OptionText"]?.ToString() ?? string.Empty;
                                else
                                    formattedValue = valueToken?.ToString() ?? string.Empty;
                                break;
                        }
                    }
                    catch
                    {
                        // An error while interpreting one check blanks only that answer. The loop
                        // goes on with the remaining checks.
                        formattedValue = string.Empty;
                    }

                    // Results are keyed by question text, so a later check with the same text
                    // overwrites an earlier one, even when it is in another section.
                    if (!string.IsNullOrWhiteSpace(checkName))
                        result[checkName] = formattedValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Columns are chosen by exact matches on keys in filter.Column, and unknown keys are
        /// ignored. Column order is fixed by this code, not by the order of filter.Column. Patient
        /// name and Company name cannot be selected in this layout.
        /// </summary>
        private DataTable ConvertHealthToDataTableWithCustomColumns(
            List<HealthRequestListItemDTO> list,
            HealthExportFilter filter,
            int orgId)
        {
            var dataTable = new DataTable();
            
            //get date format as per the given parameters
            var dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];

            // Convert DateTime from UTC to local initialise
            var orgTimeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            
            
            // With no requested columns, a table with no columns and no rows is returned even when
            // records exist. The config and time-zone lookups above still run first.
            if (filter?.Column == null || !filter.Column.Any())
                return dataTable;
            
            // Add columns only if they exist in the filter
            if (filter.Column.Contains("Uid"))
                dataTable.Columns.Add("Health record UID");
            
            if(filter.Column.Contains("CreatedOn"))
                dataTable.Columns.Add("Created on");
            
            if(filter.Column.Contains("Site"))
                dataTable.Columns.Add("Site");

            if(filter.Column.Contains("Department"))
                dataTable.Columns.Add("Department");

            if(filter.Column.Contains("TypeOfHealthRecord"))
                dataTable.Columns.Add("Health record type");

            if(filter.Column.Contains("InitiatedBy"))
                dataTable.Columns.Add("Initiated by");
            
            if (filter.Column.Contains("Status"))
                dataTable.Columns.Add("Status");
            
            if (filter.Column.Contains("ProcessName"))               
                dataTable.Columns.Add("Processes");


            // Fill rows based on filters
            foreach (var item in list)
            {
                var row = dataTable.NewRow();

                if (filter.Column.Contains("Uid"))
                    row["Health record UID"] = item.Uid ?? string.Empty;

                // CreatedOn goes through Convert.ToDateTime, is shifted with the org's time zone,
                // and is formatted with EXPORTS_DATE_FORMAT. That is a different setting from the
                // one used in the file name.
                if (filter.Column.Contains("CreatedOn"))
                    row["Created on"] = Utils.FormatDateTime(TimeConverter.LocalTime(Convert.ToDateTime(item.CreatedOn), orgTimeZone ), dateFormat);

                if (filter.Column.Contains("Site"))
                    row["Site"] = item.SiteName ?? string.Empty;

                if (filter.Column.Contains("Department"))
                    row["Department"] = item.DepartmentName ?? string.Empty;

                if (filter.Column.Contains("TypeOfHealthRecord"))
                    row["Health record type"] = item.CategoryName ?? string.Empty;

                if (filter.Column.Contains("InitiatedBy"))
                    row["Initiated by"] = item.InitiatedByName ?? string.Empty;

                if (filter.Column.Contains("Status"))
                    row["Status"] = item.HealthStatusPastTenseName ?? string.Empty;

                if (filter.Column.Contains("ProcessName"))               
                    row["Processes"] = item.ProcessName ?? string.Empty;
                // Each record adds one row, even when every selected field is null, because null
                // text fields are written as empty strings.
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Fixed layout with ten columns: the eight selectable ones plus Patient name and Company
        /// name, always in this order. Each record becomes one row, and null text fields become
        /// empty strings.
        /// </summary>
        private DataTable ConvertHealthToDataTable(List<HealthRequestListItemDTO> list, int orgId)
        {
            var dataTable = new DataTable();
            var dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            var orgTimeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
           
            dataTable.Columns.Add("Health record UID");
            dataTable.Columns.Add("Created on");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Department");
            dataTable.Columns.Add("Health record type");
            dataTable.Columns.Add("Initiated by");
            dataTable.Columns.Add("Patient name");
            dataTable.Columns.Add("Company name");
            dataTable.Columns.Add("Status");
            dataTable.Columns.Add("Processes");


            foreach (var item in list)
            {
                var row = dataTable.NewRow();
                row["Health record UID"] = item.Uid ?? string.Empty;
                // Same date handling as the custom-column path: shifted with the org's time zone
                // and then formatted with EXPORTS_DATE_FORMAT.
                row["Created on"] = Utils.FormatDateTime(TimeConverter.LocalTime(Convert.ToDateTime(item.CreatedOn), orgTimeZone), dateFormat); 
                row["Site"] = item.SiteName ?? string.Empty;
                row["Department"] = item.DepartmentName ?? string.Empty;
                row["Health record type"] = item.CategoryName ?? string.Empty;
                row["Initiated by"] = item.InitiatedByName ?? string.Empty;
                row["Patient name"] = item.PersonName ?? string.Empty;
                row["Company name"] = item.CompanyName ?? string.Empty;
                row["Status"] = item.HealthStatusPastTenseName ?? string.Empty;
                row["Processes"] = item.ProcessName ?? string.Empty;
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Sends a notification to the health incident creator about the health incident creation
        /// </summary>
        /// <param name="healthId"></param>
        /// <param name="incidentId"></param>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        private void SendHealthIncidentCreationNotification(int healthId, int incidentId, int orgId, List<int> userId)
        {
            // The recipient ids travel as a single JSON array string; for example, a list holding
            // 4 and 7 becomes "[4,7]". Every value added to the event here is a string.
            var userIdStr = Newtonsoft.Json.JsonConvert.SerializeObject(userId);
            var nsqEvent = new DAL.Models.Event(Events.HEALTH_INCIDENT_CREATION_NOTIFICATION.ToString());
            nsqEvent.Add("UserId", userIdStr);
            nsqEvent.Add("IncidentId", incidentId.ToString());
            nsqEvent.Add("OrgId", orgId.ToString());
            nsqEvent.Add("HealthId", healthId.ToString());

            LogInfo("Pushing Health Incident Notification Event to NSQ");
            // The whole event is logged as a structured object before it is published, so its
            // fields show up in the logs.
            LogInfo("NotificationObject: {@Object}", nsqEvent);

            // The event is published to the topic named by the NOTIFICATIONS_TOPIC_NAME setting.
            // This method has no try/catch of its own.
            NsqHelper.AddToNSQ(nsqEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

    }

}
