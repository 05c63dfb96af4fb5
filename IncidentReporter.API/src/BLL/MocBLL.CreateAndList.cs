/*
 * Creates MOC requests and MOC categories, validates MOC check definitions against stored
 * check-type schemas, and lists MOC requests for an organisation, sharing the partial class's
 * _conn connection, _repo repository and current-user details. CreateMoc validates the request and
 * its checks JSON against the category's configuration, writes the request, approvers and checks
 * in one transaction, then reads the saved row back for auditing, reminders and a possible submit
 * notification. CreateMocCategory checks the name, sites and configuration before inserting the
 * category and its site links in a transaction and auditing it. GetMocRequestsAsync narrows the
 * caller's filters to what the user may access before paging and enriching results. CreateMoc,
 * CreateMocCategory and GetMocRequestsAsync each open _conn themselves and close it in finally.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class MocBLL : BaseBLL
    {
        /// <summary>
        /// Sets the organisation id on the request from the route argument before anything else, so
        /// every later lookup and insert uses orgId rather than whatever the caller put in the
        /// body.
        /// </summary>
        public async Task<BaseResponse> CreateMoc(int orgId, CreateMocRequestDTO request)
        {
            // The response starts as Fail and only becomes Success at the very end, so any early
            // return carries the status and message set at that point.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            // Tracks whether the transaction has been committed, because the catch block must not
            // roll back work that is already committed.
            bool committed = false;
            try
            {
                request.OrganisationId = orgId;
                var validateInput = await ValidateMocInput(request);
                if (!validateInput.IsValid)
                {
                    response.Message = validateInput.Message;
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Only the status name is used later, as MocStatusName in the returned DTO.
                var categoryName = validateInput.CategoryName;
                var statusName = validateInput.StatusName;
                var category = await _repo.GetMocCategoryById(request.OrganisationId, request.CategoryId);
                // A category with no stored configuration is treated as an empty object, which
                // then fails the Sections check below.
                string defaultConfig = category.ConfigurationJson ?? "{}";
                string checkJson = JsonConvert.SerializeObject(request.MocChecks);

                // Both the category's default configuration and the submitted checks must have a
                // top-level "Sections" token; if either lacks it, the request is rejected before
                // any database writes.
                JToken defaultSections = JObject.Parse(defaultConfig).SelectToken("Sections");
                JToken checkSections = JObject.Parse(checkJson).SelectToken("Sections");

                if (defaultSections == null || checkSections == null)
                {
                    response.Message = "Missing Sections in config or input";
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Structure and schema validation both run on the same serialized form of
                // MocChecks that is later stored, so what is checked is what gets saved.
                var structureCheck = JsonSanitizationHelper.ValidateJsonStructure(checkJson, false);
                if (structureCheck.Status != ResponseStatus.Success)
                {
                    response.Message = structureCheck.Message;
                    response.Status = structureCheck.Status;
                    response.HttpStatusCode = 400;
                    return response;
                }
                // CompareJsonSchema compares the submitted checks against the category's default
                // configuration; its failure message and status are passed straight back.
                var isValid = JsonSanitizationHelper.CompareJsonSchema(defaultConfig, checkJson);
                if (isValid.Status != ResponseStatus.Success)
                {
                    response.Message = isValid.Message;
                    response.Status = isValid.Status;
                    return response;
                }
                // A null approver list becomes an empty list so the loop that builds approver rows
                // below can iterate it safely.
                if (request.Approvers == null || !request.Approvers.Any())
                {
                    request.Approvers = new List<MocApproverRequestDTO>();
                }
                // The connection is opened only after all the validation that needs no transaction
                // has passed; from here on, every write uses the same transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                var currentUserId = _currentUserDetails.CurentUserId;
                // A category without a short code cannot produce a UID, so creation stops here
                // before any insert.
                var mocCategoryShortCode = await _repo.GetMocCategoryShortCodeById(request.OrganisationId, request.CategoryId);
                if (string.IsNullOrEmpty(mocCategoryShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Moc category not found or has no short code";
                    return response;
                }
                var organisationRepo = new OrganisationRepo(_conn);
                var orgShortCode = await organisationRepo.GetOrgById(request.OrganisationId);
                var incidentRepo = new IncidentsRepo(_conn);
                var location = incidentRepo.GetLocationByOrgIdAndId(request.OrganisationId, request.SiteId);
                // The organisation, site and category short codes are combined by
                // GenerateMocUidAsync to build the request's UID; the site code is null when no
                // location is found for SiteId.
                var shortCode = new MocShortCodesDTO
                {
                    OrganisationShortCode = orgShortCode.OrganisationShortCode,
                    SiteShortCode = location?.SiteShortCode,
                    MocTypeShortCode = mocCategoryShortCode
                };
                var generatedUid = await GenerateMocUidAsync(request.OrganisationId, shortCode);
                var mocRequest = new MocRequestDBO
                {
                    Uid = generatedUid,
                    OrganisationId = request.OrganisationId,
                    SiteId = request.SiteId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    CategoryId = request.CategoryId,
                    InitiatedBy = currentUserId,
                    MocStatusId = request.MocStatusId,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active, // 1 - Active
                    DueDate = request.DueDate,
                    CreatedOn = DateTime.UtcNow,
                    Description = request.Description
                }; 
                // The id returned by this insert is the foreign key for the approver and check
                // rows written next in the same transaction.
                var mocId = await _repo.CreateMocRequest(mocRequest, transaction);
                List<MocApproverDBO> approverDbos = new List<MocApproverDBO>();
                foreach (var approver in request.Approvers)
                {
                    // ApproverLevelString holds the enum member name, for example "LevelOne" for
                    // ApproverLevel.LevelOne, and every new approver starts unapproved.
                    approverDbos.Add(new MocApproverDBO
                    {
                        MocId = mocId,
                        MimetoRoleId = approver.MimetoRoleId,
                        UserId = approver.UserId,
                        IsApproved = false,
                        ApproverLevel = approver.ApproverLevel,
                        ApproverLevelString = approver.ApproverLevel.ToString(),
                        Sequence = approver.Sequence,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    });
                }
                // The bulk insert is skipped when there are no approvers, so a request with an
                // empty approver list creates no approver rows.
                if (approverDbos.Any())
                {
                    await _repo.BulkInsertMocApprovers(approverDbos, request.OrganisationId, transaction);
                }
                // The checks are stored as the JSON text of MocChecks, the same serialization that
                // was validated above.
                var checksDbo = new MocCheckDBO
                {
                    MocId = mocId,
                    Checks = JsonConvert.SerializeObject(request.MocChecks),
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };
                await _repo.InsertMocChecks(checksDbo, transaction);
                if (!string.IsNullOrWhiteSpace(category.Configuration))
                {
                    var configObj = JToken.Parse(category.Configuration);
                }
                // Committing before the audit, reminder and notification steps means a failure in
                // those steps no longer undoes the saved request; the catch then skips the
                // rollback but still returns Error.
                transaction.Commit();
                committed = true;
                // The saved request is read back so the audit entry can use joined display names
                // such as SiteName, CategoryName and InitiatedByName, which the request itself
                // does not carry.
                var addedMoc = await _repo.GetMocRequestById(request.OrganisationId, mocId).ConfigureAwait(false);
                var mocDetails = addedMoc;
                var mocStatusName = _repo.GetStatusName(mocDetails.OrganisationId, mocDetails.MocStatusId);
                var approvers = await _repo.GetApproversByMocId(mocId);
                string approverSummary = null;
                // For two approvers the summary reads like "Name A (Role A), Name B (Role B)"; it
                // stays null when none were stored.
                if (approvers != null && approvers.Any())
                {
                    approverSummary = string.Join(", ", approvers.Select(a => $"{a.UserName} ({a.MimetoRoleName})"));
                }

                var auditData = new AuditLogMocDTO
                {
                    Uid = mocDetails.Uid,
                    SiteName = mocDetails.SiteName,
                    Location = mocDetails.Location,
                    CategoryName = mocDetails.CategoryName,
                    DepartmentName = mocDetails.DepartmentName,
                    MocStatusName = mocStatusName,
                    InitiatedByName = mocDetails.InitiatedByName,
                    Description = mocDetails.Description,
                    Approvers = approverSummary
                };
                // Creation is audited with no old value and the read-back snapshot as the new
                // value.
                await LogAuditAsync(
                    entityId: mocId,
                    entityType: AuditLogEntityType.Moc,
                    changeType: AuditLogChangeType.Created,
                    oldValue: null,
                    newValue: auditData
                );
                // The response is built from the request values plus the new id and UID. CreatedOn
                // is a fresh UtcNow, not the timestamp that was stored.
                var respDto = new CreateMocResponseDTO
                {
                    Id = mocId,
                    Uid = mocRequest.Uid,
                    OrganisationId = request.OrganisationId,
                    SiteId = request.SiteId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    CategoryId = request.CategoryId,
                    InitiatedBy = currentUserId,
                    MocStatusId = request.MocStatusId,
                    MocStatusName = statusName,
                    CreatedOn = DateTime.UtcNow,
                    Checks = request.MocChecks,
                    DueDate = request.DueDate
                }; 

                // Reminders are created only when RemindersConfig has at least one entry;
                // otherwise only an info log is written.
                if (request.RemindersConfig != null && request.RemindersConfig.Count > 0)
                {
                    LogInfo($"[MOC] Processing moc reminders", null, "CreateMoc");
                    await CreateMocRemindersAsync(request, respDto, transaction);
                }
                else
                {
                    LogInfo($"[MOC] No moc reminders to process", null, "CreateMoc");
                }
                var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(request.OrganisationId);
                if(mocDetails.DueDate != null)
                {
                    TimeConverter.LocalTime((DateTime)mocDetails.DueDate, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"], CultureInfo.InvariantCulture);
                }

                // Level-one approvers form one group, and level-two approvers form another but
                // only those with Sequence 1.
                var personInCharges = approverDbos.Where(x => x.ApproverLevel == ApproverLevel.LevelOne).ToList();
                var initialApprovers = approverDbos.Where(x => x.ApproverLevel == ApproverLevel.LevelTwo && x.Sequence == 1).ToList();
                // The request is already committed when this lookup runs, so a missing status
                // changes only the returned result and whether a notification is sent.
                var mocStatus = _repo.GetMocStatusById(request.MocStatusId, request.OrganisationId);
                if (mocStatus == null)
                {
                    response.Message = "Moc Status not found for given Id";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // A submit notification goes out only when the chosen status has Position 2; any
                // other position creates the MOC without notifying.
                if (mocStatus.Position == 2)
                {
                    await SendMocSubmitNotificationAsync(mocId, request.MocStatusId, request.OrganisationId);
                }

                response.Status = ResponseStatus.Success;
                response.Data = respDto;
            }
            catch (Exception ex)
            {
                // Rollback runs only when a transaction was started and not yet committed; the
                // null-conditional covers failures that happen before BeginTransaction.
                if (!committed)
                {
                    transaction?.Rollback();
                }
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateMoc");
            }
            finally
            {
                // Close runs on every path, including the validation returns that happen before
                // Open.
                _conn.Close();
            }
            return response;
        }
        

        /// <summary>
        /// Validates the category input in order (organisation exists, name present, at least one
        /// site, sites belong to the org and the name is unused, then the configuration JSON), and
        /// returns at the first failure.
        /// </summary>
        public async Task<BaseResponse> CreateMocCategory(int orgId, CreateMocCategoryRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var categoryName = request.CategoryName;
                var siteIds = request.SiteIds;
                // A null Configuration stays null here and is later stored as "{}".
                var config = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    response.Message = "Category name is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                string validationMessage;
                if (!IsValidMocCategoryInput(orgId, request, out validationMessage))
                {
                    response.Message = validationMessage;
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The configuration is validated in its compact form, the same form that is stored
                // below.
                string configJson = config != null ? config.ToString(Formatting.None) : "{}";
                var checkResponse = JsonSanitizationHelper.ValidateJsonStructure(configJson, true);
                if (checkResponse.Status != ResponseStatus.Success)
                    return checkResponse;

                string configString = config != null ? config.ToString(Formatting.None) : "{}";

                var category = new MocCategoryDBO
                {
                    OrganisationId = orgId,
                    CategoryName = request.CategoryName,
                    ConfigurationJson = configString,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow
                };
                // The short code comes only from the category name and is set before the insert so
                // it is saved with the row.
                category.ShortCode = GenerateMocShortCode(category.CategoryName);
                // The connection is opened only after validation; earlier returns reach the
                // finally block with a connection that was never opened.
                this._conn.Open();
                using (var transaction = this._conn.BeginTransaction())
                {
                    var categoryId = _repo.InsertMocCategory(category, transaction);
                    // A non-positive id means the insert failed; the transaction is rolled back
                    // and the response keeps its initial Fail status.
                    if (categoryId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to create MOC category.";
                        return response;
                    }

                    // One link row is built for each requested site id, so duplicate ids in
                    // SiteIds produce duplicate link rows.
                    List<MocSiteCategoryDBO> siteCats = request.SiteIds.Select(siteId => new MocSiteCategoryDBO
                    {
                        CategoryId = categoryId,
                        SiteId = siteId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        Status = 1
                    }).ToList();

                    // If any site link fails, the rollback also removes the category inserted
                    // above, so a category is never left without its sites.
                    if (!_repo.InsertMocSiteCategories(siteCats, transaction))
                    {
                        transaction.Rollback();
                        response.Message = "Failed to associate MOC category with site(s).";
                        return response;
                    }

                    transaction.Commit();
                    // Site-module associations are filled in after the commit, outside the
                    // transaction, so a failure here does not undo the category.
                    new OrganisationRepo(_conn).InsertMissingSiteModuleAssociations();
                    JObject configObj = null;

                    // A null JSON token serializes as the text "null", which is excluded here so
                    // only real configuration text reaches JObject.Parse for the audit entry.
                    if (!string.IsNullOrWhiteSpace(configString) && configString != "null")
                    {
                        configObj = JObject.Parse(configString);
                    }
                    
                    var auditData = new AuditLogMocCategoryDTO
                    {
                        CategoryName = category.CategoryName,
                        Config = configObj
                    };
                    // The audit entry is tied to the module looked up by the name "MOC" and
                    // records the current user's display name as the person who made the change.
                    var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("MOC");
                    var userFullName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);
                    var auditRequest = new LogGenericAuditRequest
                    {
                        ModuleId = moduleId,
                        EntityId = categoryId,
                        EntityTypeEnum = AuditLogEntityType.MocCategory,
                        ChangeType = AuditLogChangeType.Created,
                        OldValue = null,
                        NewValue = auditData,
                        UserId = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        ChangedByName = userFullName
                    };
                    await new AuditLogHelper().LogGenericAuditAsync(auditRequest);
                    response.Status = ResponseStatus.Success;
                    response.Message = "MOC Category created successfully.";
                    // Only the new category id is returned to the caller.
                    response.Data = new
                    {
                        categoryId = categoryId
                    };
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateMocCategory");
            }
            finally
            {
                this._conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Returns false with a message at the first rule broken: every requested site must be one
        /// of the organisation's sites, and no category with the same trimmed name may exist in the
        /// organisation. An empty message means the input is valid.
        /// </summary>
        private bool IsValidMocCategoryInput(int orgId, CreateMocCategoryRequestDTO request, out string message)
        {
            message = string.Empty;

            // 1. Validate SiteIds belong to given OrganisationId
            var siteIds = new OrganisationRepo(_conn).GetSiteIdsByOrgId(orgId);
            // All means any single foreign or unknown id, for example 9 when the organisation owns
            // sites 1 and 3, rejects the whole request.
            if (!request.SiteIds.All(id => siteIds.Contains(id)))
            {
                message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                return false;
            }

            // 2. Check unique Category name for the org
            if (_repo.GetMocCategoryIdByOrgIdAndName(orgId, request.CategoryName?.Trim()) != null)
            {
                message = "A MOC category with the same name already exists for the given organisation.";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns a list of error messages, one per problem found, rather than stopping at the
        /// first; an empty list means the configuration passed every check.
        /// </summary>
        public async Task<List<string>> ValidateMocCategoryChecksAsync(MocChecksRequestDTO config)
        {
            var errors = new List<string>();

            // Step 1: Load and convert config schemas
            var allCheckTypes = await _repo.GetAllCheckTypes();

            foreach (var type in allCheckTypes)
            {
                // A check type whose schema JSON fails to parse adds an error but stays in the
                // list with a null ConfigSchema, so checks that use it later also report a missing
                // schema.
                if (!string.IsNullOrWhiteSpace(type.ConfigSchemaString))
                {
                    try
                    {
                        type.ConfigSchema = JsonConvert.DeserializeObject<CheckTypeConfigSchema>(type.ConfigSchemaString);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Invalid config schema JSON for check type '{type.Name}': {ex.Message}");
                    }
                }
            }

            // Step 2: Loop through each check
            foreach (var section in config.Sections)
            {
                foreach (var check in section.Checks)
                {
                    // Check types are matched by name ignoring case, and when several types share
                    // a name the first one returned by the repository is used.
                    var schema = allCheckTypes.FirstOrDefault(ct => ct.Name.Equals(check.Type, StringComparison.OrdinalIgnoreCase));
                    if (schema == null)
                    {
                        errors.Add($"Unknown check type '{check.Type}' for check '{check.Check}'.");
                        continue;
                    }

                    var schemaConfig = schema.ConfigSchema;
                    if (schemaConfig == null)
                    {
                        errors.Add($"No config schema defined for check type '{check.Type}' used in '{check.Check}'.");
                        continue;
                    }

                    // This type test applies only when the schema defines a Check field and the
                    // check has a non-null Check value.
                    if (schemaConfig.Check != null && check.Check != null && check.Check.GetType() != typeof(string))
                    {
                        errors.Add($"'{ check.Check }': 'Check' field must be a string.");
                    }
                    // Ensure the check type matches the schema type
                    if (!string.Equals(check.Type, schemaConfig.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add($"'{check.Check}': Check type '{check.Type}' does not match schema type '{schemaConfig.Type}'.");
                    }

                    // Validate Value based on schemaConfig.Value
                    var valueTypeError = ValidateValueType(schemaConfig.Value, check.Value?.ToString());
                    if (!string.IsNullOrEmpty(valueTypeError))
                    {
                        errors.Add($"'{check.Check}': {valueTypeError}");
                    }

                    // Validate IsMandatory
                    var mandatoryError = ValidateBoolean(check.IsMandatory);
                    if (!string.IsNullOrEmpty(mandatoryError))
                    {
                        errors.Add($"'{check.Check}': {mandatoryError}");
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Only 0 and 1 pass; for example an IsMandatory of 2 produces the message "IsMandatory
        /// must be either 0 or 1 (boolean)." and null means no error.
        /// </summary>
        private string ValidateBoolean(int value)
        {
            if (value != 0 && value != 1)
            {
                return "IsMandatory must be either 0 or 1 (boolean).";
            }
            return null; // No error
        }

        /// <summary>
        /// Narrows the requested site and MOC type filters to what the current user may access,
        /// then fetches a page of requests and enriches it. If a non-empty requested filter shares
        /// nothing with the user's access, the result is an empty successful list rather than an
        /// error.
        /// </summary>
        public async Task<BaseResponse> GetMocRequestsAsync(int orgId, MocFilterDTO filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Set only after Open succeeds, so finally never closes a connection this method did
            // not open.
            bool opened = false;
            try
            {
                _conn.Open();
                opened = true;

                bool noMatchingAccess = false;
                var incidentRepo = new IncidentsRepo(_conn);
                var accessibleSites = incidentRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                // With no sites requested, the filter becomes every site the user can access;
                // otherwise it is intersected with that set, for example requested {3, 7} with
                // access to {1, 3} leaves {3}.
                if (filters.SiteIds == null || !filters.SiteIds.Any())
                {
                    filters.SiteIds = accessibleSites;
                }
                else
                {
                    filters.SiteIds = filters.SiteIds.Where(id => accessibleSites != null && accessibleSites.Contains(id)).ToList();
                    if (!filters.SiteIds.Any())
                    {
                        // Requested sites that all fall outside the user's access give an empty
                        // result instead of falling back to all accessible sites.
                        noMatchingAccess = true;
                    }
                }

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("MOC");
                // MOC type filtering applies only when a MOC module id is found; otherwise
                // MocTypeId is passed through unchanged.
                if (moduleId > 0)
                {
                    // The same rule as for sites applies to MOC types: an empty request takes all
                    // accessible type ids, and a non-empty one keeps only those the user may
                    // access.
                    var typeIds = new UsersRepo(_conn).ResolveAccessibleModuleTypeIds(_currentUserDetails.CurentUserId, orgId, moduleId, false);
                    if (filters.MocTypeId == null || !filters.MocTypeId.Any())
                    {
                        filters.MocTypeId = typeIds;
                    }
                    else
                    {
                        filters.MocTypeId = filters.MocTypeId.Where(id => typeIds != null && typeIds.Contains(id)).ToList();
                        if (!filters.MocTypeId.Any())
                        {
                            noMatchingAccess = true;
                        }
                    }
                }

                if (noMatchingAccess)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new MocRequestsListDTO { MocRequestList = new List<CreateMocResponseDTO>(), TotalRecords = 0 };
                    return response;
                }
                // The paged query returns the page of requests together with the overall
                // TotalRecords count used in the final response.
                var mocs = await _repo.GetMocRequestsPagedAsync(orgId, filters);
                var mocIds = mocs.MocRequestList.Select(x => x.Id).ToList();
                // An empty page returns TotalRecords 0 even if other pages could exist, and skips
                // the enrichment step.
                if (!mocIds.Any())
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new MocRequestsListDTO { MocRequestList = new List<CreateMocResponseDTO>(), TotalRecords = 0 };
                    return response;
                }

                // Enrichment runs on the current page only, while TotalRecords still comes from
                // the paged query so the caller can page through the rest.
                var enrichedMocs = await GetAllMocPendingWithList(mocs.MocRequestList, orgId, filters);
                response.Status = ResponseStatus.Success;
                response.Data = new MocRequestsListDTO { MocRequestList = enrichedMocs, TotalRecords = mocs.TotalRecords };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetMocRequestsAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (opened) _conn.Close();
            }
            return response;
        }
    }
}
