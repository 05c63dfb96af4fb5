/*
 * Creates, updates, reads, lists, soft-deletes and exports asset records for an organisation.
 * Create and update first run a workflow step through EntityStateWorkflowHandler, which decides
 * the asset's state. They then build the asset row, its serialized checks JSON, an appended action
 * history and an audit entry, and write the row, checks and module associations inside one MySQL
 * transaction that is rolled back when any of those steps fails. All work shares one
 * MySqlConnection held by the instance: the write paths open it just before beginning the
 * transaction and close it in their finally blocks. Each public method returns a BaseResponse that
 * starts as Fail and becomes Success only at the end of its happy path, while exceptions are
 * logged and reported as Error with a generic message.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.AssetsV2;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Holds the caller's request details and a single connection per instance; every repository
    /// constructed with _conn shares that connection object, so its open or closed state is
    /// governed by the create, update and delete methods.
    /// </summary>
    public class AssetsV2Bll : BaseBLL
    {
        /// <summary>
        /// Identity of the caller; CurentUserId is stamped into CreatedBy, ModifiedBy, audit
        /// entries and action history, and drives site and category access filtering in listing and
        /// export.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Raw connection string, kept for the calls that take a string rather than the shared
        /// connection, such as the UsersRepo audit lookups, ModuleAssociationHelper list lookups
        /// and the PDF export request.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Shared connection passed to AssetsV2Repo and to the repositories created inside methods;
        /// the transactional paths open it explicitly, and their finally blocks close it when it is
        /// still open, including after an early return that follows a rollback.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Bound to _conn at construction, so its calls run on the same connection that the
        /// transactional methods open and begin their transaction on.
        /// </summary>
        private readonly AssetsV2Repo _assetsV2Repo;

        /// <summary>
        /// App setting key consulted by V2ModuleExportHelper.GetExportsFolder for the folder used
        /// by both CSV and PDF exports, with DefaultExportsFolder passed as the fallback.
        /// </summary>
        private const string ExportsFolderConfigKey = "ASSETS_V2_EXPORTS_FOLDER";
        private const string DefaultExportsFolder = @"attachments\assets-v2\exports";

        /// <summary>
        /// Creates the connection and repository without opening the connection; nothing touches
        /// the database until a method is called.
        /// </summary>
        public AssetsV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _assetsV2Repo = new AssetsV2Repo(_conn);
        }

        /// <summary>
        /// Creates an asset in stages: input checks, workflow initialisation to obtain the initial
        /// state, UID generation, then a transactional write of the asset row, its checks, the
        /// audit entry and module associations. Success carries the new asset id in Data; most
        /// failures return Fail with a message, while a missing initial state type id or category
        /// short code returns Error.
        /// </summary>
        public async Task<BaseResponse> CreateAssetsV2Async(int orgId, CreateAssetsV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until BeginTransaction, which lets the catch block roll back only when a
            // transaction actually exists.
            MySqlTransaction transaction = null;
            try
            {
                // A null payload is rejected before any database work.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }
                
                // The module id is looked up by the fixed module name and reused for validation,
                // workflow, short code lookup, the audit entry and association sync, so all of
                // them refer to the same module.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Assets V2");
                
                // Validation returns null or blank on success and a user-facing message otherwise;
                // it rejects an unknown organisation, an unknown site and a category id that is
                // zero, negative or not valid for this organisation and module.
                var validationError = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }
                
                // A start trigger is required before workflow initialisation, which receives it as
                // StartTriggerName.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = $"Start trigger for record is not found.";
                    return response;
                }
                // Workflow dimensions are built from the category id alone and passed to the
                // handler with the trigger and the user's role ids.
                var dimensions = IncidentReporter.API.Handlers.EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Only roles with a MimetoRoleId value are kept; roles without one are dropped
                // rather than sent as nulls.
                var roleIds = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                  .Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                var entityStateHandler = new IncidentReporter.API.Handlers.EntityStateWorkflowHandler();
                var initResult = await entityStateHandler.InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto()
                {
                    Dimensions = dimensions,
                    StartTriggerName = request.StartTrigger,
                    User = new UserContextDto()
                    {
                        UserId = _currentUserDetails.CurentUserId,
                        Roles = roleIds
                    }
                }).ConfigureAwait(false);
                // On a failed initialisation the handler's ErrorMessage is returned as-is with
                // Fail status.
                if (!initResult.IsSuccess)
                {
                    response.Message = initResult.ErrorMessage;
                    return response;
                }

                // The state name and type id from initialisation become the asset's initial
                // workflow state and are also written to the transition history and action entry.
                string assetsV2State = initResult.StateName;
                int? assetsV2StateTypeId = initResult.StateTypeId;

                // A successful initialisation can still lack a state type id; the asset row takes
                // AssetsV2StateTypeId through .Value, so the missing id is reported as Error
                // before anything is built.
                if (!assetsV2StateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }
                // One timestamp is captured and reused for CreatedOn, ModifiedOn and the action
                // entry so they match exactly; the audit entry and transition history take their
                // own DateTime.UtcNow.
                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // The short code feeds the AssetsV2TypeShortCode segment of the UID; an empty code
                // stops creation here, even though UID generation itself would just skip that
                // segment.
                var categoryShortCode = await _assetsV2Repo.GetAssetsV2CategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);

                if (string.IsNullOrEmpty(categoryShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Asset type not found or has no short code.";
                    return response;
                }

                // Organisation and site were both confirmed by validation, so org is dereferenced
                // without a null check, while site keeps a null-conditional access for its short
                // code.
                DAL.Models.OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);

                // SiteShortCode may be null; GenerateAssetsV2UidAsync skips that segment only when
                // the format marks it optional.
                var shortCodes = new AssetsV2ShortCodesDto
                {
                    OrganisationShortCode = org.OrganisationShortCode,
                    SiteShortCode = site?.SiteShortCode,
                    AssetsV2TypeShortCode = categoryShortCode
                };
                // UID generation throws InvalidOperationException for missing or unknown format
                // configuration; that reaches the catch block and becomes the generic error,
                // before any transaction has been started.
                string uid = await GenerateAssetsV2UidAsync(orgId, shortCodes).ConfigureAwait(false);

                // The new row takes the workflow's initial state and type id, and both created and
                // modified fields get the same user and timestamp.
                var assetsV2Db = new AssetsV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    AssetsV2State = assetsV2State,
                    AssetsV2StateTypeId = assetsV2StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // QUERY USER DETAILS
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // GET USER MIMETO ROLES
                var userMimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                  .Where(r => r.MimetoRoleId.HasValue).Select(r => r.MimetoRoleId.Value).ToList();
                // Only the first MIMETO role goes into the audit entry when the user has several.
                int? mimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;

                //GET GEOLOCATION
                var extractedLocation= IncidentReporter.API.Helpers.GeoHelper.ExtractLocationFromChecks(request.Checks);
                // The creation history entry records the initial state under the fixed trigger
                // name "Create", not the request's start trigger, together with the user's display
                // name, photo, first role and any location found in the checks.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = assetsV2State,
                    WorkflowStateId = null,
                    StateTypeId = assetsV2StateTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = mimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = extractedLocation
                };

                // The connection is opened explicitly just before the writes; every earlier read
                // ran without this transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // A non-positive id means the insert produced no row; the transaction is rolled
                // back and nothing else is written.
                int insertedId = await _assetsV2Repo.InsertAssetsV2Async(assetsV2Db, transaction).ConfigureAwait(false);
                
                if (insertedId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create Asset.";
                    return response;
                }

                // Checks are optional; without them no checks row is inserted, yet the audit entry
                // and association sync still run, with a null Checks value.
                if (request.Checks != null)
                {
                    // IMPORTANT:
                    // Checks contains template/UI metadata plus actual values.
                    // Do not rebuild this from request.Checks["Sections"][i]["Checks"] only,
                    // otherwise missing template fields will disappear after Create/Update.
                    string checks = request.Checks.ToString(Formatting.None);

                    // Passing null as the existing history starts a fresh action list whose single
                    // entry describes the initial workflow action; each RecordedAction field is
                    // read null-conditionally because initialisation may return no recorded
                    // action.
                    var actionChecksJson = IncidentReporter.API.Helpers.ActionChecksHelper.AppendAction(
                        null,
                        request.Checks,
                        null,
                        new IncidentReporter.API.Helpers.ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = transitionUserAuditLog?.DisplayName,
                            StateName = assetsV2State,
                            DynamicActor = initResult.RecordedAction?.DynamicActorKey,
                            TimestampUtc = utcNow,
                            ActionType = initResult.RecordedAction?.ActionType,
                            TransitionId = initResult.RecordedAction?.TransitionId,
                            Trigger = initResult.RecordedAction?.Trigger,
                            MatchedRuleId = initResult.RecordedAction?.MatchedRuleId,
                            StageOrder = initResult.RecordedAction?.StageOrder,
                            IsFinalizingAction = initResult.RecordedAction?.IsFinalizingAction,
                            GroupKey = initResult.RecordedAction?.GroupKey,
                            Comments = initResult.RecordedAction?.Comments,
                            ActedOn = initResult.RecordedAction?.ActedOn
                        }
                    );
                    // A reduced projection of the checks is stored in ListPageChecks next to the
                    // full JSON and later normalised by GetAllAssetsV2.
                    string listPageChecksJson = IncidentReporter.API.Helpers.ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
                    var assetsV2ChecksDb = new AssetsV2ChecksDbo
                    {
                        AssetsV2Id = insertedId,
                        OrganisationId = orgId,
                        Checks = checks,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    // Inserted with the same transaction as the asset row, so a later rollback in
                    // this method undoes both.
                    await _assetsV2Repo.InsertAssetsV2ChecksAsync(assetsV2ChecksDb, transaction).ConfigureAwait(false);
                }
                // A creation audit entry has no old value; the new value wraps the request's
                // Checks token directly.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = insertedId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogAssetsV2Dbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory

                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // Called with isUpdate false and the open transaction; a false return rolls back
                // the asset and checks inserts.
                bool assocSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, insertedId,
                    request.CategoryId, request.Checks, currentUserId, false).ConfigureAwait(false);
                if (!assocSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Commit is the last write; the response is marked Success only after it returns.
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Asset created successfully.";
                response.Data = new DataObjectEntity<int>(insertedId);
            }
            catch (Exception ex)
            {
                // Rollback runs only if a transaction was begun; exceptions before that point,
                // such as UID configuration errors, are only logged.
                transaction?.Rollback();
                LogError(ex, callerName: nameof(CreateAssetsV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closes the shared connection whenever a path opened it, including early returns
                // after a rollback, so a later call on this instance can open it again.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }
        /// <summary>
        /// Applies a workflow trigger to an existing asset and saves its new site, category and
        /// checks. The workflow step runs first and decides the stored state; the audit entry is
        /// then written, and the asset row, checks and associations are written in one transaction.
        /// On success the response also carries the next UI screen from the transition.
        /// </summary>
        public async Task<BaseResponse> UpdateAssetsV2Async(int orgId, int assetsV2Id, UpdateAssetsV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
              
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Unlike create, the organisation is checked before the asset is loaded, so an
                // unknown organisation is reported ahead of a missing asset.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The stored row supplies the current state, creator, UID and creation fields that
                // the update keeps or passes to the workflow.
                var existingAssetsV2 = await _assetsV2Repo.GetAssetsV2ByIdRecordAsync(orgId, assetsV2Id).ConfigureAwait(false);
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Assets V2");
                if (existingAssetsV2 == null)
                {
                    response.Message = "Asset not found.";
                    return response;
                }

                // Same checks as create: organisation, site and a positive, module-valid category
                // id.
                var validationError = await ValidateUpdateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                var dimensions = IncidentReporter.API.Handlers.EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

              
                // The previous checks row is read once and used three ways: the actions already
                // taken for the workflow, the old value of the audit entry, and the action history
                // the new entry is appended to.
                var oldChecks = await _assetsV2Repo.GetAssetsV2ChecksAsync(assetsV2Id);
                var actionsTaken = IncidentReporter.API.Helpers.ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                   .Where(x => x.MimetoRoleId.HasValue)
                   .Select(x => x.MimetoRoleId.Value)
                   .ToList();

              
                // The handler gets the current state, creator id, previous actions, dimensions and
                // actor context, and also receives the response object itself; on failure this
                // method returns that object untouched, so whatever message or status the handler
                // set on it is what the caller sees.
                var transitionResult = await new IncidentReporter.API.Handlers.EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    existingAssetsV2.Id,
                    existingAssetsV2.AssetsV2State,
                    _currentUserDetails.CurentUserId,
                    userMimetoRoles,
                    existingAssetsV2.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    actionsTaken,
                    dimensions,
                    request.ActorContext 
                   ).ConfigureAwait(false);

                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // Starts from the transition's own new state and type id; the outcome checks below
                // may replace them.
                var isEntityStateChanged = transitionResult.IsEntityStateChanged;
                var newEntityState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                var nextUiScreen = transitionResult.NextUiScreen;

                // A repeated approval (AlreadyRecorded) returns before any write, so neither the
                // checks nor the audit entry are stored.
                if (transitionResult.Outcome == TransitionOutcome.AlreadyRecorded)
                {
                    response.Message = transitionResult.ErrorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                else if (transitionResult.Outcome == TransitionOutcome.StateAdvanced || transitionResult.Outcome == TransitionOutcome.RejectedFinal)
                {
                    // Advanced and final-rejection outcomes keep the transition's target state,
                    // the same values taken above.
                    newEntityState = transitionResult.NewState;
                    newStateTypeId = transitionResult.NewStateTypeId;
                }
                else if (transitionResult.Outcome == TransitionOutcome.ApprovalRecorded)
                {
                    // A recorded approval reports the intermediate state from ApprovalProgress
                    // instead; with no progress object both values become null.
                    newEntityState = transitionResult.ApprovalProgress?.IntermediateState;
                    newStateTypeId = transitionResult.ApprovalProgress?.IntermediateStateTypeId;
                }

                // When the transition reports a state change, a type id is required because the
                // row takes it through .Value; a missing one ends in a generic error before
                // anything is written.
                if (isEntityStateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                // One timestamp serves ModifiedOn on the asset row, the checks row and the action
                // entry.
                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // Identity, organisation, creation fields and Status come from the stored row,
                // site and category from the request; state and type id are replaced only when the
                // transition changed the state, otherwise the stored ones are kept.
                var assetsV2ToUpdate = new AssetsV2Dbo
                {
                    Id = existingAssetsV2.Id,
                    Uid = existingAssetsV2.Uid,
                    OrganisationId = existingAssetsV2.OrganisationId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    AssetsV2State = isEntityStateChanged ? newEntityState : existingAssetsV2.AssetsV2State,
                    AssetsV2StateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingAssetsV2.AssetsV2StateTypeId,
                    CreatedOn = existingAssetsV2.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = existingAssetsV2.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingAssetsV2.Status
                };


                // GET ATTACHED FILES
                JArray attachedFiles = new JArray();
                // As in create, a null Checks object is tolerated here and leaves no sections to
                // scan.
                JArray sectionsArray = request.Checks?["Sections"] as JArray;
                // Each section whose SectionType is "comment", in any case, supplies the files
                // attached to the transition history; with several such sections the last one
                // wins, and a SectionFiles value that is not an array leaves attachedFiles null.
                if (sectionsArray != null)
                {
                    // The foreach casts each element to JObject, so a non-object entry throws and
                    // ends in the generic error response.
                    foreach (JObject section in sectionsArray)
                    {
                        var sectionType = section["SectionType"]?.ToString();

                        if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = section["SectionFiles"] as JArray;
                        }

                        JArray checks = section["Checks"] as JArray;
                        if (checks != null)
                        {
                            foreach (JObject check in checks)
                            {
                                var checkType = check["Type"]?.ToString();
                                if (string.Equals(checkType, "comment", StringComparison.OrdinalIgnoreCase))
                                {
                                    var comment = check["Value"]?.ToString();
                                }
                            }
                        }
                    }
                }

                // QUERY USER DETAILS
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                //GET MIMETO ROLES
                int? mimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;

                //GET GEOLOCATION 
                var extractedLocation = IncidentReporter.API.Helpers.GeoHelper.ExtractLocationFromChecks(request.Checks);
                // This entry stores newEntityState as chosen above, which for a recorded approval
                // is the intermediate state and may be null, together with the request trigger and
                // the comment section's files.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = mimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    SectionFiles = attachedFiles,
                    Location = extractedLocation
                };
                // The old value is rebuilt by parsing the stored checks JSON string back into a
                // token; with no stored checks it is null.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = assetsV2Id,
                    OrganisationId = orgId,
                    OldValue = new AuditLogAssetsV2Dbo
                    {
                        Checks = oldChecks?.Checks != null ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks) : null
                    },
                    NewValue = new AuditLogAssetsV2Dbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory

                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // The action entry needs a state name even when the outcome left newEntityState
                // blank, so it falls back to the asset's stored state.
                var updatingStateAction = string.IsNullOrWhiteSpace(newEntityState) ? existingAssetsV2.AssetsV2State : newEntityState;
                // Appends one entry to the stored action history, using the request's actor
                // context and the action the transition recorded; RecordedAction fields are read
                // null-conditionally since the transition may not supply one.
                var actionChecksJson = IncidentReporter.API.Helpers.ActionChecksHelper.AppendAction(
                    oldChecks?.ActionChecks,
                    request.Checks,
                    request.ActorContext,
                    new IncidentReporter.API.Helpers.ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = updatingStateAction,
                        DynamicActor = transitionResult.RecordedAction?.DynamicActorKey,
                        TimestampUtc = utcNow,
                        ActionType = transitionResult.RecordedAction?.ActionType,
                        TransitionId = transitionResult.RecordedAction?.TransitionId,
                        Trigger = transitionResult.RecordedAction?.Trigger,
                        MatchedRuleId = transitionResult.RecordedAction?.MatchedRuleId,
                        StageOrder = transitionResult.RecordedAction?.StageOrder,
                        IsFinalizingAction = transitionResult.RecordedAction?.IsFinalizingAction,
                        GroupKey = transitionResult.RecordedAction?.GroupKey,
                        Comments = transitionResult.RecordedAction?.Comments,
                        ActedOn = transitionResult.RecordedAction?.ActedOn
                    }
                );
                // The list-page projection is built from the new checks before the transaction
                // opens.
                string listPageChecksJson = IncidentReporter.API.Helpers.ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // Only the writes below run inside this transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A count of zero or less means no row was updated; the transaction is rolled back
                // and the checks row is not touched.
                int updatedCount = await _assetsV2Repo.UpdateAssetsV2Async(assetsV2ToUpdate, transaction).ConfigureAwait(false);
                if (updatedCount <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Asset.";
                    return response;
                }
                // With null Checks the stored checks row, action history included, is left as it
                // was, even though a new action entry was built above.
                if (request.Checks != null)
                {
                    // IMPORTANT:
                    // Do not rebuild Checks only from request.Checks["Sections"][i]["Checks"].
                    // Sections[i] contains template metadata too. If we serialize only inner Checks,
                    // every save omits section labels/placeholders/validations/uiscreen/permission metadata
                    // and also omits values for fields not currently rendered in that section.
                    string checks = request.Checks.ToString(Formatting.None);

                    var assetsV2ChecksDb = new AssetsV2ChecksDbo
                    {
                        AssetsV2Id = assetsV2Id,
                        OrganisationId = orgId,
                        Checks = checks,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    // Runs in the same transaction as the asset row update, so an association
                    // failure below undoes both.
                    await _assetsV2Repo.UpdateAssetsV2ChecksAsync(assetsV2ChecksDb, transaction).ConfigureAwait(false);
                }

                // Called with isUpdate: true; a false return rolls back the row and checks updates
                // made above.
                bool assocSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, assetsV2Id,
                    request.CategoryId, request.Checks, currentUserId, isUpdate: true).ConfigureAwait(false);
                if (!assocSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Asset updated successfully.";
                response.Data = new DataObjectEntity<int>(assetsV2Id);
                // NextUiScreen comes from the transition result and is set only on success.
                response.NextUiScreen = nextUiScreen;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, callerName: nameof(UpdateAssetsV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }
        /// <summary>
        /// Returns the detail projection of one asset after confirming the organisation exists; a
        /// missing record yields Fail with a message, and the record goes into Data without the
        /// time zone conversion the PDF export applies.
        /// </summary>
        public async Task<BaseResponse> GetAssetsV2DetailsByIdAsync(int orgId, int assetsV2Id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var record = await _assetsV2Repo.GetAssetsV2DetailsByIdAsync(orgId, assetsV2Id).ConfigureAwait(false);

                if (record == null)
                {
                    response.Message = "Asset not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = record;
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(GetAssetsV2DetailsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Builds the next UID from the organisation's AssetsV2UIDFormatOptions page flag: listed
        /// attributes become segments joined by the separator, then a five-digit serial one above
        /// the largest already used under that prefix is appended. For example, attributes
        /// OrganisationShortCode, SiteShortCode, AssetsV2TypeShortCode and FiveDigitSerialNumber
        /// with codes ORG, S1 and PMP give prefix ORG/S1/PMP; existing ORG/S1/PMP/00007 and
        /// ORG/S1/PMP/00012 make the new UID ORG/S1/PMP/00013.
        /// </summary>
        private async Task<string> GenerateAssetsV2UidAsync(int orgId, AssetsV2ShortCodesDto shortCodes)
        {
            var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags is a JSON array of objects; the first object containing the
            // AssetsV2UIDFormatOptions key is used and any later ones are ignored.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);
            var assetsV2UIDFormatOptions = pageFlags.FirstOrDefault(p => p.ContainsKey("AssetsV2UIDFormatOptions"));
            if (assetsV2UIDFormatOptions == null)
            {
                throw new InvalidOperationException("AssetsV2UIDFormatOptions not found in PageFlags.");
            }
            // The option value must be a JObject that converts to InspectionUIDFormatOptions; any
            // other shape yields null and the configuration error below.
            var uidOptions = (assetsV2UIDFormatOptions["AssetsV2UIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            if (uidOptions == null || uidOptions.Attributes == null || !uidOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Asset UID format configuration.");
            }
            // The separator defaults to a slash and the optional attributes to an empty list when
            // the configuration omits them.
            var separator = uidOptions.Separator ?? "/";
            var optionalAttributes = uidOptions.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();
            foreach (var attr in uidOptions.Attributes)
            {
                // SiteShortCode is dropped only when it is both listed as optional and empty; a
                // required but empty site code is still added, and string.Join renders a null as
                // an empty segment, giving ORG//PMP.
                if (optionalAttributes.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode)) continue;
                // The type code is dropped whenever it is empty, whether or not it is optional.
                if (attr == "AssetsV2TypeShortCode" && string.IsNullOrEmpty(shortCodes.AssetsV2TypeShortCode)) continue;

                switch (attr)
                {
                    // The serial placeholder adds nothing here; the serial is always appended as
                    // the last segment after the lookup below, wherever it sits in the attribute
                    // list.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "AssetsV2TypeShortCode":
                        parts.Add(shortCodes.AssetsV2TypeShortCode);
                        break;
                    case "CurrentYear":
                        // A four-digit year yields its last two digits.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "AssetsV2_SSC":
                        // A fixed literal segment that does not depend on the record.
                        parts.Add("ASV");
                        break;
                    default:
                        // Any unrecognised attribute name aborts generation; create turns that
                        // into its generic error response.
                        throw new InvalidOperationException($"Unknown Asset UID attribute: {attr}.");
                }
            }
            var basePrefix = string.Join(separator, parts);

            // Every existing UID of the organisation is scanned; only those starting with the
            // prefix plus separator contribute, and a remainder that does not parse as an integer
            // is ignored, so ORG/S1/PMP/00007/X does not count.
            var existingUids = await _assetsV2Repo.GetExistingAssetsV2UidsAsync(orgId).ConfigureAwait(false);

            var serials = new List<int>();
            foreach (var uid in existingUids)
            {
                if (uid.StartsWith(basePrefix + separator))
                {
                    var serialPart = uid.Substring((basePrefix + separator).Length);
                    if (int.TryParse(serialPart, out int serial))
                    {
                        serials.Add(serial);
                    }
                }
            }

            var firstSerial = 1;
            // With no matching serial the first is 1, written 00001; D5 pads to at least five
            // digits, so serial 100000 is written in full as six digits.
            var maxSerial = serials.Any() ? serials.Max() + 1 : firstSerial;
            parts.Add(maxSerial.ToString("D5"));
            var generatedUid = string.Join(separator, parts);

            return generatedUid;
        }
        /// <summary>
        /// Returns the first message found, or null when the request passes: organisation and site
        /// first, then a positive category id, then a category id valid for this organisation and
        /// module.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreateAssetsV2RequestDto request, int orgId, int moduleId)
        {
            var validationError = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                return validationError;
            }

            if (request.CategoryId <= 0)
            {
                return "At least one Asset type is required.";
            }

            if (!await _assetsV2Repo.IsValidAssetsV2CategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false))
            {
                return "One or more Asset type ids are invalid.";
            }

            return null;
        }
        /// <summary>
        /// Runs the same three checks in the same order as ValidateCreateInputAsync, for the update
        /// request type.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(UpdateAssetsV2RequestDto request, int orgId, int moduleId)
        {
            var validationError = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                return validationError;
            }
            if (request.CategoryId <= 0)
            {
                return "At least one Asset type is required.";
            }

            if (!await _assetsV2Repo.IsValidAssetsV2CategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false))
            {
                return "One or more Asset type ids are invalid.";
            }

            return null;
        }
        /// <summary>
        /// Returns a message for a missing organisation or for a site the repository does not
        /// return for that organisation, and null when both are found.
        /// </summary>
        private async Task<string> ValidateOrganisationAndSiteAsync(int orgId, int siteId)
        {
            var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
            {
                return "No Organisation found for given orgId";
            }

            var location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, siteId);

            if (location == null)
            {
                return "Site not found or inactive for given site Id";
            }
            return null;
        }
        /// <summary>
        /// Sets AssociatedModules on each listed asset from one batched lookup keyed by asset id,
        /// made through the connection string; assets absent from the map get an empty list, and a
        /// null or empty list returns before any query.
        /// </summary>
        private async Task AttachAssociatedModulesToAssetsV2ListAsync(int orgId, int moduleId, List<AssetsV2ResponseDto> assetsV2List)
        {
            if (assetsV2List == null || !assetsV2List.Any())
            {
                return;
            }

            var assetsV2Ids = assetsV2List.Select(i => i.Id).ToList();
            var associationMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString,
                orgId,
                moduleId,
                assetsV2Ids,
                true).ConfigureAwait(false);

            foreach (var assetsV2 in assetsV2List)
            {
                if (associationMap.TryGetValue(assetsV2.Id, out var associations))
                {
                    assetsV2.AssociatedModules = associations;
                }
                else
                {
                    assetsV2.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }
            }
        }
        /// <summary>
        /// Same lookup by the fixed module name that create, update and listing perform inline.
        /// </summary>
        private int GetAssetsV2ModuleId()
        {
            return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Assets V2");
        }
        /// <summary>
        /// Lists assets after tightening the filter: page size capped by MAX_PAGE_LIMIT, page
        /// number turned into a row offset, sites defaulted to the user's accessible ones, category
        /// ids narrowed to those the user may access, and an optional pending-with-me restriction.
        /// The repository result then has its action and list-page checks normalised and its
        /// associations attached.
        /// </summary>
        public async Task<BaseResponse> GetAllAssetsV2(int orgId, AssetsV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            
            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null filter is replaced by defaults so the rest of the method can write into
                // it.
                filter = filter ?? new AssetsV2FilterParamDto();
                
                //Page limit restrictions
                var maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // With MAX_PAGE_LIMIT 100, a request for 500 rows gets 100; smaller requests, zero
                // included, pass through unchanged.
                filter.PageLimit = (filter.PageLimit > maxPageLimit) ? maxPageLimit : filter.PageLimit;

                //Pagination filters
                if (filter.PageLimit > 0)
                {
                    // PageNumber is rewritten from a one-based page to a row offset: page 3 with
                    // PageLimit 20 becomes 40, and a missing or non-positive page counts as page
                    // 1, offset 0. With PageLimit zero or less the page number is left as sent.
                    var pageNumber = (filter.PageNumber <= 0 || filter.PageNumber == null) ? 1 : filter.PageNumber.Value;
                    filter.PageNumber = (pageNumber - 1) * filter.PageLimit;
                }

                //Fetch sites
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    // When no sites are requested, the user's accessible sites are used; requested
                    // sites are passed through as given.
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);    
                }

               var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Assets V2");
                // The requested category ids are replaced by the result of
                // ResolveAccessibleModuleTypeIds for this user, organisation and module.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryIds);

                if (filter.ShowPendingWithMe)
                {
                    int currentUserId = _currentUserDetails.CurentUserId;
                    var pendingWithMeIds = _assetsV2Repo.GetPendingWithMeAssetsV2Ids(orgId, moduleId, currentUserId);
                    // An empty pending list is replaced by a single -1, so the filter still
                    // carries a non-empty id list when the flag is set.
                    filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
                }
                
                var assetsV2List = await _assetsV2Repo.GetAllAssetsV2Async(orgId, filter).ConfigureAwait(false);
                // Normalisation works through getter and setter delegates on each list item; the
                // null-conditional passes null when the repository returned no result.
                IncidentReporter.API.Helpers.ActionChecksHelper.NormalizeActionChecksOnList(assetsV2List?.AssetsV2List, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
                IncidentReporter.API.Helpers.ListPageChecksHelper.NormalizeListPageChecksOnList(
                    assetsV2List?.AssetsV2List,
                    x => x.ListPageChecks,
                    (x, v) => x.ListPageChecks = v);
                // Associations are attached last, with the same module id used for category
                // resolution.
                await AttachAssociatedModulesToAssetsV2ListAsync(orgId, moduleId, assetsV2List?.AssetsV2List).ConfigureAwait(false);
                
                response.Status = ResponseStatus.Success;
                response.Data = assetsV2List;
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(GetAllAssetsV2));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes an asset and its checks in one transaction after confirming the
        /// organisation and the asset exist; a false result from the asset soft delete is rolled
        /// back and reported as not found.
        /// </summary>
        public async Task<BaseResponse> DeleteAssetsV2Async(int orgId, int assetsV2Id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var existingAssetsV2 = await _assetsV2Repo.GetAssetsV2ByIdRecordAsync(orgId, assetsV2Id).ConfigureAwait(false);
                if (existingAssetsV2 == null)
                {
                    response.Message = "Asset not found.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                bool deleted = await _assetsV2Repo.SoftDeleteAssetsV2Async(orgId, assetsV2Id, currentUserId, transaction).ConfigureAwait(false);
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "Asset not found.";
                    return response;
                }

                // The checks soft delete's result is not inspected; only an exception from it
                // prevents the commit.
                await _assetsV2Repo.SoftDeleteAssetsV2ChecksByAssetsV2IdAsync(assetsV2Id, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Asset deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, callerName: nameof(DeleteAssetsV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }
        /// <summary>
        /// Exports the filtered asset list to a CSV file and returns its path. V2ModuleExportHelper
        /// prepares the filter with delegates for accessible sites and category ids, associations
        /// are attached so the Department column can be filled, and both timestamps are converted
        /// to the organisation's time zone before the table is built.
        /// </summary>
        public async Task<BaseResponse> ExportAssetsV2Async(int orgId, AssetsV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
               // One OrganisationRepo is kept because it also supplies the time zone later.
               var organisationRepo = new OrganisationRepo(_conn);
               var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var moduleId = GetAssetsV2ModuleId();
                int currentUserId = _currentUserDetails.CurentUserId;
                // A null filter becomes a default one before preparation; the site lookup and
                // category resolution run only when the helper invokes their delegates.
                filter = V2ModuleExportHelper.PrepareExportFilter(
                    filter ?? new AssetsV2FilterParamDto(),
                    () => new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, currentUserId),
                    categoryIds => ResolveAccessibleModuleTypeIds(_connectionString, currentUserId, orgId, moduleId, categoryIds));

                var exportData = await _assetsV2Repo.GetAllAssetsV2Async(orgId, filter).ConfigureAwait(false);
                // An empty result is a Fail with a not-found message, and no file is produced.
                if (exportData?.AssetsV2List == null || !exportData.AssetsV2List.Any())
                {
                    response.Message = "Asset not found.";
                    return response;
                }

                await AttachAssociatedModulesToAssetsV2ListAsync(orgId, moduleId, exportData.AssetsV2List).ConfigureAwait(false);

                //Convert DateTime to specific organisation timezone.
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Conversion mutates the list items in place, so the table built next shows local
                // times.
                foreach (var rec in exportData.AssetsV2List)
                {
                    rec.CreatedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(rec.CreatedOn, timeZone);
                    rec.ModifiedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(rec.ModifiedOn, timeZone);
                }

                var dt = BuildAssetsV2DataTable(exportData.AssetsV2List);
                // The same time zone is handed to the upload helper together with the fixed file
                // name prefix and the configured or default exports folder.
                var filePath = V2ModuleExportHelper.SaveCsvAndUpload(
                    dt,
                    "TELMEVO_Assets_V2_",
                    V2ModuleExportHelper.GetExportsFolder(ExportsFolderConfigKey, DefaultExportsFolder),
                    timeZone);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = filePath
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(ExportAssetsV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }
        /// <summary>
        /// Builds an eight-column table in a fixed order; columns are added by name only, so they
        /// hold strings, null text becomes an empty string, and dates are written as day, short
        /// month name and year with a 12-hour clock and AM/PM marker.
        /// </summary>
        private static DataTable BuildAssetsV2DataTable(List<AssetsV2ResponseDto> records)
        {
            var dt = new DataTable();
            dt.Columns.Add("Asset UID");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Modified On");
            dt.Columns.Add("Site");
            dt.Columns.Add("Department");
            dt.Columns.Add("Raised by");
            dt.Columns.Add("Category");
            dt.Columns.Add("Status");

            foreach (var rec in records)
            {
                var row = dt.NewRow();
                row["Asset UID"] = rec.Uid ?? string.Empty;
                row["Created On"] = rec.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = rec.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Site"] = rec.SiteName ?? string.Empty;
                // Department comes from the associated module records, which is why the caller
                // attaches associations before building the table.
                row["Department"] = V2ModuleExportHelper.ResolveDepartment(rec.AssociatedModules);
                row["Raised by"] = rec.InitiatedByName ?? string.Empty;
                row["Category"] = rec.CategoryName ?? string.Empty;
                row["Status"] = rec.AssetsV2StatusName ?? string.Empty;
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Renders one asset to PDF through V2ModuleExportHelper and returns the uploaded file
        /// path. A missing record sets ErrorCode RecordNotFound and HTTP 404 with Fail status and
        /// no message; an empty path from the renderer gives Fail with a message.
        /// </summary>
        public async Task<BaseResponse> ExportAssetsV2PDFAsync(int orgId, int assetsV2Id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var record = await _assetsV2Repo.GetAssetsV2DetailsByIdAsync(orgId, assetsV2Id).ConfigureAwait(false);
                if (record == null)
                {
                    response.ErrorCode = ErrorCode.RecordNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                //Convert DateTime to specific organisation timezone.
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Timestamps are converted before the metadata is built, so its round-trip date
                // strings carry the organisation's local times.
                record.CreatedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(record.CreatedOn, timeZone);
                record.ModifiedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(record.ModifiedOn, timeZone);
                // Transition history is fetched by the record's id and sent to the renderer along
                // with the checks.
                var transitionHistory = await _assetsV2Repo.GetAssetsV2TransitionHistoryAsync(record.Id).ConfigureAwait(false);

                // The logging delegates route the helper's messages through this class's LogInfo
                // and LogError under this method's name.
                var filePath = await V2ModuleExportHelper.RenderPdfAndUploadAsync(new V2ModulePdfExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = GetAssetsV2ModuleId(),
                    ModuleKey = "Assets V2",
                    RecordId = record.Id,
                    Uid = record.Uid,
                    CategoryId = record.CategoryId,
                    CategoryName = record.CategoryName,
                    Checks = record.Checks,
                    TransitionHistory = transitionHistory,
                    FileNamePrefix = "TELMEVO_Assets_V2_",
                    ExportsFolder = V2ModuleExportHelper.GetExportsFolder(ExportsFolderConfigKey, DefaultExportsFolder),
                    TimeZone = timeZone,
                    Metadata = BuildJsReportMetadata(record, org),
                    LogInfo = msg => LogInfo(msg, callerName: nameof(ExportAssetsV2PDFAsync)),
                    LogError = err => LogError(err, callerName: nameof(ExportAssetsV2PDFAsync))
                }).ConfigureAwait(false);
                if (string.IsNullOrEmpty(filePath))
                {
                    response.Message = "Failed to generate PDF via JsReport template.";
                    return response;
                }

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = filePath
                    }
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(ExportAssetsV2PDFAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Flat metadata object for the report template; text fields default to empty strings and
        /// dates use the round-trip "o" format.
        /// </summary>
        private static JObject BuildJsReportMetadata(DAL.Models.DTOs.AssetsV2.AssetsV2ResponseDto record, OrganisationDBO org)
        {
            return new JObject
            {
                ["Id"] = record.Id,
                ["Uid"] = record.Uid ?? string.Empty,
                ["OrganisationId"] = org.Id,
                ["OrganisationName"] = org.OrganisationName ?? string.Empty,
                ["OrganisationBanner"] = org.OrganisationBanner ?? string.Empty,
                ["SiteId"] = record.SiteId,
                ["SiteName"] = record.SiteName ?? string.Empty,
                ["CategoryId"] = record.CategoryId,
                ["CategoryName"] = record.CategoryName ?? string.Empty,
                ["StatusName"] = record.AssetsV2StatusName ?? string.Empty,
                ["CreatedOn"] = record.CreatedOn.ToString("o"),
                ["ModifiedOn"] = record.ModifiedOn.ToString("o"),
                ["InitiatedBy"] = record.InitiatedBy,
                ["InitiatedByName"] = record.InitiatedByName ?? string.Empty
            };
        }
    }
}
