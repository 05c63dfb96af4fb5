/*
 * Handles four Work Permit V2 jobs: extending a started permit's end date, counting a user's
 * blocking active permits, fetching one permit, and exporting one permit to a file. Each public
 * method creates repositories over the shared connection and checks that the organisation exists.
 * It then calls the work permit repository and wraps the result in a BaseResponse that starts as
 * Fail and ends as Success or Error. Exceptions are logged and turned into Error responses. The
 * export tries jsReport rendering first, falls back to the legacy PDF helper, then hands the file
 * to AttachmentsHelper.UploadFileToS3.
 */
namespace IncidentReporter.API.BLL
{
    using IncidentReporter.API.Helpers;
    using IncidentReporter.API.Models;
    using IncidentReporter.DAL.Helpers;
    using IncidentReporter.DAL.Models;
    using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
    using IncidentReporter.DAL.Repositories;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web;

    /// <summary>
    /// BLL for Work Permit V2.
    /// </summary>
    public partial class WorkPermitV2Bll : BaseBLL
    {
        /// <summary>
        /// Moves a started permit's end date forward by the hour count held in its Checks JSON,
        /// then rewrites the end-date check values in that JSON to match. Nothing changes if the
        /// permit is missing, its status is not "Start Work" (any case), Checks is not a JObject,
        /// Sections is empty, no extension check exists, or its value is null or not an integer.
        /// Example: EndDate 10:00 UTC with value "3" is saved as 13:00 UTC. The end date is saved
        /// before the checks, so a failed checks update leaves the new end date with the old check
        /// text.
        /// </summary>
        private async Task UpdateWorkPermitEndDateByDurationAsync(int workPermitId, int orgId, int modifiedBy)
        {
            var workPermit = await _workPermitV2Repo.GetWorkPermitV2ByIdAsync(orgId, workPermitId).ConfigureAwait(false);

            if (workPermit == null)
            {
                return;
            }

            if (!string.Equals(workPermit.WorkPermitStatusName, "Start Work", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (workPermit.Checks == null)
            {
                return;
            }

            // Checks can come back as something other than a parsed JObject; only a JObject is
            // searched, and anything else ends the method.
            if (!(workPermit.Checks is JObject checksObject))
            {
                return;
            }

            var sections = checksObject["Sections"] as JArray;
            if (sections == null || !sections.Any())
            {
                return;
            }

            int? extensionHours = null;

            // Sections -> Checks: find check = "Work Permit Extended by the hours"
            foreach (var section in sections.OfType<JObject>())
            {
                var checks = section["Checks"] as JArray;
                // A section with no Checks array is skipped, and the search goes on to the next
                // section.
                if (checks == null || !checks.Any()) continue;

                foreach (var check in checks.OfType<JObject>())
                {
                    var checkName = check["Check"]?.ToString()?.Trim();
                    // Names are trimmed and matched without regard to case against
                    // ConstantsDBO.WorkPermitV2ExtensionDurationCheckNames; the first match in
                    // section order wins.
                    if (checkName == null || !ConstantsDBO.WorkPermitV2ExtensionDurationCheckNames.Contains(checkName, StringComparer.OrdinalIgnoreCase)) continue;

                    var value = check["Value"];
                    // Once the extension check is found, a null value or text that is not an
                    // integer ends the whole method, without looking for a later match. Example:
                    // "3" parses to 3, while "3.5" or "" returns with no change. "-2" also parses
                    // and would move the end date back two hours.
                    if (value == null || value.Type == JTokenType.Null) return;

                    if (!int.TryParse(value.ToString(), out int parsedHours)) return;

                    extensionHours = parsedHours;
                    break;
                }

                // The inner break only leaves the checks loop, so this break stops the outer
                // section loop after a value is found.
                if (extensionHours.HasValue) break;
            }

            if (!extensionHours.HasValue)
            {
                return;
            }

            // A value of 0 keeps the same end date, but the update and the check rewrite still
            // run.
            var updatedEndDate = workPermit.EndDate.AddHours(extensionHours.Value);
            
            await _workPermitV2Repo.UpdateWorkPermitV2EndDateAsync(workPermit.OrganisationId,workPermit.Id, updatedEndDate, modifiedBy).ConfigureAwait(false);

            var organisationRepo = new OrganisationRepo(_conn);
            // This uses the raw time zone id straight from the repository, without the UTC
            // fallback that ResolveOrgTimeZone provides to the active-permit check.
            var orgTimeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
            var localExtendedTime = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(updatedEndDate, orgTimeZone);
            // The end-date checks store org-local text in "yyyy-MM-dd HH:mm" form, not the UTC
            // value saved on the permit.
            var extendedTimeText = localExtendedTime.ToString("yyyy-MM-dd HH:mm");
            // This flag records whether any end-date check was rewritten, so the checks row is
            // saved only when the JSON really changed.
            var checksUpdated = false;

            // Update all check-values which are part of the extended time
            foreach (var section in sections.OfType<JObject>())
            {
                var checks = section["Checks"] as JArray;
                if(checks == null || !checks.Any()) continue;

                foreach (var check in checks.OfType<JObject>())
                {
                    var checkName = check["Check"]?.ToString()?.Trim();
                        
                    if (string.IsNullOrWhiteSpace(checkName)) continue;

                    // Every check whose name is in WorkPermitV2EndDateCheckNames is overwritten,
                    // in every section, not just the first match.
                    if (!ConstantsDBO.WorkPermitV2EndDateCheckNames.Contains(checkName, StringComparer.OrdinalIgnoreCase)) continue;

                    check["Value"] = extendedTimeText;
                    checksUpdated = true;
                }
            }

            if (checksUpdated)
            {
                // The checks were edited in place inside checksObject, so serialising it writes
                // the whole updated JSON compactly, with ModifiedOn in UTC.
                var workPermitV2ChecksDbo = new WorkPermitV2ChecksDbo
                {
                    OrganisationId = orgId,
                    WorkPermitId = workPermitId,
                    Checks = checksObject.ToString(Formatting.None),
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow
                };

                await _workPermitV2Repo.UpdateWorkPermitV2ChecksAsync(workPermitV2ChecksDbo).ConfigureAwait(false);
            }

            workPermit.EndDate = updatedEndDate;
        }

        /// <summary>
        /// Counts the user's permits that block creating a new one, under the module-scoped
        /// RestrictPtwCreationOnActiveForUser preference. A missing organisation, or a user who is
        /// not linked to it or is inactive, gives a Fail response with HTTP 404. If the flag is off
        /// or no active state types are set, the response is Success with an empty DTO, so callers
        /// see no active permits rather than an error. Otherwise the permits in the set states are
        /// counted when ActiveWorkPermitRuleHelper judges them blocking against the organisation's
        /// current date.
        /// </summary>
        public async Task<BaseResponse> GetActiveWorkPermitV2ByUserAsync(int orgId, int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var usersRepo = new UsersRepo(_conn);
                int? checkUser = usersRepo.CheckUserByOrgIdUserId(orgId, userId);
                if (!checkUser.HasValue)
                {
                    response.Message = "User is not associated with the organisation or is inactive.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var taltetorRepo = new TaltetorRepo(_conn);
                // The module id scopes both preference lookups to the Work Permit V2 entries in
                // the organisation's page flags.
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit V2");

                var pageFlags = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);
                
                bool restrictPtwCreationOnActiveForUser =
                    Utils.GetModuleScopedBooleanFlagFromPageFlags(pageFlags, moduleId, "RestrictPtwCreationOnActiveForUser", defaultValue: false);

                if (!restrictPtwCreationOnActiveForUser)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new ActiveWorkPermitV2ByUserDto();
                    response.Message = "No active Work Permit found for the given user.";
                    return response;
                }

                // The state type ids that count as active come from the same module-scoped
                // preferences, and default to null when none are set.
                var activeStateTypeIds = Utils.GetModuleScopedValueFromPageFlags<List<int>>(pageFlags, moduleId, "ActiveWorkPermitStateTypeIds", null);
                if (activeStateTypeIds == null || !activeStateTypeIds.Any())
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new ActiveWorkPermitV2ByUserDto();
                    response.Message = "No active Work Permit found for the given user.";
                    return response;
                }

                var activePermits = await _workPermitV2Repo.GetActiveWorkPermitV2DatesByUserAsync(orgId, userId, activeStateTypeIds).ConfigureAwait(false);

                // ResolveOrgTimeZone never returns without a zone, because it falls back to UTC,
                // so the organisation's today can always be computed.
                var orgTimeZone = ResolveOrgTimeZone(organisationRepo, orgId);
                var orgToday = ActiveWorkPermitRuleHelper.GetOrgToday(DateTime.UtcNow, orgTimeZone);

                var dataToSent = new ActiveWorkPermitV2ByUserDto
                {
                    ActiveWorkPermitCount = activePermits.Count(permit => ActiveWorkPermitRuleHelper.IsBlockingActiveWorkPermit(permit.CreatedOn, permit.StartDate, permit.EndDate, orgTimeZone, orgToday))
                };

                response.Status = ResponseStatus.Success;
                response.Data = dataToSent;

                // Data still holds the DTO with a count of 0; the message is added only in that
                // case.
                if (dataToSent.ActiveWorkPermitCount == 0)
                {
                    response.Message = "No active Work Permit found for the given user.";
                }
            }
            catch (Exception ex)
            {
                // HttpStatusCode is left unset here, unlike the 404 branches above.
                LogError(ex, callerName: nameof(GetActiveWorkPermitV2ByUserAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Resolves the organisation's TimeZoneId to a TimeZoneInfo. Falls back to UTC (and logs a warning) when the timezone
        /// is missing or unrecognised, so the midnight-anchored lifecycle rule still evaluates against a deterministic timezone.
        /// </summary>
        private TimeZoneInfo ResolveOrgTimeZone(OrganisationRepo organisationRepo, int orgId)
        {
            // A null or whitespace id skips the lookup and goes straight to the warning and the
            // UTC fallback.
            string timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId);

            if (!string.IsNullOrWhiteSpace(timeZoneId))
            {
                try
                {
                    // Only the not-found and invalid-zone exceptions are caught below; any other
                    // exception from the lookup goes up to the caller.
                    return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                }
                catch (TimeZoneNotFoundException)
                {
                    // fall through to UTC fallback below
                }
                catch (InvalidTimeZoneException)
                {
                    // fall through to UTC fallback below
                }
            }

            LogWarn($"Timezone '{timeZoneId}' for organisation {orgId} could not be resolved; " +
                            $"using UTC for the active work permit check.", callerName: nameof(ResolveOrgTimeZone));
            return TimeZoneInfo.Utc;
        }

        /// <summary>
        /// Returns the stored permit as Data. A missing organisation or permit leaves the status at
        /// Fail, with a message and no HTTP code. The export method reports the same two cases as
        /// Error.
        /// </summary>
        public async Task<BaseResponse> GetWorkPermitV2ByIdAsync(int orgId, int workPermitId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var workPermit = await _workPermitV2Repo.GetWorkPermitV2ByIdAsync(orgId, workPermitId).ConfigureAwait(false);

                if (workPermit == null)
                {
                    response.Message = "Work permit not found for given id";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = workPermit;
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(GetWorkPermitV2ByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Renders one permit to a file under the WORK_PERMIT_V2_EXPORTS_FOLDER app setting and
        /// returns the app-relative path. A missing organisation or permit gives an Error status.
        /// Unlike the other methods, an exception's own message is returned to the caller.
        /// </summary>
        public async Task<BaseResponse> ExportWorkPermitV2PDFAsync(int orgId, int workPermitId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var workPermit = await _workPermitV2Repo.GetWorkPermitV2ByIdAsync(orgId, workPermitId).ConfigureAwait(false);

                if (workPermit == null)
                {
                    response.Message = "Work permit not found for given id";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // A Checks value that is already a JToken is serialised compactly. Any other value
                // uses its ToString, and a null Checks gives null.
                string checksJson = workPermit.Checks is JToken jToken
                    ? jToken.ToString(Formatting.None)
                    : workPermit.Checks?.ToString();
                var transitionHistoryJson = await _workPermitV2Repo
                    .GetWorkPermitTransitionHistoryAsync(workPermitId)
                    .ConfigureAwait(false);
                var moduleAssociationUserMap = GetModuleAssociationUserMap(checksJson);

                // This model is read only by the legacy fallback renderer below. The jsReport path
                // builds its own payload from the same permit.
                var exportData = new WorkPermitV2ExportDBO
                {
                    Details = new WorkPermitV2ExportDetailsDBO
                    {
                        ConfigChecks = checksJson,
                        TransitionHistory = transitionHistoryJson,
                        WorkPermitId = workPermit.Id,
                        Uid = workPermit.Uid,
                        OrganisationId = orgId,
                        OrganisationName = organisation.OrganisationName,
                        SiteId = workPermit.SiteId,
                        SiteName = workPermit.SiteName,
                        InitiatedBy = workPermit.InitiatedBy,
                        InitiatedByName = workPermit.InitiatedByName,
                        DueDate = workPermit.DueDate,
                        StartDate = workPermit.StartDate,
                        EndDate = workPermit.EndDate,
                        WorkPermitStatusId = workPermit.WorkPermitStatusId,
                        WorkPermitStatusName = workPermit.WorkPermitStatusName,
                        CreatedOn = workPermit.CreatedOn,
                        ModifiedOn = workPermit.ModifiedOn,
                        CategoryIds = workPermit.CategoryIds,
                        CategoryNameString = workPermit.CategoryNameString,
                        UserIdNameMap = moduleAssociationUserMap
                    }
                };

                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

                var taltetorRepo = new TaltetorRepo(_conn);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit V2");
                var exportsFolder = ConfigurationManager.AppSettings["WORK_PERMIT_V2_EXPORTS_FOLDER"];
                // Slashes are replaced so the Uid cannot add folder levels to the file name.
                // Example: "WP/12\3" becomes "WP_12_3". A blank Uid falls back to the numeric
                // permit id.
                var safeUid = string.IsNullOrWhiteSpace(workPermit.Uid) ? workPermitId.ToString() : workPermit.Uid.Replace("/", "_").Replace("\\", "_");
                var categoryShortCodes = await _workPermitV2Repo.GetWorkPermitCategoryShortCodesByIdsAsync(orgId, workPermit.CategoryIds, moduleId);
                // Example: short codes ["HW","CS"] become "HW_CS". An empty list gives an empty
                // string.
                var categoryShortCode = string.Join("_", categoryShortCodes);
                // The file extension is configured per organisation, module and first category id.
                // It uses 0 when the permit has no categories, the same rule categoryId applies
                // below.
                var fileExtension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    workPermit.CategoryIds != null && workPermit.CategoryIds.Any() ? workPermit.CategoryIds.First() : 0
                ).ConfigureAwait(false);
                var fileName = JsReportPdfExportHelper.BuildExportFileName("TELMEVO_WORK_PERMIT_", safeUid, categoryShortCode, fileExtension, timeZone);
                var relativePath = System.IO.Path.Combine(exportsFolder, fileName);
                // Maps the app-relative path to a disk path through the hosting environment, so it
                // does not depend on the current request context.
                var filePath = System.Web.Hosting.HostingEnvironment.MapPath(System.IO.Path.Combine("~", relativePath));

                var categoryId = workPermit.CategoryIds != null && workPermit.CategoryIds.Any() ? workPermit.CategoryIds.First() : 0;
                // A checks string that cannot be turned into a token becomes an empty JObject, so
                // the payload and the name lookup always get an object.
                var pdfChecksToken = IncidentReporter.API.Helpers.InspectionV2JsReportPayloadBuilder.ToToken(checksJson) ?? new JObject();
                var moduleAssociationNameMap = await IncidentReporter.API.Helpers.ModuleAssociationHelper
                    .GetAssociatedEntityNamesFromChecksAsync(_connectionString, pdfChecksToken)
                    .ConfigureAwait(false);
                var associatedActionTrackers = await JsReportPdfExportHelper
                    .GetAssociatedActionTrackersAsync(_connectionString, orgId, workPermitId, moduleId)
                    .ConfigureAwait(false);

                // The payload is passed as a delegate rather than built here; its dates are
                // formatted with the organisation's time zone id. The helper renders to filePath
                // and returns whether jsReport was used. Its info and error messages are logged
                // under this method's name.
                bool jsReportUsed = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    categoryId,
                    () => Task.FromResult(new JsReportPayloadModel()
                        .AddOrganizationDetails(organisation?.OrganisationName, organisation?.OrganisationBanner)
                        .AddNameValue("permitUid", safeUid)
                        .AddNameValue("category", workPermit.CategoryNameString)
                        .AddNameValue("site", workPermit.SiteName)
                        .AddNameValue("initiatedBy", workPermit.InitiatedByName)
                        .AddNameValue("status", workPermit.WorkPermitStatusName)
                        .AddNameValue("dueDate", JsReportPdfExportHelper.FormatDateForPdf(workPermit.DueDate, timeZone))
                        .AddNameValue("startDate", JsReportPdfExportHelper.FormatDateForPdf(workPermit.StartDate, timeZone))
                        .AddNameValue("endDate", JsReportPdfExportHelper.FormatDateForPdf(workPermit.EndDate, timeZone))
                        .AddNameValue("createdOn", JsReportPdfExportHelper.FormatDateForPdf(workPermit.CreatedOn, timeZone))
                        .AddNameValue("modifiedOn", JsReportPdfExportHelper.FormatDateForPdf(workPermit.ModifiedOn, timeZone))
                        .AddChecks(pdfChecksToken)
                        .AddTransitionHistory(IncidentReporter.API.Helpers.JsReportPayloadModelHelper.ConvertJsonToModuleTransitionModels(transitionHistoryJson, timeZone))
                        .AddModuleAssociationMaps(UserAssociationMapBuilder.BuildForConfigChecksJson(checksJson, _connectionString), moduleAssociationNameMap)
                        .AddUnifiedPermitLayout()
                        .AddActionTrackerAssociationCards(associatedActionTrackers)),
                    filePath,
                    message => LogInfo(message, callerName: nameof(ExportWorkPermitV2PDFAsync)),
                    exception => LogError(exception, callerName: nameof(ExportWorkPermitV2PDFAsync))
                ).ConfigureAwait(false);

                // When jsReport was not used, the legacy helper writes to the same filePath, with
                // an empty banner if the organisation has none. Either way a file is expected at
                // filePath before the upload.
                if(!jsReportUsed)
                    await IncidentReporter.API.Helpers.WorkPermitV2PDFHelper.ExportWorkPermitV2PDFAsync(
                        exportData,
                        organisation.OrganisationBanner ?? string.Empty,
                        organisation.OrganisationName,
                        filePath,
                        timeZone).ConfigureAwait(false);

                // The relative path passed here is the same one returned to the caller in
                // ExportResponse.FilePath.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Data = new BaseResponseData()
                {
                    ExportResponse = new ExportResponse()
                    {
                        FilePath = relativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                response.Message = "Work permit V2 exported successfully.";
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(ExportWorkPermitV2PDFAsync));
                response.Status = ResponseStatus.Error;
                // The exception's own message goes back to the caller, where the other methods
                // return a generic text.
                response.Message = ex.Message;
            }

            return response;
        }
    }
}
