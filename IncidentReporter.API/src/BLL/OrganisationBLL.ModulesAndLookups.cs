/*
 * Runs the organisation operations behind the API and reports each one as a BaseResponse. Every
 * public method starts from a Fail response and checks its input. It then calls the repository in
 * _repo, or a repository built on _connectionString, and fills in Data and Status. Any exception
 * is logged and turned into a generic Error message. The data updates share the _conn connection:
 * DBDataUpdate opens it and gives each active organisation its own transaction, and the conversion
 * helpers build OrganisationRepo on that same connection and take the transaction. The helpers at
 * the end turn calendar config to and from text, merge module page flags into the preferences JSON
 * and insert default module statuses.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Members of OrganisationBLL that OrganisationsController and the other parts of the class call: deletion,
    /// severities, banner, exports and stats, module, package and role lookups, and their helpers.
    /// </summary>
    public partial class OrganisationBLL
    {
        #region Organisation

        /// <summary>
        /// Removes an organisation: its row, field staff, settings, divisions, faculties and access-control roles.
        /// </summary>
        public BaseResponse DeleteOrganisation(int orgId)
        {
            // Starts as Fail. Early exits go through OrganisationNotFound or BadRequest, which
            // switch the status to Error and set the HTTP status code.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Checking that the organisation exists first means an unknown id gets a 404
                // instead of a success message with nothing removed.
                if (_repo.GetOrgByIdForDashboard(orgId) == null)
                {
                    return OrganisationNotFound(response);
                }

                // The child records are deleted first and the organisation row last. The calls
                // share no transaction, so if one throws, the deletions already done stay in
                // place, the organisation row remains and the method returns Error.
                var usersRepo = new UsersRepo(_connectionString);
                usersRepo.DeleteOrganisationsFieldStaffByOrgId(orgId);
                usersRepo.DeleteOrganisationsSettingsByOrgId(orgId);
                usersRepo.DeleteOrganisationDivisionByOrgId(orgId);
                _repo.DeleteOrganisationFacultiesByOrgId(orgId);
                _repo.DeleteOrganisationMimetoRoleByOrgId(orgId);
                usersRepo.DeleteOrganisationsByOrgId(orgId);

                response.Message = "Organisation deleted successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // The null second argument gives the log entry no extra context object; only the
                // exception and this method's name are recorded.
                LogError(ex, null, nameof(DeleteOrganisation));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public BaseResponse UpdateSeverity(SeverityDBO severity, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing body is rejected before any database read, so severity.EnableSeverity
                // below never meets a null.
                if (severity == null)
                {
                    return BadRequest(response, "Severity details are required.");
                }
                if (_repo.GetOrgByIdForDashboard(orgId) == null)
                {
                    return OrganisationNotFound(response);
                }

                // The enable flag and the JSON config are written as two separate updates. A null
                // SeverityConfig is stored as "[]", so GetSeverities later reads it back as an
                // empty list rather than a null.
                _repo.UpdateOrganisationEnableSeverity(orgId, severity.EnableSeverity);
                _repo.UpdateOrganisationSeverity(orgId, JsonConvert.SerializeObject(severity.SeverityConfig ?? new List<SeverityConfig>()));
                response.Message = "Severity updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UpdateSeverity));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public BaseResponse GetSeverities(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Null or whitespace config becomes an empty list. Text that is not a valid JSON
                // array of SeverityConfig throws, and the caller gets Error.
                string config = _repo.GetOrganisationSeverityConfig(orgId);
                response.Data = new BaseResponseData
                {
                    SeverityConfig = string.IsNullOrWhiteSpace(config)
                        ? new List<SeverityConfig>()
                        : JsonConvert.DeserializeObject<List<SeverityConfig>>(config)
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetSeverities));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public BaseResponse UpdateAllowPortalUserCreation(int orgId, bool? allowPortalUserCreation)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The flag is nullable so that a field missing from the request is rejected with
                // 400 instead of being read as false.
                if (!allowPortalUserCreation.HasValue)
                {
                    return BadRequest(response, "allowPortalUserCreation is required.");
                }
                // The affected row count doubles as the existence check: 0 rows updated is
                // reported as no such organisation.
                if (_repo.UpdateOrganisationAllowPortalUserCreation(orgId, allowPortalUserCreation.Value) <= 0)
                {
                    return OrganisationNotFound(response);
                }
                response.Message = "Organisation updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UpdateAllowPortalUserCreation));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Stores the image file of the request as the organisation's banner.
        /// </summary>
        public BaseResponse UpdateOrganisationBanner(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The image comes from the current HTTP request, not from a parameter, so this
                // method only works inside a request. Only the first uploaded file is used and any
                // others are ignored.
                HttpFileCollection files = HttpContext.Current.Request.Files;
                if (files.Count == 0)
                {
                    return BadRequest(response, "Banner image is required.");
                }
                Attachment attachment = AttachmentsHelper.ConvertToAttachment(files[0]);
                if (attachment.AttachmentType != AttachmentType.Image)
                {
                    return BadRequest(response, "Banner must be an image.");
                }

                // The banner is saved under the same EXPORTS_FOLDER setting the CSV exports use.
                // The file is written before the row update, so an unknown orgId still leaves the
                // saved file behind when the 404 is returned.
                string folder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                string path = AttachmentsHelper.SaveAttachment(attachment, folder);
                // The stored banner value is exactly the path SaveAttachment returns, and the same
                // string goes back to the client in Data.
                if (_repo.UpdateOrganisationBanner(new OrganisationDBO { Id = orgId, OrganisationBanner = path }) <= 0)
                {
                    return OrganisationNotFound(response);
                }
                response.Data = new { OrganisationBanner = path };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(UpdateOrganisationBanner));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public BaseResponse GetDefaultCompanyDetails(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null result gets its own 404 message, distinct from the missing-organisation
                // message used elsewhere.
                DefaultCompanyDBO company = _repo.GetOrganisationDefaultCompanyDetails(orgId);
                if (company == null)
                {
                    response.Message = "Default company not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                response.Data = new { DefaultCompany = company };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDefaultCompanyDetails));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The product support organisation, its default division and site (settings PRODUCT_SUPPORT_ORG_ID,
        /// PRODUCT_SUPPORT_DEFAULT_DIVISION_ID, PRODUCT_SUPPORT_DEFAULT_SITE_ID) with the division's checklists.
        /// </summary>
        public BaseResponse GetProductSupport()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Convert.ToInt32 turns a missing setting (null) into 0 instead of throwing, so an
                // absent key looks up id 0. A non-numeric value throws a FormatException and ends
                // as Error.
                int orgId = Convert.ToInt32(ConfigurationManager.AppSettings["PRODUCT_SUPPORT_ORG_ID"]);
                int divisionId = Convert.ToInt32(ConfigurationManager.AppSettings["PRODUCT_SUPPORT_DEFAULT_DIVISION_ID"]);
                int siteId = Convert.ToInt32(ConfigurationManager.AppSettings["PRODUCT_SUPPORT_DEFAULT_SITE_ID"]);

                ProductSupportDBO support = _repo.GetProductSupportOrgDetails(orgId, divisionId, siteId);
                // A row whose OrganisationId is null counts as not found, the same as no row at
                // all.
                if (support == null || support.OrganisationId == null)
                {
                    response.Message = ErrorConstants.ProductSupportOrgNotFound;
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The checklists are read by division id alone; the organisation and site ids play
                // no part in them.
                support.Checklists = _repo.GetProductSupportCheckListDetails(divisionId);
                response.Data = new { ProductSupport = support };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetProductSupport));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The organisations of the dashboard list under the filter, every page, as a CSV file: the columns the
        /// filter names, else all.
        /// </summary>
        public BaseResponse ExportOrganisations(DashboardFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter means an unfiltered export. The paging fields are cleared on the
                // caller's own filter object so the repository returns every matching row, not one
                // page.
                filter = filter ?? new DashboardFilter();
                filter.PageNumber = null;
                filter.PageLimit = null;
                filter.Pagination = false;
                List<DashBoardDBO> list = _repo.GetOrgsForDashboard(filter, out int recordCount);

                // Dates in the export are always written in UTC, whatever the organisation's own
                // time zone is.
                string timeZone = "UTC";
                string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
                // A non-empty Columns list selects the custom-column layout. A null or empty list
                // gives the full default layout.
                DataTable data = filter.Columns != null && filter.Columns.Any()
                    ? ConvertOrganisationsToDataTableWithCustomColumns(list, filter, timeZone, dateFormat)
                    : ConvertOrganisationToDataTable(list, filter, timeZone, dateFormat);

                var exportsFolder = ConfigurationManager.AppSettings["EXPORTS_FOLDER"];
                var fileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The relative path is EXPORTS_FOLDER plus Organisations_, the UTC time in
                // EXPORTED_FILE_DATE_FORMAT, and .csv. Two exports in the same time unit of that
                // format get the same name, and the later one overwrites the earlier.
                var targetFile = Path.Combine(exportsFolder, string.Format("{0}{1}{2}", "Organisations_", DateTime.UtcNow.ToString(fileDateFormat), ".csv"));
                // MapPath turns the app-relative path into the physical path on the server where
                // the CSV is written.
                var targetFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", targetFile));
                AttachmentsHelper.CreateDirectory(exportsFolder);
                // The CSV is written locally, then uploaded under the relative path as its key.
                // The client receives that relative path, never the physical one.
                ExcelHelper.WriteDataToCSV(data, targetFilePath);
                AttachmentsHelper.UploadFileToS3(targetFilePath, targetFile);

                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = targetFile } };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportOrganisations));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        #endregion

        #region Stats, modules and roles

        public BaseResponse GetFieldStaffStats(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The field staff counted are the users the escalation rules name.
                response.Data = new BaseResponseData { FieldStaffStats = _repo.GetFieldStaffStats(orgId, _repo.GetUserIdEscalateMaster()) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetFieldStaffStats));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public BaseResponse GetDivisionStats(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = new BaseResponseData { DivisionStats = _repo.GetDivisionStats(orgId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDivisionStats));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// sortByAsc is passed through unchanged; the repository decides what a null value means
        /// for the order.
        /// </summary>
        public BaseResponse GetOrganisationModules(bool? sortByAsc)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = new { Modules = _repo.GetOrganisationModules(sortByAsc) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetOrganisationModules));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The modules the organisation's preferences hold, in their position order.
        /// </summary>
        public async Task<BaseResponse> GetModulesByOrganisationId(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing preferences row, blank Preferences text or the JSON literal null all
                // give an empty module list. Malformed JSON throws and ends as Error.
                OrganisationPreferences preferences = await _repo.GetOrganisationPreferences(orgId);
                List<Modules> modules = string.IsNullOrWhiteSpace(preferences?.Preferences)
                    ? new List<Modules>()
                    : JsonConvert.DeserializeObject<List<Modules>>(preferences.Preferences) ?? new List<Modules>();
                // OrderBy is stable, so modules that share a Position keep the order they have in
                // the stored JSON.
                response.Data = new { Modules = modules.OrderBy(m => m.Position).ToList() };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetModulesByOrganisationId));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public BaseResponse GetIndustryTypes()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = new { IndustryTypes = _repo.GetIndustryTypes() };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetIndustryTypes));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public BaseResponse GetAllPackages()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Packages are read through PaymentsRepo built on the same connection string, not
                // through _repo.
                response.Data = new BaseResponseData { Packages = new PaymentsRepo(_connectionString).GetAllPackages() };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAllPackages));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The module privileges of the given access-control roles, merged (the highest level per module).
        /// </summary>
        public async Task<BaseResponse> GetModulesByRoleIds(int orgId, List<int> roleIds)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null or empty role list is rejected with 400 before the external API address
                // is read.
                if (roleIds == null || !roleIds.Any())
                {
                    return BadRequest(response, "roleIds are required.");
                }
                var apiUrl = ConfigurationManager.AppSettings["TALTETOR_API_URL"];
                // Duplicate role ids are removed first, so each role's privileges are fetched and
                // merged only once.
                response.Data = new { Privileges = await GetMergedPrivilegesAsync(roleIds.Distinct().ToList(), apiUrl) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetModulesByRoleIds));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public async Task<BaseResponse> GetMimetoRolesForDropDown(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = new BaseResponseData { MimetoRoles = await _repo.GetOrganisationMimetoRoles(orgId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetMimetoRolesForDropDown));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        #endregion

        #region Data updates

        /// <summary>
        /// Runs the site association data updates over every active organisation, each in its own transaction:
        /// mappings to inactive sites are removed, then categories mapped to all active sites become "All Sites".
        /// </summary>
        public async Task<BaseResponse> DBDataUpdate(string sprintNumber)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The sprint number is only checked and echoed back in Data and Message. It does
                // not select which updates run.
                if (string.IsNullOrWhiteSpace(sprintNumber))
                {
                    return BadRequest(response, "Sprint number is required.");
                }

                int cleaned = 0, converted = 0;
                // The shared connection is opened once for all organisations, and the finally
                // block closes it on every path, including failures.
                _conn.Open();
                foreach (int orgId in _repo.GetAllActiveOrganisations())
                {
                    // Each organisation gets its own transaction. A failure rolls back only that
                    // organisation's changes; those already committed stay, and the rethrow ends
                    // the loop, so later organisations are not processed and no counts are
                    // returned.
                    MySqlTransaction transaction = _conn.BeginTransaction();
                    try
                    {
                        // Cleanup runs before conversion inside the same transaction, so a mapping
                        // to an inactive site is already gone when the conversion compares mapped
                        // sites with active ones.
                        cleaned += CleanupInactiveSiteAssociations(orgId, transaction);
                        converted += ConvertAllSiteAssociationsToGlobal(orgId, transaction);
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }

                response.Data = new { SprintNumber = sprintNumber, CleanedAssociations = cleaned, ConvertedToAllSites = converted };
                response.Message = $"Sprint {sprintNumber} data updates done.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(DBDataUpdate));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            finally
            {
                _conn.Close();
            }
            return await Task.FromResult(response);
        }

        private int ConvertWorkPermitCategories(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            // Each category's mappings are checked as one group. If every active site is among the
            // category's mapped sites, its rows are replaced with a single all-sites mapping. With
            // active sites {1,2,3}, a category mapped to {1,2,3,5} is converted; one mapped to
            // {1,2} is left alone.
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);
            foreach (var group in orgRepo.GetWorkPermitCategorySiteMappingsForConversion(orgId).GroupBy(g => g.CategoryId))
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                // Extra mapped sites outside the active set do not block conversion. If
                // activeSiteSet is empty, All returns true and every category is converted.
                if (activeSiteSet.All(siteId => mappedSites.Contains(siteId)))
                {
                    // The delete runs before the insert so the all-sites row ends up as the
                    // category's only mapping. Both run in the caller's transaction on _conn,
                    // which must already be open.
                    orgRepo.DeleteWorkPermitCategoryMappingsByCategoryId(group.Key, transaction);
                    orgRepo.InsertWorkPermitCategoryAllSitesMapping(group.Key, transaction);
                    converted++;
                    LogInfo($"Converted Work Permit Category {group.Key} to All Sites (-1)", null, "ConvertWorkPermitCategories");
                }
            }
            return converted;
        }

        private int ConvertSiteModuleAssociations(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);
            // The anonymous key compares by value, so rows with the same ModuleId and CategoryId
            // pair fall into one group, which is then treated as a unit like a category above.
            foreach (var group in orgRepo.GetSiteModuleAssociationMappingsForConversion(orgId).GroupBy(g => new { g.ModuleId, g.CategoryId }))
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                if (activeSiteSet.All(siteId => mappedSites.Contains(siteId)))
                {
                    // Unlike the work permit delete, this delete is scoped by orgId as well as by
                    // module and category.
                    orgRepo.DeleteSiteModuleAssociationMappingsByModuleAndCategoryId(orgId, group.Key.ModuleId, group.Key.CategoryId, transaction);
                    orgRepo.InsertSiteModuleAssociationAllSitesMapping(orgId, group.Key.ModuleId, group.Key.CategoryId, transaction);
                    converted++;
                    LogInfo($"Converted Site Module Association {group.Key.ModuleId}/{group.Key.CategoryId} to All Sites (-1)", null, "ConvertSiteModuleAssociations");
                }
            }
            return converted;
        }

        private int ConvertCategoryConfigurationSites(int orgId, HashSet<int> activeSiteSet, MySqlTransaction transaction)
        {
            int converted = 0;
            var orgRepo = new OrganisationRepo(_conn);
            // Groups are keyed by module and category, but the all-sites row inserted below takes
            // only the CategoryId.
            foreach (var group in orgRepo.GetCategoryConfigurationSiteMappingsForConversion(orgId).GroupBy(g => new { g.ModuleId, g.CategoryId }))
            {
                var mappedSites = new HashSet<int>(group.Select(x => x.SiteId));
                if (activeSiteSet.All(siteId => mappedSites.Contains(siteId)))
                {
                    orgRepo.DeleteCategoryConfigurationSiteMappingsByModuleAndCategoryId(group.Key.ModuleId, group.Key.CategoryId, transaction);
                    orgRepo.InsertCategoryConfigurationAllSitesMapping(group.Key.CategoryId, transaction);
                    converted++;
                    LogInfo($"Converted Category Configuration {group.Key.CategoryId} to All Sites (-1)", null, "ConvertCategoryConfigurationSites");
                }
            }
            return converted;
        }

        #endregion

        #region Helpers of the update

        private static string SerializeCalendarConfig(JToken calendarConfig)
        {
            // A missing token and an explicit JSON null both store as null, never as the text "null".
            if (calendarConfig == null || calendarConfig.Type == JTokenType.Null)
            {
                return null;
            }
            // Formatting.None stores the config as compact single-line JSON.
            return calendarConfig.ToString(Formatting.None);
        }

        private static void DeserializeCalendarConfig(OrganisationDBO organisation)
        {
            // A null organisation, a blank string or the text "null" in any case leaves
            // CalendarConfig untouched, matching how SerializeCalendarConfig stores a missing
            // config.
            if (organisation == null || string.IsNullOrWhiteSpace(organisation.CalendarConfigString)
                || string.Equals(organisation.CalendarConfigString, "null", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Once parsed, the string is cleared so the parsed token is the only copy left on the
            // object.
            organisation.CalendarConfig = JsonConvert.DeserializeObject<JToken>(organisation.CalendarConfigString);
            organisation.CalendarConfigString = null;
        }

        /// <summary>
        /// The organisation's PageFlags (one object per module, keyed by mimetoModuleId) with each enabled module's
        /// default flags (OrgUidPageFlagConstants.PageFlagGenerators: its record-number format and options) added:
        /// a module with no entry gets one, an existing entry gets only the flags it lacks, so set values are kept.
        /// </summary>
        private static string GeneratePageFlagsJson(Dictionary<string, int> enabledModules, OrganisationPreferences preferences)
        {
            // Blank PageFlags start an empty array. Valid JSON that is not an array is replaced by
            // an empty array, dropping that value. Invalid JSON makes JToken.Parse throw.
            JArray flags = string.IsNullOrWhiteSpace(preferences?.PageFlags)
                ? new JArray()
                : (JToken.Parse(preferences.PageFlags) as JArray ?? new JArray());
            // NullValueHandling.Ignore leaves a generator's null properties out of the defaults,
            // so they never count as flags to add.
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            bool added = false;
            foreach (var module in enabledModules)
            {
                // The generator is looked up by module name and called with the mimetoModuleId. A
                // module without a generator gets a minimal object holding only its id and name.
                var defaults = OrgUidPageFlagConstants.PageFlagGenerators.TryGetValue(module.Key, out var generator)
                    ? JObject.FromObject(generator(module.Value), serializer)
                    : new JObject { ["mimetoModuleId"] = module.Value, ["moduleName"] = module.Key };
                // Entries are matched on mimetoModuleId read as int?. An entry without that
                // property gives null and never matches, so that module is added as a new entry.
                var existing = flags.OfType<JObject>().FirstOrDefault(flag => (int?)flag["mimetoModuleId"] == module.Value);
                if (existing == null)
                {
                    flags.Add(defaults);
                    added = true;
                    continue;
                }
                // existing[flag.Name] is null only when the property is absent. A property stored
                // as JSON null counts as set and is kept. So with existing {mimetoModuleId:5, A:1}
                // and defaults {mimetoModuleId:5, A:2, B:3}, only B:3 is added.
                foreach (var flag in defaults.Properties().Where(flag => existing[flag.Name] == null).ToList())
                {
                    existing.Add(flag.Name, flag.Value);
                    added = true;
                }
            }
            // Null means nothing was added, which tells no change apart from an updated array.
            return added ? flags.ToString(Formatting.None) : null;
        }

        /// <summary>
        /// Gives the organisation the default statuses of each enabled module that keeps its own (Health,
        /// Inspections, HIRA, Work Permit, Safety Kaizen, Tickets, MOC, PSSR) when it has none yet: one status per
        /// member of the module's status enum, its position the member's value.
        /// </summary>
        private async Task InsertDefaultModuleStatusesAsync(int orgId, List<Modules> modules)
        {
            // Only modules with IsVisible exactly 1 count as enabled, and the names below are
            // matched case-sensitively. A null module list enables nothing.
            var enabled = (modules ?? new List<Modules>()).Where(m => m.IsVisible == 1).Select(m => m.ModuleName).ToList();
            var healthRepo = new HealthRepo(_connectionString);
            // Each module gets a count function and an insert function. The count decides whether
            // anything is inserted; the insert is called once per status member.
            await InsertStatusesIfNoneAsync<HealthStatusEnum>(enabled.Contains("Health"),
                async () => (await healthRepo.GetHealthOrganisationStatusesByOrgId(orgId)).Count, status => healthRepo.InsertHealthStatusAsync(orgId, status));
            var inspectionsRepo = new InspectionsRepo(_connectionString);
            await InsertStatusesIfNoneAsync<InspectionStatusEnum>(enabled.Contains("Inspections"),
                async () => (await inspectionsRepo.GetAllInspectionStatus(orgId)).Count, status => inspectionsRepo.InsertInspectionStatusAsync(orgId, status));
            var riskAssessmentRepo = new RiskAssessmentRepo(_connectionString);
            await InsertStatusesIfNoneAsync<RiskAssessmentStatusEnum>(enabled.Contains("HIRA"),
                async () => (await riskAssessmentRepo.GetRiskAssessmentStatusesByOrganisationId(orgId)).Count, status => riskAssessmentRepo.InsertRiskAssessmentStatusAsync(orgId, status));
            var workPermitRepo = new WorkPermitRepo(_connectionString);
            await InsertStatusesIfNoneAsync<WorkPermitStatusEnum>(enabled.Contains("Work Permit"),
                async () => (await workPermitRepo.GetWorkPermitStatusesByOrgId(orgId)).Count, status => workPermitRepo.InsertWorkPermitStatusAsync(orgId, status));
            var safetyKaizenRepo = new SafetyKaizenRepo(_connectionString);
            await InsertStatusesIfNoneAsync<SafetyKaizenStatusEnum>(enabled.Contains("Safety Kaizen"),
                async () => (await safetyKaizenRepo.GetSafetyKaizenStatusesByOrgId(orgId)).Count, status => safetyKaizenRepo.InsertSafetyKaizenStatusAsync(orgId, status));

            // Tickets, MOC and PSSR have no insert of their own: their statuses are stored by name, as the code looks
            // them up (IncidentStatus Open to Validated are the positions the ticket flow moves through).
            await InsertStatusesIfNoneAsync<IncidentStatus>(enabled.Contains("Tickets"),
                () => Task.FromResult(new IncidentsRepo(_connectionString).GetIncidentStatusesByOrgId(orgId).Count),
                status => status > IncidentStatus.Validated ? Task.CompletedTask : InsertNamedStatusAsync("incident_statuses", orgId, status));
            await InsertStatusesIfNoneAsync<MocStatusEnum>(enabled.Contains("MOC"),
                async () => (await new MocRepo(_connectionString).GetMocStatusesByOrgId(orgId)).Count,
                status => InsertNamedStatusAsync("moc_organisation_statuses", orgId, status));
            await InsertStatusesIfNoneAsync<PssrStatusEnum>(enabled.Contains("PSSR"),
                async () => (await new PssrRepo(_connectionString).GetPssrStatusesByOrgId(orgId)).Count,
                status => InsertNamedStatusAsync("pssr_organisation_statuses", orgId, status));
        }

        /// <summary>Inserts every member of TStatus above 0 (WorkPermitStatusEnum's NA is none) when the module is enabled and counts no status.</summary>
        private static async Task InsertStatusesIfNoneAsync<TStatus>(bool moduleEnabled, Func<Task<int>> countStatuses, Func<TStatus, Task> insertStatus)
        {
            // Statuses are inserted only if the module has none at all. A module with some
            // statuses is never topped up, and an insert that fails part way leaves a partial set
            // that later calls will not fill in.
            if (!moduleEnabled || await countStatuses() > 0)
                return;
            // Enum.GetValues returns the members in order of their numeric value, and each insert
            // is awaited before the next, so rows go in in position order.
            foreach (TStatus status in Enum.GetValues(typeof(TStatus)))
            {
                // Members whose value is 0 or negative are never inserted.
                if (Convert.ToInt32(status) > 0)
                    await insertStatus(status);
            }
        }

        private Task InsertNamedStatusAsync(string statusTable, int orgId, Enum status)
        {
            // The stored name is the enum member name as written. PartiallyApprove is stored under
            // that name with the past tense "Partially Approved", and its numeric value becomes
            // the position.
            string name = status.ToString();
            // The lookup is case-sensitive. A name not in the table, such as Draft, is used
            // unchanged as its own past tense.
            string pastTenseName = DefaultStatusPastTenseNames.TryGetValue(name, out var pastTense) ? pastTense : name;
            return _repo.InsertOrganisationStatusAsync(statusTable, orgId, name, pastTenseName, Convert.ToInt32(status));
        }

        /// <summary>The past tense of the status names that are verbs (the rest, e.g. Draft, Resolved, stand as they are).</summary>
        private static readonly Dictionary<string, string> DefaultStatusPastTenseNames = new Dictionary<string, string>
        {
            { "Open", "Opened" }, { "Submit", "Submitted" }, { "PartiallyApprove", "Partially Approved" },
            { "Clarify", "Clarified" }, { "Approve", "Approved" }, { "Cancel", "Cancelled" }
        };

        /// <summary>
        /// The shared 404 for an unknown orgId. It returns the same response object, so callers can
        /// return it directly.
        /// </summary>
        private static BaseResponse OrganisationNotFound(BaseResponse response)
        {
            response.Message = "No Organisation found for given orgId";
            response.HttpStatusCode = (int)HttpStatusCode.NotFound;
            response.Status = ResponseStatus.Error;
            return response;
        }

        /// <summary>
        /// The shared 400 for missing or invalid input, carrying the caller's message in the
        /// response.
        /// </summary>
        private static BaseResponse BadRequest(BaseResponse response, string message)
        {
            response.Message = message;
            response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
            response.Status = ResponseStatus.Error;
            return response;
        }

        #endregion
    }
}
