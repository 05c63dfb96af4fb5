/*
 * Implements the business rules for customer complaint configurations and for the complaints
 * themselves, between the API layer and the repositories. Each public method first confirms the
 * organisation and then any related records, and returns a BaseResponse. That response starts as
 * Fail, becomes Success only at the end, and becomes Error with a generic message when an
 * exception is caught and logged. Write methods open their own MySqlConnection and transaction,
 * pass that transaction to the repository writes, and commit once all rows are in. Complaint
 * creation and update take their state from EntityStateWorkflowHandler, and every write records an
 * audit built from before and after snapshots.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.CustomerComplaints;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// LogError, called in every catch block, is not declared in this class, so it is inherited
    /// from BaseBLL.
    /// </summary>
    public class CustomerComplaintsBLL : BaseBLL
    {
        /// <summary>
        /// Built once per instance from the connection string and shared by all methods. Reads call
        /// it without a transaction, while writes hand it the transaction opened by the calling
        /// method.
        /// </summary>
        CustomerComplaintsRepo _customerComplaintsRepo;

        /// <summary>
        /// Stays null when the single-argument constructor is used. Every write path reads
        /// CurentUserId from it, so with that constructor those methods throw inside their try
        /// block and return Error.
        /// </summary>
        RequestParams _currentUserDetails;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used for this class's repository as well as for the short-lived repositories and the
        /// MySqlConnection that each method creates on its own.
        /// </summary>
        private string _connectionString = string.Empty;

        /// <summary>
        /// Constructor for callers that write, because creators, modifiers and audit users are all
        /// taken from currentUserDetails.
        /// </summary>
        public CustomerComplaintsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _customerComplaintsRepo = new CustomerComplaintsRepo(_connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Leaves the current user unset, which is enough for the Get methods since none of them
        /// read the user.
        /// </summary>
        public CustomerComplaintsBLL(string connectionString)
        {
            _connectionString = connectionString;
            _customerComplaintsRepo = new CustomerComplaintsRepo(_connectionString);
        }

        #region Customer complaint configurations

        /// <summary>
        /// Checks the organisation, the site list and the JSON, then inserts the configuration row
        /// and its site mappings in one transaction. The audit is written only after Commit, so an
        /// exception during the audit is reported as Error while the configuration stays saved.
        /// </summary>
        public async Task<BaseResponse> CreateCustomerComplaintConfiguration(int orgId, CreateCustomerComplaintConfigurationRequestDto request)
        {
            // Starting as Fail lets every early validation return report failure with only a
            // message set.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so finally can reach it. It is still null on every
            // validation return, and finally checks for that.
            MySqlConnection conn = null;
            int configId = 0;

            try
            {
                var organisationsRepo = new OrganisationRepo(_connectionString);
                var orgData = await organisationsRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var requestSiteIds = request.SiteIds;
                // A null or empty list is rejected here, so ValidateOrgSites never receives null.
                if (requestSiteIds == null || requestSiteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    return response;
                }
                // All requested sites must belong to orgId; a single foreign or unknown id rejects
                // the whole request.
                if (!ValidateOrgSites(orgId, requestSiteIds, out var siteError))
                {
                    response.Message = siteError;
                    return response;
                }

                // JToken.FromObject converts whatever object the request bound to Configuration,
                // and Formatting.None then renders it as compact single-line JSON.
                var configurationToken = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;
                // A null Configuration is validated and stored as "{}", so the stored value is
                // never empty.
                var jsonValidation = JsonSanitizationHelper.ValidateJsonStructure(configurationToken?.ToString(Formatting.None) ?? "{}");
                // On failure the helper's own BaseResponse is returned, so its status and message
                // reach the caller as they are.
                if (jsonValidation.Status != ResponseStatus.Success)
                {
                    return jsonValidation;
                }

                // The string stored is built the same way as the one just validated, so exactly
                // the validated JSON is saved.
                var compactJson = configurationToken?.ToString(Formatting.None) ?? "{}";
                // One UTC timestamp is shared by the configuration row and all of its site rows,
                // so their CreatedOn and ModifiedOn values match.
                DateTime currentTimestamp = DateTime.UtcNow;
                // A new configuration is always Active, with the current user recorded as both
                // creator and modifier.
                var configurationDbo = new CustomerComplaintConfigurationsDbo
                {
                    OrganisationId = orgId,
                    Name = request.Name,
                    Configuration = compactJson,
                    CreatedOn = currentTimestamp,
                    ModifiedOn = currentTimestamp,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };

                // The repository's writes are given this connection's transaction, so Rollback
                // and Commit here act on them.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync();
                // If an exception leaves this block before Commit, disposing the transaction
                // discards the uncommitted writes.
                using (var transaction = await conn.BeginTransactionAsync())
                {
                    // The repository returns the new row id. Zero or below is treated as failure
                    // and rolled back before any site rows are built.
                    configId = await _customerComplaintsRepo.InsertCustomerComplaintConfiguration(configurationDbo, transaction);
                    if (configId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Customer complaint configuration creation failed";
                        return response;
                    }

                    // One mapping row is built per entry in SiteIds. Duplicate site ids are not
                    // removed, so each duplicate becomes its own row.
                    var configurationSites = request.SiteIds.Select(siteId => new CustomerComplaintConfigurationsSitesDbo
                    {
                        ConfigurationId = configId,
                        SiteId = siteId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = currentTimestamp,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = currentTimestamp,
                        Status = RecordStatus.Active
                    }).ToList();

                    // A false result also rolls back the configuration row, so a configuration is
                    // never committed without its site rows.
                    var insertMapping = await _customerComplaintsRepo.InsertConfigurationSiteMappings(configurationSites, transaction);
                    if (!insertMapping)
                    {
                        transaction.Rollback();
                        response.Message = "An unexpected error occurred.";
                        return response;
                    }

                    // From here on the rows are saved, even if the audit lookups below throw.
                    transaction.Commit();

                    // The new id is returned in Data so the caller can fetch or update the
                    // configuration next.
                    response.Status = ResponseStatus.Success;
                    response.Message = "Customer complaint configuration created successfully.";
                    response.Data = new { ConfigurationId = configId };

                    // Audit
                    int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Customer Complaints");
                    // The audit's user name is looked up from the id just written as CreatedBy,
                    // which is the current user.
                    string changedByName = new UsersRepo(_connectionString).GetUserNameById(configurationDbo.CreatedBy);
                    // Site names for the audit come from the request's ids, not from re-reading
                    // the mapping rows.
                    var newSiteNames = _customerComplaintsRepo.GetSiteNames(orgId, request.SiteIds);
                    // OldValue is null because nothing existed before. NewValue parses the
                    // request's Configuration text into a JObject, or uses an empty JObject when
                    // none was sent.
                    var auditRequest = new LogGenericAuditRequest
                    {
                        ModuleId = moduleId,
                        EntityId = configId,
                        EntityTypeEnum = AuditLogEntityType.CustomerComplaintSetup,
                        ChangeType = AuditLogChangeType.Created,
                        OldValue = null,
                        NewValue = new AuditLogCustomerComplaintConfigurationDto
                        {
                            Name = request.Name,
                            Sites = newSiteNames,
                            Configuration = request.Configuration != null ? JObject.Parse(request.Configuration.ToString()) : new JObject()
                        },
                        UserId = configurationDbo.CreatedBy,
                        OrganisationId = orgId,
                        ChangedByName = changedByName
                    };
                    // The audit goes through AuditLogHelper outside the transaction, which has
                    // already been committed.
                    var auditHelper = new AuditLogHelper();
                    await auditHelper.LogGenericAuditAsync(auditRequest);
                }
            }
            catch (Exception ex)
            {
                // Any exception, from a repository, JSON parsing or the audit, ends here with a
                // generic message; the details go only to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateCustomerComplaintConfiguration));
            }
            finally
            {
                // Only a connection that was actually opened is closed. The validation returns
                // leave conn null, and a failed OpenAsync leaves it not open.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            return response;
        }

        /// <summary>
        /// Works by set difference against the organisation's site ids. For example, org sites {1,
        /// 2, 3} and request {2, 5} give invalid ids {5}, so the method returns false. Repeated ids
        /// in the request do not change the outcome.
        /// </summary>
        private bool ValidateOrgSites(int orgId, List<int> siteIds, out string message)
        {
            message = string.Empty;
            var organisationsRepo = new OrganisationRepo(_connectionString);
            // Synchronous call, unlike the async GetOrgById used in the public methods.
            List<int> validSiteIds = organisationsRepo.GetSiteIdsByOrgId(orgId);
            var invalidIds = siteIds.Except(validSiteIds).ToList();
            if (invalidIds.Any())
            {
                message = "One or more Site IDs are invalid or do not belong to the given organisation.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same checks as creation, plus a check that configId exists for the
        /// organisation. It then updates the row, replaces all site mappings and audits old against
        /// new values, all in one transaction except the audit.
        /// </summary>
        public async Task<BaseResponse> UpdateCustomerComplaintConfiguration(int orgId, int configId, UpdateCustomerComplaintConfigurationRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null;

            try
            {
                var organisationsRepo = new OrganisationRepo(_connectionString);
                var orgData = await organisationsRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Fetching the entity both confirms it exists and provides the old name and
                // configuration for the audit.
                var complaintConfiguration = await _customerComplaintsRepo.GetCustomerComplaintConfigurationById(orgId, configId);
                if (complaintConfiguration == null)
                {
                    response.Message = "Customer complaint configuration not found by ID";
                    return response;
                }

                var requestSiteIds = request.SiteIds;
                if (requestSiteIds == null || requestSiteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    return response;
                }
                if (!ValidateOrgSites(orgId, requestSiteIds, out var siteError))
                {
                    response.Message = siteError;
                    return response;
                }

                var configurationToken = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;
                // Validation and the stored value work as in creation: a null Configuration is
                // checked and saved as "{}".
                var jsonValidation = JsonSanitizationHelper.ValidateJsonStructure(configurationToken?.ToString(Formatting.None) ?? "{}");
                if (jsonValidation.Status != ResponseStatus.Success)
                {
                    return jsonValidation;
                }

                var compactJson = configurationToken?.ToString(Formatting.None) ?? "{}";
                DateTime currentTimestamp = DateTime.UtcNow;

                var oldName = complaintConfiguration.Name;
                // A stored literal "null" or a blank value is treated as an empty object so that
                // JObject.Parse does not throw.
                var oldConfiguration = !string.IsNullOrWhiteSpace(complaintConfiguration.Configuration) && complaintConfiguration.Configuration != "null"
                    ? JObject.Parse(complaintConfiguration.Configuration)
                    : new JObject();
                // The old name, configuration and site ids are captured before the entity is
                // overwritten below, because the audit needs the values from before the change.
                var oldSites = await _customerComplaintsRepo.GetSitesByCustomerComplaintConfigId(configId);
                // Only the ids of the current mappings are kept here; their names are looked up
                // after Commit for the audit.
                var oldSiteIds = oldSites.Select(site => site.SiteId).ToList();

                // The fetched entity is changed in place and passed back to the repository. Its
                // CreatedOn, CreatedBy and Status still hold the values that were read.
                complaintConfiguration.Name = request.Name;
                complaintConfiguration.Configuration = compactJson;
                complaintConfiguration.ModifiedOn = currentTimestamp;
                complaintConfiguration.ModifiedBy = _currentUserDetails.CurentUserId;

                // The connection is opened only after all validation and pre-change reads, so
                // early returns never need to close it.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync();

                using (var transaction = await conn.BeginTransactionAsync())
                {
                    // A count of zero or below is taken as failure. At this point no site rows
                    // have been touched yet, so the rollback undoes only the configuration update.
                    var updated = await _customerComplaintsRepo.UpdateCustomerComplaintConfiguration(complaintConfiguration, transaction);
                    if (updated <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Customer complaint configuration update failed";
                        return response;
                    }

                    // All existing site mappings for the configuration are deleted before the new
                    // list is inserted. The site set is replaced as a whole, never merged.
                    await _customerComplaintsRepo.DeleteCustomerComplaintConfigurationSitesByConfigId(configId, transaction);

                    // Each new mapping row gets fresh Created fields set to the current user and
                    // time, because the earlier rows were deleted and not kept.
                    var configurationSites = request.SiteIds.Select(siteId => new CustomerComplaintConfigurationsSitesDbo
                    {
                        ConfigurationId = configId,
                        SiteId = siteId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = currentTimestamp,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = currentTimestamp,
                        Status = RecordStatus.Active
                    }).ToList();

                    // A failed insert rolls back the delete too, so the earlier site mappings
                    // survive.
                    var inserted = await _customerComplaintsRepo.InsertConfigurationSiteMappings(configurationSites, transaction);
                    if (!inserted)
                    {
                        transaction.Rollback();
                        response.Message = "An unexpected error occurred.";
                        return response;
                    }

                    // The configuration and its new site set become visible together here.
                    transaction.Commit();

                    response.Status = ResponseStatus.Success;
                    response.Message = "Customer complaint configuration updated successfully.";
                    response.Data = new { ConfigurationId = configId };

                    // Audit
                    int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Customer Complaints");
                    // ModifiedBy was set to the current user above, so this resolves the editor's
                    // name.
                    string changedByName = new UsersRepo(_connectionString).GetUserNameById(complaintConfiguration.ModifiedBy);
                    // Both old and new site names are looked up by id after Commit. If a site was
                    // renamed in between, the old snapshot shows its current name.
                    var oldSiteNames = _customerComplaintsRepo.GetSiteNames(orgId, oldSiteIds);
                    var newSiteNames = _customerComplaintsRepo.GetSiteNames(orgId, request.SiteIds);
                    // Updated entries carry both snapshots; the old configuration is the JObject
                    // parsed before the row was overwritten.
                    var auditRequest = new LogGenericAuditRequest
                    {
                        ModuleId = moduleId,
                        EntityId = configId,
                        EntityTypeEnum = AuditLogEntityType.CustomerComplaintSetup,
                        ChangeType = AuditLogChangeType.Updated,
                        OldValue = new AuditLogCustomerComplaintConfigurationDto
                        {
                            Name = oldName,
                            Sites = oldSiteNames,
                            Configuration = oldConfiguration
                        },
                        NewValue = new AuditLogCustomerComplaintConfigurationDto
                        {
                            Name = request.Name,
                            Sites = newSiteNames,
                            Configuration = request.Configuration != null ? JObject.Parse(request.Configuration.ToString()) : new JObject()
                        },
                        UserId = complaintConfiguration.ModifiedBy,
                        OrganisationId = orgId,
                        ChangedByName = changedByName
                    };
                    var auditHelper = new AuditLogHelper();
                    // Runs after Commit, as in creation, so an audit exception is reported as
                    // Error even though the update is saved.
                    await auditHelper.LogGenericAuditAsync(auditRequest);
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateCustomerComplaintConfiguration));
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            return response;
        }

        /// <summary>
        /// Returns an empty string for a null or empty list. Sites that are not found, or that have
        /// blank names, are skipped rather than shown as gaps, e.g. three ids with one unknown give
        /// "A, B".
        /// </summary>
        private string GetSiteNamesAsString(int orgId, List<int> siteIds)
        {
            if (siteIds == null || !siteIds.Any())
            {
                return string.Empty;
            }
            var incidentsRepo = new IncidentsRepo(_connectionString);
            var names = siteIds
                .Select(siteId => incidentsRepo.GetLocationByOrgIdAndId(orgId, siteId)?.LocationName)
                .Where(siteName => !string.IsNullOrWhiteSpace(siteName))
                .ToList();
            return string.Join(", ", names);
        }

        /// <summary>
        /// Returns a single configuration with its stored JSON parsed into a JObject and the ids of
        /// its mapped sites.
        /// </summary>
        public async Task<BaseResponse> GetCustomerComplaintConfigurationById(int orgId, int configId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationsRepo = new OrganisationRepo(_connectionString);
                var orgData = await organisationsRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var complaintConfiguration = await _customerComplaintsRepo
                    .GetCustomerComplaintConfigurationById(orgId, configId);
                if (complaintConfiguration == null)
                {
                    response.Message = "Customer complaint configuration not found by ID";
                    return response;
                }

                JObject configJson = null;
                // A blank value or the literal "null" leaves Configuration null in the response.
                // The update path turns the same values into an empty JObject instead.
                if (!string.IsNullOrWhiteSpace(complaintConfiguration.Configuration) && complaintConfiguration.Configuration != "null")
                {
                    configJson = JObject.Parse(complaintConfiguration.Configuration);
                }

                // The site rows are read separately from the configuration row.
                var sites = await _customerComplaintsRepo.GetSitesByCustomerComplaintConfigId(configId);
                response.Status = ResponseStatus.Success;
                response.Message = "Customer complaint configuration fetched successfully.";
                // SiteIds is null, not an empty list, when the configuration has no site rows. For
                // example, a configuration mapped to sites 3 and 8 gives [3, 8].
                response.Data = new CustomerComplaintConfigurationResponseDto
                {
                    Id = complaintConfiguration.Id,
                    OrganisationId = complaintConfiguration.OrganisationId,
                    Name = complaintConfiguration.Name,
                    Configuration = configJson,
                    CreatedOn = complaintConfiguration.CreatedOn,
                    ModifiedOn = complaintConfiguration.ModifiedOn,
                    CreatedBy = complaintConfiguration.CreatedBy,
                    ModifiedBy = complaintConfiguration.ModifiedBy,
                    Status = complaintConfiguration.Status,
                    SiteIds = sites != null && sites.Any() ? sites.Select(s => s.SiteId).ToList() : null
                };

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetCustomerComplaintConfigurationById));
            }
            return response;
        }

        /// <summary>
        /// Lists the organisation's configurations, optionally limited to those linked to any of
        /// filter.SiteIds. The entries are summaries without configuration JSON or site ids.
        /// </summary>
        public async Task<BaseResponse> GetCustomerComplaintConfigurations(int orgId, CustomerComplaintsConfigurationFilterParamsDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationsRepo = new OrganisationRepo(_connectionString);
                var orgData = await organisationsRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The site filter may be null. hasSiteFilter is passed separately so the repo can
                // tell "no filter" apart from "filter matched no configurations", since both can
                // leave configIdsBySites empty.
                List<int> configIdsBySites = await _customerComplaintsRepo
                    .GetCustomerComplaintConfigurationIdsBySiteIds(filter.SiteIds);

                // Repeated ids are collapsed before the repository query. For example, [4, 4, 7]
                // becomes [4, 7].
                if (configIdsBySites != null && configIdsBySites.Any())
                {
                    configIdsBySites = configIdsBySites.Distinct().ToList();
                }

                // True only for a non-empty site list; a null or empty list means no site
                // filtering.
                bool hasSiteFilter = filter.SiteIds != null && filter.SiteIds.Any();
                var complaints = await _customerComplaintsRepo
                    .GetCustomerComplaintConfigurations(orgId, configIdsBySites, hasSiteFilter);

                // OrganisationId is filled from the argument rather than from the row. An empty or
                // null result yields an empty list, so Data is never null on success.
                var configurationResponses = complaints != null && complaints.Any()
                    ? complaints.Select(config => new BaseCustomerComplaintConfigurationResponseDto
                    {
                        Id = config.Id,
                        OrganisationId = orgId,
                        Name = config.Name,
                        CreatedBy = config.CreatedBy,
                        ModifiedBy = config.ModifiedBy,
                        CreatedOn = config.CreatedOn,
                        ModifiedOn = config.ModifiedOn,
                        Status = config.Status
                    }).ToList()
                    : new List<BaseCustomerComplaintConfigurationResponseDto>();

                response.Status = ResponseStatus.Success;
                response.Message = "Customer complaint configurations fetched successfully.";
                response.Data = configurationResponses;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetCustomerComplaintConfigurations));
            }
            return response;
        }

        #endregion

        #region Customer complaint

        /// <summary>
        /// Checks the organisation, the site and the configuration, takes the initial state from
        /// the workflow's start trigger, then inserts the complaint, its checks, its assignees and
        /// its history inside one transaction.
        /// </summary>
        public async Task<BaseResponse> CreateCustomerComplaint(int orgId, [FromBody] CreateCustomerComplaintRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null;

            try
            {
                var orgRepo = new OrganisationRepo(_connectionString);
                var incidentsRepo = new IncidentsRepo(_connectionString);
             
                var orgData = await orgRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null result rejects the request. The site must be found for this orgId through
                // the same lookup used for audit names elsewhere.
                var siteData = incidentsRepo.GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (siteData == null)
                {
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                // The configuration is looked up with orgId as well, and its Name is reused later
                // for the audit.
                var complaintConfiguration = await _customerComplaintsRepo.GetCustomerComplaintConfigurationById(orgId, request.ConfigurationId);
                if (complaintConfiguration == null)
                {
                    response.Message = "Customer complaint configuration not found by ID";
                    return response;
                }

                // The module id looked up by name identifies this module to the workflow handler.
                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Customer Complaints");

                // The start trigger is checked before the workflow is started, because the initial
                // state is derived from it.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Only roles that have an MimetoRoleId are passed to the workflow. Entries without
                // one are dropped, not sent as zero.
                var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(
                    orgId,
                    moduleId,
                    new InitializeWorkflowStateRequestDto
                    {
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto
                        {
                            UserId = _currentUserDetails.CurentUserId,
                            Roles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId).Where(r => r.MimetoRoleId.HasValue).Select(r => r.MimetoRoleId.Value).ToList()
                        }
                    }
                ).ConfigureAwait(false);

                // On failure the handler's ErrorMessage becomes the response message, and the
                // status stays Fail.
                if (!initialStateResult.IsSuccess)
                {
                    response.Message = initialStateResult.ErrorMessage;
                    return response;
                }

                // Both the state name and its type id are stored on the complaint, so later
                // transitions start from this state.
                var initialState = initialStateResult.StateName;
                var initialStateTypeId = initialStateResult.StateTypeId;

                // One timestamp and one user id are shared by the complaint, checks and assignee
                // rows created in this call.
                DateTime now = DateTime.UtcNow;
                int userId = _currentUserDetails.CurentUserId;

                // Uid is a new GUID string for each complaint, separate from the database id that
                // the insert returns.
                var customerComplaint = new CustomerComplaintsDbo
                {
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    ConfigurationId = request.ConfigurationId,
                    Uid = Guid.NewGuid().ToString(),
                    ComplaintState = initialState,
                    ComplaintStateTypeId = initialStateTypeId,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = RecordStatus.Active
                };

                // The connection is opened only after the workflow has succeeded, so a rejected
                // start trigger leaves nothing to close.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync();

                using (var transaction = await conn.BeginTransactionAsync())
                {
                    // The returned id links the checks, assignees and history that follow. Zero or
                    // below rolls back with nothing else written.
                    var complaintId = await _customerComplaintsRepo.InsertCustomerComplaint(customerComplaint, transaction);
                    if (complaintId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Customer complaint creation failed";
                        return response;
                    }

                    // All checks are stored as one JSON-serialized row; a null Checks writes no
                    // row at all.
                    if (request.Checks != null)
                    {
                        var checksDbo = new CustomerComplaintChecksDbo
                        {
                            CustomerComplaintId = complaintId,
                            Checks = JsonConvert.SerializeObject(request.Checks),
                            CreatedOn = now,
                            ModifiedOn = now,
                            CreatedBy = userId,
                            ModifiedBy = userId,
                            Status = RecordStatus.Active
                        };
                        // The result of this insert is not checked; the transaction commits
                        // regardless of it.
                        await _customerComplaintsRepo.InsertCustomerComplaintChecks(checksDbo, transaction);
                    }

                    // One assignee row is built per id, duplicates included, and all are inserted
                    // in a single call.
                    if (request.AssignedTo != null && request.AssignedTo.Any())
                    {
                        var assignees = new List<CustomerComplaintAssigneesDbo>();
                        foreach (int id in request.AssignedTo)
                        {
                            assignees.Add(new CustomerComplaintAssigneesDbo
                            {
                                CustomerComplaintId = complaintId,
                                AssignedTo = id,
                                CreatedOn = now,
                                ModifiedOn = now,
                                CreatedBy = userId,
                                ModifiedBy = userId,
                                Status = RecordStatus.Active
                            });
                        }
                        await _customerComplaintsRepo.InsertCustomerComplaintAssignees(assignees, transaction);
                    }

                    var usersRepo = new UsersRepo(_connectionString);
                    // A null AssignedTo is treated as an empty list, so the audit's
                    // AssignedToNames becomes null.
                    var assignedUserIds = request.AssignedTo ?? new List<int>();
                    // The names are resolved from the ids in the request, not from the rows just
                    // inserted.
                    var assignedUserNames = usersRepo.GetUserNameByIds(assignedUserIds);
                    var assignedUserNamesString = assignedUserNames != null && assignedUserNames.Count > 0
                        ? string.Join(", ", assignedUserNames)
                        : null;

                    // SiteName and ConfigurationName turn ids into readable names. Checks are
                    // flattened into one entry per named check, so the audit can compare them
                    // field by field.
                    var auditCreate = new AuditLogCustomerComplaintDto
                    {
                        SiteName = new IncidentsRepo(_connectionString).GetSiteNameBySiteId(customerComplaint.SiteId),
                        ConfigurationName = complaintConfiguration.Name,
                        ComplaintState = customerComplaint.ComplaintState,
                        AssignedToNames = assignedUserNamesString,
                        Checks = FlattenChecks(request.Checks)
                    };
                    // On create, the audit runs before Commit. If it throws, the using block
                    // disposes the transaction without committing it.
                    await LogAuditAsync(orgId, complaintId, AuditLogEntityType.CustomerComplaint, AuditLogChangeType.Created, new { }, auditCreate);

                    // Commit follows the audit, so a complaint is saved only after its audit has
                    // run without throwing.
                    transaction.Commit();

                    response.Status = ResponseStatus.Success;
                    response.Message = "Customer complaint created successfully.";
                    // The new complaint id is returned in Data for follow-up calls.
                    response.Data = new { ComplaintId = complaintId };
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateCustomerComplaint));
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            return response;
        }

        /// <summary>
        /// Reads the stored complaint and builds an audit snapshot of it, then asks the workflow to
        /// apply request.Trigger. After that it updates the complaint, replaces its checks and
        /// assignees and writes the audit, all before one Commit.
        /// </summary>
        public async Task<BaseResponse> UpdateCustomerComplaint(int orgId, int complaintId, [FromBody] UpdateCustomerComplaintRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null;

            try
            {
                var orgRepo = new OrganisationRepo(_connectionString);
                var incidentsRepo = new IncidentsRepo(_connectionString);
                
                var orgData = await orgRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // This lookup is what later feeds the current state, creator and configuration
                // into the workflow and the old snapshot.
                var customerComplaint = await _customerComplaintsRepo.GetCustomerComplaintById(orgId, complaintId);
                if (customerComplaint == null)
                {
                    response.Message = "Customer complaint not found by given ID";
                    return response;
                }

                // The site is checked for the new SiteId in the request, even when it equals the
                // complaint's current site.
                var siteData = incidentsRepo.GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (siteData == null)
                {
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                // This is the configuration named in the request, which may differ from the one
                // the complaint currently uses.
                var complaintConfiguration = await _customerComplaintsRepo.GetCustomerComplaintConfigurationById(orgId, request.ConfigurationId);
                if (complaintConfiguration == null)
                {
                    response.Message = "Customer complaint configuration not found by ID";
                    return response;
                }

                // The old assignees, checks and configuration name are read before any writes, so
                // the audit can show the previous values.
                var oldAssignedUsers = await _customerComplaintsRepo.GetAssignedUserIds(complaintId);
                var oldChecksRaw = await _customerComplaintsRepo.GetChecks(complaintId);

                // The complaint's current configuration is fetched separately so the old snapshot
                // shows its name. A null result leaves ConfigurationName null through the ?.
                // access.
                var oldConfiguration = await _customerComplaintsRepo
                    .GetCustomerComplaintConfigurationById(orgId, customerComplaint.ConfigurationId);
                var usersRepo = new UsersRepo(_connectionString);
                // A null list from the repository is treated as no assignees, which gives a null
                // AssignedToNames in the old snapshot.
                var oldAssignedIds = oldAssignedUsers ?? new List<int>();
                var oldAssignedNames = usersRepo.GetUserNameByIds(oldAssignedIds);
                var oldAssignedNamesString = oldAssignedNames != null && oldAssignedNames.Any()
                    ? string.Join(", ", oldAssignedNames)
                    : null;

                // Comments is null in the old snapshot, so only the new snapshot carries the
                // comment sent with this update.
                var oldAudit = new AuditLogCustomerComplaintDto
                {
                    SiteName = new IncidentsRepo(_connectionString).GetSiteNameBySiteId(customerComplaint.SiteId),
                    ConfigurationName = oldConfiguration?.Name,
                    ComplaintState = customerComplaint.ComplaintState,
                    AssignedToNames = oldAssignedNamesString,
                    Checks = FlattenChecks(oldChecksRaw),
                    Comments = null
                };

                bool isEntityStateChanged = false;
                string newState = string.Empty;

                // This value is the module id looked up by name and is passed to the workflow as
                // its module. It is not a complaint configuration id.
                int configId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Customer Complaints");

                // Roles without a MimetoRoleId are dropped, as in creation, before being handed to
                // the workflow.
                var currentUserMimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(mimetoRole => mimetoRole.MimetoRoleId.HasValue)
                    .Select(mimetoRole => mimetoRole.MimetoRoleId.Value)
                    .ToList();

                // The workflow handler receives the response object and may set its message
                // itself. That is why a failed transition returns the response unchanged.
                var transitionResult = await new EntityStateWorkflowHandler()
                    .ExecuteWorkflowTransitionAsync(
                        orgId,
                        configId,
                        customerComplaint.Id,
                        customerComplaint.ComplaintState,
                        _currentUserDetails.CurentUserId,
                        currentUserMimetoRoles,
                        customerComplaint.CreatedBy,
                        request.Trigger,
                        request.Comments,
                        response,
                        null
                    ).ConfigureAwait(false);

                // No writes have happened yet, so returning here changes nothing in the database.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // When the trigger does not move the complaint, IsEntityStateChanged is false and
                // the new state values are ignored below.
                isEntityStateChanged = transitionResult.IsEntityStateChanged;
                newState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                _ = transitionResult.NextUiScreen;

                // As in creation, one timestamp and one user id are shared by every row written in
                // this update.
                DateTime now = DateTime.UtcNow;
                int userId = _currentUserDetails.CurentUserId;

                // Site, configuration and modifier are taken from the request on every successful
                // call, whether or not the state moved.
                customerComplaint.SiteId = request.SiteId;
                customerComplaint.ConfigurationId = request.ConfigurationId;
                customerComplaint.ModifiedOn = now;
                customerComplaint.ModifiedBy = userId;
                // The state and state type change only when the transition reports a change.
                // Otherwise the current state is kept, while site, configuration and modifier are
                // still updated.
                if (isEntityStateChanged)
                {
                    customerComplaint.ComplaintState = newState;
                    customerComplaint.ComplaintStateTypeId = newStateTypeId;
                }

                // A null AssignedTo counts as no assignees for the new snapshot, which matches the
                // assignee rows being cleared below.
                var newAssignedIds = request.AssignedTo ?? new List<int>();
                var newAssignedNames = usersRepo.GetUserNameByIds(newAssignedIds);
                var newAssignedNamesString = newAssignedNames != null && newAssignedNames.Any()
                    ? string.Join(", ", newAssignedNames)
                    : null;

                // ComplaintState is read after the state block, so it holds the new state only
                // when the transition reported a change.
                var newAudit = new AuditLogCustomerComplaintDto
                {
                    SiteName = new IncidentsRepo(_connectionString).GetSiteNameBySiteId(request.SiteId),
                    ConfigurationName = complaintConfiguration.Name,
                    ComplaintState = customerComplaint.ComplaintState,
                    AssignedToNames = newAssignedNamesString,
                    Checks = FlattenChecks(request.Checks),
                    Comments = request.Comments
                };

                // The connection is opened only after the workflow transition and both snapshots
                // are ready.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync();

                using (var transaction = await conn.BeginTransactionAsync())
                {
                    // A count of zero or below rolls back before checks or assignees are touched.
                    var updated = await _customerComplaintsRepo.UpdateCustomerComplaint(customerComplaint, transaction);
                    if (updated <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Customer complaint update failed";
                        return response;
                    }

                    // Checks and assignees are always deleted and then re-inserted from the
                    // request. A null Checks or AssignedTo therefore clears them rather than
                    // leaving them as they were.
                    await _customerComplaintsRepo.DeleteCustomerComplaintChecksByComplaintId(complaintId, userId, transaction);

                    // A row is inserted again only when Checks is sent; the delete above has
                    // already run either way.
                    if (request.Checks != null)
                    {
                        var checksDbo = new CustomerComplaintChecksDbo
                        {
                            CustomerComplaintId = complaintId,
                            Checks = JsonConvert.SerializeObject(request.Checks),
                            CreatedOn = now,
                            ModifiedOn = now,
                            CreatedBy = userId,
                            ModifiedBy = userId,
                            Status = RecordStatus.Active
                        };
                        await _customerComplaintsRepo.InsertCustomerComplaintChecks(checksDbo, transaction);
                    }

                    // Assignees follow the same delete-then-insert order as checks, inside the
                    // same transaction.
                    await _customerComplaintsRepo.DeleteCustomerComplaintAssigneesByComplaintId(complaintId, userId, transaction);

                    if (request.AssignedTo != null && request.AssignedTo.Any())
                    {
                        var assignees = new List<CustomerComplaintAssigneesDbo>();
                        foreach (int id in request.AssignedTo)
                        {
                            assignees.Add(new CustomerComplaintAssigneesDbo
                            {
                                CustomerComplaintId = complaintId,
                                AssignedTo = id,
                                CreatedOn = now,
                                ModifiedOn = now,
                                CreatedBy = userId,
                                ModifiedBy = userId,
                                Status = RecordStatus.Active
                            });
                        }
                        await _customerComplaintsRepo.InsertCustomerComplaintAssignees(assignees, transaction);
                    }

                    // The audit, with its history row, runs before Commit. If it throws, Commit is
                    // skipped and the exception is reported as Error.
                    await LogAuditAsync(
                        orgId,
                        complaintId,
                        AuditLogEntityType.CustomerComplaint,
                        AuditLogChangeType.Updated,
                        oldAudit,
                        newAudit);

                    // The complaint row, checks and assignees are committed together.
                    transaction.Commit();

                    response.Status = ResponseStatus.Success;
                    response.Message = "Customer complaint updated successfully.";
                    response.Data = new { ComplaintId = complaintId };
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateCustomerComplaint));
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            return response;
        }

        /// <summary>
        /// Returns the complaint details with the stored checks parsed into JSON and the assignee
        /// list attached.
        /// </summary>
        public async Task<BaseResponse> GetCustomerComplaintById(int orgId, int complaintId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationsRepo = new OrganisationRepo(_connectionString);
                var orgData = await organisationsRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var customerComplaint = await _customerComplaintsRepo.GetCustomerComplaintDetailsById(orgId, complaintId);
                if (customerComplaint == null)
                {
                    response.Message = "Customer complaint not found by given ID";
                    return response;
                }

                // Checks is exposed as parsed JSON in ChecksJson and the raw string is cleared, so
                // the response carries only one form of the checks.
                if (customerComplaint.Checks != null)
                {
                    customerComplaint.ChecksJson = JsonConvert.DeserializeObject<JToken>(customerComplaint.Checks ?? "[]");
                    customerComplaint.Checks = null;
                }

                // Assignees are read separately from the details row and attached to the same
                // object.
                var assignedTo = await _customerComplaintsRepo.GetCustomerComplaintAssignees(complaintId);
                customerComplaint.AssignedTo = assignedTo;

                response.Status = ResponseStatus.Success;
                response.Message = "Customer complaint fetched successfully.";
                // Data wraps the complaint in a CustomerComplaint property instead of returning it
                // bare.
                response.Data = new { CustomerComplaint = customerComplaint };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetCustomerComplaintById));
            }
            return response;
        }

        /// <summary>
        /// Returns one page of the organisation's complaints, with the page size capped from
        /// configuration and the page number turned into a row offset first.
        /// </summary>
        public async Task<BaseResponse> GetCustomerComplaints(int orgId, [FromBody] CustomerComplaintsFilterParamsDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationsRepo = new OrganisationRepo(_connectionString);
                var orgData = await organisationsRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                if (filter == null)
                {
                    // A null filter falls back to the first page of 10 rows. A non-null filter
                    // keeps whatever page and limit the caller sent.
                    filter = new CustomerComplaintsFilterParamsDto { PageNumber = 1, PageLimit = 10 };
                }

                // MAX_PAGE_LIMIT must be present in appSettings as an integer. A missing key
                // converts to 0, which caps every request at a limit of 0.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // Only an upper bound is applied here. A PageLimit of zero or below passes through
                // unchanged, and the offset is then computed from it.
                filter.PageLimit = filter.PageLimit > maxPageLimit ? maxPageLimit : filter.PageLimit;
                // PageNumber is turned from a 1-based page into a row offset before reaching the
                // repo, e.g. page 3 with limit 10 gives offset 20. The caller's filter object is
                // changed in place, so it holds an offset, not a page, after this call.
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;

                // Whatever the repository returns is passed through as Data without reshaping.
                response.Data =
                    await _customerComplaintsRepo.GetCustomerComplaintsListResult(orgId, filter);

                response.Status = ResponseStatus.Success;
                response.Message = "Customer complaints fetched successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetCustomerComplaints));
            }
            return response;
        }

        /// <summary>
        /// Writes the audit entry, then adds a complaint history row only when the generated
        /// comment is non-blank. Changes that produce no comment leave no history entry.
        /// </summary>
        private async System.Threading.Tasks.Task LogAuditAsync(int orgId, int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            // The audit user is always the current caller, so _currentUserDetails must be set.
            var userId = _currentUserDetails.CurentUserId;
            var userName = new UsersRepo(_connectionString).GetUserNameById(userId);
            var auditUser = new AuditLogUser(userId, userName);

            var auditHelper = new AuditLogHelper();
            // The helper's result is turned into the comment text that becomes the history entry.
            var auditResult = await auditHelper.LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, auditUser);
            var comment = auditHelper.GenerateAuditComment(auditResult);
            if (!string.IsNullOrWhiteSpace(comment))
            {
                // CreatedOn and ModifiedOn each call UtcNow separately, so they can differ by a
                // few ticks.
                var historyDbo = new CustomerComplaintHistoryDbo
                {
                    OrganisationId = orgId,
                    CustomerComplaintId = entityId,
                    Comments = comment,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = RecordStatus.Active
                };
                // No transaction is passed to this insert.
                await _customerComplaintsRepo.InsertCustomerComplaintHistory(historyDbo);
            }
        }
        /// <summary>
        /// Confirms the organisation and the complaint, then returns its history rows wrapped with
        /// their count.
        /// </summary>
        public async Task<BaseResponse> GetCustomerComplaintHistory(int orgId, int complaintId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_connectionString);
                var orgData = await orgRepo.GetOrgById(orgId);
                if (orgData == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var complaint = await _customerComplaintsRepo.GetCustomerComplaintById(orgId, complaintId);
                if (complaint == null)
                {
                    // A missing complaint is reported as Error here, while the other methods
                    // report not-found cases as Fail.
                    response.Status = ResponseStatus.Error;
                    response.Message = "Customer complaint not found";
                    return response;
                }

                var historyList = await _customerComplaintsRepo.GetCustomerComplaintHistory(orgId, complaintId);
                // A null or empty list both lead to the same empty result.
                if (historyList == null || historyList.Count == 0)
                {
                    response.Status = ResponseStatus.Success;
                    // An empty history is still a success, with a zero count and an empty Results
                    // list.
                    response.Data = new { CustomerComplaintId = complaintId, Data = new { TotalCount = 0, Results = new List<object>() } };
                    return response;
                }

                response.Status = ResponseStatus.Success;
                // TotalCount is the length of the returned list rather than the result of a
                // separate count query.
                response.Data = new { CustomerComplaintId = complaintId, Data = new { TotalCount = historyList.Count, Results = historyList } };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetCustomerComplaintHistory));
            }
            return response;
        }

        /// <summary>
        /// Expects a shape like
        /// {"Sections":[{"SectionName":..,"Checks":[{"Check":..,"Value":..}]}]}. Anything else
        /// yields an empty list instead of an error.
        /// </summary>
        private List<CustomerComplaintAuditCheckDto> FlattenChecks(object checksObj)
        {
            var flattenedChecks = new List<CustomerComplaintAuditCheckDto>();
            // A null input, such as an update or creation with no checks, gives an empty list and
            // not null.
            if (checksObj == null) return flattenedChecks;

            // A JToken is used as it is; any other object, such as the request's Checks value, is
            // converted with JToken.FromObject.
            var token = checksObj is JToken jToken ? jToken : JToken.FromObject(checksObj);
            var sections = token["Sections"];

            // A missing Sections key, or one that is not an array, ends the method with an empty
            // list.
            if (sections == null || sections.Type != JTokenType.Array)
                return flattenedChecks;

            foreach (var section in sections)
            {
                // A missing SectionName gives null, and that section's checks are still kept.
                var sectionName = section["SectionName"]?.ToString();
                var checksArray = section["Checks"];

                // Sections whose Checks is missing or not an array add nothing and do not stop the
                // loop.
                if (checksArray != null && checksArray.Type == JTokenType.Array)
                {
                    foreach (var check in checksArray)
                    {
                        var fieldName = check["Check"]?.ToString();
                        // Checks with no name are skipped, so they never show up in the audit.
                        if (string.IsNullOrWhiteSpace(fieldName))
                            continue;

                        // Value is null for a JSON null as well as for a missing key; other
                        // scalars become their string form, so 5 becomes "5". CheckOptions is
                        // converted to option DTOs when present, otherwise it is null.
                        flattenedChecks.Add(new CustomerComplaintAuditCheckDto
                        {
                            SectionName = sectionName,
                            FieldName = fieldName,
                            Value = check["Value"]?.Type == JTokenType.Null ? null : check["Value"]?.ToString(),
                            Type = check["Type"]?.ToString(),
                            CheckOptions = check["CheckOptions"] != null ? check["CheckOptions"].ToObject<List<CustomerComplaintOptionDto>>() : null
                        });
                    }
                }
            }

            // The checks are returned in input order, section by section, so old and new lists can
            // be compared entry by entry.
            return flattenedChecks;
        }
        #endregion
    }
}
