/*
 * Handles the business rules for work permit categories within an organisation: creating,
 * updating, reading one, listing and soft-deleting them, plus reading shift timings, converting a
 * UTC date and time to India time, and writing audit history. Create and update follow the same
 * path. They check that the organisation exists, that a name and at least one site are given, that
 * the name is not already used and that the configuration JSON is valid. They then open the shared
 * _conn, write the category row and its site mapping rows in one transaction, commit, and record a
 * generic audit log entry. Every method starts from a Fail BaseResponse, returns early with a
 * message (and sometimes an HTTP status code) when a check fails, and turns any exception into an
 * Error response carrying the exception message. Create and update close _conn in a finally block
 * on every path.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Helpers;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OrganisationRepo = IncidentReporter.DAL.Repositories.OrganisationRepo;
using WorkpermitRepo = IncidentReporter.DAL.Repositories.WorkPermitRepo;
using IncidentReporter.API.Models;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL : BaseBLL
    {
        #region WorkPermitCategory Management

        #region CreateWorkPermitCategory
        /// <summary>
        /// Runs checks in a fixed order, and the first failure decides the result: missing
        /// organisation gives 404, blank name gives 400, empty site list gives 400, a duplicate
        /// name gives Fail with no status code set, a failed IsValidWorkPermitCategoryInput gives
        /// 400, and invalid JSON returns the helper's own response. On success, Data holds the new
        /// categoryId.
        /// </summary>
        public async Task<BaseResponse> CreateWorkPermitCategory(int orgId, CreateWorkPermitCategoryRequestDTO request)
        {
            // Starting as Fail means every early return below reports failure without setting
            // Status again.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                //validate organisation
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Validate required inputs
                var categoryName = request.CategoryName;
                var siteIds = request.SiteIds;
                // A null Configuration stays null here and is later stored as the empty object
                // "{}". Otherwise it is turned into a JToken so that it can be serialised
                // compactly.
                var config = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;

                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    response.Message = "Work Permit name is required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }


                //  Check for duplicates
                var existingId = _repo.GetWorkPermitCategoryIdByOrgIdAndName(orgId, request.CategoryName?.Trim());
                // The lookup uses the trimmed name, so a request for "Hot Work " clashes with an
                // existing "Hot Work". This branch sets no HttpStatusCode.
                if (existingId.HasValue)
                {
                    response.Message = "Work Permit category name already exists.";
                    return response;
                }

                string inputValidationMessage;
                // Besides repeating the name and site presence checks, this confirms that every
                // requested site belongs to the organisation, which needs a database query on
                // _conn.
                if (!IsValidWorkPermitCategoryInput(orgId, request, out inputValidationMessage))
                {
                    response.Message = inputValidationMessage;
                    response.HttpStatusCode = 400;
                    return response;
                }

                //serialization
                string configJsonString = config?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";
                // The compact string, or "{}" for a missing config, is what gets validated and
                // later stored. A failed validation is returned as-is, so the caller sees the
                // helper's message and status.
                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(configJsonString);
                if (validationResult.Status != ResponseStatus.Success)
                {
                    return validationResult;
                }
                //serialize into compressed json

                string configJson = config?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}";

                // Prepare DBO
                var category = new WorkPermitCategoryDBO
                {
                    OrganisationId = orgId,
                    CategoryName = categoryName,
                    ConfigurationJson = configJson,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = this._currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow
                };
                // The short code comes from the name's initials, for example "hot work permit"
                // gives "HWP". The update path does not regenerate it.
                category.ShortCode = GenerateWorkPermitShortCode(categoryName);

                // Insert inside transaction
                _conn.Open();
                // The category insert and its site mappings share one transaction, so a category
                // row is only committed together with its mappings. Either failure rolls both
                // back.
                using (var transaction = _conn.BeginTransaction())
                {
                    int categoryId = _repo.InsertWorkPermitCategory(category, transaction);
                    // The repository returns the new row id. Zero or a negative value is treated
                    // as a failed insert.
                    if (categoryId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to Create WorkPermit Category";
                        return response;
                    }

                    // Insert site mappings
                    var siteMappings = siteIds.Select(siteId => new WorkPermitSiteCategoryDBO
                    {
                        CategoryId = categoryId,
                        SiteId = siteId,
                        CreatedBy = this._currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        Status = RecordStatus.Active
                    }).ToList();

                    // One mapping row is built per entry in SiteIds. A site id repeated in the
                    // request produces repeated rows passed to the insert.
                    if (!_repo.InsertWorkPermitSiteCategories(siteMappings, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Failed to associate MOC category with site(s).";
                        return response;
                    }

                    // The commit comes before the audit steps. An exception thrown after this
                    // point leaves the category saved, but the response becomes Error through the
                    // catch block.
                    transaction.Commit();

                    
                    JObject configObject = null;
                    // JObject.Parse needs a JSON object at the top level. Any other shape throws
                    // here and is reported by the catch block after the commit.
                    if (!string.IsNullOrWhiteSpace(configJsonString) && configJsonString != "null")
                    {
                        configObject = JObject.Parse(configJsonString);
                    }

                    var audit = new AuditLogWorkPermitCategoryDTO
                    {
                        CategoryName = category.CategoryName,
                        Config = configObject
                    };

                    // The module id for the audit entry is looked up by the module name "Work
                    // Permit" through TaltetorRepo.
                    int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit");
                    // Fetch ChangedBy(userName)
                    var userRepo = new UsersRepo(_conn);
                    string resultUserName = userRepo.GetUserNameById(_currentUserDetails.CurentUserId);

                    // The Created audit entry has no old value. Its new value holds the name and
                    // the full parsed configuration.
                    await new AuditLogHelper().LogGenericAuditAsync(new LogGenericAuditRequest
                    {
                        ModuleId = moduleId,
                        EntityId = categoryId,
                        EntityTypeEnum = AuditLogEntityType.WorkPermitCategory,
                        ChangeType = AuditLogChangeType.Created,
                        OldValue = null,
                        NewValue = audit,
                        UserId = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        ChangedByName = resultUserName
                    });

                    response.Status = ResponseStatus.Success;
                    response.Message = "WorkPermit Category created successfully.";
                    response.Data = new { categoryId };
                }
            }
            catch (Exception e)
            {
                // Exceptions are not rethrown. The caller gets Error status with the raw exception
                // message, and the details go to LogError.
                response.Status = ResponseStatus.Error;
                response.Message = e.Message;
                LogError(e, null, "CreateWorkPermitCategory");
            }
            finally
            {
                // This runs on every path, including the early returns that happen before
                // _conn.Open, so the connection is always closed when the method leaves.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns false with a message for the first rule that fails, in this order: name, site
        /// presence, site ownership, duplicate name. An empty message together with true means the
        /// input passed.
        /// </summary>
        private bool IsValidWorkPermitCategoryInput(int orgId, CreateWorkPermitCategoryRequestDTO request, out string message)
        {
            message = string.Empty;

            if (request == null || string.IsNullOrWhiteSpace(request.CategoryName))
            {
                message = "Category Name is Required";
                return false;
            }

            if (request.SiteIds == null || !request.SiteIds.Any())
            {
                message = "Site IDs are mandatory.";
                return false;
            }

            var siteRepo = new OrganisationRepo(_conn);
            var siteIds = siteRepo.GetSiteIdsByOrgId(orgId);

            // Membership is checked against the organisation's site list from the repository. For
            // example, org sites {1, 2, 3} and requested {2, 5} fail because of 5. An empty
            // request never reaches this line because of the check above.
            if (!request.SiteIds.All(id => siteIds.Contains(id)))
            {
                message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                return false;
            }

            // This is the same trimmed-name lookup the caller already makes, but a clash found
            // here is reported as 400 with a different message.
            int? existingId = _repo.GetWorkPermitCategoryIdByOrgIdAndName(orgId, request.CategoryName?.Trim());
            if (existingId.HasValue)
            {
                message = "A MOC category with the same name already exists for the given organisation.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the upper-cased first letter of up to three words split on spaces only, then pads
        /// to three characters by repeating the last letter. Traces: "Hot Work Permit Form" gives
        /// "HWP", "Hot Work" gives "HWW", "electrical" gives "EEE". A blank input gives an empty
        /// string.
        /// </summary>
        private string GenerateWorkPermitShortCode(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // Only the space character separates words, so a tab or newline inside the name stays
            // part of a word.
            string[] words = input.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < Math.Min(3, words.Length); i++)
            {
                sb.Append(char.ToUpperInvariant(words[i][0]));
            }

            // The length > 0 guard stops the loop for empty builders. With at least one word the
            // builder has one to three letters, so the loop ends at exactly three.
            while (sb.Length < 3 && sb.Length > 0)
            {
                sb.Append(sb[sb.Length - 1]);
            }

            return sb.ToString();
        }

        #endregion

        #region UPDATE WorkPermit Category
        /// <summary>
        /// Replaces the name, the configuration and the whole set of site mappings of an existing
        /// category. The short code changes only when the request supplies a non-blank one. On
        /// success, Data holds the categoryId.
        /// </summary>
        public async Task<BaseResponse> UpdateWorkPermitCategory(int orgId, int categoryId, UpdateWorkPermitCategoryRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                //validate org
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                //Fetch existing category
                var existing = await _repo.GetWorkPermitCategoryById(orgId, categoryId);
                // The lookup is scoped to orgId, so a category id that belongs to another
                // organisation produces this 404.
                if (existing == null)
                {
                    response.Message = "Work Permit Category not found for given Id";
                    response.HttpStatusCode = 404;
                    return response;
                }

                //patch inputs
                var categoryName = request.CategoryName;
                var siteIds = request.SiteIds;
                var config = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;

                //Validate required fields
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    response.Message = "Work Permit name is required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                //check for duplicates
                var existingId = _repo.GetWorkPermitCategoryIdByOrgIdAndName(orgId, categoryName.Trim());
                // A name match with the category being updated is allowed, so resubmitting the
                // current name passes. A match with any other category is rejected without an HTTP
                // status code.
                if (existingId.HasValue && existingId.Value != categoryId)
                {
                    response.Message = "Work Permit category name already exists.";
                    return response;
                }

                //validate sites belong to the organisation
                var orgSiteIds = organisationRepo.GetSiteIdsByOrgId(orgId);
                // Unlike the create path, site ownership is checked inline here against the
                // organisation's site list, and it returns 400 on the first foreign or unknown id.
                if (!siteIds.All(id => orgSiteIds.Contains(id)))
                {
                    response.Message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                //validate and serialize json config
                string configJson = config?.ToString(Formatting.None) ?? "{}";
                // The compact config, or "{}" when none is sent, is validated before anything is
                // written. A failure response from the helper goes back unchanged.
                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(configJson);

                if (validationResult.Status != ResponseStatus.Success)
                {
                    return validationResult;
                }

                //Fetch existing site mappings
                var existingSiteMappings = await _repo.GetSitesByCategoryId(categoryId);
                var existingSiteIds = existingSiteMappings.Select(s => s.SiteId).ToList();

                // Prepare JSON for audit log
                JObject oldConfigObject = null;
                // The stored configuration is parsed only when it is non-blank and not the literal
                // "null". Otherwise the old audit Sections value stays null.
                if (!string.IsNullOrWhiteSpace(existing.ConfigurationJson) && existing.ConfigurationJson != "null")
                {
                    oldConfigObject = JObject.Parse(existing.ConfigurationJson);
                }

                JObject newConfigObject = null;
                if (!string.IsNullOrWhiteSpace(configJson) && configJson != "null")
                {
                    newConfigObject = JObject.Parse(configJson);
                }

                // Prepare audit log DTOs for update
                var oldAudit = new AuditLogWorkPermitCategoryUpdate
                {
                    CategoryName = existing.CategoryName,
                    Sections = oldConfigObject?["Sections"]
                };

                // The audit records only the name and the "Sections" property of each
                // configuration. Other top-level config keys never appear in the old or new audit
                // values, and a config without "Sections" gives null.
                var newAudit = new AuditLogWorkPermitCategoryUpdate
                {
                    CategoryName = categoryName,
                    Sections = newConfigObject?["Sections"]
                };

                // 🔹 Prepare DBO for update
                CloneWorkPermitCategory(existing); // Clone current state before changes
                // The loaded entity is changed in place and then passed to the repository update.
                // CreatedBy and CreatedOn keep the values that were loaded.
                existing.CategoryName = categoryName;
                existing.ConfigurationJson = configJson;
                existing.ModifiedBy = _currentUserDetails.CurentUserId;
                existing.ModifiedOn = DateTime.UtcNow;

                // A blank or whitespace ShortCode keeps the stored code. Any other value is
                // trimmed and stored as given, with no reshaping to three letters.
                if (!string.IsNullOrWhiteSpace(request.ShortCode))
                {
                    existing.ShortCode = request.ShortCode.Trim();
                }

                _conn.Open();
                // The category update, the removal of all current mappings and the insert of the
                // new ones share one transaction. A failure at any step rolls back and leaves the
                // previous name, config and sites in place.
                using (var transaction = _conn.BeginTransaction())
                {

                    if (!_repo.UpdateWorkPermitCategory(existing, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Failed to update MOC category.";
                        return response;
                    }

                    // Delete old site mappings
                    if (!_repo.DeleteWorkPermitSiteMappings(categoryId, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Failed to clear existing site mappings.";
                        return response;
                    }

                    // Prepare new site mappings
                    var now = DateTime.UtcNow;
                    // Capturing the time and user once gives every new mapping row identical
                    // created and modified stamps.
                    var userId = _currentUserDetails.CurentUserId;

                    var mappings = siteIds.Select(siteId => new WorkPermitSiteCategoryDBO
                    {
                        CategoryId = categoryId,
                        SiteId = siteId,
                        CreatedBy = userId,
                        CreatedOn = now,
                        ModifiedBy = userId,
                        ModifiedOn = now,
                        Status = RecordStatus.Active
                    }).ToList();

                    // The mapping set is rebuilt entirely from the request rather than merged with
                    // the old rows.
                    if (!_repo.InsertWorkPermitSiteCategories(mappings, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Failed to associate MOC category with site(s).";
                        return response;
                    }

                    transaction.Commit();

                    int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit");

                    // Fetch ChangedBy(userName)
                    var userRepo = new UsersRepo(_conn);
                    string resultUserName = userRepo.GetUserNameById(_currentUserDetails.CurentUserId);

                    // The Updated entry pairs the old and new name and Sections so the audit
                    // helper can compare them.
                    await new AuditLogHelper().LogGenericAuditAsync(new LogGenericAuditRequest
                    {
                        ModuleId = moduleId,
                        EntityId = categoryId,
                        EntityTypeEnum = AuditLogEntityType.WorkPermitCategory,
                        ChangeType = AuditLogChangeType.Updated,
                        OldValue = oldAudit,
                        NewValue = newAudit,
                        UserId = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        ChangedByName = resultUserName
                    });

                    response.Status = ResponseStatus.Success;
                    response.Message = "Work Permit Category updated successfully.";
                    response.Data = new { categoryId };
                }
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = e.Message;
                LogError(e, null, "UpdateWorkPermitCategory");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }
        #endregion

        #region Get WorkPermitCategoryById
        /// <summary>
        /// When categoryType is non-blank, categoryId is ignored and the category is found by type
        /// within the organisation. Otherwise it is found by id. Both lookups return 404 when
        /// nothing is found.
        /// </summary>
        public async Task<BaseResponse> GetWorkPermitCategoryById(int orgId, int categoryId, string categoryType = null)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                WorkPermitCategoryDBO category;

                //Fetch category by type if passed, otherwise by id
                if (!string.IsNullOrWhiteSpace(categoryType))
                {
                    category = await _repo.GetWorkPermitCategoryByType(orgId, categoryType);
                }
                else
                {
                    category = await _repo.GetWorkPermitCategoryById(orgId, categoryId);
                }
                if (category == null)
                {
                    response.Message = "Category not Found for given Id";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The found category's own Id is used instead of the categoryId argument, so a
                // lookup by type still returns that category's sites.
                var siteMappings = await _repo.GetSitesByCategoryId(category.Id);
                var siteIds = siteMappings.Select(s => s.SiteId).ToList();

                response.Status = ResponseStatus.Success;

                // The response exposes the Configuration and ClosureConfiguration properties of
                // the DBO rather than the raw ConfigurationJson string, and adds a flat list of
                // site ids.
                response.Data = new
                {
                    category.Id,
                    category.CategoryName,
                    category.OrganisationId,
                    category.CreatedOn,
                    category.CreatedBy,
                    category.ModifiedOn,
                    category.ModifiedBy,
                    category.Status,
                    category.ShortCode,
                    category.Configuration,
                    category.ClosureConfiguration,
                    SiteIds = siteIds
                };

            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = e.Message;
                LogError(e, null, "GetWorkPermitCategoryById");
            }
            return response;
        }
        #endregion

        #region GetAllWorkPermitCategories

        /// <summary>
        /// Lists categories for an organisation with the repository's filtering and paging. A null
        /// filter is replaced by a default DTO, and a missing site filter is narrowed to the
        /// current user's sites.
        /// </summary>
        public async Task<BaseResponse> GetAllWorkPermitCategories(int orgId, WorkPermitCategoryFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                //validate Org
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                //If filter is null init defaults
                if (filter == null)
                    filter = new WorkPermitCategoryFilterDTO();

                // Populate SiteIds from user's accessible sites, if not given.
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    // With no site filter supplied, results are limited to the sites IncidentsRepo
                    // reports as accessible to the current user. This writes into the caller's
                    // filter object.
                    var incidentsRepo = new IncidentsRepo(_conn);
                    filter.SiteId = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                //Fetch filtered and paginated categories
                var result = await _repo.GetAllWorkPermitCategories(orgId, filter);

                response.Status = ResponseStatus.Success;
                // PageNumber and PageSize are echoed back from the filter, so when none was passed
                // they are whatever the DTO defaults to.
                response.Data = new
                {
                    Categories = result.Categories,
                    TotalCount = result.TotalCount,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize
                };
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = e.Message;
                LogError(e, null, "GetAllWorkPermitCategories");
            }
            return response;
        }
        #endregion

        #region DeleteWorkPermitCategory
        /// <summary>
        /// Soft-deletes in this order: the category's work permits, then its site mappings, then
        /// the category itself. Each step is a separate repository call. There is no organisation
        /// lookup here, and Success is set only when the final category delete returns true. A
        /// false result leaves Fail with no message.
        /// </summary>
        public async Task<BaseResponse> DeleteWorkPermitCategoryAsync(int orgId, int workPermitCategoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The permit ids are collected first so that the next call can soft-delete exactly
                // those permits within the organisation.
                var workPermitIds = await _repo.GetAllWorkPermitsByWorkPermitCategoryId(orgId, workPermitCategoryId);
                await _repo.SoftDeleteWorkPermitByCategoryId(orgId, workPermitIds);
                await _repo.SoftDeleteSiteCategoryId(workPermitCategoryId);
                if (await _repo.SoftDeleteWorkPermitCategoryById(orgId, workPermitCategoryId))
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "WorkPermit Category deleted successfully";
                }
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = e.Message;
                LogError(e, null, "DeleteWorkPermitCategoryAsync");
            }
            return response;
        }

        #endregion

        #region GetShiftTimingsByOrg

        /// <summary>
        /// Unlike the other methods, a missing organisation here sets Error status as well as 404.
        /// Shift timings found for the organisation are returned under ShiftTimings.
        /// </summary>
        public async Task<BaseResponse> GetWorkPermitShiftTimingsByOrganisationAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                //validate Org
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);

                if (org == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // ConfigureAwait(false) lets the rest of the method resume without returning to
                // the original synchronisation context.
                var shiftTimings = await _repo.GetWorkPermitShiftTimingsByOrganisationAsync(orgId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    ShiftTimings = shiftTimings
                };
            }
            catch (Exception e)
            {
                response.Status = ResponseStatus.Error;
                response.Message = e.Message;
                LogError(e, null, "GetWorkPermitShiftTimingsByOrganisationAsync");
            }
            return response;
        }

        #endregion

        /// <summary>
        /// Returns null if either input is null. Otherwise it keeps only the calendar day of the
        /// date, adds the time of day, treats the sum as UTC and converts it to India Standard
        /// Time. For example, 04:30 becomes 10:00 on the same day because that zone is five and a
        /// half hours ahead.
        /// </summary>
        public DateTime? ConvertToIST(DateTime? permitToWorkStartDate, TimeSpan? ptwStartTime)
        {
            if (permitToWorkStartDate == null || ptwStartTime == null)
            {
                return null;
            }

            var dateOnly = permitToWorkStartDate.Value.Date;
            // The TimeSpan is added as a duration, so a value of 24 hours or more rolls into later
            // days. The result keeps the Kind of the input date, and ConvertTimeFromUtc throws if
            // that Kind is Local.
            var combinedUtc = dateOnly.Add(ptwStartTime.Value);
            // The zone is looked up by its ID on every call. FindSystemTimeZoneById throws
            // TimeZoneNotFoundException when the host has no zone with that ID.
            TimeZoneInfo istZome = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(combinedUtc, istZome);
        }
        #endregion


        /// <summary>
        /// Records an audit through AuditLogHelper for the current user, then turns the helper's
        /// result into a comment and stores it as a work permit history row. When the generated
        /// comment is blank, no history row is written.
        /// </summary>
        private async Task LogAuditAsync(
    int entityId,
    AuditLogEntityType entityType,
    AuditLogChangeType changeType,
    object oldValue,
    object newValue)
        {
            int userId = _currentUserDetails.CurentUserId;
            var usersRepo = new UsersRepo(_conn);
            // The user name is read on the shared _conn, which this method does not open or close
            // itself.
            string userName = usersRepo.GetUserNameById(userId);

            // Only the user name is known here, so it is passed as the name.
            var auditUser = new IncidentReporter.API.Models.AuditLogUser
            (
                id: userId,
                name: userName
            );

            var auditHelper = new AuditLogHelper();

            var auditResponse = await auditHelper.LogAuditAsync(
                entityId, entityType, changeType, oldValue, newValue, auditUser
            );

            // The history comment is derived from the audit response, so the history row mirrors
            // whatever the helper recorded.
            string comment = auditHelper.GenerateAuditComment(auditResponse);

            if (!string.IsNullOrWhiteSpace(comment))
            {
                // The audit entity type is mapped to a history entity type: WorkPermit maps to
                // WorkPermit, and every other value maps to WorkPermitCategory.
                var historyDbo = new WorkPermitHistoryDBO
                {
                    EntityId = entityId,
                    Comment = comment,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active,
                    EntityType = (entityType == AuditLogEntityType.WorkPermit)
                        ? WorkPermitCommentEntityType.WorkPermit
                        : WorkPermitCommentEntityType.WorkPermitCategory
                };

                // The history insert is a synchronous repository call made after the audit,
                // outside any transaction in this method.
                _repo.InsertWorkPermitHistory(historyDbo);
            }
        }
    }
}
