/*
 * Turns an organisation's PageFlags settings into a work permit UID, using the configured
 * attribute order and the next free five-digit serial. It turns workflow transition notifications
 * into orchestrator requests and queues them on an NSQ topic, sharing one context dictionary with
 * the email footer and the permit view link. Notification entries embedded in checks are
 * validated, removed from the checks and published separately, with failures logged. Create and
 * update input is validated against the organisation, the site and the module's categories, and
 * each check returns the first error message or null. Permit lists are flattened into a DataTable
 * for export, where an explicit column filter wins over the page-flag rules for hidden columns.
 */
using IncidentReporter.API.Controllers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using IncidentReporter.DAL.Repositories;
using Microsoft.Reporting.WebForms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static IncidentReporter.API.Helpers.Utils;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitV2Bll : BaseBLL
    {
        /// <summary>
        /// Joins the configured attribute values with the separator, then appends the next serial
        /// for that prefix. Example: attributes [OrganisationShortCode, CategoryShortCode,
        /// CurrentYear], codes "ABC" and "HW", year suffix "25" and separator "/" give the prefix
        /// "ABC/HW/25". If "ABC/HW/25/00007" is the highest matching UID, the result is
        /// "ABC/HW/25/00008".
        /// </summary>
        private async Task<string> GenerateWorkPermitUidAsync(int orgId, WorkPermitShortCodesDTO shortCodes)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var preferences = await orgRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags is read as a JSON array of objects, and the first object holding the
            // format key is used. A null array or no such object throws.
            var flags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var wpFormat = flags?.FirstOrDefault(p => p.ContainsKey("WorkPermitUIDFormatOptions"));
            if (wpFormat == null)
                throw new InvalidOperationException("Work Permit UID format options not found in PageFlags.");

            // The `as JObject` cast gives null when the value is not a JSON object, so that case
            // throws, as does an empty Attributes list.
            var wpUidOptions = (wpFormat["WorkPermitUIDFormatOptions"] as JObject)?.ToObject<WorkPermitUIDFormatOptions>();
            if (wpUidOptions == null || wpUidOptions.Attributes == null || !wpUidOptions.Attributes.Any())
                throw new InvalidOperationException("Invalid WorkPermit UID format configuration.");

            var separator = wpUidOptions.Separator ?? "/";
            var optionalAttributes = wpUidOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            foreach (var attribute in wpUidOptions.Attributes)
            {
                // Skip an optional site short code when it is empty
                if (optionalAttributes.Contains(attribute))
                {
                    // Only SiteShortCode can be skipped, and only when it is both listed as
                    // optional and empty. Other optional attributes are still added, and an empty
                    // SiteShortCode that is not optional adds an empty segment between two
                    // separators.
                    switch (attribute)
                    {
                        case "SiteShortCode" when string.IsNullOrEmpty(shortCodes.SiteShortCode):
                            continue;
                        default:
                            break;
                    }
                }

                switch (attribute)
                {
                    // Adds no segment here because the serial is always appended last, after the
                    // loop, wherever this attribute sits in the list.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "CategoryShortCode":
                        parts.Add(shortCodes.WorkPermitTypeShortCode);
                        break;
                    case "CurrentYear":
                        // Keeps the last two digits of the UTC year, so 2031 becomes "31".
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "WP_SSC":
                        parts.Add("WP"); // hardcoded value for SSC
                        break;
                    default:
                        // Any attribute name outside the cases above, including a misspelt one,
                        // aborts generation.
                        throw new InvalidOperationException($"Unknown WorkPermit UID attribute: {attribute}");
                }
            }

            var basePrefix = string.Join(separator, parts);
            var existingUids = await _workPermitV2Repo.GetExistingWorkPermitV2UidsAsync(orgId).ConfigureAwait(false);
            var numbers = new List<int>();

            foreach (var uid in existingUids)
            {
                // The trailing separator is part of the match, so "ABC/HW/25" does not match UIDs
                // beginning "ABC/HW/251". The rest of the UID must parse entirely as an integer,
                // so UIDs with further segments after the serial are ignored.
                if (uid.StartsWith(basePrefix + separator))
                {
                    var serialPart = uid.Substring((basePrefix + separator).Length);
                    if (int.TryParse(serialPart, out var num))
                        numbers.Add(num);
                }
            }

            var startSerialNumber = 1;
            // With no matching serials, the first UID gets 00001. Otherwise the highest value plus
            // one is used, which does not fill gaps: with 1, 2 and 5 present, the next is 6.
            var next = numbers.Any() ? numbers.Max() + 1 : startSerialNumber;
            // D5 pads to at least five digits, so 42 becomes "00042" and 100000 stays six digits.
            parts.Add(next.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Maps each transition notification to an orchestrator request and pushes the whole batch
        /// to the configured topic in one call. Being async void, it cannot be awaited by callers,
        /// so they cannot tell when publishing has finished.
        /// </summary>
        private async void PublishWorkPermitV2NotificationEvents(
            List<WorkflowTransitionNotificationDto> notifications,
            int orgId,
            int workPermitId,
            OrganisationDBO organisation,
            Dictionary<string, List<int>> actorContext,
            string operationName,
            int moduleId)
        {
            this.LogInfo($"Work Permit V2 Notification Count from State Router: {notifications?.Count ?? 0}", callerName: nameof(PublishWorkPermitV2NotificationEvents));
            LogInfo($"Work Permit V2 ActorContext from State Router: {actorContext}", callerName: nameof(PublishWorkPermitV2NotificationEvents));
            var existingWorkPermit = await _workPermitV2Repo.GetWorkPermitV2RecordByIdAsync(orgId, workPermitId).ConfigureAwait(false);
            var oldChecks = await _workPermitV2Repo.GetWorkPermitV2ChecksAsync(workPermitId);

            // A null or empty list ends the call before any context is built or anything is
            // queued.
            if (notifications == null || !notifications.Any())
                return;

            // Built once, so every request below shares the same dictionary instance.
            var contextParams = BuildWorkPermitV2NotificationContext(
                orgId,
                workPermitId,
                organisation);

            // Template, target, scope and recipients come from each row. The entity type is always
            // the first entry of WorkPermitV2NotificationEntityTypes, and every request gets the
            // same actor context.
            var notificationRequests = notifications
                .Select(row => new NotificationOrchestratorRequestDto
                {
                    TemplateId = row.TemplateId,
                    TargetType = row.TargetType,
                    RecipientScopePolicy = row.RecipientScopePolicy,
                    EntityType = WorkPermitV2NotificationEntityTypes[0],
                    ModuleId = moduleId,
                    NotifyRoleId = row.NotifyRoleId,
                    NotifyUserId = row.NotifyUserId,
                    NotifyDynamicActor = row.DynamicActorKey,
                    EntityContext = new EntityContextDto { Parameters = contextParams },
                    ActorContext = actorContext
                })
                .ToList();

            LogInfo($"Work Permit V2 NotificationRequest Count: {notificationRequests.Count}", callerName: nameof(PublishWorkPermitV2NotificationEvents));

            if (!notificationRequests.Any())
                return;

            this.LogInfo($"Pushing Work Permit V2 {operationName} notification events to NSQ", callerName: nameof(PublishWorkPermitV2NotificationEvents));

            // The topic name comes from appSettings, and the batch is handed to NsqHelper with its
            // third argument set to false.
            var topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
            NsqHelper.AddToNSQ(notificationRequests, topicName, false);
        }

        /// <summary>
        /// Both id keys carry the same value and both link keys the same URL, so templates using
        /// either name resolve. This throws if the portal base URL is missing, because
        /// GenerateWorkPermitV2Link throws.
        /// </summary>
        private Dictionary<string, string> BuildWorkPermitV2NotificationContext(
            int orgId,
            int workPermitId,
            OrganisationDBO organisation)
        {
            var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            var viewLink = GenerateWorkPermitV2Link(orgId, workPermitId);

            return new Dictionary<string, string>
            {
                { "workPermitId", workPermitId.ToString() },
                { "workPermitV2Id", workPermitId.ToString() },
                { "orgId", orgId.ToString() },
                { "viewLink", viewLink },
                { "workPermitLink", viewLink },
                { "emailFooter", emailFooter }
            };
        }

        /// <summary>
        /// Validate fills entries from checks and returns an error message, or null on success.
        /// Only on success are the entries removed from checks, which changes the caller's token in
        /// place. On failure, checks keeps its entries and the message is returned.
        /// </summary>
        private string TakeNonTelmevoUserNotifications(JToken checks,
            int orgId,
            out List<NonTelmevoUserNotificationDto> entries)
        {
            var error = new NonTelmevoUserNotificationPublisher(_connectionString)
                .Validate(checks, orgId, WorkPermitV2NotificationEntityTypes, out entries);

            if (error == null)
                NonTelmevoUserNotificationHelper.RemoveFromChecks(checks);

            return error;
        }

        /// <summary>
        /// A null or empty entry list does nothing. Publisher exceptions are logged and swallowed
        /// so the calling operation still completes.
        /// </summary>
        private void PublishWorkPermitV2NonTelmevoUserNotifications(
            List<NonTelmevoUserNotificationDto> entries,
            string trigger,
            JToken checks,
            int orgId,
            int workPermitId,
            OrganisationDBO organisation,
            int moduleId)
        {
            if (entries == null || entries.Count == 0)
                return;

            try
            {
                new NonTelmevoUserNotificationPublisher(_connectionString).Publish(
                    entries, trigger, checks,
                    entityType: WorkPermitV2NotificationEntityTypes[0],
                    moduleId: moduleId,
                    entityId: workPermitId,
                    contextParams: BuildWorkPermitV2NotificationContext(
                        orgId, workPermitId, organisation));
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(PublishWorkPermitV2NonTelmevoUserNotifications));
            }
        }

        /// <summary>
        /// A trailing slash on the base URL is trimmed so the path has no double slash. For org 4
        /// and permit 17, the link ends
        /// "/#/work-permit-v2/view-work-permit/4/17?dlType=viewWorkPermitV2".
        /// </summary>
        private string GenerateWorkPermitV2Link(int orgId, int workPermitId)
        {
            var baseUrl = PortalLinkHelper.PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);

            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new Exception("TELMEVO_PORTAL_BASE_URL is not configured.");

            return $"{baseUrl.TrimEnd('/')}/#/work-permit-v2/view-work-permit/{orgId}/{workPermitId}?dlType=viewWorkPermitV2";
        }

        /// <summary>
        /// Returns the key's value only when it is a JSON string. A blank settings string, a
        /// missing key or a non-string value all return the default footer. JObject.Parse throws on
        /// malformed JSON or on a top-level array.
        /// </summary>
        private string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
        {
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                var additionalSettings = JObject.Parse(additionalSettingsJson);
                var value = additionalSettings?[key];

                if (value != null && value.Type == JTokenType.String)
                    return value.ToString();
            }

            return "TELMEVO Team";
        }

        /// <summary>
        /// Checks run in order (organisation and site, then categories), and the first failure's
        /// message is returned. Null means the input is valid.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreateWorkPermitV2RequestDto request, int orgId, int moduleId)
        {
            var validationError = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(validationError))
                return validationError;

            if (request.CategoryIds == null || !request.CategoryIds.Any())
                return "At least one work permit category is required.";

            // Non-positive ids are dropped and duplicates removed before counting. For example,
            // [3, 3, 0] becomes [3], so the repository must return exactly one valid id for the
            // check to pass.
            var categoryIds = request.CategoryIds.Where(x => x > 0).Distinct().ToList();
            if (!categoryIds.Any())
                return "Invalid work permit category ids.";

            var validCategoryIds = await _workPermitV2Repo.GetValidWorkPermitCategoryIdsAsync(orgId, categoryIds, moduleId).ConfigureAwait(false);
            // A count mismatch means at least one requested id is unknown, or not valid for this
            // organisation and module.
            if (validCategoryIds.Count != categoryIds.Count)
                return "One or more work permit category ids are invalid.";

            return null;
        }

        /// <summary>
        /// Same checks as creation, except categories are optional: a null or empty list skips
        /// category validation entirely.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(UpdateWorkPermitV2RequestDto request, int orgId, int moduleId)
        {
            var validationError = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(validationError))
                return validationError;

            if (request.CategoryIds != null && request.CategoryIds.Any())
            {
                // A non-empty list with only zero or negative ids is still rejected, as on
                // creation.
                var categoryIds = request.CategoryIds.Where(x => x > 0).Distinct().ToList();
                if (!categoryIds.Any())
                    return "Invalid work permit category ids.";

                var validCategoryIds = await _workPermitV2Repo.GetValidWorkPermitCategoryIdsAsync(orgId, categoryIds, moduleId).ConfigureAwait(false);
                if (validCategoryIds.Count != categoryIds.Count)
                    return "One or more work permit category ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// The organisation is loaded asynchronously; the site lookup is synchronous and scoped to
        /// the organisation.
        /// </summary>
        private async Task<string> ValidateOrganisationAndSiteAsync(int orgId, int siteId)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
                return "No Organisation found for given orgId";

            var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, siteId);
            if (site == null)
                return "Site not found or inactive for given site Id";

            return null;
        }

        /// <summary>
        /// Returns the column keys to hide when no explicit column filter is given. ProjectName
        /// stays visible only when EnableProjectSites holds a JSON array, so a plain true does not
        /// count. The other three stay visible only when their module-scoped flag is true, and they
        /// default to hidden.
        /// </summary>
        private static List<string> GetColumnsOffByPageFlags(OrganisationPreferences preferences, int moduleId)
        {
            var disabledColumns = new List<string>();

            if (!(GetModuleScopedValueFromPageFlags<JToken>(preferences, moduleId, "EnableProjectSites") is JArray))
                disabledColumns.Add("ProjectName");

            if (!GetModuleScopedBooleanFlagFromPageFlags(
                    preferences,
                    moduleId,
                    "EnableCompanyColumnInWorkPermitv3",
                    false))
            {
                disabledColumns.Add("CompanyName");
            }

            if (!GetModuleScopedBooleanFlagFromPageFlags(
                    preferences,
                    moduleId,
                    "EnableNumberOfWorkersColumnInWorkPermitv3",
                    false))
            {
                disabledColumns.Add("NumberOfWorkers");
            }

            if (!GetModuleScopedBooleanFlagFromPageFlags(
                    preferences,
                    moduleId,
                    "EnableLocationColumnInWorkPermitv3",
                    false))
            {
                disabledColumns.Add("Location");
            }

            return disabledColumns;
        }

        /// <summary>
        /// Each column pairs a header with a value selector and the filter keys it answers to. Cell
        /// values are taken from each permit in the list's order.
        /// </summary>
        private DataTable ConvertWorkPermitV2ToDataTable(
            List<WorkPermitV2ResponseDto> workPermits,
            WorkPermitV2FilterParamDto filter = null,
            bool enableClosureColumns = false,
            List<string> columnsOffByPageFlags = null)
        {
            var selectedColumns = ParseColumnFilter(filter?.Column);
            var availableColumns = new List<WorkPermitV2ExportColumn>
            {
                new WorkPermitV2ExportColumn("Permit UID", item => item.Uid, "Uid"),
                new WorkPermitV2ExportColumn(
                    "Created on",
                    item => item.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt"),
                    "CreatedOn"),
                new WorkPermitV2ExportColumn("Closed on", item => item.ClosedOnDisplay, "ClosedOn", "ClosedOnDisplay"),
                new WorkPermitV2ExportColumn(
                    "From date",
                    item => GetPermitDateForExport(item, "From Date", item.StartDate),
                    "StartDate"),
                new WorkPermitV2ExportColumn(
                    "To date",
                    item => GetPermitDateForExport(item, "To Date", item.EndDate),
                    "EndDate"),
                new WorkPermitV2ExportColumn("Site", item => item.SiteName, "SiteName", "Site"),
                new WorkPermitV2ExportColumn(
                    "Location",
                    item => ListPageChecksHelper.GetValue(item.ListPageChecks, "Location"),
                    "Location"),
                new WorkPermitV2ExportColumn(
                    "Project",
                    item => GetProjectForExport(item),
                    "ProjectName", "Project"),
                new WorkPermitV2ExportColumn("Department", item => item.DepartmentName, "Department", "DepartmentName"),
                new WorkPermitV2ExportColumn(
                    "Type of permit",
                    item => item.CategoryNameString,
                    "CategoryName",
                    "Type"),
                new WorkPermitV2ExportColumn(
                    "Number of workers",
                    item => ListPageChecksHelper.GetValue(item.ListPageChecks, "Number of workers", "No. of workers"),
                    "NumberOfWorkers"),
                new WorkPermitV2ExportColumn(
                    "Company",
                    item => ListPageChecksHelper.GetAssociatedRecordNames(item.AssociatedModules, "Companies"),
                    "CompanyName", "Company"),
                new WorkPermitV2ExportColumn(
                    "Requested by",
                    item => item.InitiatedByName,
                    "InitiatedByName",
                    "RequestedBy"),
                new WorkPermitV2ExportColumn("Status", item => item.WorkPermitStatusName, "WorkPermitStatusName",
                    "Status"),
                new WorkPermitV2ExportColumn(
                    "Next Status",
                    item => GetNextStatusForExport(item),
                    "NextStatus",
                    "NextExpectedStatus"),
                new WorkPermitV2ExportColumn("Pending with", item => item.PendingWith, "PendingWith")
            };

            // Closure columns are removed by key before any selection, so "ClosedOn" cannot be
            // requested back when they are disabled.
            if (!enableClosureColumns)
                availableColumns.RemoveAll(column => column.Matches("ClosedOn"));

            // When no explicit column filter is selected, apply page-flag driven hiding.
            if (selectedColumns.Count == 0 && columnsOffByPageFlags != null)
            {
                availableColumns.RemoveAll(column => columnsOffByPageFlags.Any(column.Matches));
            }

            // With a filter, columns follow the order of the requested keys, and unknown keys are
            // dropped. Distinct removes repeats when two aliases, such as "Site" and "SiteName",
            // resolve to the same column object.
            var activeColumns = selectedColumns.Count == 0
                ? availableColumns
                : selectedColumns.Select(key => availableColumns.FirstOrDefault(column => column.Matches(key))).Where(column => column != null).Distinct().ToList();

            var dataTable = new DataTable();
            foreach (var column in activeColumns)
            {
                // Columns are keyed by header text, so headers must stay unique. Columns added by
                // name alone default to the string type.
                dataTable.Columns.Add(column.Header);
            }

            foreach (var item in workPermits)
            {
                var row = dataTable.NewRow();

                foreach (var column in activeColumns)
                {
                    // Each cell is addressed by the header used to create its column.
                    row[column.Header] = column.GetValue(item);
                }

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }
    }
}
