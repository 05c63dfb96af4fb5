/*
 * Exports visitor-management records to a file and a generated PDF, and validates visitor input
 * before a record is saved. Both export paths build a relative path under a configured exports
 * folder, map it to a local file with HostingEnvironment.MapPath, write the file and upload it to
 * S3 under the same relative path, which is then returned to the caller. The validation helpers
 * return a user-facing error string, or null when the input passes, so callers can stop at the
 * first message. Visitor UIDs are built from organisation and site short codes plus a per-year
 * sequence read from existing UIDs.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class VisitorManagementBll : BaseBLL
    {
        /// <summary>
        /// Returns Fail with a message when the organisation or any matching record is missing,
        /// Error with a generic message on any exception, and Success with the relative export path
        /// otherwise.
        /// </summary>
        public async Task<BaseResponse> ExportVisitorManagementAsync(int orgId, VisitorManagementFilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Validate org
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Default filter and resolve accessible sites
                filter = filter ?? new VisitorManagementFilterParamDto();
                // Clearing both paging values makes the repository return every matching row
                // rather than a single page.
                filter.PageNumber = null;
                filter.PageLimit = null;
                // An empty site list is treated like a missing one and replaced by every site the
                // current user can access, so the export never widens beyond that user's sites.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // Resolve accessible category/module-type IDs for the user
                int visitorManagementModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Visitor Management");
                // Any category IDs the caller supplied are passed through the same resolution, so
                // the final list comes from this helper's result rather than the raw filter.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, visitorManagementModuleId, filter.CategoryIds, true);

                // Get all matched visitor management records without pagination
                var result = await _visitorManagementRepo.GetAllAsync(orgId, filter).ConfigureAwait(false);
                // A null result, a null list and an empty list all end here with status Fail.
                if (result?.VisitorManagementList == null || !result.VisitorManagementList.Any())
                {
                    response.Message = "Visitor Management not found by given ID";
                    return response;
                }

                // Build export file path
                string exportsFolder = System.Configuration.ConfigurationManager.AppSettings[VisitorManagementExportsFolderKey] ?? "attachments/visitor-management/exports";
                string dateFormat = System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"] ?? "yyyyMMddHHmmss";
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The file name carries the organisation's local time at export, so two exports in
                // the same second produce the same name.
                var localDate = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string baseName = $"{"TELMEVO_Visitor_Management_"}{localDate.ToString(dateFormat)}";
                string relativePath = Path.Combine(exportsFolder, $"{baseName}.csv");
                string filePath = System.Web.Hosting.HostingEnvironment.MapPath($"~/{relativePath}");
                string directory = Path.GetDirectoryName(filePath);
                // Creating the directory first keeps the file write below from failing on a fresh
                // deployment.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Convert dates to org timezone
                foreach (var dto in result.VisitorManagementList)
                {
                    dto.CreatedOn = TimeConverter.LocalTime(dto.CreatedOn, timeZone);
                    dto.ModifiedOn = TimeConverter.LocalTime(dto.ModifiedOn, timeZone);
                }

                // Convert to DataTable and write CSV
                var dataTable = ConvertVisitorManagementToDataTable(result.VisitorManagementList);
                // The table goes out as one sheet named after the file, with no extra sheets, at
                // the .csv path built above.
                ExcelHelper.WriteMultipleSheetsDataToExcel(
                    new KeyValuePair<string, DataTable>(baseName, dataTable),
                    new Dictionary<string, DataTable>(),
                    filePath);

                // Upload to S3
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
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
                LogError(ex, null, nameof(ExportVisitorManagementAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Validates the common input parameters shared by register and update operations:
        /// organisation existence, site existence, category presence, and category config validity.
        /// </summary>
        private async Task<string> ValidateInputAsync(int orgId, int siteId, int categoryId, int moduleId)
        {
            var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null) return "No Organisation found for given orgId";

            var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, siteId);
            if (site == null) return "Site not found or inactive for given site Id";

            if (categoryId <= 0) return "Category data is required.";

            bool categoryExists = await _visitorManagementRepo.IsValidCategoryIdAsync(orgId, categoryId, moduleId).ConfigureAwait(false);
            if (!categoryExists) return "Category configuration not found by ID";

            return null;
        }

        /// <summary>
        /// If an active record_updated trigger rule exists for the submitting org + module + category
        /// whose target is the Users module, validates that prerequisite PWA user creation
        /// configuration exists (default MIMETO role, default course for the site and a selected company).
        /// Returns a user-facing error string, or null when everything passes / rule doesn't apply.
        /// </summary>
        private async Task<string> ValidateVisitorUserCreationPrerequisitesAsync(
            int orgId,
            int siteId,
            int categoryId,
            int sourceModuleId,
            JToken checksJson)
        {
            // The rule lookup targets the Users module ID resolved by name, and uses the
            // record_updated event for this org, source module and category.
            var usersModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Users");
            bool ruleApplies = await new ModuleTriggerConfigsRepo(_connectionString)
                .HasActiveTriggerConfigForTargetAsync(orgId, sourceModuleId, "record_updated", categoryId, usersModuleId)
                .ConfigureAwait(false);

            // When no such rule exists, none of the prerequisites below are checked.
            if (!ruleApplies) return null;

            // Checks come in this order: a default role, then a default course batch for the site,
            // then a company chosen on the form. Only the first one missing is reported.
            var mimetoRoleIds = new UsersRepo(_conn).GetMimetoRoleIdByOrgId(orgId);
            if (!mimetoRoleIds.Any())
            {
                return "Cannot register visitor: no PWA default role is configured for this organisation. " +
                       "Please contact the administrator to configure a default role.";
            }

            var coursesRepo = new CoursesRepo(_conn);
            var courses = await coursesRepo.GetDefaultCourseBatchesForVisitorAsync(orgId, siteId).ConfigureAwait(false);
            if (!courses.Any())
            {
                return "Cannot register visitor: no default induction course is configured for the selected site. " +
                       "Please contact the administrator to configure a default course batch for this site.";
            }

            var companyId = ExtractCompanyIdFromChecks(checksJson);
            if (!companyId.HasValue || companyId.Value <= 0)
            {
                return "Cannot register visitor: the visitor form is missing a Company selection. " +
                       "Please ensure a Company is selected before submitting.";
            }

            return null;
        }

        /// <summary>
        /// Walks Sections, then each section's Checks, and returns the Value of the first check
        /// whose module association targets Companies, compared without regard to case. A null
        /// token, a missing Sections array, or no such check with a positive value gives null. A
        /// Companies check with value 0 is skipped, and the search goes on to later checks.
        /// </summary>
        private int? ExtractCompanyIdFromChecks(JToken checksJson)
        {
            var sections = checksJson?["Sections"] as JArray;
            if (sections == null) return null;

            foreach (var section in sections)
            {
                var checksArr = section?["Checks"] as JArray;
                if (checksArr == null) continue;

                foreach (var check in checksArr)
                {
                    var targetModule = (string)check?["CheckConfiguration"]?["ModuleAssociationConfiguration"]?["targetModule"];
                    if (!string.Equals(targetModule, "Companies", StringComparison.OrdinalIgnoreCase)) continue;

                    // Value<int?> yields null for a missing or null value, so such checks fall
                    // through to the next one.
                    var value = check?["Value"]?.Value<int?>();
                    if (value.HasValue && value.Value > 0) return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Generates the next UID in the format VM/{OrgShortCode}/{SiteShortCode}/{YY}/{NNNNN}.
        /// Looks at existing UIDs for this org/site/year, finds max sequence, returns max+1.
        /// </summary>
        private async Task<string> GenerateVisitorUidAsync(int orgId, int siteId)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);

            var incRepo = new IncidentsRepo(_conn);
            var site = incRepo.GetLocationByOrgIdAndId(orgId, siteId);

            string orgCode = string.IsNullOrWhiteSpace(org?.OrganisationShortCode) ? "ORG" : org.OrganisationShortCode;
            string siteCode = string.IsNullOrWhiteSpace(site?.SiteShortCode) ? "SITE" : site.SiteShortCode;

            // The year part is the last two digits of the current UTC year, so the sequence
            // restarts at 1 whenever the year changes.
            string basePrefix = string.Join("/", new[] { "VM", orgCode, siteCode, DateTime.UtcNow.Year.ToString().Substring(2) });

            // Every UID for the organisation is loaded, then filtered here by prefix, so other
            // sites and years do not affect the count.
            var existingUids = await _visitorManagementRepo.GetExistingUidsAsync(orgId).ConfigureAwait(false);

            var sequences = new List<int>();
            foreach (var uid in existingUids)
            {
                // Matching on prefix plus slash stops a site code that merely starts with this one
                // from being counted. Tails that are not whole numbers are ignored.
                if (uid == null || !uid.StartsWith(basePrefix + "/")) continue;
                var tail = uid.Substring((basePrefix + "/").Length);
                if (int.TryParse(tail, out var seq)) sequences.Add(seq);
            }

            // For example, if the tails found are 3 and 12, next is 13 and the UID ends in 00013.
            // With no matches the sequence starts at 00001.
            int next = sequences.Any() ? sequences.Max() + 1 : 1;
            return string.Join("/", new[] { basePrefix, next.ToString("D5") });
        }

        /// <summary>
        /// Generates the portal link to the Visitor Management record.
        /// </summary>
        private string GenerateVisitorManagementLink(int orgId, int visitorId)
        {
            // Both the portal host and the record-link format are required, and a missing one
            // throws rather than returning a partial link.
            var host = PortalLinkHelper.PortalLink("TELMEVO_BASE_LINK", orgId);
            string recordLink = System.Configuration.ConfigurationManager.AppSettings["VISITOR_MANAGEMENT_RECORD_LINK"];

            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(recordLink))
            {
                throw new Exception("Visitor Management portal link is not configured.");
            }

            // The format string receives visitorId as {0} and orgId as {1}. Trailing slashes are
            // trimmed from the host before the two parts are joined.
            return $"{host.TrimEnd('/')}{string.Format(recordLink, visitorId, orgId)}";
        }

        public async Task<BaseResponse> ExportVisitorManagementPDFAsync(int orgId, int visitorManagementId, int? sectionId = null)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var organisations = orgRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId);

                // A user outside the organisation gets NotFound, the same status as for a missing
                // record.
                if (!organisations.Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                var visitor = await _visitorManagementRepo.GetByIdAsync(orgId, visitorManagementId).ConfigureAwait(false);
                if (visitor == null)
                {
                    // A missing record sets an error code and NotFound but leaves Message empty.
                    response.ErrorCode = ErrorCode.ErrorGettingData;
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                var exportsFolder = System.Configuration.ConfigurationManager.AppSettings[VisitorManagementExportsFolderKey];
                // The same setting is checked again inside GenerateRecordPdfAsync. Checking here
                // first lets the caller see a specific configuration message instead of the
                // generic template one.
                if (string.IsNullOrWhiteSpace(exportsFolder))
                {
                    response.Message = "Configuration key 'VISITOR_MANAGEMENT_EXPORTS_FOLDER' is missing or empty.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                string filePath = await GenerateRecordPdfAsync(orgId, visitorManagementId, visitor, sectionId).ConfigureAwait(false);
                // Null comes back when the helper finds no exports folder or when PDF creation
                // reports failure, and both cases are reported with this template message.
                if (filePath == null)
                {
                    response.Message = "PDF template is not configured for this module/category.";
                    return response;
                }

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = filePath }
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportVisitorManagementPDFAsync));
                // Unlike the CSV export, this path returns the exception's own message to the
                // caller.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Gives false when there are no page flags, no flag entry for the Visitor Management
        /// module, or no IsImageCaptureMandatory key on that entry. Otherwise the stored value is
        /// converted to a bool.
        /// </summary>
        private async Task<bool> IsVisitorImageCaptureMandatoryAsync(int orgId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var preferences = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(preferences?.PageFlags))
            {
                return false;
            }

            // PageFlags is read as a JSON array of objects. The first object whose mimetoModuleId
            // converts to the Visitor Management module ID wins.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var taltetorRepo = new TaltetorRepo(_conn);
            int visitorManagementModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Visitor Management");

            var visitorModuleFlag = pageFlags?.FirstOrDefault(p =>
                p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == visitorManagementModuleId);

            if (visitorModuleFlag == null || !visitorModuleFlag.ContainsKey("IsImageCaptureMandatory"))
            {
                return false;
            }

            return Convert.ToBoolean(visitorModuleFlag["IsImageCaptureMandatory"]);
        }

        /// <summary>
        /// Returns the relative path of the uploaded file, or null when no exports folder is set or
        /// PDF creation fails. In both of those cases nothing is uploaded.
        /// </summary>
        private async Task<string> GenerateRecordPdfAsync(int orgId, int visitorManagementId, VisitorManagementResponseDto visitor, int? sectionId)
        {
            var exportsFolder = System.Configuration.ConfigurationManager.AppSettings[VisitorManagementExportsFolderKey];
            if (string.IsNullOrWhiteSpace(exportsFolder)) { return null; }

            int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Visitor Management");
            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            // The file extension comes from configuration for this org, module, category and
            // optional section.
            string ext = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, visitor.CategoryId, sectionId).ConfigureAwait(false);
            // Slashes in the UID are replaced with underscores so the UID is not split into
            // subfolders inside the file name.
            string relativePath = Path.Combine(exportsFolder, JsReportPdfExportHelper.BuildExportFileName("TELMEVO_Visitor_Management_", visitor.Uid?.Replace('/', '_'), visitor.CategoryName, ext, timeZone));
            string filePath = System.Web.Hosting.HostingEnvironment.MapPath(Path.Combine("~", relativePath));

            // The PDF is written to the mapped local path before the upload, and the upload reads
            // that same file.
            bool success = await CreateVisitorPdfWithCheckListAsync(visitor, orgId, visitorManagementId, filePath, moduleId, sectionId).ConfigureAwait(false);
            if (!success) { return null; }

            AttachmentsHelper.UploadFileToS3(filePath, relativePath);
            return relativePath;
        }

        /// <summary>
        /// Injects the visitor card photo URL as a fake entry in the first section's SectionFiles
        /// so that ImageLogic can resolve the visitor photo URL through the standard PWA Check pipeline.
        /// </summary>
        private static void InjectVisitorPhotoAsSectionFile(JToken checksToken, string photoUrl)
        {
            var sections = (checksToken as JObject)?["Sections"] as JArray;
            var endSection = sections?.OfType<JObject>().FirstOrDefault();
            if (endSection == null) { return; }

            // If SectionFiles exists but is not an array, the cast gives null and the value is
            // replaced with a new array.
            var sectionFiles = endSection["SectionFiles"] as JArray;
            if (sectionFiles == null)
            {
                sectionFiles = new JArray();
                endSection["SectionFiles"] = sectionFiles;
            }

            sectionFiles.Add(new JObject
            {
                ["Value"]    = photoUrl,
                ["FileType"] = "Image",
                ["Check"]    = "Visitor Photo"
            });
        }
    }
}
