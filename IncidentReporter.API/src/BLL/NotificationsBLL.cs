/*
 * Serves notification features: email notification templates stored in the database and merged
 * with a template list fetched from a JSReport server, portal notifications sent at once through
 * NSQ or stored as pending per-user rows, CSV exports uploaded to S3, read and unread tracking,
 * and per-module counts of items pending with the caller. Each public method that returns a
 * BaseResponse catches its own exceptions and reports the outcome through Status, Message,
 * HttpStatusCode and Data instead of throwing. Calls share the caller's request details and one
 * MySqlConnection, which CreateNotification and DeleteNotificationById open explicitly and which
 * several finally blocks close. The pending-actions path runs in order: read organisation page
 * flags for a day range, narrow a fixed module list by user access and organisation visibility,
 * then ask each module's own repository or business class for a count over one shared date window.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Data;
using System.Linq;
using IncidentReporter.DAL.Helpers;
using System.Web;
using System.Configuration;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// One instance serves one caller: repositories built from _conn share that single connection,
    /// while other business classes and some repositories receive the connection string instead.
    /// </summary>
    public class NotificationsBLL : BaseBLL
    {

        /// <summary>
        /// Caller identity for the request (current user id, org id, owned and connected orgs,
        /// resource id); user-scoped queries and events in this class read their ids from here
        /// rather than from request bodies.
        /// </summary>
        private RequestParams _currentUserDetails;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created in the constructor but not opened there; many repositories receive it,
        /// CreateNotification and DeleteNotificationById open it, and finally blocks close it.
        /// </summary>
        private MySqlConnection _conn;
        /// <summary>
        /// Kept so other business classes and repositories that take a connection string can be
        /// created here on the same database.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Notifications repository, built from the connection string rather than from _conn.
        /// </summary>
        private NotificationsRepo _repo;

        /// <summary>
        /// Only stores arguments and builds objects; no connection is opened here, so database work
        /// starts when a method runs.
        /// </summary>
        public NotificationsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new NotificationsRepo(connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Loads the entity definitions for one module and turns each row's comma-separated
        /// Variables text into a list, so "Name, Date" becomes ["Name", "Date"]. Any failure leaves
        /// Data unset and returns Error with a generic message.
        /// </summary>
        public async Task<BaseResponse> GetNotificationEntitiesAsync(int moduleId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // ConfigureAwait(false) lets the rest of the method continue off the request
                // context; nothing after this await touches HttpContext.
                var notificationEntities = await _repo.GetNotificationEntitiesAsync(moduleId).ConfigureAwait(false);
                response.Data = notificationEntities.Select(e => new NotificationEntitiesResponseDto
                {
                    Id = e.Id,
                    ModuleId = e.ModuleId,
                    EntityType = e.EntityType,
                    Variables = ParseTemplateVariables(e.Variables),
                    CreatedOn = e.CreatedOn,
                    ModifiedOn = e.ModifiedOn,
                    Status = e.Status
                }).ToList();
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the log; the caller sees the fixed message.
                LogError(ex, null, "GetNotificationEntitiesAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Returns database templates for the organisation together with the JSReport template
        /// list; the remote list is optional, so a JSReport problem still yields Success with an
        /// empty JsReportTemplates.
        /// </summary>
        public async Task<BaseResponse> GetNotificationTemplatesAsync(int orgId, NotificationTemplateFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // A null filter is replaced with an empty one so the repository always receives an
                // object.
                filter = filter ?? new NotificationTemplateFilter();
                // Database templates are read and mapped before the remote call, so a failure in
                // the JSReport fetch cannot lose them.
                var templates = _repo.GetNotificationTemplates(orgId, filter).Select(MapNotificationTemplate).ToList();
                List<JsReportNotificationTemplateDto> jsReportTemplates;

                // Any exception from the fetch, whether missing configuration, a non-success HTTP
                // status, a timeout or malformed JSON, is logged as a warning with its message and
                // replaced by an empty list.
                try
                {
                    jsReportTemplates = await GetJsReportNotificationTemplatesAsync().ConfigureAwait(false);
                }
                catch (Exception jsReportEx)
                {
                    LogWarn("Unable to fetch JSReport notification templates. Returning an empty list.", new Dictionary<string, object>
                    {
                        { "Error", jsReportEx.Message }
                    }, "GetNotificationTemplatesAsync");
                    jsReportTemplates = new List<JsReportNotificationTemplateDto>();
                }

                // Both lists travel together; JSReport entries carry only an id and a name.
                response.Data = new NotificationTemplatesResponseDto
                {
                    NormalTemplates = templates,
                    JsReportTemplates = jsReportTemplates
                };
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetNotificationTemplatesAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        /// <summary>
        /// Looks up one template by id and maps it; an unknown id returns Fail with HTTP 404. This
        /// uses the repository overload without a channel argument, whereas create and update pass
        /// "Email".
        /// </summary>
        public BaseResponse GetNotificationTemplateById(int id)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var template = _repo.GetNotificationTemplateById(id);
                if (template == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Notification template not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                response.Data = MapNotificationTemplate(template);
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetNotificationTemplateById");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        /// <summary>
        /// Validates first, then de-duplicates JSReport-backed templates per organisation: if a row
        /// already links the same trimmed JSReport id, that existing template is returned with
        /// Success and an explanatory message and nothing is inserted. Otherwise a new row is
        /// inserted at Version 1 and read back.
        /// </summary>
        public BaseResponse CreateNotificationTemplate(UpsertNotificationTemplateRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // Validation returns the first failing rule's message, so only one problem is
                // reported per call.
                string validationError = ValidateNotificationTemplateRequest(request);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = validationError;
                    return response;
                }

                if (!string.IsNullOrWhiteSpace(request.JsReportTemplateId))
                {
                    // OrganisationId has a value here because validation rejects requests without
                    // it; the id is trimmed to match how BuildNotificationTemplateDbo stores it.
                    var existingTemplateId = _repo.GetNotificationTemplateIdByJsReportId(request.OrganisationId.Value, request.JsReportTemplateId.Trim());
                    if (existingTemplateId.HasValue)
                    {
                        // The existing row is re-read through the Email-channel lookup to build
                        // the response Data.
                        var existingTemplate = _repo.GetNotificationTemplateById(existingTemplateId.Value, "Email");
                        response.Data = MapNotificationTemplate(existingTemplate);
                        response.Message = "Notification template already exists for the selected JSReport template.";
                        return response;
                    }
                }

                // New rows start at Version 1, with CreatedOn and ModifiedOn set to the same UTC
                // instant.
                var template = BuildNotificationTemplateDbo(request);
                template.Version = 1;
                template.CreatedOn = DateTime.UtcNow;
                template.ModifiedOn = template.CreatedOn;
                var templateId = _repo.CreateNotificationTemplate(template);
                // Reading the row back by its new id makes the response show the stored values
                // after trimming and variable normalisation.
                var createdTemplate = _repo.GetNotificationTemplateById(templateId, "Email");

                response.Data = MapNotificationTemplate(createdTemplate);
                response.Message = "Notification template created successfully.";
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "CreateNotificationTemplate");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        /// <summary>
        /// Existence is checked before validation, so an unknown id returns 404 even when the
        /// payload is also invalid. The rebuilt row keeps the stored Version and CreatedOn, gets a
        /// fresh UTC ModifiedOn, and is read back after the update.
        /// </summary>
        public BaseResponse UpdateNotificationTemplate(int id, UpsertNotificationTemplateRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // The lookup passes "Email", the only channel BuildNotificationTemplateDbo ever
                // stores.
                var existingEmailTemplate = _repo.GetNotificationTemplateById(id, "Email");
                if (existingEmailTemplate == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Notification template not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                string validationError = ValidateNotificationTemplateRequest(request);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = validationError;
                    return response;
                }

                var template = BuildNotificationTemplateDbo(request);
                template.Id = id;
                // Version is copied unchanged from the stored row.
                template.Version = existingEmailTemplate.Version;
                template.CreatedOn = existingEmailTemplate.CreatedOn;
                template.ModifiedOn = DateTime.UtcNow;
                var rowsAffected = _repo.UpdateNotificationTemplate(template);

                // Zero affected rows is reported as Fail with a message and no HTTP status code.
                if (rowsAffected <= 0)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Failed to update notification template.";
                    return response;
                }

                // Reads back the stored row so trimmed and normalised values appear in the
                // response.
                var updatedTemplate = _repo.GetNotificationTemplateById(id, "Email");
                response.Data = MapNotificationTemplate(updatedTemplate);
                response.Message = "Notification template updated successfully.";
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateNotificationTemplate");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        /// <summary>
        /// Copies database fields into the response DTO one for one, except Variables, which is
        /// split from comma-separated text into a list.
        /// </summary>
        private NotificationTemplateResponseDto MapNotificationTemplate(NotificationTemplateDBO template)
        {
            return new NotificationTemplateResponseDto
            {
                Id = template.Id,
                OrganisationId = template.OrganisationId,
                EntityType = template.EntityType,
                EventType = template.EventType,
                Description = template.Description,
                Channel = template.Channel,
                Provider = template.Provider,
                Subject = template.Subject,
                Body = template.Body,
                Variables = ParseTemplateVariables(template.Variables),
                HtmlPreview = template.HtmlPreview,
                JsReportTemplateId = template.JsReportTemplateId,
                Version = template.Version,
                Status = template.Status
            };
        }

        /// <summary>
        /// Splits stored variable text into a clean list: null or whitespace gives an empty list,
        /// and " a, ,b,," gives ["a", "b"].
        /// </summary>
        private List<string> ParseTemplateVariables(string variables)
        {
            if (string.IsNullOrWhiteSpace(variables))
            {
                return new List<string>();
            }

            // RemoveEmptyEntries drops the empty pieces between adjacent commas, and the Where
            // drops pieces such as " " that only become empty after Trim.
            return variables
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();
        }

        /// <summary>
        /// Checks the fields in a fixed order and returns the message for the first rule that
        /// fails, or null when all pass; callers treat any non-blank result as a Fail message.
        /// </summary>
        private string ValidateNotificationTemplateRequest(UpsertNotificationTemplateRequestDto request)
        {
            if (request == null)
            {
                return "Invalid request payload. Missing required fields.";
            }

            if (!request.OrganisationId.HasValue)
            {
                return "Organisation id is required.";
            }

            if (string.IsNullOrWhiteSpace(request.EntityType))
            {
                return "EntityType is required.";
            }

            if (string.IsNullOrWhiteSpace(request.EventType))
            {
                return "EventType is required.";
            }

            if (string.IsNullOrWhiteSpace(request.Channel))
            {
                return "Channel is required.";
            }

            // The comparison ignores case, so "email" passes; the stored channel is then fixed to
            // "Email" by BuildNotificationTemplateDbo.
            if (!string.Equals(request.Channel, "Email", StringComparison.OrdinalIgnoreCase))
            {
                return "Only Email notification templates are supported.";
            }

            if (string.IsNullOrWhiteSpace(request.Provider))
            {
                return "Provider is required.";
            }

            if (string.IsNullOrWhiteSpace(request.Subject))
            {
                return "Subject is required.";
            }

            // A template needs either a JSReport id or an inline Body; whitespace-only values
            // count as absent, so a request with Body "  " and no JSReport id fails.
            if (string.IsNullOrWhiteSpace(request.JsReportTemplateId)
                && string.IsNullOrWhiteSpace(request.Body))
            {
                return "Body is required when JSReport template is not selected.";
            }

            return null;
        }

        /// <summary>
        /// Builds the row to store: trims the short text fields, forces Channel to "Email",
        /// normalises Variables into a comma-joined list, marks the row Active and stores a blank
        /// JSReport id as null. Body and HtmlPreview are kept exactly as sent.
        /// </summary>
        private NotificationTemplateDBO BuildNotificationTemplateDbo(UpsertNotificationTemplateRequestDto request)
        {
            var template = new NotificationTemplateDBO
            {
                OrganisationId = request.OrganisationId,
                EntityType = request.EntityType?.Trim(),
                EventType = request.EventType?.Trim(),
                Description = request.Description?.Trim(),
                Channel = "Email",
                Provider = request.Provider?.Trim(),
                Subject = request.Subject?.Trim(),
                Body = request.Body,
                Variables = NormalizeTemplateVariables(request.Variables),
                HtmlPreview = request.HtmlPreview,
                JsReportTemplateId = string.IsNullOrWhiteSpace(request.JsReportTemplateId) ? null : request.JsReportTemplateId.Trim(),
                Status = (int)RecordStatus.Active
            };

            // A linked JSReport template drops the inline Body, so a stored row never carries
            // both.
            if (!string.IsNullOrWhiteSpace(template.JsReportTemplateId))
            {
                template.Body = null;
            }

            return template;
        }

        /// <summary>
        /// Calls the JSReport templates endpoint and returns id and name pairs; it throws
        /// InvalidOperationException on missing settings or a non-success HTTP status, and
        /// GetNotificationTemplatesAsync turns either into a warning and an empty list.
        /// </summary>
        private async Task<List<JsReportNotificationTemplateDto>> GetJsReportNotificationTemplatesAsync()
        {
            // The three values come from AppConfig; the base URL and API key are checked together,
            // the folder id separately.
            var jsReportBaseUrl = AppConfig.Get("JSREPORT_BASE_URL");
            var jsReportApiKey = AppConfig.Get("JSREPORT_API_KEY");
            var jsReportFolderId = AppConfig.Get("JSREPORT_NOTIFICATION_TEMPLATES_FOLDER_ID");

            if (string.IsNullOrWhiteSpace(jsReportBaseUrl) || string.IsNullOrWhiteSpace(jsReportApiKey))
            {
                throw new InvalidOperationException("Configuration missing: JSREPORT_BASE_URL or JSREPORT_API_KEY");
            }

            if (string.IsNullOrWhiteSpace(jsReportFolderId))
            {
                throw new InvalidOperationException("Configuration missing: JSREPORT_NOTIFICATION_TEMPLATES_FOLDER_ID");
            }

            // Asks for the first page of up to 50 templates in the folder, including subfolders,
            // with only id and name fields. TrimEnd strips a trailing slash from the base so the
            // path joins with one slash, and the folder id is URL-escaped.
            var requestUrl = $"{jsReportBaseUrl.TrimEnd('/')}/templates?page=1&page_size=50&folder_id={Uri.EscapeDataString(jsReportFolderId)}&fields=id,name&recursive=true";
            // ServicePointManager.SecurityProtocol is a process-wide setting, so this assignment
            // affects every later HTTP connection in the process, not only this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (var client = new HttpClient())
            {
                // The timeout falls back to 120 seconds when the setting is missing, not an
                // integer, or zero or negative; "abc" and "-5" both give 120, "30" gives 30.
                if (!int.TryParse(AppConfig.Get("JSREPORT_TIMEOUT_SECONDS"), out var timeoutSeconds) || timeoutSeconds <= 0)
                {
                    timeoutSeconds = 120;
                }

                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                // The API key is sent in the x-api-key header on this client's requests.
                client.DefaultRequestHeaders.Add("x-api-key", jsReportApiKey);

                using (var httpResponse = await client.GetAsync(requestUrl).ConfigureAwait(false))
                {
                    // The body is read before the status check so it can be placed in the
                    // exception message when the call fails.
                    var responseString = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException($"JSReport template fetch failed. Status: {(int)httpResponse.StatusCode}. Response: {responseString}");
                    }

                    // JToken.Parse throws on a non-JSON body, which the caller catches.
                    var parsedResponse = JToken.Parse(responseString);
                    // Accepts either a bare JSON array or an object holding the array under
                    // "items".
                    var templatesToken = parsedResponse.Type == JTokenType.Array
                        ? parsedResponse
                        : parsedResponse["items"];

                    // Any other shape, including an object without "items", gives an empty list
                    // rather than an error.
                    if (!(templatesToken is JArray templates))
                    {
                        return new List<JsReportNotificationTemplateDto>();
                    }

                    // Entries that are not JSON objects, or whose id is missing or blank, are
                    // skipped; Name may be null when the entry has none.
                    return templates
                        .OfType<JObject>()
                        .Where(template => !string.IsNullOrWhiteSpace((string)template["id"]))
                        .Select(template => new JsReportNotificationTemplateDto
                        {
                            Id = (string)template["id"],
                            Name = (string)template["name"]
                        })
                        .ToList();
                }
            }
        }

        /// <summary>
        /// Produces the stored form of the variable list: " a , b,,c" becomes "a,b,c", and blank
        /// input becomes an empty string.
        /// </summary>
        private string NormalizeTemplateVariables(string variables)
        {
            return string.Join(",", ParseTemplateVariables(variables));
        }

        /// <summary>
        /// Builds the export table with only the columns named in the filter's ColumnName list,
        /// mapping filter names to headers: Description→Text, CreatedOn→Created,
        /// NotificationType→Type, NotifiedUsersCount→Notified Users Count,
        /// NotificationStatus→Status, NoOfViews→Views, FileUrl→FileUrl, Link→LinkUrl. Column order
        /// follows the order of the checks below, not the order in the filter, and names not listed
        /// here are ignored.
        /// </summary>
        private DataTable ConvertNotificationsToDataTableWithCustomColumns(List<NotificationDBO> notifications, NotificationsFilter notificationsFilter)
        {
            // The repository shares _conn and is used for one time-zone lookup per row.
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            DataTable incidentsCsv = new DataTable();
            if (notificationsFilter.ColumnName.Contains("Description"))
            {
                incidentsCsv.Columns.Add("Text");
            }
            if (notificationsFilter.ColumnName.Contains("CreatedOn"))
            {
                incidentsCsv.Columns.Add("Created");
            }
            if (notificationsFilter.ColumnName.Contains("NotificationType"))
            {
                incidentsCsv.Columns.Add("Type");
            }
            if (notificationsFilter.ColumnName.Contains("NotifiedUsersCount"))
            {
                incidentsCsv.Columns.Add("Notified Users Count");
            }
            if (notificationsFilter.ColumnName.Contains("NotificationStatus"))
            {
                incidentsCsv.Columns.Add("Status");
            }
            if (notificationsFilter.ColumnName.Contains("NoOfViews"))
            {
                incidentsCsv.Columns.Add("Views");
            }

            if (notificationsFilter.ColumnName.Contains("FileUrl"))
            {
                incidentsCsv.Columns.Add("FileUrl");
            }
            if (notificationsFilter.ColumnName.Contains("Link"))
            {
                incidentsCsv.Columns.Add("LinkUrl");
            }

            // One date format from app settings applies to every row of the export.
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            DataRow drCurrentRow = null;

            // Each notification needs OrganisationId and CreatedOn, because .Value and the
            // DateTime cast throw when either is null; one such row ends the whole export in the
            // caller's catch.
            for (int i = 0; i < notifications.Count; i++)
            {
                // The time zone is fetched per row, so an export spanning organisations shows each
                // notification in its own organisation's local time, at the cost of one query per
                // row.
                string timeZone = organisationRepo.GetTimeZoneByOrgId(notifications[i].OrganisationId.Value);
                drCurrentRow = incidentsCsv.NewRow();
                // Each cell is written under the same condition that added its column, so a row
                // never writes to a column that does not exist.
                if (notificationsFilter.ColumnName.Contains("Description"))
                {
                    drCurrentRow["Text"] = notifications[i].Description;
                }
                if (notificationsFilter.ColumnName.Contains("CreatedOn"))
                {
                    // The formatted local time is wrapped as ="…", a spreadsheet formula form, so
                    // spreadsheet programs show the text as written instead of re-reading it as a
                    // date; a formatted value X is stored as ="X".
                    drCurrentRow["Created"] = String.Format("=\"{0}\"", (Utils.FormatDateTime(TimeConverter.LocalTime((DateTime)notifications[i].CreatedOn, timeZone), dateFormat)));
                }
                if (notificationsFilter.ColumnName.Contains("NotificationType"))
                {
                    drCurrentRow["Type"] = notifications[i].PortalNotificationType;
                }
                if (notificationsFilter.ColumnName.Contains("NotifiedUsersCount"))
                {
                    drCurrentRow["Notified Users Count"] = notifications[i].NotifiedUsersCount;
                }
                if (notificationsFilter.ColumnName.Contains("NotificationStatus"))
                {
                    drCurrentRow["Status"] = notifications[i].NotificationStatus;
                }
                if (notificationsFilter.ColumnName.Contains("NoOfViews"))
                {
                    drCurrentRow["Views"] = notifications[i].NoOfViews;
                }
                if (notificationsFilter.ColumnName.Contains("FileUrl"))
                {
                    drCurrentRow["FileUrl"] = notifications[i].FileUrl;
                }
                if (notificationsFilter.ColumnName.Contains("Link"))
                {
                    drCurrentRow["LinkUrl"] = notifications[i].LinkUrl;
                }
                incidentsCsv.Rows.Add(drCurrentRow);
            }

            return incidentsCsv;
        }

        /// <summary>
        /// Fallback export with all eight columns in fixed order, used when the filter names no
        /// columns; here the count header is "Notified Users", while the custom table calls it
        /// "Notified Users Count".
        /// </summary>
        private DataTable ConvertNotificationsToDataTable(List<NotificationDBO> notifications)
        {
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            DataTable incidentsCsv = new DataTable();
            incidentsCsv.Columns.Add("Text");
            incidentsCsv.Columns.Add("Created");
            incidentsCsv.Columns.Add("Type");
            incidentsCsv.Columns.Add("Notified Users");
            incidentsCsv.Columns.Add("Status");
            incidentsCsv.Columns.Add("Views");
            incidentsCsv.Columns.Add("FileUrl");
            incidentsCsv.Columns.Add("LinkUrl");

            // Uses the same EXPORTS_DATE_FORMAT setting as the custom-column table.
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            DataRow drCurrentRow = null;

            for (int i = 0; i < notifications.Count; i++)
            {
                string timeZone = organisationRepo.GetTimeZoneByOrgId(notifications[i].OrganisationId.Value);
                drCurrentRow = incidentsCsv.NewRow();
                drCurrentRow["Text"] = notifications[i].Description;
                // Created uses the same per-organisation local time and ="…" wrapping as the
                // custom-column table.
                drCurrentRow["Created"] = String.Format("=\"{0}\"", (Utils.FormatDateTime(TimeConverter.LocalTime((DateTime)notifications[i].CreatedOn, timeZone), dateFormat)));
                drCurrentRow["Type"] = notifications[i].PortalNotificationType;
                drCurrentRow["Notified Users"] = notifications[i].NotifiedUsersCount;
                drCurrentRow["Status"] = notifications[i].NotificationStatus;
                drCurrentRow["Views"] = notifications[i].NoOfViews;
                drCurrentRow["FileUrl"] = notifications[i].FileUrl;
                drCurrentRow["LinkUrl"] = notifications[i].LinkUrl;
                incidentsCsv.Rows.Add(drCurrentRow);
            }

            return incidentsCsv;
        }

        /// <summary>
        /// Writes the filtered notifications to a CSV file under the application folder, uploads it
        /// to S3 and returns its relative path. The filter object is modified in place when
        /// organisations or sites are filled in. It relies on HttpContext.Current for MapPath, so
        /// it works only inside an ASP.NET request.
        /// </summary>
        public BaseResponse ExportNotifications(NotificationsFilter notificationsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // Shares _conn and is used for the file-name time zone below.
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);

                // Without explicit organisations, the export covers the organisations the caller
                // owns.
                if (notificationsFilter.OrgId == null)
                {
                    notificationsFilter.OrgId = _currentUserDetails.OwnedOrgs;
                }

                // Without explicit sites, the sites the caller can access in the first
                // organisation of the list are used; later organisations in OrgId add no default
                // sites.
                if (notificationsFilter.LocationId == null || !notificationsFilter.LocationId.Any())
                {
                    notificationsFilter.LocationId = new IncidentsRepo(_conn).GetUserAccessibleSites(notificationsFilter.OrgId.FirstOrDefault(), _currentUserDetails.CurentUserId);
                }
                //1. Get Notifications List based on Filters
                int? totalNumberOfRecords = 0;
                // The repository applies the filter as given; the total record count from the out
                // parameter is not needed for the file.
                var notifications = _repo.GetNotifications(notificationsFilter, out totalNumberOfRecords);

                // No rows returns Fail with 404 and no message, and no file is written.
                if (notifications == null || notifications.Count == 0)
                {
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = 404;
                    return response;
                }
                //2. Convert Notifications List to Data Table
                DataTable notificationsCsv = null;


                // A non-empty ColumnName list selects the custom-column table; null or empty gives
                // all columns.
                if (notificationsFilter.ColumnName != null && notificationsFilter.ColumnName.Count > 0)
                {
                    notificationsCsv = ConvertNotificationsToDataTableWithCustomColumns(notifications, notificationsFilter);
                }
                else
                {
                    notificationsCsv = ConvertNotificationsToDataTable(notifications);
                }

                //3. Get TimeZone Region and Make Name of File
                string timeZone = organisationRepo.GetTimeZoneByOrgId(notificationsFilter.OrgId.FirstOrDefault());

                // The file-name timestamp uses the first organisation's local time, while each
                // row's Created value uses its own organisation's zone.
                DateTime createdOnDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);

                string folderPath = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];

                // The name is a fixed prefix, the local time formatted with
                // EXPORTED_FILE_DATE_FORMAT, and ".csv", placed under EXPORTS_FOLDER.
                string relativePath = System.IO.Path.Combine(folderPath, string.Format("{0}{1}{2}", "TELMEVO_Notifications_",
                    createdOnDateTime.ToString(dateFormat), ".csv"));

                // "~" roots the relative path at the application directory before MapPath turns it
                // into a disk path.
                string serverPath = HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", relativePath));

                // The CSV is written to local disk first and then uploaded from that disk path;
                // the caller receives relativePath, not the server path.
                ExcelHelper.WriteDataToCSV(notificationsCsv, serverPath);
                //4. Upload to S3

                AttachmentsHelper.UploadFileToS3(serverPath, relativePath);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };

            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportNotifications");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;

        }
       

        /// <summary>
        /// Reads a multipart form from HttpContext.Current rather than from parameters. The flow:
        /// convert and check uploaded files, open the connection and a transaction, read and
        /// validate fields, save attachments, work out recipients and schedule, insert the
        /// notification, then for push, WhatsApp or SMS record an activity and either publish an
        /// NSQ event now or write one pending row per recipient. The response starts as Fail, so
        /// any early return that sets no status is a Fail.
        /// </summary>
        public BaseResponse CreateNotification()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            NotificationDBO notification = new NotificationDBO();
            List<Attachment> attachments = new List<Attachment>();
            List<UserNotificationsDBO> userNotifications = new List<UserNotificationsDBO>();
            List<UserDBO> users = new List<UserDBO>();
            List<int?> auditedList = new List<int?>();
            UsersRepo usersRepo = new UsersRepo(_conn);
            Attachment attachment = null;
            List<AttachmentTypeDBO?> supportedFileTypes = new List<AttachmentTypeDBO?>();
            List<ErrorResponse> errors = new List<ErrorResponse>();
            ErrorResponse errorResponse = null;
            Error error = null;

            try
            {
                // Every uploaded file is converted before any field is read, so one bad file stops
                // the request before database work.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);

                    // A file that converts to null or has no recognised AttachmentType aborts with
                    // Fail and a message.
                    if (attachment == null || attachment.AttachmentType == null)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    attachments.Add(attachment);

                }
                // Extensions are checked against EMAIL_REQUEST_SUPPORTED_FILE_TYPES; a failure
                // returns Fail with FILETYPE_ERROR and no message.
                if (!ValidateEmailSupportAttachmentType(attachments))
                {
                    response.ErrorCode = ErrorCode.FILETYPE_ERROR;
                    return response;
                }
                //1.Establish Connection
                _conn.Open();
                // The connection is opened only after the file checks; the finally block closes it
                // on every exit, including the early returns below.
                _conn.BeginTransaction();

                //2. Parse Request and store in Object  
                notification.OwnerId = _currentUserDetails.CurentUserId;
                // Owner and organisation come from the caller's details, not from the form.
                notification.OrganisationId = _currentUserDetails.OrgId;
                notification.Description = HttpContext.Current.Request.Form.Get("Description");
                // A blank description returns Fail with a field message in Data, before the length
                // checks below run.
                if (string.IsNullOrWhiteSpace(notification.Description))
                {
                    response.Data = new { Description = "Description is rquired." };
                    return response;
                }

                // Length errors for Description and LinkUrl are collected rather than returned one
                // by one, so a request breaking both 1000-character limits gets both errors; 1001
                // characters fails, 1000 passes.
                if (!string.IsNullOrWhiteSpace(notification.Description) && notification.Description.Length > 1000)
                {
                    error = new Error();
                    error.ErrorCode = "DESCRIPTION_MAX_LENGTH_EXCEEDED";
                    error.ErrorMessage = ErrorValues.GetMessage(ErrorValues.DESCRIPTION_MAX_LENGTH_EXCEEDED);
                    errorResponse = new ErrorResponse();
                    errorResponse.Key = "notification.Description";
                    errorResponse.ErrorCodes = new List<Error>() { error };
                    errors.Add(errorResponse);
                }
                // The NotificationType field is read into this local only.
                string notificationType = HttpContext.Current.Request.Form.Get("NotificationType");
                // Enum.Parse accepts an enum name or a numeric string and throws on a missing or
                // unknown value, which the catch turns into Error with the generic message.
                notification.PortalNotificationType = (PortalNotificationType)Enum.Parse(typeof(PortalNotificationType), HttpContext.Current.Request.Form.Get("PortalNotificationType"));
                // PetParentId, FileType and VideoType stay raw strings until their branches below.
                string petParentIds = HttpContext.Current.Request.Form.Get("PetParentId");
                string fileType = HttpContext.Current.Request.Form.Get("FileType");
                string videoType = HttpContext.Current.Request.Form.Get("VideoType");
                notification.LinkUrl = HttpContext.Current.Request.Form.Get("LinkUrl");
                if (!string.IsNullOrWhiteSpace(notification.LinkUrl) && notification.LinkUrl.Length > 1000)
                {
                    error = new Error();
                    error.ErrorCode = "LINK_MAX_LENGTH_EXCEEDED";
                    error.ErrorMessage = ErrorValues.GetMessage(ErrorValues.LINK_MAX_LENGTH_EXCEEDED);
                    errorResponse = new ErrorResponse();
                    errorResponse.Key = "notification.LinkUrl";
                    errorResponse.ErrorCodes = new List<Error>() { error };
                    errors.Add(errorResponse);
                }

                // Any collected length error makes the response Error, with the errors listed in
                // Errors keyed by field path such as notification.Description.
                if (null != errors && errors.Any())
                {
                    response.Errors = new List<ErrorResponse>();
                    response.Errors.AddRange(errors);
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // A FileType value turns on the non-video attachment path: every non-video file is
                // saved under NOTIFICATIONS_ATTACHMENTS_FOLDER for the caller's organisation, and
                // FileUrl points at the last one saved.
                if (!string.IsNullOrWhiteSpace(fileType))
                {
                    // Convert.ToInt32 throws on non-numeric text, which ends in the catch as
                    // Error.
                    notification.FileType = (PortalNotificationFileType)Convert.ToInt32(fileType);
                    notification.Attachments = new List<IncidentHistoryAttachmentDBO>();
                    if (attachments.Count > 0)
                    {
                        for (int i = 0; i < attachments.Count; i++)
                        {
                            if (attachments[i].AttachmentType != AttachmentType.Video)
                            {
                                // The saved relative path is stored back on the attachment and
                                // used to build the public URL.
                                attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_ATTACHMENTS_FOLDER"], _currentUserDetails.OrgId);

                                // An empty saved path returns Fail with a message.
                                if (string.IsNullOrWhiteSpace(attachments[i].RelativePath))
                                {
                                    response.Message = "Attachment Path Cannot be null.";
                                    return response;
                                }
                                // The URL is MEDIA_SERVER_URL, a slash, and the saved path with
                                // backslashes turned into forward slashes, so a\b\c.png gives
                                // MEDIA_SERVER_URL/a/b/c.png; with several files each assignment
                                // replaces the previous one.
                                notification.FileUrl = System.Configuration.ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + "/" + attachments[i].RelativePath.Replace("\\", "/");
                            }
                        }
                    }
                }
                // VideoType is an integer code: video_url takes the link from the VideoUrl field,
                // video_file saves uploaded video files, and other codes only set VideoType.
                if (!string.IsNullOrWhiteSpace(videoType))
                {
                    // int.Parse throws on non-numeric text, which the catch reports as Error.
                    notification.VideoType = (PortalNotificationVideoType)int.Parse(videoType);

                    if (notification.VideoType == PortalNotificationVideoType.video_url)
                    {
                        notification.VideoUrl = HttpContext.Current.Request.Form.Get("VideoUrl");
                        // The link passes only when UrlExtension classifies it as a video; the
                        // empty block is the accepted path and the else returns Fail.
                        if (AttachmentsHelper.UrlExtension(notification.VideoUrl) != null
                            && AttachmentsHelper.UrlExtension(notification.VideoUrl) == AttachmentType.Video)
                        { }
                        else
                        {
                            response.Message = "request contains invalid video Url.";
                            return response;
                        }
                    }
                    else if (notification.VideoType == PortalNotificationVideoType.video_file)
                    {
                        // VideoUrl ends up pointing at the last video file saved, built the same
                        // way as FileUrl from MEDIA_SERVER_URL.
                        notification.Attachments = new List<IncidentHistoryAttachmentDBO>();
                        if (attachments.Count > 0)
                        {
                            for (int i = 0; i < attachments.Count; i++)
                            {
                                if (attachments[i].AttachmentType == AttachmentType.Video)
                                {
                                    attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_ATTACHMENTS_FOLDER"], _currentUserDetails.OrgId);

                                    if (string.IsNullOrWhiteSpace(attachments[i].RelativePath))
                                    {
                                        response.Message = "Attachment Path Cannot be null.";
                                        return response;
                                    }
                                    notification.VideoUrl = System.Configuration.ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + "/" + attachments[i].RelativePath.Replace("\\", "/");
                                }
                            }
                        }
                    }
                }

                // PetParentId is a JSON array of numbers such as "[5,9]"; the ids become both the
                // event payload and, for scheduled delivery, the recipient list. Invalid JSON
                // throws into the catch.
                if (!string.IsNullOrWhiteSpace(petParentIds))
                {
                    notification.PetParentId = JsonConvert.DeserializeObject<List<long>>(petParentIds);
                    foreach (long petParentId in notification.PetParentId)
                    {
                        // Each id is cast to int for the recipient lookup, so "[5,9]" gives a list
                        // of 5 and 9.
                        auditedList.Add((int)petParentId);
                    }
                }

                if (notification.PortalNotificationType == null)
                {
                    response.Data = new { PortalNotificationType = "PortalNotificationType is required." };
                    return response;
                }
                // A missing NotificationDeliverType means Immediate; a present value is parsed by
                // enum name or number and throws into the catch when unknown.
                string notificationDeliverType = HttpContext.Current.Request.Form.Get("NotificationDeliverType");
                if (string.IsNullOrEmpty(notificationDeliverType))
                {
                    notification.NotificationDeliverType = NotificationDeliverType.Immediate; //Default Condition

                }
                else
                {
                    notification.NotificationDeliverType = (NotificationDeliverType)Enum.Parse(typeof(NotificationDeliverType), notificationDeliverType);
                }
                var scheduledTime = HttpContext.Current.Request.Form.Get("ScheduledTime");

                // Scheduled delivery needs ScheduledTime; checking before parsing gives the caller
                // a field message in Data instead of an exception.
                if (notification.NotificationDeliverType == NotificationDeliverType.Scheduled && string.IsNullOrWhiteSpace(scheduledTime))
                {
                    response.Data = new { ScheduledTime = "ScheduledTime is required when NotificationDeliverType is Scheduled." };
                    return response;
                }
                if (!string.IsNullOrWhiteSpace(scheduledTime))
                {
                    // Parsed with invariant culture and RoundtripKind, so an ISO 8601 value ending
                    // in Z keeps UTC kind; unparseable text throws into the catch. A ScheduledTime
                    // is parsed and checked even for Immediate delivery.
                    notification.ScheduleTime =
                    DateTime.Parse(scheduledTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
                    // A time earlier than the current UTC time returns Fail with a field message.
                    if (notification.ScheduleTime < DateTime.UtcNow)
                    {
                        response.Data = new { ScheduledTime = "ScheduledTime should be greater than current time." };
                        return response;
                    }
                }

                // The row is inserted only after all checks above pass; its new id feeds the
                // events and per-user rows below.
                notification.Id = _repo.CreateNotification(notification);

                // The three channel branches share one shape and differ only in the event name
                // and, for push, in FileUrl and LinkUrl being added to the activity data.
                if (notification.PortalNotificationType == PortalNotificationType.push_notification)
                {
                    // Organisation and user names are read through repositories built from the
                    // connection string, not from _conn.
                    string orgName = new OrganisationRepo(_connectionString).GetOrganisationName(_currentUserDetails.OrgId);
                    var notificationData = new { UserName = new UsersRepo(_connectionString).GetUserNameById(_currentUserDetails.CurentUserId), OrgName = orgName, notification.FileUrl, notification.LinkUrl };

                    // Records a NOTIFICATION_CREATION activity with no incident id for the
                    // caller's organisation and user.
                    new IncidentsBLL(_connectionString, _currentUserDetails).InsertIncidentActivity(null, _currentUserDetails.OrgId, ActivityType.NOTIFICATION_CREATION, _currentUserDetails.CurentUserId, notificationData, false);

                    if (notification.NotificationDeliverType == NotificationDeliverType.Immediate)
                    {
                        // Immediate delivery publishes one event to NOTIFICATIONS_TOPIC_NAME with
                        // keys NotificationID, PetParentIDCount and PetParentID1..n; ids [5,9]
                        // give PetParentIDCount 2, PetParentID1 5 and PetParentID2 9, and without
                        // ids only NotificationID is sent.
                        Event eventDetail = new Event(Models.Events.PORTAL_NOTIFICATION.ToString());

                        eventDetail.Add("NotificationID", (long)notification.Id);
                        if (notification.PetParentId != null)
                        {
                            long petParentIdCount = notification.PetParentId.Count;
                            eventDetail.Add("PetParentIDCount", petParentIdCount);
                            for (int i = 0; i < notification.PetParentId.Count; i++)
                            {
                                // Keys are numbered from 1, so the ith id in the list goes under
                                // PetParentID(i+1).
                                eventDetail.Add("PetParentID" + (i + 1), notification.PetParentId[i]);
                            }
                        }

                        LogInfo("Pushing Portal Notification object to NSQ ", null, "CreateNotification");
                        LogInfo("NotificationObject: {@Object}", eventDetail, "CreateNotification");

                        NsqHelper.AddToNSQ(eventDetail, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                    }
                    else
                    {
                        // Any delivery type other than Immediate writes one Pending row per
                        // recipient: the users listed in PetParentId when any were given,
                        // otherwise the users returned for the caller's organisation; null entries
                        // are skipped.
                        foreach (UserDBO user in (auditedList != null && auditedList.Count > 0) ? usersRepo.GetUserByUserIdList(auditedList) : usersRepo.GetUserByOrganisationId(notification.OrganisationId))
                        {
                            if (user != null)
                            {
                                UserNotificationsDBO userNotification = new UserNotificationsDBO
                                {
                                    NotificationId = notification.Id,
                                    ReceiverId = Convert.ToInt64(user.Id),
                                    Status = NotificationStatus.Pending
                                };
                                userNotifications.Add(userNotification);
                            }
                        }
                        // All rows are written in one call after the loop, and the list is passed
                        // even when it is empty.
                        _repo.InsertUserNotifications(userNotifications);
                    }
                }
                else if (notification.PortalNotificationType == PortalNotificationType.whats_app)
                {
                    // The WhatsApp branch records only user and organisation names in the activity
                    // data.
                    string orgName = new OrganisationRepo(_connectionString).GetOrganisationName(_currentUserDetails.OrgId);
                    var notificationData = new { UserName = new UsersRepo(_connectionString).GetUserNameById(_currentUserDetails.CurentUserId), OrgName = orgName };

                    new IncidentsBLL(_connectionString, _currentUserDetails).InsertIncidentActivity(null, _currentUserDetails.OrgId, ActivityType.NOTIFICATION_CREATION, _currentUserDetails.CurentUserId, notificationData, false);

                    if (notification.NotificationDeliverType == NotificationDeliverType.Immediate)
                    {
                        // The WhatsApp event carries the same keys as the push event under its own
                        // event name.
                        Event eventDetail = new Event(Models.Events.PORTAL_WHATSAPP_NOTIFICATION.ToString());


                        eventDetail.Add("NotificationID", (long)notification.Id);
                        if (notification.PetParentId != null)
                        {
                            long petParentIdCount = notification.PetParentId.Count;
                            eventDetail.Add("PetParentIDCount", petParentIdCount);
                            for (int i = 0; i < notification.PetParentId.Count; i++)
                            {
                                eventDetail.Add("PetParentID" + (i + 1), notification.PetParentId[i]);
                            }

                        }
                        LogInfo("Pushing Portal Whatsapp Notification object to NSQ ", null, "CreateNotification");
                        LogInfo("NotificationObject: {@Object}", eventDetail, "CreateNotification");

                        NsqHelper.AddToNSQ(eventDetail, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                    }
                    else
                    {
                        foreach (UserDBO user in (auditedList != null && auditedList.Count > 0) ? usersRepo.GetUserByUserIdList(auditedList) : usersRepo.GetUserByOrganisationId(notification.OrganisationId))
                        {
                            if (user != null)
                            {
                                UserNotificationsDBO userNotification = new UserNotificationsDBO
                                {
                                    NotificationId = notification.Id,
                                    ReceiverId = Convert.ToInt64(user.Id),
                                    Status = NotificationStatus.Pending
                                };
                                userNotifications.Add(userNotification);
                            }
                        }
                        _repo.InsertUserNotifications(userNotifications);
                    }
                }
                else if (notification.PortalNotificationType == PortalNotificationType.sms)
                {
                    string orgName = new OrganisationRepo(_connectionString).GetOrganisationName(_currentUserDetails.OrgId);
                    var notificationData = new { UserName = new UsersRepo(_connectionString).GetUserNameById(_currentUserDetails.CurentUserId), OrgName = orgName };

                    new IncidentsBLL(_connectionString, _currentUserDetails).InsertIncidentActivity(null, _currentUserDetails.OrgId, ActivityType.NOTIFICATION_CREATION, _currentUserDetails.CurentUserId, notificationData, false);

                    if (notification.NotificationDeliverType == NotificationDeliverType.Immediate)
                    {
                        // The SMS event carries the same keys as the push event under its own
                        // event name; the rest matches the WhatsApp branch.
                        Event eventDetail = new Event(Models.Events.PORTAL_SMS_NOTIFICATION.ToString());

                        eventDetail.Add("NotificationID", (long)notification.Id);
                        if (notification.PetParentId != null)
                        {
                            long petParentIdCount = notification.PetParentId.Count;
                            eventDetail.Add("PetParentIDCount", petParentIdCount);
                            for (int i = 0; i < notification.PetParentId.Count; i++)
                            {
                                eventDetail.Add("PetParentID" + (i + 1), notification.PetParentId[i]);
                            }
                        }
                        LogInfo("Pushing Portal SMS Notification object to NSQ ", null, "CreateNotification");
                        LogInfo("NotificationObject: {@Object}", eventDetail, "CreateNotification");

                        NsqHelper.AddToNSQ(eventDetail, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                    }
                    else
                    {

                        // Same recipient choice as the other channels: listed ids first,
                        // organisation users otherwise.
                        foreach (UserDBO user in (auditedList != null && auditedList.Count > 0) ? usersRepo.GetUserByUserIdList(auditedList) : usersRepo.GetUserByOrganisationId(notification.OrganisationId))
                        {
                            if (user != null)
                            {
                                UserNotificationsDBO userNotification = new UserNotificationsDBO
                                {
                                    NotificationId = notification.Id,
                                    ReceiverId = Convert.ToInt64(user.Id),
                                    Status = NotificationStatus.Pending
                                };
                                userNotifications.Add(userNotification);
                            }
                        }
                        _repo.InsertUserNotifications(userNotifications);
                    }
                }

                // Success returns the built NotificationDBO, including its new Id and any URLs
                // worked out above.
                response.Data = new BaseResponseData
                {
                    Notification = notification
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Parse failures from Enum.Parse, int.Parse, Convert.ToInt32, DateTime.Parse and
                // JSON deserialisation all end here as Error with the generic message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateNotification");
            }
            finally
            {
                // Runs on every exit, including the early returns inside the try.
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Turns a support request form (Description, Severity, uploaded files) into one event on
        /// the notifications topic; nothing is written to the notification tables. The caller must
        /// be linked to its current organisation.
        /// </summary>
        public BaseResponse SendEmailSupportRequest()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<Attachment> attachments = new List<Attachment>();
            Attachment attachment = null;
            int currentUserId = 0;
            int orgId = 0;
            List<string> mimetoRoleNames = new List<string>();

            try
            {
                // Both ids come from the caller's details, not from the form.
                currentUserId = _currentUserDetails.CurentUserId;
                orgId = _currentUserDetails.OrgId;

                // Membership is checked before files are read, so a caller outside the
                // organisation gets Fail with a message in Data.
                var currentUser = new UsersRepo(_conn).GetUserOrganisationDetailsByUserId(currentUserId, orgId);
                if (currentUser == null)
                {
                    response.Data = new { Message = "User is not connected to the organisation." };
                    return response;
                }

                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);

                    // A file is rejected here only when conversion returns null.
                    if (attachment == null)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }

                    attachments.Add(attachment);
                }

                string description = HttpContext.Current.Request.Form.Get("Description");
                string severity = HttpContext.Current.Request.Form.Get("Severity");

                // Description and Severity are checked one at a time, each returning Fail with a
                // field message in Data.
                if (string.IsNullOrWhiteSpace(description))
                {
                    response.Data = new { Description = "Description is required." };
                    return response;
                }

                if (string.IsNullOrWhiteSpace(severity))
                {
                    response.Data = new { Severity = "Severity is required." };
                    return response;
                }

                string attachmentsFolder = ConfigurationManager.AppSettings["USERS_ATTACHMENTS_FOLDER"];

                // Files are saved under USERS_ATTACHMENTS_FOLDER only after both required fields
                // are confirmed, so a rejected request saves no files.
                for (int i = 0; i < attachments.Count; i++)
                {
                    attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], attachmentsFolder);
                }

                Event eventDetail = new Event(Models.Events.SUPPORT_EMAIL_NOTIFICATION.ToString());

                // Event keys are UserID, OrganisationID, Severity, Description and
                // AttachmentsCount, then Attachment1..n with each saved relative path; two files
                // give AttachmentsCount 2 plus Attachment1 and Attachment2.
                eventDetail.Add("UserID", currentUserId);
                eventDetail.Add("OrganisationID", orgId);
                eventDetail.Add("Severity", severity);
                eventDetail.Add("Description", description);
                eventDetail.Add("AttachmentsCount", attachments.Count);

                for (int i = 0; i < attachments.Count; i++)
                {
                    eventDetail.Add("Attachment" + (i + 1), attachments[i].RelativePath);
                }

                LogInfo("Pushing Support Email Notification object to NSQ ", null, "SendEmailSupportRequest");
                LogInfo("NotificationObject: {@Object}", eventDetail, "SendEmailSupportRequest");

                // Publishes to NOTIFICATIONS_TOPIC_NAME, the same topic as the portal notification
                // events.
                NsqHelper.AddToNSQ(eventDetail, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "SendEmailSupportRequest");
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Lists notifications for the filter, attaches each one's files, and includes the total
        /// record count for paged calls. The filter object is modified in place: sites may be
        /// filled in and PageNumber is rewritten as a row offset.
        /// </summary>
        public BaseResponse GetNotifications(NotificationsFilter notificationFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<NotificationDBO> notifications = new List<NotificationDBO>();

            try
            {

                int? totalNumberOfRecords = 0;
                // A null filter becomes a new one, which must still carry OrgId to pass the next
                // check.
                if (notificationFilter == null)
                {
                    notificationFilter = new NotificationsFilter();
                }

                // A missing OrgId is rejected with Error and HTTP 400; no owned-organisation
                // default is applied here.
                if (notificationFilter.OrgId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Org Id is required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Without explicit sites, the caller's accessible sites in the first listed
                // organisation are used.
                if (notificationFilter.LocationId == null || !notificationFilter.LocationId.Any())
                {
                    notificationFilter.LocationId = new IncidentsRepo(_conn).GetUserAccessibleSites(notificationFilter.OrgId.FirstOrDefault(), _currentUserDetails.CurentUserId);
                }
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // PageLimit is capped at MAX_PAGE_LIMIT; with a cap of 100, a requested 500
                // becomes 100.
                notificationFilter.PageLimit = (notificationFilter.PageLimit > maxPageLimit) ? maxPageLimit : notificationFilter.PageLimit;
                // The 1-based page becomes a row offset: page 3 with limit 20 becomes 40, page 1
                // becomes 0.
                notificationFilter.PageNumber = (notificationFilter.PageNumber - 1) * notificationFilter.PageLimit;
                notifications = _repo.GetNotifications(notificationFilter, out totalNumberOfRecords);

                if (notifications != null && notifications.Count > 0)
                {
                    // Attachments for the whole page come from one query and are then split by
                    // EntityId, so there is no query per notification.
                    var notificationIds = notifications.Select(x => x.Id.Value).ToList();
                    List<IncidentHistoryAttachmentDBO> notificationAttachments = _repo.GetNotificationAttachments(notificationIds);
                    for (int i = 0; i < notifications.Count(); i++)
                    {

                        notifications[i].Attachments = notificationAttachments
                       .Where(x => x.EntityId == notifications[i].Id)
                       .ToList();
                    }
                }

                // After the offset rewrite this is false only when both offset and limit are zero
                // or less, meaning an unpaged call; page 1 with limit 20 gives offset 0 but limit
                // 20, so the total is included.
                if (notificationFilter.PageNumber > 0 || notificationFilter.PageLimit > 0)
                {
                    response.Data = new BaseResponseData
                    {
                        Notifications = notifications,
                        TotalNumberOfRecords = totalNumberOfRecords
                    };
                    response.Status = ResponseStatus.Success;
                    return response;
                }
                else
                {
                    response.Data = new BaseResponseData
                    {
                        Notifications = notifications
                    };
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetNotifications");
            }
            return response;
        }

        /// <summary>
        /// Lists the caller's own notifications with the same page cap and offset rewrite as
        /// GetNotifications; a null filter throws on first access and is reported as Error.
        /// </summary>
        public BaseResponse GetUserNotifications(UserNotificationsFilter notificationFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            int? TotalRecord = 0;

            try
            {
                //userid from current logged in user
                var userId = _currentUserDetails.CurentUserId;
                // MAX_PAGE_LIMIT caps PageLimit, then the page becomes an offset, so page 2 with
                // limit 10 becomes 10.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                notificationFilter.PageLimit = (notificationFilter.PageLimit > maxPageLimit) ? maxPageLimit : notificationFilter.PageLimit;
                notificationFilter.PageNumber = (notificationFilter.PageNumber - 1) * notificationFilter.PageLimit;
                // The total count comes back through the out parameter.
                var notifications = _repo.GetUserNotifications(userId, notificationFilter, out TotalRecord);

                // The total is included unless both offset and limit are zero or less.
                if (notificationFilter.PageNumber > 0 || notificationFilter.PageLimit > 0)
                {
                    response.Data = new BaseResponseData
                    {
                        UserNotifications = notifications,
                        TotalNumberOfRecords = TotalRecord
                    };
                    response.Status = ResponseStatus.Success;
                    return response;
                }
                else
                {
                    response.Data = new BaseResponseData
                    {
                        UserNotifications = notifications
                    };
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetUserNotifications");
            }
            return response;
        }

        /// <summary>
        /// Marks one notification as read for the caller; Success is set only when the repository
        /// reports at least one changed row, otherwise the default Fail stands.
        /// </summary>
        public BaseResponse UpdateNotificationAsRead()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The notification id comes from the request details' ResourceId rather than a
                // parameter.
                int NotifyId = _currentUserDetails.ResourceId;
                //userid from current logged in user
                var userId = _currentUserDetails.CurentUserId;

                if (_repo.UpdateNotificationAsRead(NotifyId, userId) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateNotificationAsRead");
            }
            return response;
        }
        /// <summary>
        /// Checks each file's extension against the comma-separated
        /// EMAIL_REQUEST_SUPPORTED_FILE_TYPES setting with an exact match; a null or empty list
        /// passes. Setting entries are not trimmed, so they must be written without spaces, as in
        /// pdf,png.
        /// </summary>
        private bool ValidateEmailSupportAttachmentType(List<Attachment> attachments)
        {
            if (attachments == null || attachments.Count == 0)
            {
                return true;
            }

            string[] allowedFileTypes = System.Configuration.ConfigurationManager.AppSettings["EMAIL_REQUEST_SUPPORTED_FILE_TYPES"].Split(',');

            for (int i = 0; i < attachments.Count; i++)
            {
                // Splitting on dots puts the extension in the last piece; a name without a dot
                // yields the whole name as that piece.
                string[] attachment = attachments[i].FileName.Split('.');
                // GetUpperBound(0) is the last index, so "a.tar.gz" checks "gz".
                int fileTypeIndex = attachment.GetUpperBound(0);
                // Lower-casing the file side lets "Scan.PDF" match "pdf"; the setting side is
                // compared as written.
                string currentFileExtension = attachment[fileTypeIndex].ToLower();
                if (!allowedFileTypes.Any(x => x.Equals(currentFileExtension)))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Lists activity records for the filter with paging; unlike the other list methods the
        /// response starts as Success, so only an exception changes the status.
        /// </summary>
        public BaseResponse GetIncidentActivities(NotificationsFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);

            try
            {
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int? totalRecords = 0;

                // A missing filter or OrgId defaults to the caller's connected organisations.
                if (filter == null)
                {
                    filter = new NotificationsFilter { OrgId = _currentUserDetails.ConnectedOrgs };
                }

                if (filter.OrgId == null)
                {
                    filter.OrgId = _currentUserDetails.ConnectedOrgs;
                }
                // DivisionId is always overwritten from the repository using the caller's id and
                // the fixed argument 3, so divisions sent by the client are not used.
                filter.DivisionId = _repo.GetDivisionStaffByUserId(_currentUserDetails.CurentUserId, 3);
                // Same cap and page-to-offset rewrite as the other list methods: page 4 with limit
                // 25 becomes offset 75.
                filter.PageLimit = (filter.PageLimit > maxPageLimit) ? maxPageLimit : filter.PageLimit;
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;

                List<ActivityDBO> activitiesList = _repo.GetActivities(filter, out totalRecords);

                // The total is included unless both offset and limit are zero or less.
                if (filter.PageNumber > 0 || filter.PageLimit > 0)
                {
                    response.Data = new BaseResponseData
                    {
                        Activities = activitiesList,
                        TotalNumberOfRecords = totalRecords
                    };
                }
                else
                {
                    response.Data = new BaseResponseData
                    {
                        Activities = activitiesList
                    };
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetIncidentActivities");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }


        /// <summary>
        /// Removes the caller's per-user row for a notification, then the notification itself,
        /// inside a transaction on _conn. It commits and reports Success only when the notification
        /// delete hits at least one row.
        /// </summary>
        public BaseResponse DeleteNotificationById(int notificationId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // Opened here because BeginTransaction needs an open connection; the finally block
                // closes it.
                _conn.Open();
                transaction = _conn.BeginTransaction();


                //userid from current logged in user
                int userId = _currentUserDetails.CurentUserId;

                // The caller's per-user row goes first, keyed by user id and notification id.
                _repo.DeleteUserNotificationByNotificationId(userId, notificationId);

                // Zero deleted notification rows skips Commit and leaves the default Fail.
                if (_repo.DeleteNotificationByNotificationId(notificationId) > 0)
                {
                    transaction.Commit();
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // transaction is still null if Open or BeginTransaction threw, so the
                // null-conditional call avoids a second exception inside the catch.
                transaction?.Rollback();

                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteNotificationById");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Accepts a list of locations (organisation IDs) and a maintenance message
        /// and publishes a single NSQ event (TELMEVO_SERVICE_TEMPLATE) carrying both.
        /// </summary>
        /// <param name="request">Contains the list of location IDs and the message body.</param>
        /// <returns>BaseResponse indicating queued/success/error status.</returns>
        public BaseResponse SendMaintenanceNotifications(MaintenanceNotificationRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Both checks return Fail with HTTP 400; a null request is treated the same as an
                // empty organisation list.
                if (request == null || request.OrganisationIds == null || request.OrganisationIds.Count == 0)
                {
                    response.Message = "No organisation IDs provided.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // A whitespace-only message counts as empty.
                if (string.IsNullOrWhiteSpace(request.Message))
                {
                    response.Message = "Message cannot be empty.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // All organisation ids go into one event as a list under OrgIds, not one event per
                // organisation.
                Event eventDetail = new Event(Models.Events.TELMEVO_SERVICE_TEMPLATE.ToString());
                eventDetail.Add("OrgIds", request.OrganisationIds);
                eventDetail.Add("Message", request.Message);
                // Uses the same notifications topic as the other events in this class.
                string topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"];
                LogInfo("Publishing Maintenance Notification event to NSQ. Topic: " + topicName, null, "SendMaintenanceNotifications");
                NsqHelper.AddToNSQ(eventDetail, topicName);
                LogInfo("Event published successfully to topic: " + topicName, null, "SendMaintenanceNotifications");

                response.Status = ResponseStatus.Success;
                response.Message = "Maintenance notifications queued successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "SendMaintenanceNotifications");
            }

            return response;
        }


        /// <summary>
        /// Shared setup for the module-notification queries: creates a filter when null, overwrites
        /// CurrentUserId with the caller's id, caps PageLimit at MAX_PAGE_LIMIT and turns the
        /// 1-based page into an offset, so page 2 with limit 25 gives 25.
        /// </summary>
        private UserModuleNotificationsFilter EnsureFilter(UserModuleNotificationsFilter filter)
        {
            if (filter == null) filter = new UserModuleNotificationsFilter();
            // Any user id sent by the client is replaced, so these queries always use the caller's
            // id.
            filter.CurrentUserId = _currentUserDetails.CurentUserId;
            int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
            filter.PageLimit = (filter.PageLimit > maxPageLimit) ? maxPageLimit : filter.PageLimit;
            filter.PageNumber = ((filter.PageNumber - 1) * filter.PageLimit);
            return filter;
        }

        /// <summary>
        /// Returns one page of the caller's module notifications, with no total count in the
        /// response.
        /// </summary>
        public async Task<BaseResponse> GetUserModuleNotifications(UserModuleNotificationsFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = EnsureFilter(filter);
                var notifications = await _repo.GetUserModuleNotifications(filter);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    UserModuleNotifications = notifications
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetUserModuleNotifications");
            }
            return response;
        }

        /// <summary>
        /// Uses the same prepared filter as the list, including the offset, and returns only the
        /// number, as Data { Count }.
        /// </summary>
        public async Task<BaseResponse> GetUserModuleNotificationsCount(UserModuleNotificationsFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = EnsureFilter(filter);
                var result = await _repo.GetUserModuleNotificationsCount(filter);
                response.Status = ResponseStatus.Success;
                response.Data = new { Count = result };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetUserModuleNotificationsCount");
            }
            return response;
        }

        /// <summary>
        /// Marks as read only the entries the client reports as NotRead, by distinct id, for the
        /// userId passed in. Items {7, NotRead}, {7, NotRead} and {8, Read} produce [7]. Empty
        /// input or input with no unread items returns Fail with a message; Success needs at least
        /// one changed row.
        /// </summary>
        public BaseResponse UpdateUserModuleNotification(int userId, UpdateUserModuleNotificationDTO updateUserModuleNotification)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (updateUserModuleNotification == null || updateUserModuleNotification.UserModuleNotifications == null || !updateUserModuleNotification.UserModuleNotifications.Any())
                {
                    response.Message = "No notifications provided for update.";
                    return response;
                }

                // Filter notifications that are unread (IsRead == 0) and extract their IDs
                var userModuleNotificationIds = updateUserModuleNotification.UserModuleNotifications
                    .Where(n => n.IsRead == ReadNotification.NotRead)
                    .Select(n => n.UserModuleNotificationId)
                    .Distinct()
                    .ToList();

                // Returns Fail with a message when every supplied item was already read.
                if (!userModuleNotificationIds.Any())
                {
                    response.Message = "No unread notifications found to update.";
                    return response;
                }

                // The update uses the userId argument, not the caller's details.
                if (_repo.UpdateUserModuleNotification(userModuleNotificationIds, userId) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateUserModuleNotification");
            }
            return response;
        }

        /// <summary>
        /// Gets the count of pending actions "Pending With" notifications for a specific organization
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <returns>Count of pending items per accessible module and their total</returns>
        public async Task<BaseResponse> GetPendingActionsNotificationsCount(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            // Both repositories share _conn.
            var organisationRepo = new OrganisationRepo(_conn);
            var taltetorRepo = new TaltetorRepo(_conn);
            try
            {
                // Default modules list
                var defaultModules = new List<string>
                {
                    "Tickets", "Tasks", "HIRA", "MOC", "PSSR", "Inspections",
                    "Incident Management", "Investigation", "Work Permit", "Safety Alerts", "Action Trackers", "HIRA V2", "Moc V2", "Inspection V2", "Work Permit V2", "Pre Startup Safety Review"
                };

                // Get organization preferences for PageFlags
                var organisationPreferencesDbo = organisationRepo.GetOrganisationPreferencesByOrgId(orgId);
                // PageFlags is a JSON array of objects; a missing preferences row makes the
                // property access throw into the catch, and a JSON null leaves orgModules null,
                // which the ?. below handles.
                var orgModules = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferencesDbo.PageFlags);

                // The Notifications module's id is looked up by name so its page-flag entry can be
                // found by mimetoModuleId.
                int notificationMimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Notifications");

                // Find the Notifications module and get PendingWithCountForDayRange
                var notificationsModulePageFlag = orgModules?.FirstOrDefault(p =>
                    p.ContainsKey("mimetoModuleId") &&
                    Convert.ToInt32(p["mimetoModuleId"]) == notificationMimetoModuleId
                );

                // The day range is read as text and parsed; missing, null or non-integer values
                // leave 0, which later selects the twelve-month window. An entry
                // {"mimetoModuleId": 12, "PendingWithCountForDayRange": "7"}, with 12 as the
                // Notifications id, gives 7.
                int pendingWithCountForDayRange = 0;
                if (notificationsModulePageFlag != null && notificationsModulePageFlag.ContainsKey("PendingWithCountForDayRange"))
                {
                    if (int.TryParse(notificationsModulePageFlag["PendingWithCountForDayRange"]?.ToString(), out int parsedValue))
                    {
                        pendingWithCountForDayRange = parsedValue;
                    }
                }

                // Get user accessible modules based on user permissions and org preferences
                var userAccessibleModulesFlags = await GetUserAccessibleModules(orgId, _currentUserDetails.CurentUserId, defaultModules);

                // From here the list holds only modules the user can see, in display order.
                defaultModules = userAccessibleModulesFlags;

                // Get pending counts for all modules
                var pendingActionsCounts = await GetPendingActionsCountByModule(orgId, defaultModules, pendingWithCountForDayRange);

                // The total is the plain sum of per-module counts; a module whose count failed
                // contributes 0.
                var totalPendingCount = pendingActionsCounts.Sum(a => a.PendingCount);

                var pendingActionsResponse = new PendingActionsResponse
                {
                    PendingActions = pendingActionsCounts,
                    TotalPendingCount = totalPendingCount
                };

                response.Status = ResponseStatus.Success;
                response.Data = pendingActionsResponse;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // This method returns the raw exception message to the caller rather than the
                // generic text used by most methods here.
                response.Message = ex.Message;
                LogError(ex, null, "GetPendingActionsNotificationsCount");
            }
            return response;
        }

        /// <summary>
        /// Gets pending actions count for each module based on user access and sites
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="pendingWithModules">List of modules to get counts for</param>
        /// <param name="pendingWithCountForDayRange">Date range for counting pending items</param>
        /// <returns>List of pending action items with count per module</returns>
        private async Task<List<PendingActionItem>> GetPendingActionsCountByModule(int orgId, List<string> pendingWithModules, int pendingWithCountForDayRange)
        {
            try
            {
                // A null or empty module list returns an empty result without any queries.
                if (pendingWithModules == null || pendingWithModules.Count == 0)
                {
                    return new List<PendingActionItem>();
                }

                // The repository shares _conn and is used once for the site list.
                IncidentsRepo incidentRepository = new IncidentsRepo(_conn);
                var pendingActionsList = new List<PendingActionItem>();
                int currentUserId = 0;

                // Without caller details the user id stays 0 for every count.
                if (_currentUserDetails != null)
                {
                    currentUserId = _currentUserDetails.CurentUserId;
                }

                var siteIds = new List<int>();
                if (incidentRepository != null)
                {
                    // Accessible sites are fetched once and reused by every module count; a null
                    // result becomes an empty list.
                    siteIds = incidentRepository.GetUserAccessibleSites(orgId, currentUserId);
                    if (siteIds == null)
                    {
                        siteIds = new List<int>();
                    }
                }

                // The window ends today at 23:59:59 UTC and, until adjusted below, starts today at
                // 00:00 UTC.
                DateRange dateRange = new DateRange();
                dateRange.EndDate = DateTime.UtcNow.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                dateRange.StartDate = DateTime.UtcNow.Date;

                // A positive day range moves the start back that many days, so 7 covers today plus
                // the seven days before it; zero or less switches to the twelve-month window from
                // GetCurrentFinancialYearRange.
                if (pendingWithCountForDayRange > 0)
                {
                    dateRange.StartDate = dateRange.StartDate.AddDays(-pendingWithCountForDayRange);
                }
                else
                {
                    dateRange = GetCurrentFinancialYearRange(dateRange);
                }

                // Each non-empty name yields one item in the input order; blank names are left out
                // rather than reported as 0.
                foreach (var moduleName in pendingWithModules)
                {
                    if (!string.IsNullOrEmpty(moduleName))
                    {
                        int pendingCount = 0;

                        // Names are matched exactly and counted one after another on the shared
                        // connection. "Tickets" uses GetSafetyAlertsPendingWithCountAsync, "Tasks"
                        // uses GetActionTrackerPendingWithCount, and seven names go through
                        // GetV2PendingWithCountAsync.
                        switch (moduleName)
                        {
                            // The Inspections count takes only organisation and user, so the date
                            // window and sites do not apply to it.
                            case "Inspections":
                                pendingCount = await _repo.GetInspectionsPendingWithCount(orgId, currentUserId);
                                break;

                            case "Work Permit":
                                pendingCount = await GetWorkPermitPendingWithCount(orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Tickets":
                                pendingCount = await GetSafetyAlertsPendingWithCountAsync(orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Tasks":
                                pendingCount = await GetActionTrackerPendingWithCount(orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "HIRA":
                                pendingCount = await GetRiskAssessmentPendingWithCount(orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "MOC":
                                pendingCount = await GetMocPendingWithCount(orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "PSSR":
                                pendingCount = await GetPssrPendingWithCount(orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Incident Management":
                                pendingCount = await GetIncidentsPendingWithCount(orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Investigation":
                                pendingCount = await GetInvestigationsPendingWithCount(orgId, currentUserId, dateRange, siteIds);
                                break;

                            // The seven V2-routed names all pass the module name through so that
                            // method can choose its branch.
                            case "Safety Alerts":
                                pendingCount = await GetV2PendingWithCountAsync(moduleName, orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Action Trackers":
                                pendingCount = await GetV2PendingWithCountAsync(moduleName, orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Pre Startup Safety Review":
                                pendingCount = await GetV2PendingWithCountAsync(moduleName, orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "HIRA V2":
                                pendingCount = await GetV2PendingWithCountAsync(moduleName, orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Moc V2":
                                pendingCount = await GetV2PendingWithCountAsync(moduleName, orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Inspection V2":
                                pendingCount = await GetV2PendingWithCountAsync(moduleName, orgId, currentUserId, dateRange, siteIds);
                                break;

                            case "Work Permit V2":
                                pendingCount = await GetV2PendingWithCountAsync(moduleName, orgId, currentUserId, dateRange, siteIds);
                                break;

                            // A name outside the switch still appears in the result with count 0.
                            default:
                                // For any unlisted module, set count to 0
                                pendingCount = 0;
                                break;
                        }

                        var actionItem = new PendingActionItem
                        {
                            ModuleName = moduleName,
                            PendingCount = pendingCount
                        };

                        pendingActionsList.Add(actionItem);
                    }
                }

                return pendingActionsList;
            }
            catch (Exception ex)
            {
                // Any failure discards every count gathered so far and returns an empty list, so
                // the total becomes 0.
                LogError(ex, null, "GetPendingActionsCountByModule");
                return new List<PendingActionItem>();
            }
        }

        /// <summary>
        /// Counts items pending with the user for the newer modules; each branch runs a list query
        /// with a page size of 1 just to read its total. The PSSR, HIRA V2, Moc V2, Inspection V2
        /// and Work Permit V2 branches first fetch the ids pending with the user and return 0
        /// without listing when there are none; those ids, de-duplicated, then restrict the list.
        /// Any exception is logged and gives 0.
        /// </summary>
        private async Task<int> GetV2PendingWithCountAsync(string moduleName, int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                // The module id is resolved from the same name the switch uses and feeds the
                // visibility and pending-id lookups.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(moduleName);
                switch (moduleName)
                {
                    case "Safety Alerts":
                        var safetyAlertsBll = new SafetyAlertsBll(_connectionString, _currentUserDetails);
                        // Safety alerts reuse SafetyAlertsBll.ApplyFiltersAsync to build the full
                        // pending-with-me filter for this window.
                        var safetyAlertFilter = await safetyAlertsBll.ApplyFiltersAsync(new SafetyAlertListFilter
                        {
                            OrgId = new List<int> { orgId },
                            ShowPendingWithMe = true,
                            StartDate = dateRange.StartDate,
                            EndDate = dateRange.EndDate,
                            PageNumber = 0,
                            PageLimit = 1
                        });
                        // The count comes from the repository's out parameter; the returned rows
                        // are not kept.
                        new SafetyAlertsRepo(_conn).Get(safetyAlertFilter, out int safetyAlertCount);
                        return safetyAlertCount;

                    case "Action Trackers":
                        // Action trackers take the organisation as a single id and the shared site
                        // list.
                        var actionTrackerFilter = new ActionTrackerListFilter
                        {
                            OrgId = orgId,
                            SiteId = siteIds,
                            StartDate = dateRange.StartDate,
                            EndDate = dateRange.EndDate,
                            ShowPendingWithMe = true,
                            CurrentUserId = currentUserId,
                            PageNumber = 0,
                            PageLimit = 1
                        };
                        // When the visibility helper says the user should see only their own
                        // items, ShowOwnUserId narrows the count to those.
                        if (VisibilityQueryHelper.ShouldApplyShowOwnFilter(_conn, orgId, currentUserId, moduleId))
                        {
                            actionTrackerFilter.ShowOwnUserId = currentUserId;
                        }
                        // This repository is built from the connection string rather than _conn.
                        new ActionTrackersRepo(_connectionString).Get(actionTrackerFilter, out int actionTrackerCount);
                        return actionTrackerCount;

                    case "Pre Startup Safety Review":
                        var pssrRepo = new PreStartupSafetyReviewRepo(_conn);
                        // An empty or null pending-id list returns 0 before the list query runs.
                        List<int> pssrPendingWithMeIds = pssrRepo.GetPendingWithMePssrIds(orgId, moduleId, currentUserId); if (pssrPendingWithMeIds == null || !pssrPendingWithMeIds.Any()) { return 0; }
                        var pssrResult = await pssrRepo.GetAllPreStartupSafetyReviewsAsync(orgId, new PreStartupSafetyReviewFilterParamDto { SiteIds = siteIds, FromDate = dateRange.StartDate, ToDate = dateRange.EndDate, ShowPendingWithMe = true, PendingWithMeIds = pssrPendingWithMeIds.Distinct().ToList(), PageNumber = 1, PageLimit = 1 });
                        return pssrResult?.TotalRecords ?? 0;

                    case "HIRA V2":
                        var hiraV2Repo = new HiraV2Repo(_conn);
                        List<int> hiraPendingWithMeIds = hiraV2Repo.GetPendingWithMeHiraIds(orgId, moduleId, currentUserId); if (hiraPendingWithMeIds == null || !hiraPendingWithMeIds.Any()) { return 0; }
                        // HIRA V2 reads RecordCount, while PSSR and Inspection V2 read
                        // TotalRecords; a null result gives 0.
                        var hiraResult = await hiraV2Repo.GetAllHiraV2Async(orgId, new IncidentReporter.DAL.Models.DTOs.HiraV2.HiraV2FilterParamDto { SiteIds = siteIds, FromDate = dateRange.StartDate, ToDate = dateRange.EndDate, ShowPendingWithMe = true, PendingWithMeIds = hiraPendingWithMeIds.Distinct().ToList(), PageNumber = 1, PageLimit = 1 });
                        return hiraResult?.RecordCount ?? 0;

                    case "Moc V2":
                        var mocV2Repo = new MocV2Repo(_connectionString);
                        // Moc V2 builds its repository from the connection string and also passes
                        // the module id to the list query.
                        List<int> mocPendingWithMeIds = mocV2Repo.GetPendingWithMeMocV2Ids(orgId, moduleId, currentUserId); if (mocPendingWithMeIds == null || !mocPendingWithMeIds.Any()) { return 0; }
                        var mocV2Filter = new IncidentReporter.DAL.Models.MocV2ListFilter
                        {
                            OrgId = new List<int> { orgId },
                            SiteId = siteIds,
                            StartDate = dateRange.StartDate,
                            EndDate = dateRange.EndDate,
                            ShowPendingWithMe = true,
                            PendingWithMeIds = mocPendingWithMeIds.Distinct().ToList(),
                            PageNumber = 1,
                            PageLimit = 1
                        };
                        var mocV2Result = await mocV2Repo.GetMocV2ListAsync(orgId, mocV2Filter, moduleId);
                        // RecordCount is cast to int, and a null result gives 0.
                        return (int)(mocV2Result?.RecordCount ?? 0);

                    case "Inspection V2":
                        var inspV2Repo = new InspectionV2Repo(_conn);
                        List<int> inspIds = inspV2Repo.GetPendingWithMeInspectionIds(orgId, moduleId, currentUserId); if (inspIds == null || !inspIds.Any()) { return 0; }
                        var inspResult = await inspV2Repo.GetAllInspectionsV2Async(orgId, new IncidentReporter.DAL.Models.DTOs.InspectionV2.InspectionV2FilterParamDto { SiteIds = siteIds, FromDate = dateRange.StartDate, ToDate = dateRange.EndDate, ShowPendingWithMe = true, PendingWithMeInspectionIds = inspIds.Distinct().ToList(), PageNumber = 1, PageLimit = 1 });
                        return inspResult?.TotalRecords ?? 0;

                    case "Work Permit V2":
                        var wpV2Repo = new WorkPermitV2Repo(_conn);
                        List<int> wpIds = wpV2Repo.GetPendingWithMeWorkPermitIds(orgId, moduleId, currentUserId); if (wpIds == null || !wpIds.Any()) { return 0; }
                        // Work Permit V2 passes the visibility decision as ShowOwnOnly together
                        // with the user id.
                        var wpResult = await wpV2Repo.GetAllWorkPermitsV2Async(orgId, new IncidentReporter.DAL.Models.DTOs.WorkPermitV2.WorkPermitV2FilterParamDto { SiteIds = siteIds, FromDate = dateRange.StartDate, ToDate = dateRange.EndDate, ShowPendingWithMe = true, PendingWithMeWorkPermitIds = wpIds.Distinct().ToList(), CurrentUserId = currentUserId, ShowOwnOnly = VisibilityQueryHelper.ShouldApplyShowOwnFilter(_conn, orgId, currentUserId, moduleId), PageNumber = 1, PageLimit = 1 });
                        return wpResult?.TotalRecords ?? 0;

                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                // Logged, and the module counts as 0 without affecting the other modules.
                LogError(ex, null, "GetV2PendingWithCountAsync");
                return 0;
            }
        }

        /// <summary>
        /// Loads all matching risk assessments without paging, passes them through
        /// RiskAssessmentBLL.GetAllPendingWithForHira, and returns the length of the list that
        /// comes back; any failure returns 0 without logging.
        /// </summary>
        public async Task<int> GetRiskAssessmentPendingWithCount(int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                var riskAssessmentBLL = new RiskAssessmentBLL(_connectionString, _currentUserDetails);
                var riskAssessmentRepo = new RiskAssessmentRepo(_conn);

                // Set filter for "Pending With Me" with Site + Date range + user
                RiskAssessmentFilterDTO riskAssessmentFilter = new RiskAssessmentFilterDTO
                {
                    ShowPendingWithMe = true,
                    UserId = currentUserId,
                    FromDate = dateRange.StartDate,
                    ToDate = dateRange.EndDate,
                    SiteId = siteIds
                };

                // The third argument is null; the filter supplies user, window and sites.
                var riskAssessmentResponse = await riskAssessmentRepo.GetAllRiskAssessments(orgId, riskAssessmentFilter, null);

                if (riskAssessmentResponse != null && riskAssessmentResponse.RiskAssessments != null)
                {
                    // Enhance with pending-with information
                    riskAssessmentResponse.RiskAssessments =
                        await riskAssessmentBLL.GetAllPendingWithForHira(
                            riskAssessmentResponse.RiskAssessments,
                            orgId,
                            riskAssessmentFilter
                        );

                    // The count is taken after the pending-with step, so it reflects that step's
                    // returned list rather than the raw query.
                    return riskAssessmentResponse.RiskAssessments.Count;
                }

                return 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs a page-size-1 pending-with-me query and returns the repository's TotalRecords; a
        /// null response or any exception gives 0.
        /// </summary>
        public async Task<int> GetMocPendingWithCount(int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                var mocRepo = new MocRepo(_conn);

                // Set filter for "Pending With Me" with Site + Date range + user
                MocFilterDTO mocFilter = new MocFilterDTO
                {
                    ShowPendingWithMe = true,
                    UserId = currentUserId,
                    FromDate = dateRange.StartDate,
                    ToDate = dateRange.EndDate,
                    SiteIds = siteIds,
                    PageNumber = 1,
                    PageLimit = 1,
                };

                // PageNumber 1 with PageLimit 1 limits the fetched rows to one while the total
                // still covers all matches.
                var mocResponse = await mocRepo.GetMocRequestsPagedAsync(orgId, mocFilter);

                if (mocResponse != null)
                {
                    return mocResponse.TotalRecords;
                }

                return 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts pending PSSR requests over every organisation status except those at Position 4;
        /// statuses at positions 1 to 5 keep 1, 2, 3 and 5. A negative total is reported as 0, and
        /// any exception gives 0.
        /// </summary>
        public async Task<int> GetPssrPendingWithCount(int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                var pssrBLL = new PssrBLL(_connectionString, _currentUserDetails);
                var pssrRepo = new PssrRepo(_conn);

                // Get PSSR statuses to determine pending statuses (Position = 4 excluded)
                var pssrStatuses = await pssrRepo.GetPssrStatusesByOrgId(orgId);
                // Ids are made nullable to fit the filter's PssrStatusId list.
                List<int?> pendingStatusIds = pssrStatuses.Where(status => status.Position != 4).Select(status => (int?)status.Id).ToList();

                // Set filter for "Pending With Me" with Site + Date range + user
                PssrRequestFilterDTO pssrFilter = new PssrRequestFilterDTO
                {
                    ShowPendingWithMe = true,
                    UserId = currentUserId,
                    FromDate = dateRange.StartDate,
                    ToDate = dateRange.EndDate,
                    SiteId = siteIds,
                    PssrStatusId = pendingStatusIds,
                    PageNumber = 0,
                    PageLimit = 1
                };

                // A null response throws on the next line and is turned into 0 by the catch.
                var pssrResponse = await pssrRepo.GetAllPssrRequestsAsync(orgId, pssrFilter);

                // Return the total record count
                return pssrResponse.TotalRecordCount > 0 ? pssrResponse.TotalRecordCount : 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Picks one incident status from the caller's role, checked in the order EHS Head
        /// (position 2), Plant Head (3), Site EHS (4); the first match wins, so a user holding both
        /// EHS Head and Site EHS counts position 2 only. No roles, or none of these, returns 0.
        /// </summary>
        public async Task<int> GetIncidentsPendingWithCount(int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                var incidentManagementRepo = new IncidentManagementRepo(_conn);
                var mimetoRoleNames = FetchMimetoRoleNames(currentUserId, orgId);

                // Get incident management statuses for the organization
                var incidentStatuses = await incidentManagementRepo.GetIncidentManagementStatusesByOrgId(orgId);

                // Determine appropriate status IDs based on user's MIMETO role
                List<int> statusIds = new List<int>();
                if (mimetoRoleNames != null && mimetoRoleNames.Any())
                {
                    if (mimetoRoleNames.Contains("EHS Head"))
                    {
                        // If no status sits at the chosen position, FirstOrDefault adds id 0 to
                        // the list.
                        statusIds.Add(incidentStatuses
                            .Where(status => status.Position == 2)
                            .Select(status => status.Id)
                            .FirstOrDefault());
                    }
                    else if (mimetoRoleNames.Contains("Plant Head"))
                    {
                        statusIds.Add(incidentStatuses
                            .Where(status => status.Position == 3)
                            .Select(status => status.Id)
                            .FirstOrDefault());
                    }
                    else if (mimetoRoleNames.Contains("Site EHS"))
                    {
                        statusIds.Add(incidentStatuses
                            .Where(status => status.Position == 4)
                            .Select(status => status.Id)
                            .FirstOrDefault());
                    }
                    else
                    {
                        return 0; // No matching role found
                    }
                }
                else
                {
                    return 0; // No MIMETO role names found
                }

                // Create filter for the incident management list with "Pending With Me" status
                FIRListFilterDTO filter = new FIRListFilterDTO
                {
                    FromDate = dateRange.StartDate,
                    ToDate = dateRange.EndDate,
                    SiteIds = siteIds,
                    StatusIds = statusIds,
                    PageNumber = 1,
                    PageLimit = 1
                };
                // The count comes from the out parameter of the list call.
                int totalCount = 0;

                var result = incidentManagementRepo.GetIncidentManagementRequestsAsync(orgId, filter, out totalCount);

                return totalCount;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Same role-to-status choice as the incident counter but with different positions: EHS
        /// Head 2, Plant Head 3, Site EHS 1. Returns the total of a page-size-1 list, with a null
        /// result or any exception giving 0.
        /// </summary>
        public async Task<int> GetInvestigationsPendingWithCount(int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                var incidentManagementRepo = new IncidentManagementRepo(_conn);
                var mimetoRoleNames = FetchMimetoRoleNames(currentUserId, orgId);

                // Get investigation statuses for the organization
                var investigationStatuses = await incidentManagementRepo.GetInvestigationStatusesByOrgId(orgId);

                // Determine appropriate status IDs based on user's MIMETO role
                List<int> statusIds = new List<int>();
                if (mimetoRoleNames != null && mimetoRoleNames.Any())
                {
                    if (mimetoRoleNames.Contains("EHS Head"))
                    {
                        statusIds.Add(investigationStatuses
                            .Where(status => status.Position == 2)
                            .Select(status => status.Id)
                            .FirstOrDefault());
                    }
                    else if (mimetoRoleNames.Contains("Plant Head"))
                    {
                        statusIds.Add(investigationStatuses
                            .Where(status => status.Position == 3)
                            .Select(status => status.Id)
                            .FirstOrDefault());
                    }
                    else if (mimetoRoleNames.Contains("Site EHS"))
                    {
                        // Site EHS maps to position 1 here, not 4 as for incidents.
                        statusIds.Add(investigationStatuses
                            .Where(status => status.Position == 1)
                            .Select(status => status.Id)
                            .FirstOrDefault());
                    }
                    else
                    {
                        return 0; // No matching role found
                    }
                }
                else
                {
                    return 0; // No MIMETO role names found
                }

                // Create filter for the investigation list with "Pending With Me" status
                var investigationFilter = new InvestigationFilterDBO
                {
                    FromDate = dateRange.StartDate,
                    ToDate = dateRange.EndDate,
                    SiteId = siteIds,
                    InvestigationStatusId = statusIds,
                    PageNumber = 0,
                    PageLimit = 1
                };

                var result = await incidentManagementRepo.GetAllInvestigations(orgId, investigationFilter);

                // A null result gives 0.
                return result?.TotalRecordCount ?? 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns TotalRecords of a page-size-1 pending-with-me work permit list; any exception,
        /// including a null response, gives 0.
        /// </summary>
        public async Task<int> GetWorkPermitPendingWithCount(int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                var workPermitRepo = new WorkPermitRepo(_conn);

                // Set filter for "Pending With Me" with Site + Date range + user
                WorkPermitFilterDTO workPermitFilter = new WorkPermitFilterDTO
                {
                    FromDate = dateRange.StartDate,
                    ToDate = dateRange.EndDate,
                    ShowPendingWithMe = true,
                    UserId = currentUserId,
                    SiteIds = siteIds,
                    PageNumber = 1,
                    PageLimit = 1
                };

                var workPermitResponse = await workPermitRepo.GetAllWorkPermitsAsync(orgId, workPermitFilter);

                return workPermitResponse.TotalRecords;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts incidents pending with the caller: gathers the organisation's incident statuses,
        /// the caller's division ids and, for a positive contractor company id, the user ids of
        /// that company and the default company, then asks IncidentsRepo for the count within the
        /// window and sites. Only callers holding Site EHS and not EHS Head get past the role gate;
        /// their pending statuses are those at positions 1, 2 and 7.
        /// </summary>
        public async Task<int> GetSafetyAlertsPendingWithCountAsync(int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                var incidentRepo = new IncidentsRepo(_conn);
                var incidentBll = new IncidentsBLL(_connectionString, _currentUserDetails);
                var divisionsRepo = new DivisionsRepo(_conn);

                var incidentOrgStatus = incidentRepo.GetIncidentStatusesByOrgId(orgId);
                // Division lookups are awaited; the ids feed the count query.
                var userDivisions = await divisionsRepo.GetUserOrgDivisions(currentUserId, orgId);

                // DivisionId.Value throws when a division row has no id, which ends in the catch
                // with 0.
                List<int> userDivisionIds = userDivisions.Select(division => division.DivisionId.Value).Distinct().ToList();

                var companyRepo = new PtwRepo(_conn);
                var userRepo = new UsersRepo(_conn);
                int DefaultCompanyId = companyRepo.GetDefaultCompany(orgId);
                // A positive value selects the company-based user list below; 0 or less leaves
                // userIds empty.
                int UserCompanyId = userRepo.FetchUserCompanyIdIfUserIsAContractor(orgId, currentUserId);

                List<int> userIds = new List<int>();
                // With company ids 14 and 3, say, the user list holds users from both companies.
                if (UserCompanyId > 0)
                {
                    IncidentsFilter incidentsFilter = new IncidentsFilter
                    {
                        OrgId = new List<int> { orgId },
                        CompanyId = new List<int> { UserCompanyId, DefaultCompanyId }
                    };

                    userIds = incidentRepo.GetUserIdsByCompanyIds(incidentsFilter);

                }
                // Get the current user's MIMETO role names
                var mimetoRoleNames = this.FetchMimetoRoleNames(currentUserId, orgId);
                // A null role list becomes empty, which the gate below turns into 0.
                if (mimetoRoleNames == null)
                {
                    mimetoRoleNames = new List<string>();
                }
                // Build pending status IDs based on roles
                List<int> finalPendingStatusesIds = new List<int>();
                List<int> incidentPendingStatusPositions = new List<int>();
                // Returns 0 for anyone with EHS Head and for anyone without Site EHS, so only Site
                // EHS holders without EHS Head continue.
                if (mimetoRoleNames.Contains("EHS Head") || !mimetoRoleNames.Contains("Site EHS"))
                {
                    return 0;
                }

                if (mimetoRoleNames.Contains("Site EHS"))
                {
                    // Positions 1, 2 and 7 are translated to this organisation's status ids below.
                    incidentPendingStatusPositions.AddRange(new List<int> { 1, 2, 7 });
                }
                else
                {
                    incidentPendingStatusPositions.Add(4);
                }

                // Determine whether to filter by company
                bool filterByCompanyId = !mimetoRoleNames.Contains("EHS Head") && !mimetoRoleNames.Contains("Site EHS");

                // Get status IDs from positions
                finalPendingStatusesIds.AddRange(GetIncidentStatusIdByPositions(incidentPendingStatusPositions, incidentOrgStatus));

                // Get the total count
                int totalCount = 0;
                if (incidentRepo != null)
                {
                    // The repository receives window, sites, divisions, statuses, company users
                    // and the company flag in one call.
                    totalCount = incidentRepo.GetIncidentPendingWithCountForCurrentUser(
                        orgId,
                        currentUserId,
                        dateRange.StartDate,
                        dateRange.EndDate,
                        siteIds,
                        userDivisionIds,
                        finalPendingStatusesIds,
                        userIds,
                        filterByCompanyId
                    );
                }

                return totalCount;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Chooses task statuses by role: EHS Head counts "Validated", Site EHS counts "Open",
        /// "Resolved" and "Extension Requested", others count "Assigned", all matched by exact
        /// name. When the chosen ids include the Assigned id the query is limited to tasks assigned
        /// to the caller; otherwise caller and Assigned id go in as separate filter fields.
        /// Categories are limited to those the caller can access when any resolve.
        /// </summary>
        public async Task<int> GetActionTrackerPendingWithCount(int orgId, int currentUserId, DateRange dateRange, List<int> siteIds)
        {
            try
            {
                var taskBll = new TaskBLL(_connectionString, _currentUserDetails);
                var taskRepo = new TaskRepo(_conn);

                var mimetoRoleNames = this.FetchMimetoRoleNames(currentUserId, orgId) ?? new List<string>();

                // Always fetch TaskStatuses for "Assigned"
                int totalStatuses;
                // The status filter is empty, and the out total is not used.
                var statusList = taskRepo.GetAllTaskStatuses(orgId, new TaskStatusFilter {  }, out totalStatuses);

                // assignedId stays 0 when no status is named "Assigned".
                int assignedId = 0;
                if (statusList != null && statusList.Count > 0)
                {
                    assignedId = statusList.Where(status => status.Name == "Assigned").Select(status => status.Id).FirstOrDefault();
                }

                // Decide final pending status IDs
                var finalPendingStatusesIds = new List<int>();
                // EHS Head takes precedence when a user also holds Site EHS.
                if (mimetoRoleNames.Any() && mimetoRoleNames.Contains("EHS Head"))
                {
                    finalPendingStatusesIds.Add(
                        statusList.Where(status => status.Name == "Validated")
                                  .Select(status => status.Id)
                                  .FirstOrDefault()
                    );
                }
                else if (mimetoRoleNames.Any() && mimetoRoleNames.Contains("Site EHS"))
                {
                    finalPendingStatusesIds.AddRange(
                        statusList.Where(status => status.Name == "Open" || status.Name == "Resolved" || status.Name == "Extension Requested")
                                  .Select(status => status.Id)
                                  .ToList()
                    );
                }
                else
                {
                    finalPendingStatusesIds.Add(assignedId);
                }

                // FromDate and ToDate are default values, so this counter does not receive the
                // date window; offset 0 and limit 10 are used, and only RecordCount is read.
                TaskFilterParam taskFilter = new TaskFilterParam
                {
                    OrgId = orgId,
                    StatusId = finalPendingStatusesIds.Select(x => (int?)x).ToList(),
                    FromDate = default,
                    ToDate = default,
                    PageNumber = 0,
                    PageLimit = 10,
                    SiteId = siteIds,
                };
                // For EHS Head, a missing "Validated" status yields id 0, which equals assignedId
                // when "Assigned" is also missing, so that case follows the assignee branch.
                if (finalPendingStatusesIds.Contains(assignedId))
                {
                    taskFilter.TaskAssignee = new List<int?> { currentUserId };
                }
                else
                {
                    taskFilter.CurrentUserId = currentUserId;
                    taskFilter.CurrentUserTaskStatusId = assignedId;
                }

                // Categories are resolved for the "Tasks" module id; when none come back
                // TaskCategoryId is left unset.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Tasks");
                if (moduleId > 0)
                {
                    var accessibleModuleIds = new UsersRepo(_conn).ResolveAccessibleModuleTypeIds(currentUserId, orgId, moduleId, false);
                    if (accessibleModuleIds != null && accessibleModuleIds.Any())
                    {
                        taskFilter.TaskCategoryId = accessibleModuleIds.Select(x => (int?)x).ToList();
                    }
                }

                var taskResult = await taskRepo.GetAllTask(taskFilter);
                // A null result or a zero or negative RecordCount gives 0.
                return taskResult != null && taskResult.RecordCount > 0 ? taskResult.RecordCount : 0;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }


        /// <summary>
        /// Resolves the caller's role ids in the organisation and then their names; a null id list
        /// is replaced with an empty one before the name lookup, and any exception returns an empty
        /// list. The counting callers also guard against a null result.
        /// </summary>
        public List<string> FetchMimetoRoleNames(int currentUserId, int orgId)
        {
            try
            {
                TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
                var usersRepo = new UsersRepo(_conn);
                var mimetoRoleIds = usersRepo.GetMimetoRoleIdsByUserIdOrgId(currentUserId, orgId);
                if (mimetoRoleIds == null)
                {
                    mimetoRoleIds = new List<int>();
                }
                var mimetoRoleNames = taltetorRepo.GetMimetoRoleNamesByIds(mimetoRoleIds);

                return mimetoRoleNames;
            }
            catch (Exception ex)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Mutates and returns the same DateRange: StartDate becomes midnight of EndDate's day
        /// minus twelve months, and EndDate is left as it was. With EndDate at today 23:59:59, the
        /// window runs from the same calendar day a year earlier at 00:00 through the end of today;
        /// AddMonths clamps to the last valid day of the target month.
        /// </summary>
        public static DateRange GetCurrentFinancialYearRange(DateRange dateRange)
        {
            dateRange.StartDate = dateRange.EndDate.Date.AddMonths(-12);
            return dateRange;
        }



        /// <summary>
        /// Narrows the candidate names to modules the user can access, keeps only those the
        /// organisation marks visible (IsVisible == 1) when preferences exist, makes sure
        /// Investigation accompanies Incident Management, fills unset positions from defaults, and
        /// returns distinct names sorted by position. If the user has no accessible modules, the
        /// candidates come back unchanged and in their original order, so all of them are counted.
        /// </summary>
        private async Task<List<string>> GetUserAccessibleModules(
        int orgId,
        int userId,
        List<string> pendingWithModules)
        {
            // Both repositories share _conn.
            var organisationRepo = new OrganisationRepo(_conn);
            var taltetorRepo = new TaltetorRepo(_conn);

            // 1. Get all modules the user can access
            var userAccessibleModules = taltetorRepo.GetUserAccessibleModules(orgId, userId, pendingWithModules);

            if (!userAccessibleModules.Any())
            {
                return pendingWithModules;
            }

            // 2. Get organization settings (visibility and order)
            var accessibleModules = new List<Modules>();
            // Default module definitions supply fallback positions for modules whose position is
            // 0.
            var defaultModules = organisationRepo.GetOrganisationModules(null);
            // Preferences are read separately from the PageFlags read in
            // GetPendingActionsNotificationsCount.
            var organisationPreferences = await organisationRepo.GetOrganisationPreferences(orgId);

            if (organisationPreferences != null && !string.IsNullOrWhiteSpace(organisationPreferences.Preferences))
            {
                // A JSON null becomes an empty list, in which case no module passes the visibility
                // filter and the result is empty.
                var orgLevelModules = JsonConvert.DeserializeObject<List<Modules>>(organisationPreferences.Preferences)
                                      ?? new List<Modules>();

                // 3. Filter modules based on visibility
                accessibleModules = userAccessibleModules
                    .Where(uam => orgLevelModules.Any(olm => olm.Id == uam.ModuleId && olm.IsVisible == 1))
                    .Select(uam => new Modules
                    {
                        Id = uam.ModuleId,
                        ModuleName = uam.ModuleName
                    })
                    .ToList();
            }
            else // if no org-level settings, just use user access
            {
                // Without organisation preferences, every module the user can access is kept.
                accessibleModules = userAccessibleModules.Select(uam => new Modules
                {
                    Id = uam.ModuleId,
                    ModuleName = uam.ModuleName
                }).ToList();
            }

            AddInvestigationIfIncidentExists(accessibleModules); // Ensure Investigation is included if Incident Management is present

            // 4. Apply default positions if individual position is 0
            foreach (var module in accessibleModules)
            {
                // The Modules built above leave Position unset, so they reach this branch with its
                // default value and take the default module's position when that is positive.
                if (module.Position == 0)
                {
                    var defaultModule = defaultModules.FirstOrDefault(dm => dm.Id == module.Id);
                    if (defaultModule != null && defaultModule.Position > 0)
                    {
                        module.Position = defaultModule.Position;
                    }

                    // Investigation copies Incident Management's position as it stands at this
                    // point in the loop; when Investigation was appended by
                    // AddInvestigationIfIncidentExists it comes after Incident Management in the
                    // list, so it sees the filled value.
                    if(module.ModuleName == "Investigation")
                    {
                        if (accessibleModules.Any(m => m.ModuleName == "Incident Management"))
                        {
                            // Equal positions keep list order under OrderBy, so an appended
                            // Investigation sorts right after Incident Management.
                            module.Position = accessibleModules.FirstOrDefault(m => m.ModuleName == "Incident Management")?.Position ?? 0;
                        }
                    }
                }
            }


            // 5. Order modules by position and return their names
            return accessibleModules.OrderBy(m => m.Position).Select(m => m.ModuleName).Distinct().ToList();
        }

        /// <summary>
        /// Mutates the passed list: appends an Investigation entry with no Id and Position 0 when
        /// Incident Management is present and Investigation is not.
        /// </summary>
        private void AddInvestigationIfIncidentExists(List<Modules> modules)
        {
            // If Incident Management is present → make sure Investigation is included
            if (modules.Any(m => m.ModuleName == "Incident Management"))
            {
                if (!modules.Any(m => m.ModuleName == "Investigation"))
                {
                    modules.Add(new Modules
                    {
                        ModuleName = "Investigation",
                        Position = 0
                    });
                }
            }
        }


        /// <summary>
        /// Maps position numbers to this organisation's status ids; positions [1,2,7] with statuses
        /// {id 40 at 1, id 41 at 2, id 45 at 7, id 46 at 8} give [40,41,45]. Output follows the
        /// order of incidentOrgStatus, and positions with no status are simply absent.
        /// </summary>
        public List<int> GetIncidentStatusIdByPositions(List<int> statusPositionIds, List<IncidentOrgStatusDBO> incidentOrgStatus)
        {
            return incidentOrgStatus
                .Where(status => statusPositionIds.Contains(status.Position))
                .Select(status => status.Id)
                .ToList();
        }

        /// <summary>
        /// Validates the request, the caller and the paging values, then reads one page and the
        /// total in two separate queries with the same IsRead and ModuleId filters. PageNumber is
        /// passed as given, not turned into an offset here. Errors return the raw exception
        /// message.
        /// </summary>
        public async Task<BaseResponse> GetUserPushNotificationHistoryAsync(UserPushNotificationHistoryFilterDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var taltetorRepo = new TaltetorRepo(_conn);

                // A null request returns Error before any database call.
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Request cannot be null.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                var userRepo = new UsersRepo(_conn);
                var user = userRepo.GetUserById(currentUserId);

                if (user == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "User not found.";
                    return response;
                }

                // Page number and page limit must both be positive, so 0 or -1 returns Error.
                if (request.PageNumber <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid Page Number.";
                    return response;
                }

                if (request.PageLimit <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid Page Limit.";
                    return response;
                }

                // The page and the total are separate queries, so rows added between them can make
                // the page and the count disagree.
                var notifications = _repo.GetUserPushNotificationHistory(
                    currentUserId,
                    request.PageNumber,
                    request.PageLimit,
                    request.IsRead,
                    request.ModuleId
                );

                var total = _repo.GetUserPushNotificationHistoryCount(
                    currentUserId,
                    request.IsRead,
                    request.ModuleId
                );

                // Each item's module name comes from this dictionary by module id and is empty
                // when the id is unknown.
                var moduleDictionary = taltetorRepo.GetMimetoModuleDictionary();

                var data = notifications.Select(x => new UserPushNotificationDTO
                {
                    Id = x.Id, // This is the UserPushNotificationHistoryDBO.Id, not mimeto_module.Id
                    Title = x.Title,
                    Message = x.Message,
                    ModuleId = x.ModuleId,
                    Module = moduleDictionary.ContainsKey(x.ModuleId) ? moduleDictionary[x.ModuleId] : string.Empty,
                    ReferenceId = x.ReferenceId,
                    IsRead = x.IsRead,
                    CreatedOn = x.CreatedOn
                }).ToList();

                response.Status = ResponseStatus.Success;
                response.Message = "User Push Notification History Fetched Successfully.";
                response.Data = new UserPushNotificationHistoryResponseDTO
                {
                    Notifications = data,
                    Total = total
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetUserPushNotificationHistoryAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }


        /// <summary>
        /// Guards run in order: positive id, record exists and is Active, belongs to the caller,
        /// not already read; an already-read item returns Success without writing. A false result
        /// from the repository gives Fail.
        /// </summary>
        public async Task<BaseResponse> MarkUserPushNotificationAsReadAsync(int notificationId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (notificationId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid Notification Id.";
                    return response;
                }

                var notification = _repo.GetUserPushNotificationHistoryById(notificationId);

                // A missing or inactive record gives the same "not found" message.
                if (notification == null || notification.Status != RecordStatus.Active)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Notification not found.";
                    return response;
                }

                // A record belonging to another user returns Error with an authorisation message.
                if (notification.UserId != _currentUserDetails.CurentUserId)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "You are not authorized to update this notification.";
                    return response;
                }

                if (notification.IsRead)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "Notification is already marked as read.";
                    return response;
                }

                // The caller's id is also passed to the update call.
                var rowsAffected = _repo.MarkUserPushNotificationAsRead(notificationId, _currentUserDetails.CurentUserId);

                response.Status = rowsAffected ? ResponseStatus.Success : ResponseStatus.Fail;
                response.Message = rowsAffected ? "Notification marked as read successfully." : "Failed to mark notification as read.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "MarkUserPushNotificationAsReadAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Confirms the caller exists, then marks all of the caller's unread push notifications as
        /// read; the result is Success either way, with the message carrying the count, so 3 gives
        /// "3 notification(s) marked as read successfully." and 0 gives the no-unread message.
        /// </summary>
        public async Task<BaseResponse> MarkAllUserPushNotificationsAsReadAsync()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                int currentUserId = _currentUserDetails.CurentUserId;

                var userRepo = new UsersRepo(_conn);
                var user = userRepo.GetUserById(currentUserId);

                if (user == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "User not found.";
                    return response;
                }
                int updatedCount = _repo.MarkAllUserPushNotificationsAsRead(currentUserId, _currentUserDetails.CurentUserId);

                response.Status = ResponseStatus.Success;
                response.Message = updatedCount > 0 ? $"{updatedCount} notification(s) marked as read successfully." : "No unread notifications found.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "MarkAllUserPushNotificationsAsReadAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }

            return response;
        }

    }

}
