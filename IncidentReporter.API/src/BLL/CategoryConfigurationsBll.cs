/*
 * Manages category configurations for one organisation and module: it validates requests, writes
 * each category's master row, site mappings, hierarchy node mappings and module association
 * configs in one MySQL transaction, and reads them back. Each row keeps a live JSON in
 * Configuration and a draft in PendingConfiguration. Create fills one of the two depending on
 * IsPublished, update always writes the draft, and publish normalises that JSON and then flips the
 * flag. Hierarchy tags are stripped from the form JSON and kept only in mapping tables through
 * ModuleHierarchyBll and ModuleHierarchyRepo. Methods that stamp CreatedBy or ModifiedBy read the
 * current user, so they need the two-argument constructor.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using IncidentReporter.DAL.Models.DTOs.CategoryConfigurations;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models.DTOs.ModuleHierarchy;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Holds one CategoryConfigurationsRepo for the life of the instance, and creates other repos
    /// on demand from the stored connection string. Write methods open their own MySqlConnection,
    /// pass it with a transaction into each repo call, and close it in a finally block.
    /// </summary>
    public class CategoryConfigurationsBll : BaseBLL
    {
        /// <summary>
        /// Source of CurentUserId for the audit columns and for ModuleHierarchyBll. It stays null
        /// when the instance is built with the connection string alone.
        /// </summary>
        private RequestParams _currentUserDetails = null;
        /// <summary>
        /// Shared by every method. Some calls hand it an explicit connection and transaction; plain
        /// reads and NormaliseBeforePublishAsync call it without one.
        /// </summary>
        private CategoryConfigurationsRepo _categoryConfigurationsRepo = null;
        /// <summary>
        /// Reused to open transaction connections and to build the other repositories
        /// (organisation, hierarchy, module record repos) that each method needs.
        /// </summary>
        private string _connectionString = string.Empty;

        #region CategoryConfigurationsBll
        /// <summary>
        /// Constructor to initialize CategoryConfigurationsBll with current user context.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="currentUserDetails"></param>
        public CategoryConfigurationsBll(string connectionString, IncidentReporter.API.Models.RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            // Built once here, so every method on this instance talks to the same database as the
            // connections it opens later.
            _categoryConfigurationsRepo = new CategoryConfigurationsRepo(_connectionString);
            _currentUserDetails = currentUserDetails;
        }
        /// <summary>
        /// Leaves _currentUserDetails null. Any method that then reads CurentUserId (create,
        /// update, delete, publish) throws a NullReferenceException, and its catch block turns that
        /// into an Error response.
        /// </summary>
        public CategoryConfigurationsBll(string connectionString)
        {
            _connectionString = connectionString;
            _categoryConfigurationsRepo = new CategoryConfigurationsRepo((_connectionString));
        }
        #endregion

        #region Create Category Configuration
        /// <summary>
        /// Creates a new category configuration.
        /// </summary>
        /// <param name="request">Category configuration data.</param>
        /// <returns>Created category configuration</returns>
        public async Task<IncidentReporter.API.Models.BaseResponse> CreateCategoryConfigurationAsync(
            int orgId,
            int moduleId,
            CreateCategoryConfigurationRequestDto request)
        {
            // Starts as Fail, so every early validation return reports failure with only a Message
            // set.
            var response = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);
            // Declared outside the try so the finally block can close it. It stays null when
            // validation returns early, and the finally block then does nothing.
            MySqlConnection conn = null;

            try
            {
                #region Validations
                /* Check Organisation exists*/
                var orgRepo = new OrganisationRepo(_connectionString);
                // The organisation must exist before anything else is checked or written.
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                /*Validate SiteIds of the current organisation*/
                var siteIds = request.SiteIds;
                // At least one site id is required. A list holding exactly one -1 skips the
                // ownership check and is still inserted below as a mapping row with SiteId -1.
                if (siteIds != null && siteIds.Count != 0)
                {
                    // Check if any site ID does not belong to the org
                    if (request.SiteIds.Count != 1 || request.SiteIds[0] != -1)
                    {
                        // Fails if any requested id is not among the organisation's sites.
                        // Duplicates are not removed, so [5, 5] passes and produces two mapping
                        // objects.
                        if (!ValidateOrgSites(orgId, siteIds, out var message))
                        {
                            response.Message = message;
                            return response;
                        }
                    }
                }
                else
                {
                    response.Message = "SiteId is Required";
                    return response;
                }

                // ModuleHierarchyBll returns null when the node ids are acceptable, or an error
                // message that is passed straight back to the client.
                var hierarchyValidationError = await CreateHierarchyBll()
                    .ValidateCategoryNodeIdsAsync(orgId, moduleId, request.HierarchyNodeIds)
                    .ConfigureAwait(false);
                if (hierarchyValidationError != null)
                {
                    response.Message = hierarchyValidationError;
                    return response;
                }

                // Converting the request object to a JToken lets hierarchy keys be removed before
                // serialising. A null configuration becomes the literal "{}" below.
                var configJson = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;
                // Must run before the ToString call so echoed tag fields never reach validation,
                // normalisation or storage.
                RemoveHierarchyKeys(configJson);

                /* Validate Configuration JSON Structure */
                var configStr = configJson?.ToString(Formatting.None) ?? "{}";
                // On failure the helper's own BaseResponse is returned as is, so the client sees
                // its status and message instead of this method's Fail response.
                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(configStr, true);
                if (validationResult.Status != ResponseStatus.Success) return validationResult;

                /* Normalise allocation configuration before persisting if published */
                if (request.IsPublished)
                {
                    // Only a published create is normalised now. A draft is normalised later by
                    // NormaliseBeforePublishAsync when it is published.
                    configStr = await NormaliseAllocationConfigAsync(moduleId, configStr)
                        .ConfigureAwait(false);
                }
                #endregion

                /* Create Category (Master) Data */
                var currentTimestamp = DateTime.UtcNow;

                // Runs synchronously and returns initials from the name. For example, "Fire Safety
                // Check" gives "FSC" and "Fire" gives "FFF".
                var shortCode = GenerateUniqueShortCodeAsync(request.Name);
                // Published creates store the JSON as the live Configuration with no draft;
                // unpublished ones store it only as PendingConfiguration, leaving Configuration
                // null.
                var categoryDbo = new CategoryConfigurationsDbo()
                {
                    OrganisationId = orgId,
                    ModuleId = moduleId,
                    Name = request.Name,
                    Configuration = request.IsPublished ? configStr : null,
                    PendingConfiguration = request.IsPublished ? null : configStr,
                    IsPublished = request.IsPublished,
                    ShortCode = shortCode,
                    CreatedOn = currentTimestamp,
                    ModifiedOn = currentTimestamp,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };

                // Users module id used as the target of eligibility-select pickers.
                var usersModuleId = await GetUsersModuleIdForPickersAsync(configStr)
                    .ConfigureAwait(false);

                /* Open Connection & Start Transaction */
                conn = new MySqlConnection(_connectionString);
                // All validation and lookups finish before the connection opens, so the
                // transaction is held only for the writes.
                await conn.OpenAsync();

                // Master row, site mappings, hierarchy mappings and association configs commit
                // together. If an exception leaves this block without Commit, disposing the
                // transaction rolls it back.
                using (var transaction = await conn.BeginTransactionAsync())
                {
                    /* Create Category (Master) Data */
                    var categoryId = await _categoryConfigurationsRepo.InsertCategoryConfigurationAsync(categoryDbo, conn, transaction);
                    // The insert returns the new id. Zero or a negative value is treated as
                    // failure and undoes the transaction.
                    if (categoryId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Category configuration creation failed";
                        return response;
                    }

                    /* Create Category (Site Mapping) Data */
                    var siteMappings = request.SiteIds.Select(siteId => new CategoryConfigurationsSitesDbo
                    {
                        CategoryId = categoryId,
                        SiteId = siteId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = currentTimestamp,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = currentTimestamp,
                        Status = RecordStatus.Active
                    }).ToList();
                    // A false result rolls back the master insert too, so no category is left
                    // without site mappings.
                    var isInserted = await _categoryConfigurationsRepo.InsertCategoryConfigurationSiteMappingsAsync(siteMappings, conn, transaction);
                    if (!isInserted)
                    {
                        transaction.Rollback();
                        response.Message = "An unexpected error occurred."; // Return a general error message to the client
                        return response;
                    }

                    // A new repo instance, but it joins this transaction through the connection
                    // and transaction arguments. isPending mirrors the publish state, so an
                    // unpublished category gets draft mappings only.
                    await new ModuleHierarchyRepo(_connectionString).ReplaceMappingsAsync(
                        categoryId,
                        request.HierarchyNodeIds,
                        isPending: !request.IsPublished,
                        userId: _currentUserDetails.CurentUserId,
                        connection: conn,
                        transaction: transaction)
                        .ConfigureAwait(false);

                    // Upsert the module-to-module association configuration for
                    // every association picker in the form.
                    var assocRepo = new ModuleRecordAssociationsRepo(conn);
                    // Uses the final configStr, normalised or not, so association rows match the
                    // JSON just stored.
                    var associationConfigs = ExtractModuleAssociationConfigs(
                        configStr, orgId, moduleId, categoryId,
                        _currentUserDetails.CurentUserId, usersModuleId);
                    // Each picker's config is upserted inside the same transaction. An empty list
                    // writes nothing.
                    foreach (var assocConfig in associationConfigs)
                    {
                        await assocRepo.UpsertAssociationConfigAsync(assocConfig, true, conn, transaction);
                    }

                    /* Commit Transaction */
                    transaction.Commit();

                    // Success is set only after Commit, so a commit exception leaves the Error
                    // status from the catch block.
                    response.Status = ResponseStatus.Success;
                    response.Message = "Category configuration created successfully.";
                    // Returns the new category id to the caller.
                    response.Data = new StringIdDto<int>(categoryId);
                }
            }
            catch (Exception ex)
            {
                /* Handle exceptions */
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                // Exception details go only to the log; the client always receives the same
                // generic message.
                LogError(ex, null, "CreateCategoryConfigurationAsync");
            }
            finally
            {
                /* Close Connection */
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    // Runs on every path once the connection has opened, including returns from
                    // inside the transaction block.
                    await conn.CloseAsync();
                }
            }

            return response;
        }

        /// <summary>
        /// Compares by set difference. For example, requested [3, 7, 9] against org sites [3, 7]
        /// leaves [9], so it returns false with a message. Null or empty input returns true, but
        /// both callers reject empty lists before calling.
        /// </summary>
        private bool ValidateOrgSites(int orgId, List<int> siteIds, out string message)
        {
            message = string.Empty;

            if (siteIds != null && siteIds.Count > 0)
            {
                var orgRepo = new OrganisationRepo(_connectionString);
                // Synchronous repository call, so the async caller blocks here while the
                // organisation's site ids load.
                var validSiteIds = orgRepo.GetSiteIdsByOrgId(orgId);
                // Except returns distinct values not found in validSiteIds, so repeated invalid
                // ids count once.
                var invalidSiteIds = siteIds.Except(validSiteIds).ToList();
                if (invalidSiteIds.Any())
                {
                    message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Update Category Configuration
        /// <summary>
        /// Updates an existing category configuration.
        /// </summary>
        /// <param name="request">Updated category configuration data.</param>
        /// <returns>Success or failure message.</returns>
        public async Task<IncidentReporter.API.Models.BaseResponse> UpdateCategoryConfigurationAsync(
            int orgId,
            int moduleId,
            int categoryId,
            UpdateCategoryConfigurationRequestDto request)
        {
            // Every early validation return below leaves this Fail status.
            var response = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);
            MySqlConnection conn = null;

            try
            {
                #region Validations
                /* Check Organisation exists*/
                var orgRepo = new OrganisationRepo(_connectionString);
                // Same organisation existence check as create.
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                /* Check if category configuration exists */
                var category = await _categoryConfigurationsRepo.GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId);
                if (category is null)
                {
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                /*Validate SiteIds of the current organisation*/
                var siteIds = request.SiteIds;
                // Same site rules as create: required, and a lone -1 skips the ownership check.
                if (siteIds != null && siteIds.Count != 0)
                {
                    // Check if any site ID does not belong to the org
                    if (request.SiteIds.Count != 1 || request.SiteIds[0] != -1)
                    {
                        if (!ValidateOrgSites(orgId, siteIds, out var message))
                        {
                            response.Message = message;
                            return response;
                        }
                    }
                }
                else
                {
                    response.Message = "SiteId is Required";
                    return response;
                }

                // Null means the submitted node ids are acceptable. Null node ids are handled
                // later by SaveDraftHierarchyAsync.
                var hierarchyValidationError = await CreateHierarchyBll()
                    .ValidateCategoryNodeIdsAsync(orgId, moduleId, request.HierarchyNodeIds)
                    .ConfigureAwait(false);
                if (hierarchyValidationError != null)
                {
                    response.Message = hierarchyValidationError;
                    return response;
                }

                // Same stripping and compact serialisation as create, so stored drafts never carry
                // hierarchy keys.
                var configJson = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;
                RemoveHierarchyKeys(configJson);

                /* Validate Configuration JSON Structure */
                var configStr = configJson?.ToString(Formatting.None) ?? "{}";
                // A structural failure returns the helper's response unchanged.
                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(configStr, true);
                if (validationResult.Status != ResponseStatus.Success) return validationResult;

                /* Normalise allocation configuration before persisting if published */
                bool hadDraft = category.HasPendingChanges;
                // A null request flag falls back to the stored flag. It only decides whether to
                // normalise. This method never changes IsPublished or Configuration, and hadDraft
                // is read before any field is changed.
                if (request.IsPublished ?? category.IsPublished)
                {
                    // Normalises even though the result goes to the draft, so a published
                    // category's pending JSON is stored already normalised.
                    configStr = await NormaliseAllocationConfigAsync(moduleId, configStr)
                        .ConfigureAwait(false);
                }

                #endregion

                // One timestamp is shared by the master row and the replacement site mappings.
                var currentTimestamp = DateTime.UtcNow;
                /* Update Category (Master) Data */
                if (category.Name != request.Name)
                {
                    // Regenerated only when the name differs by ordinal comparison. Renaming "fire
                    // check" to "Fire Check" counts as a change, but still yields "FCC".
                    category.ShortCode = GenerateUniqueShortCodeAsync(request.Name);
                }
                category.Name = request.Name;
                // Always the draft slot, even for a published category; the live Configuration
                // keeps its old value until a publish.
                category.PendingConfiguration = configStr;
                category.ModifiedOn = currentTimestamp;
                category.ModifiedBy = _currentUserDetails.CurentUserId;

                // Users module id used as the target of eligibility-select pickers.
                var usersModuleId = await GetUsersModuleIdForPickersAsync(configStr)
                    .ConfigureAwait(false);

                /* Open Connection & Start Transaction */
                conn = new MySqlConnection(_connectionString);
                // Opened only after validation and normalisation have finished.
                await conn.OpenAsync();

                // The master update, site replacement, draft hierarchy and association upserts
                // commit or roll back as one unit.
                using (var transaction = await conn.BeginTransactionAsync())
                {
                    /* Update Category (Master) Data */
                    var rowsAffected = await _categoryConfigurationsRepo.UpdateCategoryConfigurationAsync(category, conn, transaction);
                    // A result of zero rows is treated as failure and rolls back before site
                    // mappings are touched.
                    if (rowsAffected <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Category configuration update failed";
                        return response;
                    }

                    /* Delete Site Mappings Before Insert */
                    await _categoryConfigurationsRepo.DeleteCategoryConfigurationSitesByCategoryIdAsync(categoryId, conn, transaction);

                    /* Create Category (Site Mapping) Data */
                    var siteMappings = request.SiteIds.Select(siteId => new CategoryConfigurationsSitesDbo
                    {
                        CategoryId = categoryId,
                        SiteId = siteId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = currentTimestamp,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = currentTimestamp,
                        Status = RecordStatus.Active
                    }).ToList();
                    // Site mappings are replaced wholesale: the delete above and this insert share
                    // the transaction, so a failed insert also restores the deleted rows.
                    var isInserted = await _categoryConfigurationsRepo.InsertCategoryConfigurationSiteMappingsAsync(siteMappings, conn, transaction);
                    if (!isInserted)
                    {
                        transaction.Rollback();
                        response.Message = "An unexpected error occurred."; // Return a general error message to the client
                        return response;
                    }

                    // Saves the submitted hierarchy tags as the category's draft
                    // mappings, or copies the live mappings to the draft when none
                    // are submitted and no draft exists yet.
                    await SaveDraftHierarchyAsync(categoryId, request.HierarchyNodeIds, hadDraft, conn, transaction)
                        .ConfigureAwait(false);

                    // Re-derive the module-to-module association configuration
                    // for this category from the updated schema.
                    var assocRepo = new ModuleRecordAssociationsRepo(conn);
                    // Association configs are derived from the draft JSON just saved, not from the
                    // live configuration.
                    var associationConfigs = ExtractModuleAssociationConfigs(
                        configStr, orgId, moduleId, categoryId,
                        _currentUserDetails.CurentUserId, usersModuleId);
                    foreach (var assocConfig in associationConfigs)
                    {
                        // Upserts only; this loop adds or updates rows and issues no deletes.
                        await assocRepo.UpsertAssociationConfigAsync(assocConfig, true, conn, transaction);
                    }

                    /* Commit Transaction */
                    transaction.Commit();

                    // Reached only after Commit succeeds.
                    response.Status = ResponseStatus.Success;
                    response.Message = "Category configuration updated successfully.";
                    response.Data = new StringIdDto<int>(categoryId);
                }
            }
            catch (Exception ex)
            {
                /* Handle exceptions */
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateCategoryConfigurationAsync");
            }
            finally
            {
                /* Close Connection */
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            return response;
        }
        #endregion

        #region Get Category Configuration By Id
        /// <summary>
        /// Retrieves a category configuration by its ID.
        /// </summary>
        /// <param name="categoryId">The ID of the category configuration.</param>
        /// <returns>Category configuration matching the ID.</returns>
        public async Task<IncidentReporter.API.Models.BaseResponse> GetCategoryConfigurationByIdAsync(
            int orgId,
            int moduleId,
            int categoryId)
        {
            // No connection or transaction here; each repo call manages its own access.
            var response = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);

            try
            {
                /* Check Organisation exists*/
                var orgRepo = new OrganisationRepo(_connectionString);
                // Same organisation existence check as the other methods.
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                /* Fetch Category (Master) Data */
                var category = await _categoryConfigurationsRepo.GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId);
                if (category is null)
                {
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                /* Parse The Configuration JSON */
                JObject? configJson = null;
                // The literal text "null" is skipped because JObject.Parse would throw on it. Any
                // other stored JSON that is not an object also throws here and lands in the catch
                // block.
                if (!string.IsNullOrWhiteSpace(category.Configuration) && category.Configuration != "null")
                {
                    configJson = JObject.Parse(category.Configuration);
                }

                // Same parsing rules for the draft JSON, which is null when nothing is pending.
                JObject? pendingConfigJson = null;
                if (!string.IsNullOrWhiteSpace(category.PendingConfiguration) && category.PendingConfiguration != "null")
                {
                    pendingConfigJson = JObject.Parse(category.PendingConfiguration);
                }

                /* Fetch Site Mappings */
                var sites = await _categoryConfigurationsRepo.GetSitesByCategoryIdAsync(categoryId);
                // Requests values for this single id. If the returned dictionary lacks the id, the
                // result is null and the defaults below apply.
                var hierarchyValues = (await CreateHierarchyBll().GetCategoryValuesAsync(
                    orgId, moduleId, new List<int> { categoryId })
                    .ConfigureAwait(false))
                    .TryGetValue(categoryId, out var assignedHierarchy)
                        ? assignedHierarchy
                        : null;

                response.Status = ResponseStatus.Success;
                response.Message = "Category configuration fetched successfully.";
                // SiteIds is null when no mappings exist. HierarchyNodes is always a list.
                // PendingHierarchyNodes is filled only when HasPendingChanges is set, and is null
                // otherwise.
                response.Data = new DataResponse<CategoryConfigurationResponseDto>(new CategoryConfigurationResponseDto()
                {
                    Id = category.Id,
                    OrganisationId = category.OrganisationId,
                    ModuleId = category.ModuleId,
                    Name = category.Name,
                    Configuration = configJson,
                    PendingConfiguration = pendingConfigJson,
                    IsPublished = category.IsPublished,
                    HasPendingChanges = category.HasPendingChanges,
                    CreatedOn = category.CreatedOn,
                    ModifiedOn = category.ModifiedOn,
                    CreatedBy = category.CreatedBy,
                    ModifiedBy = category.ModifiedBy,
                    Status = category.Status,
                    ShortCode=category.ShortCode,
                    SiteIds = sites != null && sites.Any() ? sites.Select(s => s.SiteId).ToList() : null,
                    HierarchyNodes = hierarchyValues?.Live ?? new List<CategoryHierarchyNodeDto>(),
                    PendingHierarchyNodes = category.HasPendingChanges
                        ? hierarchyValues?.Draft ?? new List<CategoryHierarchyNodeDto>()
                        : null
                });
            }
            catch (Exception ex)
            {
                /* Handle exceptions */
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetCategoryConfigurationByIdAsync");
            }

            return response;
        }
        #endregion

        #region Get Record Ids By Category
        /// <summary>
        /// Retrieves record Ids associated with the specified category Ids.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="moduleId"></param>
        /// <param name="categoryIds"></param>
        /// <returns></returns>
        public async Task<BaseResponse> GetRecordIdsByCategoryAsync(int orgId, int moduleId, List<int> categoryIds)
        {
            // The Fail status is kept on each validation return below.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                #region Validations
                /*Check IDs provided are valid*/
                if (categoryIds == null || !categoryIds.Any())
                {
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                /* Check Organisation exists*/
                var orgRepo = new OrganisationRepo(_connectionString);
                // Organisation existence check before touching category data.
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                /* Check if category configuration exists */
                var validCategoryIds = await _categoryConfigurationsRepo.GetValidCategoryIdsAsync(orgId, moduleId, categoryIds.Distinct().ToList());
                // Input ids are de-duplicated before lookup. If none of them belong to this
                // organisation and module, the request fails; otherwise only the valid subset is
                // used below.
                if (validCategoryIds == null || !validCategoryIds.Any())
                {
                    response.Message = "Category configuration not found by ID";
                    return response;
                }
                #endregion

                /* Fetch Module Name by Id */
                var moduleName = await new UsersRepo(_connectionString).GetModuleNameById(moduleId).ConfigureAwait(false);
                List<int> recordIds;
                // Picks the repository by exact, case-sensitive module display name. Every branch
                // passes the organisation and the validated category ids.
                switch (moduleName)
                {
                    case "Inspection V2":
                        recordIds = await new InspectionV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "PMC V2":
                        recordIds = await new PmcV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Quality Management":
                        recordIds = await new QualityManagementV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "TNI V2":
                        recordIds = await new TniV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Environment Management":
                        recordIds = await new EnvironmentManagementV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Breakdown Maintenance":
                        recordIds = await new BreakdownMaintenanceRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Last Minute Risk Assessment":
                        recordIds = await new LastMinuteRiskAssessmentRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Inventory":
                        recordIds = await new InventoryRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Toolbox Talk":
                        recordIds = await new ToolboxTalkRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Kiken Yochi Training":
                        recordIds = await new KikenYochiTrainingRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Consequence Management":
                        recordIds = await new ConsequenceManagementRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Reports V2":
                        recordIds = await new ReportsV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Contractor Lifecycle":
                        recordIds = await new ContractorLifecycleRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "LotoExecution":
                        recordIds = await new LotoExecutionRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "LotoDevices":
                        recordIds = await new LotoDevicesRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Non-Conformance Report":
                        recordIds = await new NonConformanceReportRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Safety Committee Meeting":
                        recordIds = await new SafetyCommitteeMeetingRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "PPE Issuance V2":
                        recordIds = await new PpeIssuanceV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Activities":
                        recordIds = await new ActivitiesRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "PPE Items":
                        recordIds = await new PpeItemsRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Assets V2":
                        recordIds = await new AssetsV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Preventive Maintenance":
                        recordIds = await new PreventiveMaintenanceRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Safety Alerts":
                        recordIds = await new SafetyAlertsRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "FIR":
                        recordIds = await new FirRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Investigations":
                        recordIds = await new InvestigationsRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Action Trackers":
                        recordIds = await new ActionTrackersRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Safety Kaizen V2":
                        recordIds = await new SafetyKaizenV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Work Permit V2":
                        recordIds = await new WorkPermitV2Repo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    case "Visitor Management":
                        recordIds = await new VisitorManagementRepo(_connectionString).GetRecordIdsByCategoryIdsAsync(orgId, validCategoryIds);
                        break;

                    // An unrecognised or missing module name still returns Success with an empty
                    // list.
                    default:
                        recordIds = new List<int>();
                        break;
                }

                response.Status = ResponseStatus.Success;
                // No Message is set on success; Data holds the record id list.
                response.Data = recordIds;
            }
            catch (Exception ex)
            {
                /* Handle exceptions */
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetRecordIdsByCategoryAsync");
            }

            return response;
        }
        #endregion

        #region Get Category Configurations
        /// <summary>
        /// Retrieves a paginated and filtered list of category configurations.
        /// </summary>
        /// <param name="filter">Filter parameters including pagination, site filters, and search criteria.</param>
        /// <returns>List of category configurations.</returns>
        public async Task<BaseResponse> GetCategoryConfigurationsAsync(
            int orgId,
            int moduleId,
            CategoryConfigurationFilterParamsDto? filter)
        {
            // Fail until the list is fetched.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                /* Check Organisation exists*/
                var orgRepo = new OrganisationRepo(_connectionString);
                // Organisation existence check.
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                /* Set Default Filters If Not Provided */
                if (filter is null)
                {
                    // Without a filter the first page of 10 rows is used, with no site or
                    // hierarchy narrowing.
                    filter = new CategoryConfigurationFilterParamsDto()
                    {
                        PageNumber = 1,
                        PageLimit = 10
                    };
                }

                /* Filter By Sites */
                var categoryIds = await _categoryConfigurationsRepo.GetCategoryConfigurationIdsBySiteIdsAsync(filter.SiteIds);
                // De-duplicated so the same category matched through several sites is counted
                // once.
                if (categoryIds != null && categoryIds.Any())
                {
                    categoryIds = categoryIds.Distinct().ToList();
                }

                // Get Max Page Limit from App Settings
                var maxPageLimitStr = System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"];
                // Convert.ToInt32 returns 0 for a missing setting, which caps every positive page
                // limit to 0. A non-numeric value throws and ends in the catch block.
                int maxPageLimit = Convert.ToInt32(maxPageLimitStr);

                /* Set Default Pagination If Not Provided */
                filter.PageLimit = filter.PageLimit > maxPageLimit ? maxPageLimit : filter.PageLimit;
                // PageNumber is rewritten into a row offset. Page 3 with a limit of 10 becomes 20.
                // The caller's filter object is changed in place.
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;

                /* Narrow by hierarchy nodes unless the site filter already matched nothing */
                bool siteFilterRequested = filter.SiteIds != null && filter.SiteIds.Any();
                // Hierarchy narrowing runs only when node ids are given.
                bool hierarchyFilterRequested = filter.HierarchyNodeIds != null && filter.HierarchyNodeIds.Any();
                // True when a site filter was given but matched no category. Hierarchy narrowing
                // is then skipped and the repo receives an empty id list with the flag set.
                bool siteViewFilterEmpty = siteFilterRequested && (categoryIds == null || !categoryIds.Any());
                var hierarchyBll = CreateHierarchyBll();
                // categoryIds is null when no site filter was given; ApplyHierarchyFilterAsync
                // receives it either way and returns the narrowed id list.
                if (hierarchyFilterRequested && !siteViewFilterEmpty)
                {
                    categoryIds = await hierarchyBll
                        .ApplyHierarchyFilterAsync(orgId, moduleId, filter.HierarchyNodeIds, categoryIds)
                        .ConfigureAwait(false);
                    // The flag is forced on so the repository receives the hierarchy-narrowed ids
                    // the same way it would receive an explicit site filter.
                    siteFilterRequested = true;
                }

                /* Get Category Configurations */
                var categories = await _categoryConfigurationsRepo.GetCategoryConfigurationsAsync(orgId, moduleId, filter, categoryIds, siteFilterRequested);

                // Runs after paging, so hierarchy paths are looked up only for the rows on the
                // returned page.
                await AttachHierarchyPathsAsync(hierarchyBll, orgId, moduleId, categories?.CategoryConfigurations)
                    .ConfigureAwait(false);

                response.Data = categories;
                response.Status = ResponseStatus.Success;
                response.Message = "Category configurations fetched successfully.";
            }
            catch (Exception ex)
            {
                /* Handle exceptions */
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetCategoryConfigurationsAsync");
            }

            return response;
        }
        #endregion

        #region Get Category Configurations Dropdown
        /// <summary>
        /// Retrieves a paginated and filtered list of category configurations for dropdown display.
        /// </summary>
        /// <param name="filter">Filter parameters including pagination, site filters, and search criteria.</param>
        /// <returns>List of category configurations.</returns>
        public async Task<BaseResponse> GetCategoryConfigurationsDropdownAsync(
            int orgId,
            int moduleId)
        {
            // Fail until the data is fetched.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                /* Check Organisation exists*/
                var orgRepo = new OrganisationRepo(_connectionString);
                // Organisation existence check; the dropdown itself takes no filters.
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                /* Get Category Configuration Dropdown Data */
                var categories = await _categoryConfigurationsRepo.GetCategoryConfigurationsDropdownAsync(orgId, moduleId);

                response.Data = categories;
                response.Status = ResponseStatus.Success;
                response.Message = "Category configurations fetched successfully.";
            }
            catch (Exception ex)
            {
                /* Handle exceptions */
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetCategoryConfigurationsDropdownAsync");
            }

            return response;
        }
        #endregion

        #region Delete Category Configuration
        /// <summary>
        /// Deletes a category configuration by its ID.
        /// </summary>
        /// <param name="categoryId">The ID of the category configuration.</param>
        /// <returns>Success or failure message.</returns>
        public async Task<BaseResponse> DeleteCategoryConfigurationAsync(
            int orgId,
            int moduleId,
            int categoryId)
        {
            // Fail until the transaction commits.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null;

            try
            {
                #region Validate Type IDs
                /* Check Organisation exists*/
                var orgRepo = new OrganisationRepo(_connectionString);
                // Organisation existence check.
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                /* Check if category configuration exists */
                var category = await _categoryConfigurationsRepo.GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId);
                if (category is null)
                {
                    response.Message = "Category configuration not found by ID";
                    return response;
                }
                #endregion

                /* Open Connection & Start Transaction */
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync();

                // Site mappings are removed first and the master row is soft-deleted second.
                // Hierarchy mappings and association configs are not touched by this method.
                using (var transaction = await conn.BeginTransactionAsync())
                {
                    /* Delete Site Mappings Before Delete */
                    await _categoryConfigurationsRepo.DeleteCategoryConfigurationSitesByCategoryIdAsync(categoryId, conn, transaction);

                    /* Delete Category (Master) Data */
                    var rowsAffected = await _categoryConfigurationsRepo.SoftDeleteCategoryConfigurationByIdAsync(orgId, moduleId, categoryId, _currentUserDetails.CurentUserId, conn, transaction);
                    // If the soft delete hits no rows, the rollback also restores the site
                    // mappings deleted above.
                    if (rowsAffected <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Category configuration delete failed";
                        return response;
                    }

                    /* Commit Transaction */
                    transaction.Commit();

                    // Reached only after Commit; no Data is attached.
                    response.Status = ResponseStatus.Success;
                    response.Message = "Category configuration deleted successfully.";
                }
            }
            catch (Exception ex)
            {
                /* Handle exceptions */
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteCategoryConfigurationAsync");
            }
            finally
            {
                /* Close Connection */
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            return response;
        }
        #endregion

        #region Publish Category Configuration
        /// <summary>
        /// Publishes or unpublishes a category configuration.
        /// </summary>
        /// <param name="categoryId">The ID of the category configuration.</param>
        /// <param name="isPublished">True to publish, false to unpublish.</param>
        /// <returns>Success or failure message.</returns>
        public async Task<BaseResponse> PublishCategoryConfigurationAsync(
            int orgId,
            int moduleId,
            int categoryId,
            bool isPublished)
        {
            // Fail until the publish transaction reports affected rows.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Only the category lookup is checked here; there is no separate organisation
                // check.
                var category = await _categoryConfigurationsRepo.GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId);
                if (category is null)
                {
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                // Publishing while a draft is pending adopts the draft (hierarchy
                // mappings included); otherwise publish/unpublish the live state.
                var publishesDraft = isPublished && category.HasPendingChanges;

                // Normalise the allocation configuration before it is published.
                if (isPublished)
                {
                    // Runs before the publish transaction and saves its own update without a
                    // transaction. A normalised draft written here stays even if the publish step
                    // below fails.
                    await NormaliseBeforePublishAsync(moduleId, category).ConfigureAwait(false);
                }

                // Opens its own connection and transaction, commits, and returns the row count
                // from the flag update.
                var affectedRows = await PublishInTransactionAsync(
                    orgId, moduleId, categoryId, isPublished, publishesDraft).ConfigureAwait(false);

                // Zero rows returns a generic message while keeping the Fail status.
                if (affectedRows <= 0)
                {
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = isPublished
                    ? "Category configuration published successfully."
                    : "Category configuration unpublished successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "PublishCategoryConfigurationAsync");
            }

            return response;
        }
        #endregion

        #region Hierarchy Helpers
        /// <summary>
        /// Creates a new instance on each call, sharing this class's connection string and current
        /// user details.
        /// </summary>
        private ModuleHierarchyBll CreateHierarchyBll()
        {
            return new ModuleHierarchyBll(_connectionString, _currentUserDetails);
        }

        /// <summary>
        /// The hierarchy lives in mapping tables, not in the stored form JSON, so
        /// any tag fields the UI echoes back are ignored.
        /// </summary>
        private static void RemoveHierarchyKeys(JToken? configToken)
        {
            // Only JSON objects are stripped; arrays, primitives and null pass through unchanged.
            if (configToken is not JObject configObject)
            {
                return;
            }
            // Removing a key that does not exist does nothing, so configs without these fields are
            // unaffected.
            configObject.Remove("HierarchyNodeIds");
            configObject.Remove("HierarchyNodes");
            configObject.Remove("PendingHierarchyNodes");
        }

        /// <summary>
        /// Saves the submitted tags as the category's draft hierarchy mappings.
        /// When no tags are submitted and the category has no draft yet, the live
        /// mappings are copied to the draft instead.
        /// </summary>
        private async Task SaveDraftHierarchyAsync(
            int categoryId,
            List<int>? nodeIds,
            bool hadDraft,
            MySqlConnection conn,
            MySqlTransaction transaction)
        {
            // Three cases. Non-null ids, even an empty list, replace the draft mappings, so an
            // empty list clears the draft tags. Null ids with no prior draft copy the live
            // mappings. Null ids with an existing draft leave it alone.
            var hierarchyRepo = new ModuleHierarchyRepo(_connectionString);
            var currentUserId = _currentUserDetails.CurentUserId;
            if (nodeIds != null)
            {
                // Joins the caller's transaction through the connection and transaction arguments.
                await hierarchyRepo.ReplaceMappingsAsync(
                    categoryId,
                    nodeIds,
                    isPending: true,
                    userId: currentUserId,
                    connection: conn,
                    transaction: transaction).ConfigureAwait(false);
                return;
            }

            // hadDraft was captured before the master row was updated, so it reflects the draft
            // state before this request.
            if (!hadDraft)
            {
                await hierarchyRepo.CopyLiveMappingsToDraftAsync(
                    categoryId,
                    currentUserId,
                    conn,
                    transaction).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Flips the publish flag and, when a draft is being published, publishes
        /// the draft hierarchy mappings inside the same transaction.
        /// </summary>
        private async Task<int> PublishInTransactionAsync(
            int orgId,
            int moduleId,
            int categoryId,
            bool isPublished,
            bool publishesDraft)
        {
            // using var disposes the connection and transaction when the method exits. An
            // exception before Commit therefore rolls back both the flag update and the hierarchy
            // publish.
            using var conn = new MySqlConnection(_connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);

            // Updates the publish flag for the category scoped by organisation and module,
            // recording the current user.
            var affectedRows = await _categoryConfigurationsRepo.PublishCategoryConfigurationAsync(
                orgId,
                moduleId,
                categoryId,
                isPublished,
                _currentUserDetails.CurentUserId,
                conn,
                transaction).ConfigureAwait(false);

            // Draft hierarchy mappings are published only when the flag update hit a row and the
            // category had pending changes at load time.
            if (affectedRows > 0 && publishesDraft)
            {
                await new ModuleHierarchyRepo(_connectionString)
                    .PublishDraftMappingsAsync(categoryId, conn, transaction)
                    .ConfigureAwait(false);
            }

            // The returned count is that of the flag update alone; hierarchy changes do not add to
            // it.
            transaction.Commit();
            return affectedRows;
        }

        /// <summary>
        /// Attaches the <b>live</b> hierarchy path to each response item. Categories
        /// with no live tags get an empty list (not null) so the field is always
        /// present in the response.
        /// </summary>
        private static async Task AttachHierarchyPathsAsync(
            ModuleHierarchyBll hierarchyBll,
            int orgId,
            int moduleId,
            List<BaseCategoryConfigurationResponseDto>? categories)
        {
            // Null or empty lists return early, with no hierarchy lookup.
            if (categories == null || !categories.Any())
            {
                return;
            }

            // One batched lookup for every category on the page, keyed by category id.
            var valuesByCategory = await hierarchyBll
                .GetCategoryValuesAsync(orgId, moduleId, categories.Select(c => c.Id).ToList())
                .ConfigureAwait(false);

            foreach (var category in categories)
            {
                // Only Live paths are used. A category missing from the result gets an empty list,
                // so the field is never null.
                category.HierarchyPaths = valuesByCategory.TryGetValue(category.Id, out var values)
                    ? values.Live.Select(v => v.Path).ToList()
                    : new List<string>();
            }
        }
        #endregion

        #region Generate Short Code
        /// <summary>
        /// Splits on spaces only, takes the first letter of up to three words and pads to three
        /// characters. For example, "  fire  safety check audit" gives "FSC", "Fire Safety" gives
        /// "FSS", and whitespace-only input gives an empty string.
        /// </summary>
        private string GenerateUniqueShortCodeAsync(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // Split input by spaces
            var words = input.Trim().Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            var prefixBuilder = new StringBuilder();

            // Words beyond the third are ignored. Each first character is upper-cased invariantly;
            // digits and punctuation are kept as they are.
            for (int i = 0; i < Math.Min(3, words.Length); i++)
            {
                prefixBuilder.Append(char.ToUpperInvariant(words[i][0]));
            }

            // Ensure the prefix is at least 3 characters long
            while (prefixBuilder.Length < 3 && prefixBuilder.Length > 0)
            {
                prefixBuilder.Append(prefixBuilder[prefixBuilder.Length - 1]); // append the last character again
            }

            return prefixBuilder.ToString();
        }
        #endregion

        #region Associated Records Module Configuration
        /// <summary>
        /// Runs the given config JSON through the allocation normaliser when the
        /// module is Audit V2. Returns the input unchanged for other modules or
        /// when the Skills or Users module is not registered.
        /// </summary>
        private async Task<string> NormaliseAllocationConfigAsync(int moduleId, string configJson)
        {
            // Three module-name lookups run on every call, even when the module turns out not to
            // match.
            var skillsRepo = new SkillsRepo(_connectionString);
            var auditModuleId = await skillsRepo.GetMimetoModuleIdByNameAsync("Audit V2");
            var skillsModuleId = await skillsRepo.GetMimetoModuleIdByNameAsync("Skills");
            var usersModuleId = await skillsRepo.GetMimetoModuleIdByNameAsync("Users");
            // If "Audit V2" is not found, the comparison with null is true, so the input is
            // returned unchanged. Normalisation also needs both the Skills and Users ids.
            if (moduleId != auditModuleId || !skillsModuleId.HasValue || !usersModuleId.HasValue)
            {
                return configJson;
            }
            // DateParseHandling.None keeps date-like strings as plain strings, so normalising does
            // not rewrite their format.
            var config = JsonConvert.DeserializeObject<JToken>(configJson, new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None
            });
            // Changes the token in place using the two resolved module ids.
            AllocationConfigNormaliser.Normalise(config, new AllocationModuleIds
            {
                SkillsModuleId = skillsModuleId.Value,
                UsersModuleId = usersModuleId.Value
            });
            // Compact output, matching the Formatting.None serialisation that create and update
            // use before storing.
            return config.ToString(Formatting.None);
        }

        /// <summary>
        /// Normalises the configuration that is about to be published (the pending
        /// one if present, otherwise the live one) and stores the result as the
        /// pending configuration when it changed.
        /// </summary>
        private async Task NormaliseBeforePublishAsync(int moduleId, CategoryConfigurationsDbo category)
        {
            // Takes the draft when one exists, treating blank or literal "null" as absent, and
            // falls back to the live JSON otherwise.
            var configJson = string.IsNullOrWhiteSpace(category.PendingConfiguration) || category.PendingConfiguration == "null"
                ? category.Configuration
                : category.PendingConfiguration;
            // With no usable JSON in either slot there is nothing to normalise, and the category
            // row is not written.
            if (string.IsNullOrWhiteSpace(configJson) || configJson == "null")
            {
                return;
            }

            var normalisedJson = await NormaliseAllocationConfigAsync(moduleId, configJson)
                .ConfigureAwait(false);
            // Written only when normalisation changed the text. The result always goes into
            // PendingConfiguration, even when it came from the live Configuration.
            if (normalisedJson != configJson)
            {
                category.PendingConfiguration = normalisedJson;
                category.ModifiedOn = DateTime.UtcNow;
                category.ModifiedBy = _currentUserDetails.CurentUserId;
                // Null connection and transaction mean this update runs outside the publish
                // transaction that follows.
                await _categoryConfigurationsRepo.UpdateCategoryConfigurationAsync(category, null, null)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Resolves the Users module id, but only when the config contains an
        /// eligibility-select picker; returns 0 otherwise.
        /// </summary>
        private async Task<int> GetUsersModuleIdForPickersAsync(string configJson)
        {
            // A case-insensitive substring check on the raw JSON avoids a database lookup when no
            // picker can exist. Matching text anywhere, such as in a label, still triggers the
            // lookup.
            if (string.IsNullOrWhiteSpace(configJson)
                || configJson.IndexOf("eligibility-select", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 0;
            }
            // A missing Users module yields 0, which makes ExtractModuleAssociationConfigs skip
            // every eligibility-select picker.
            return await new SkillsRepo(_connectionString).GetMimetoModuleIdByNameAsync("Users").ConfigureAwait(false) ?? 0;
        }

        /// <summary>
        /// Derives the module-to-module associations a category configuration
        /// relies on: one per association picker. The target module comes from
        /// the JSON, except for eligibility-select pickers, which are pinned to
        /// the Users module.
        /// </summary>
        private static List<OrgModuleAssociationConfigDbo> ExtractModuleAssociationConfigs(
            string configJson,
            int orgId,
            int sourceModuleId,
            int categoryId,
            int userId,
            int usersModuleId)
        {
            // Returned empty for every input it cannot read, so callers simply upsert nothing.
            var result = new List<OrgModuleAssociationConfigDbo>();
            // Blank input or the "{}" default from create and update yields no associations
            // without parsing.
            if (string.IsNullOrWhiteSpace(configJson) || configJson == "{}")
            {
                return result;
            }

            JObject root;
            try
            {
                // Parse errors, including a top-level array, are swallowed and give an empty list.
                root = JObject.Parse(configJson);
            }
            catch
            {
                return result;
            }

            // Expects a top-level "Sections" array of objects, each with optional "SectionId" and
            // a "Checks" array.
            if (root["Sections"] is not JArray sections)
            {
                return result;
            }

            foreach (var section in sections)
            {
                // A missing SectionId becomes 0, which is stored below as null.
                int sectionId = (int?)section["SectionId"] ?? 0;
                if (section["Checks"] is not JArray checks)
                {
                    continue;
                }

                foreach (var check in checks)
                {
                    // A missing Type becomes an empty string, which the helper then judges like
                    // any other type.
                    var type = check["Type"]?.ToString() ?? string.Empty;
                    // eligibility-select pickers are pinned to the Users module,
                    // so they don't carry a targetModuleId; everything else does.
                    if (!ModuleAssociationHelper.IsAssociationCheckType(type))
                    {
                        continue;
                    }
                    // Pickers without an Id cannot be keyed, so they are skipped.
                    var checkId = check["Id"]?.ToString();
                    if (string.IsNullOrWhiteSpace(checkId))
                    {
                        continue;
                    }

                    int targetModuleId;
                    if (!string.Equals(type, "eligibility-select",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // Read from
                        // CheckConfiguration.ModuleAssociationConfiguration.targetModuleId, with a
                        // lower-case "t" on the last key. Any missing level gives 0.
                        targetModuleId = (int?)check["CheckConfiguration"]
                            ?["ModuleAssociationConfiguration"]?["targetModuleId"] ?? 0;
                    }
                    else
                    {
                        targetModuleId = usersModuleId;
                    }
                    // Pickers with no usable target module, including eligibility-select when the
                    // Users module id is 0, are dropped.
                    if (targetModuleId <= 0)
                    {
                        continue;
                    }

                    // For example, section 4 with check {Id: "c1", Type: "eligibility-select",
                    // Check: "Approver"} and usersModuleId 12 yields target 12, SectionId 4,
                    // CheckId "c1" and Label "Approver", if the helper accepts that type.
                    result.Add(new OrgModuleAssociationConfigDbo
                    {
                        OrganisationId = orgId,
                        SourceModuleId = sourceModuleId,
                        TargetModuleId = targetModuleId,
                        CategoryId = categoryId,
                        SectionId = sectionId > 0 ? sectionId : null,
                        CheckId = checkId,
                        Label = check["Check"]?.ToString(),
                        CreatedBy = userId,
                        ModifiedBy = userId
                    });
                }
            }

            // One entry per accepted picker, in the order the sections and checks appear in the
            // JSON.
            return result;
        }

        #endregion
    }
}
