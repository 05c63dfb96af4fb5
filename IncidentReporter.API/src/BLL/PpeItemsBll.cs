/*
 * Handles PPE item records: creating them, updating them through workflow triggers, reading one or
 * a filtered list, soft-deleting them, and exporting them to CSV or PDF. Every public method
 * returns a BaseResponse that starts as Fail, becomes Success when it completes, and becomes Error
 * when an exception is caught and logged. The write methods share one MySqlConnection field. They
 * do their lookups first, then open the connection, run the row writes in one transaction (record,
 * checks row, and module associations on create and update), and close the connection in finally.
 * Create asks the workflow handler for an initial state and builds a UID from organisation
 * preferences. Update asks the handler to run a trigger and maps the outcome onto the stored
 * state.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.PpeItems;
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
	/// Each instance is bound to one caller and one connection. The write methods open that
	/// connection for their transaction and close it in finally, so it is closed again between
	/// calls.
	/// </summary>
	public class PpeItemsBll : BaseBLL
	{
		/// <summary>
		/// Supplies CurentUserId, which is used as the actor for workflow calls, audit entries,
		/// created and modified stamps, and site and category access filtering.
		/// </summary>
		private readonly RequestParams _currentUserDetails;

		/// <summary>
		/// Used by repositories and helpers that take a connection string instead of the shared
		/// connection, such as the audit user lookups and the batched association lookup.
		/// </summary>
		private readonly string _connectionString;

		/// <summary>
		/// Shared by _ppeItemsRepo and the repositories built inside the methods. Transactions
		/// begun on it are passed to repository writes so those writes run on this same connection.
		/// </summary>
		private readonly MySqlConnection _conn;

		private readonly PpeItemsRepo _ppeItemsRepo;

		/// <summary>
		/// Both export methods pass this key, together with DefaultExportsFolder, to
		/// V2ModuleExportHelper.GetExportsFolder to choose where output files are written.
		/// </summary>
		private const string ExportsFolderConfigKey = "PPE_ITEMS_EXPORTS_FOLDER";

		private const string DefaultExportsFolder = "attachments\\ppe-items\\exports";

		/// <summary>
		/// Creates the connection but does not open it. Each write method opens it just before
		/// starting its transaction.
		/// </summary>
		public PpeItemsBll(string connectionString, RequestParams currentUserDetails)
		{
			_currentUserDetails = currentUserDetails;
			_connectionString = connectionString;
			_conn = new MySqlConnection(connectionString);
			_ppeItemsRepo = new PpeItemsRepo(_conn);
		}

		/// <summary>
		/// Creates a PPE item in its initial workflow state. Every check and lookup that can reject
		/// the request runs before the connection is opened, so an early return has nothing to roll
		/// back. A missing state type id or category short code returns Error; other rejections
		/// return Fail with a message.
		/// </summary>
		public async Task<BaseResponse> CreatePpeItemsAsync(int orgId, CreatePpeItemsRequestDto request)
		{
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			// Stays null until BeginTransaction, so the catch block rolls back only when the
			// exception came after the transaction started.
			MySqlTransaction transaction = null;
			try
			{
				if (request == null)
				{
					response.Message = "Invalid request payload. Missing required fields.";
					return response;
				}
				// The module id is looked up by name. It scopes category validation, workflow
				// initialization, the audit record and the association sync.
				int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PPE Items");
				string validationMessage = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(continueOnCapturedContext: false);
				if (!string.IsNullOrWhiteSpace(validationMessage))
				{
					response.Message = validationMessage;
					return response;
				}
				// The start trigger is passed to workflow initialization as StartTriggerName, and
				// the validation above does not check it, so it is checked here.
				if (string.IsNullOrWhiteSpace(request.StartTrigger))
				{
					response.Message = "Start trigger for record is not found.";
					return response;
				}
				// Workflow dimensions are derived from the category id and passed with the start
				// trigger and the user's roles to select the initial state.
				Dictionary<string, List<string>> dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
				// Roles without an MIMETO role id are dropped before they are passed to the workflow.
				List<int> userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
					.Where((UserMimetoRoleDBO x) => x.MimetoRoleId.HasValue)
					.Select((UserMimetoRoleDBO x) => x.MimetoRoleId.Value)
					.ToList();
				// The result supplies the initial state name, its type id and a recorded action.
				// That action is reused below for the first entry of the action history.
				InitialWorkflowStateResult initResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto
				{
					Dimensions = dimensions,
					StartTriggerName = request.StartTrigger,
					User = new UserContextDto
					{
						UserId = _currentUserDetails.CurentUserId,
						Roles = userMimetoRoles
					}
				}, null).ConfigureAwait(continueOnCapturedContext: false);
				if (!initResult.IsSuccess)
				{
					response.Message = initResult.ErrorMessage;
					return response;
				}
				string initialState = initResult.StateName;
				int? initialStateTypeId = initResult.StateTypeId;
				// The stored record needs a state type id, so a successful initialization without
				// one is returned as Error.
				if (!initialStateTypeId.HasValue)
				{
					response.Status = ResponseStatus.Error;
					response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
					return response;
				}
				int currentUserId = _currentUserDetails.CurentUserId;
				// One timestamp is shared by the record and its checks row so their created and
				// modified times match.
				DateTime utcNow = DateTime.UtcNow;
				// Without this check, GeneratePpeItemsUidAsync would skip an empty type code and
				// produce a UID with no type part.
				string shortCode = await _ppeItemsRepo.GetPpeItemsCategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(continueOnCapturedContext: false);
				if (string.IsNullOrEmpty(shortCode))
				{
					response.Status = ResponseStatus.Error;
					response.Message = "PPE Item type not found or has no short code.";
					return response;
				}
				OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(continueOnCapturedContext: false);
				// The site was already confirmed to exist during validation; the null-conditional
				// only guards the short code read.
				LocationDBO location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
				PpeItemsShortCodesDto shortCodes = new PpeItemsShortCodesDto
				{
					OrganisationShortCode = org.OrganisationShortCode,
					SiteShortCode = location?.SiteShortCode,
					PpeItemsTypeShortCode = shortCode
				};
				// The format options come from organisation preferences. Missing or invalid
				// configuration throws, and the catch block turns that into an Error response.
				PpeItemsUidFormatOptions formatOptions = await GetPpeItemsUidFormatOptionsAsync(orgId).ConfigureAwait(continueOnCapturedContext: false);
				// A CheckValue attribute puts a user-entered answer into the UID, so the value is
				// read from the checks by formatOptions.CheckId first. If the helper reports
				// failure, its error text is returned as a Fail.
				bool usesCheckValue = formatOptions.Attributes.Contains("CheckValue");
				string checkValue = null;
				if (usesCheckValue && !UidCheckValueHelper.TryGetFreeTextValue(request.Checks, formatOptions.CheckId, out checkValue, out var cvError))
				{
					response.Message = cvError;
					return response;
				}
				string uid = await GeneratePpeItemsUidAsync(orgId, shortCodes, formatOptions, checkValue).ConfigureAwait(continueOnCapturedContext: false);
				// The length limit and duplicate check apply only when a user-supplied value is
				// part of the UID. Otherwise the UID is built from short codes and generated
				// parts.
				if (usesCheckValue)
				{
					if (uid.Length > 100)
					{
						response.Message = $"The PPE item UID cannot be longer than {100} characters. Shorten the value used in the UID.";
						return response;
					}
					// The duplicate lookup runs only for a CheckValue UID without a serial number.
					// Example: format OrganisationShortCode, CheckValue with the value ABC yields
					// ORG/ABC, which is rejected if an active item already has that UID.
					if (!formatOptions.Attributes.Contains("FiveDigitSerialNumber") && await _ppeItemsRepo.ActivePpeItemsUidExistsAsync(orgId, uid).ConfigureAwait(continueOnCapturedContext: false))
					{
						response.Message = string.Format("A PPE item with the UID '{0}' already exists.", uid);
						return response;
					}
				}
				PpeItemsDbo ppeItemsToInsert = new PpeItemsDbo
				{
					Uid = uid,
					OrganisationId = orgId,
					SiteId = request.SiteId,
					CategoryId = request.CategoryId,
					PpeItemsState = initialState,
					PpeItemsStateTypeId = initialStateTypeId.Value,
					CreatedOn = utcNow,
					ModifiedOn = utcNow,
					CreatedBy = currentUserId,
					ModifiedBy = currentUserId,
					Status = RecordStatus.Active
				};
				// The acting user's display name and photo are fetched once and reused for the
				// transition entry, the action history and the audit record.
				UserOrganisationDBO transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
				List<int> auditUserMimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
					.Where((UserMimetoRoleDBO r) => r.MimetoRoleId.HasValue)
					.Select((UserMimetoRoleDBO r) => r.MimetoRoleId.Value)
					.ToList();
				// Only the user's first MIMETO role is recorded in the audit entry. Users with no
				// role are recorded with null.
				int? audlogMimetoRoleId = auditUserMimetoRoles.Count <= 0 ? new int?() : new int?(auditUserMimetoRoles.First());
				// Any location captured in the checks is copied onto the creation transition
				// entry.
				Newtonsoft.Json.Linq.JToken loc = GeoHelper.ExtractLocationFromChecks(request.Checks);
				// This transition entry, with trigger Create, records the initial state as the
				// first step of the item's history.
				AuditLogTransitionHistoryDbo transitionAudit = new AuditLogTransitionHistoryDbo
				{
					StateName = initialState,
					WorkflowStateId = null,
					StateTypeId = initialStateTypeId,
					Trigger = "Create",
					UserId = _currentUserDetails.CurentUserId,
					UserName = transitionUserAuditLog?.DisplayName,
					UserMimetoRoleId = audlogMimetoRoleId,
					TransitionedAt = DateTime.UtcNow,
					CreatedByPicture = transitionUserAuditLog?.Photo,
					Location = loc
				};
				// The connection is opened only now, so the transaction covers just the writes
				// that must succeed or fail together.
				_conn.Open();
				transaction = _conn.BeginTransaction();
				// The insert's return value serves two purposes. A value of zero or less means
				// failure, and otherwise it is used below as the item id for the checks row, the
				// audit record and the association sync.
				int affectedRows = await _ppeItemsRepo.InsertPpeItemsAsync(ppeItemsToInsert, transaction).ConfigureAwait(continueOnCapturedContext: false);
				if (affectedRows <= 0)
				{
					transaction.Rollback();
					response.Message = "Failed to create PPE Item.";
					return response;
				}
				int insertedPpeItemsId = affectedRows;
				// No checks row is written when the request carries no checks.
				if (request.Checks != null)
				{
					// The full answers are stored as compact JSON in the checks column.
					string checksJson = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
					// Passing null as the existing history starts a new action list. Its single
					// entry copies the workflow's recorded action, so creation appears as the
					// first action.
					string actionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks, null, new ActionCheckEntryDto
					{
						UserId = currentUserId,
						UserName = transitionUserAuditLog?.DisplayName,
						StateName = initialState,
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
					});
					// A separate list-page form of the same checks is stored alongside the full
					// checks.
					string createListPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
					PpeItemsChecksDbo ppeItemsChecksToInsert = new PpeItemsChecksDbo
					{
						PpeItemsId = insertedPpeItemsId,
						OrganisationId = orgId,
						Checks = checksJson,
						ActionChecks = actionChecksJson,
						ListPageChecks = createListPageChecksJson,
						CreatedOn = utcNow,
						ModifiedOn = utcNow,
						CreatedBy = currentUserId,
						ModifiedBy = currentUserId,
						Status = RecordStatus.Active
					};
					await _ppeItemsRepo.InsertPpeItemsChecksAsync(ppeItemsChecksToInsert, transaction).ConfigureAwait(continueOnCapturedContext: false);
				}
				// The audit record has no old value, uses the submitted checks as the new value,
				// and carries the transition entry built above.
				AuditLogRecordsDbo logObj = new AuditLogRecordsDbo
				{
					ModuleId = moduleId,
					EntityId = insertedPpeItemsId,
					OrganisationId = orgId,
					OldValue = null,
					NewValue = new AuditLogPpeItemsDbo
					{
						Checks = request.Checks
					},
					CreatedBy = _currentUserDetails.CurentUserId,
					CreatedByName = transitionUserAuditLog?.DisplayName,
					CreatedOn = DateTime.UtcNow,
					TransitionHistoryData = transitionAudit
				};
				await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(logObj);
				// Associations are written within the same transaction with isUpdate false. A
				// failed sync rolls back the item and its checks row.
				bool associationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, insertedPpeItemsId, request.CategoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(continueOnCapturedContext: false);
				if (!associationSynced)
				{
					transaction.Rollback();
					response.Message = "Failed to sync module associations.";
					return response;
				}
				// The commit happens only after every transactional write has succeeded.
				transaction.Commit();
				response.Status = ResponseStatus.Success;
				response.Message = "PPE Item created successfully.";
				response.Data = new { Id = insertedPpeItemsId };
			}
			catch (Exception ex)
			{
				transaction?.Rollback();
				LogError(ex, null, "CreatePpeItemsAsync");
				response.Status = ResponseStatus.Error;
				response.Message = "An unexpected error occurred.";
			}
			finally
			{
				// The connection is closed whatever the outcome, so it is closed again before the
				// next call on this instance opens it.
				if (_conn.State == ConnectionState.Open)
				{
					_conn.Close();
				}
			}
			return response;
		}

		/// <summary>
		/// Applies a workflow trigger and edited fields to an existing item. The transition runs
		/// before any write, and its outcome decides the stored state. The record, checks row and
		/// associations are then updated in one transaction, while the UID, organisation, creator,
		/// creation time and status are copied from the stored record.
		/// </summary>
		public async Task<BaseResponse> UpdatePpeItemsAsync(int orgId, int ppeItemsId, UpdatePpeItemsRequestDto request)
		{
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			MySqlTransaction transaction = null;
			try
			{
				if (request == null)
				{
					response.Message = "Invalid request payload. Missing required fields.";
					return response;
				}
				OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(continueOnCapturedContext: false);
				if (org == null)
				{
					response.Message = "No Organisation found for given orgId";
					return response;
				}
				PpeItemsDbo existingPpeItems = await _ppeItemsRepo.GetPpeItemsByIdRecordAsync(orgId, ppeItemsId).ConfigureAwait(continueOnCapturedContext: false);
				int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PPE Items");
				if (existingPpeItems == null)
				{
					response.Message = "PPE Item not found.";
					return response;
				}
				string validationMessage = await ValidateUpdateInputAsync(request, orgId, moduleId).ConfigureAwait(continueOnCapturedContext: false);
				if (!string.IsNullOrWhiteSpace(validationMessage))
				{
					response.Message = validationMessage;
					return response;
				}
				Dictionary<string, List<string>> dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
				// The stored checks row supplies both the old value for the audit record and the
				// prior actions passed to the transition.
				PpeItemsChecksDbo oldChecks = await _ppeItemsRepo.GetPpeItemsChecksAsync(ppeItemsId);
				List<ActorActionEntryDto> oldActions = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
				List<int> userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
					.Where((UserMimetoRoleDBO x) => x.MimetoRoleId.HasValue)
					.Select((UserMimetoRoleDBO x) => x.MimetoRoleId.Value)
					.ToList();
				// The response object is passed in, so on failure it is returned exactly as the
				// handler left it; its status stays Fail unless the handler changed it.
				EntityStateTransitionResponseDto transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(orgId, moduleId, existingPpeItems.Id, existingPpeItems.PpeItemsState, _currentUserDetails.CurentUserId, userMimetoRoles, existingPpeItems.CreatedBy, request.Trigger, request.Comments, response, oldActions, dimensions, request.ActorContext).ConfigureAwait(continueOnCapturedContext: false);
				if (!transitionResult.IsSuccess)
				{
					return response;
				}
				bool isStateChanged = transitionResult.IsEntityStateChanged;
				string newState = transitionResult.NewState;
				int? newStateTypeId = transitionResult.NewStateTypeId;
				string nextUiScreen = transitionResult.NextUiScreen;
				TransitionOutcome? outcome = transitionResult.Outcome;
				// An AlreadyRecorded outcome returns Error with the handler's message before
				// anything is written.
				if (outcome == TransitionOutcome.AlreadyRecorded)
				{
					response.Message = transitionResult.ErrorMessage;
					response.Status = ResponseStatus.Error;
					return response;
				}
				// StateAdvanced and RejectedFinal store the handler's new state. ApprovalRecorded
				// stores the intermediate state from the approval progress, which is null when no
				// progress is returned. Any other outcome keeps the values read above.
				if (outcome == TransitionOutcome.StateAdvanced || outcome == TransitionOutcome.RejectedFinal)
				{
					newState = transitionResult.NewState;
					newStateTypeId = transitionResult.NewStateTypeId;
				}
				else if (outcome == TransitionOutcome.ApprovalRecorded)
				{
					newState = transitionResult.ApprovalProgress?.IntermediateState;
					newStateTypeId = transitionResult.ApprovalProgress?.IntermediateStateTypeId;
				}
				// A state change without a type id cannot be stored, because newStateTypeId.Value
				// is read below whenever isStateChanged is true.
				if (isStateChanged && !newStateTypeId.HasValue)
				{
					response.Status = ResponseStatus.Error;
					response.Message = "An unexpected error occurred.";
					return response;
				}
				int currentUserId = _currentUserDetails.CurentUserId;
				DateTime utcNow = DateTime.UtcNow;
				// The state fields change only when the transition reported a state change;
				// otherwise the stored state and type id are kept.
				PpeItemsDbo ppeItemsToUpdate = new PpeItemsDbo
				{
					Id = existingPpeItems.Id,
					Uid = existingPpeItems.Uid,
					OrganisationId = existingPpeItems.OrganisationId,
					SiteId = request.SiteId,
					CategoryId = request.CategoryId,
					PpeItemsState = (isStateChanged ? newState : existingPpeItems.PpeItemsState),
					PpeItemsStateTypeId = (isStateChanged ? newStateTypeId.Value : existingPpeItems.PpeItemsStateTypeId),
					CreatedOn = existingPpeItems.CreatedOn,
					ModifiedOn = utcNow,
					CreatedBy = existingPpeItems.CreatedBy,
					ModifiedBy = currentUserId,
					Status = existingPpeItems.Status
				};
				// Files from a section whose SectionType is comment go on the transition entry. If
				// several such sections exist, the last one's SectionFiles is used; if there are
				// none, the empty array is kept.
				JArray attachedFiles = new JArray();
				if (request.Checks?["Sections"] is JArray sectionsArray)
				{
					foreach (JObject section in sectionsArray)
					{
						if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
						{
							attachedFiles = section["SectionFiles"] as JArray;
						}

						if (section["Checks"] is JArray checksArray)
						{
							foreach (JObject check in checksArray)
							{
								if (string.Equals(check["Type"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
								{
									check["Value"]?.ToString();
								}
							}
						}
					}
				}

				UserOrganisationDBO transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
				// As in create, the first role goes on the audit entry, or null when the user has
				// no roles.
				int? audlogMimetoRoleId = userMimetoRoles.Count <= 0 ? new int?() : new int?(userMimetoRoles.First());
				Newtonsoft.Json.Linq.JToken location = GeoHelper.ExtractLocationFromChecks(request.Checks);
				AuditLogTransitionHistoryDbo transitionAudit = new AuditLogTransitionHistoryDbo
				{
					StateName = newState,
					WorkflowStateId = null,
					StateTypeId = newStateTypeId,
					Trigger = request.Trigger,
					UserId = _currentUserDetails.CurentUserId,
					UserName = transitionUserAuditLog?.DisplayName,
					UserMimetoRoleId = audlogMimetoRoleId,
					TransitionedAt = DateTime.UtcNow,
					CreatedByPicture = transitionUserAuditLog?.Photo,
					SectionFiles = attachedFiles,
					Location = location
				};
				// The stored checks JSON is parsed back into a token so the audit record holds the
				// old and new checks in the same form. It is null when no checks row exists.
				AuditLogPpeItemsDbo oldAuditLogPpeItemsDbo = new AuditLogPpeItemsDbo
				{
					Checks = ((oldChecks?.Checks != null) ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks) : null)
				};
				AuditLogRecordsDbo logObj = new AuditLogRecordsDbo
				{
					ModuleId = moduleId,
					EntityId = ppeItemsId,
					OrganisationId = orgId,
					OldValue = oldAuditLogPpeItemsDbo,
					NewValue = new AuditLogPpeItemsDbo
					{
						Checks = request.Checks
					},
					CreatedBy = _currentUserDetails.CurentUserId,
					CreatedByName = transitionUserAuditLog?.DisplayName,
					CreatedOn = DateTime.UtcNow,
					TransitionHistoryData = transitionAudit
				};
				await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(logObj);
				// The action entry falls back to the stored state name when the transition
				// produced no new state.
				string transitionStateName = (string.IsNullOrWhiteSpace(newState) ? existingPpeItems.PpeItemsState : newState);
				// Unlike create, this appends to the stored action history, passing the actor
				// context along with the request checks.
				string actionChecksJson = ActionChecksHelper.AppendAction(oldChecks?.ActionChecks, request.Checks, request.ActorContext, new ActionCheckEntryDto
				{
					UserId = currentUserId,
					UserName = transitionUserAuditLog?.DisplayName,
					StateName = transitionStateName,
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
				});
				string listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
				// The connection is opened only after the transition and audit steps, so only the
				// row writes share the transaction.
				_conn.Open();
				transaction = _conn.BeginTransaction();
				// Zero or fewer affected rows is treated as a failed update and rolled back.
				int affectedRows = await _ppeItemsRepo.UpdatePpeItemsAsync(ppeItemsToUpdate, transaction).ConfigureAwait(continueOnCapturedContext: false);
				if (affectedRows <= 0)
				{
					transaction.Rollback();
					response.Message = "Failed to update PPE Item.";
					return response;
				}
				// When the request has no checks, the stored checks row, including its action
				// history, is left unchanged.
				if (request.Checks != null)
				{
					string checksJson = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
					PpeItemsChecksDbo ppeItemsChecksToUpdate = new PpeItemsChecksDbo
					{
						PpeItemsId = ppeItemsId,
						OrganisationId = orgId,
						Checks = checksJson,
						ActionChecks = actionChecksJson,
						ListPageChecks = listPageChecksJson,
						CreatedOn = utcNow,
						ModifiedOn = utcNow,
						CreatedBy = currentUserId,
						ModifiedBy = currentUserId,
						Status = RecordStatus.Active
					};
					await _ppeItemsRepo.UpdatePpeItemsChecksAsync(ppeItemsChecksToUpdate, transaction).ConfigureAwait(continueOnCapturedContext: false);
				}

				// This is the same association sync as on create, with isUpdate true. A failure
				// rolls back both the record and the checks update.
				bool associationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, ppeItemsId, request.CategoryId, request.Checks, currentUserId, isUpdate: true).ConfigureAwait(continueOnCapturedContext: false);
				if (!associationSynced)
				{
					transaction.Rollback();
					response.Message = "Failed to sync module associations.";
					return response;
				}

				transaction.Commit();
				response.Status = ResponseStatus.Success;
				response.Message = "PPE Item updated successfully.";
				response.Data = new { Id = ppeItemsId };
				// The UI screen chosen by the transition is returned with the result so the client
				// can move on after the update.
				response.NextUiScreen = nextUiScreen;
			}
			catch (Exception ex)
			{
				transaction?.Rollback();
				LogError(ex, null, "UpdatePpeItemsAsync");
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
		/// Confirms the organisation exists, then returns the repository's details DTO as Data, or
		/// Fail with a not-found message.
		/// </summary>
		public async Task<BaseResponse> GetPpeItemsDetailsByIdAsync(int orgId, int ppeItemsId)
		{
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			try
			{
				OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(continueOnCapturedContext: false);
				if (org == null)
				{
					response.Message = "No Organisation found for given orgId";
					return response;
				}
				PpeItemsResponseDto record = await _ppeItemsRepo.GetPpeItemsDetailsByIdAsync(orgId, ppeItemsId).ConfigureAwait(continueOnCapturedContext: false);
				if (record == null)
				{
					response.Message = "PPE Item not found.";
					return response;
				}
				response.Status = ResponseStatus.Success;
				response.Data = record;
			}
			catch (Exception ex)
			{
				LogError(ex, null, "GetPpeItemsDetailsByIdAsync");
				response.Status = ResponseStatus.Error;
				response.Message = "An unexpected error occurred.";
			}
			return response;
		}

		/// <summary>
		/// Adjusts paging and access filters directly on the filter object and loads the page. It
		/// then converts stored JSON columns and attaches associated modules to each item.
		/// </summary>
		public async Task<BaseResponse> GetAllPpeItems(int orgId, PpeItemsFilterParamDto filter)
		{
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			try
			{
				OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(continueOnCapturedContext: false);
				if (org == null)
				{
					response.Message = "No Organisation found for given orgId";
					return response;
				}
				// A null filter becomes an empty one so the defaults below still apply.
				filter = filter ?? new PpeItemsFilterParamDto();
				int maximumRecordsPerPage = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
				// PageLimit is capped at the MAX_PAGE_LIMIT setting. A null limit stays null,
				// because comparing null with an int is false.
				filter.PageLimit = ((filter.PageLimit > maximumRecordsPerPage) ? new int?(maximumRecordsPerPage) : filter.PageLimit);
				// PageNumber is turned into a row offset. Example: limit 20 and page 3 give (3 -
				// 1) * 20 = 40. A missing or non-positive page counts as page 1, which gives
				// offset 0. With no positive limit, PageNumber is left as sent.
				if (filter.PageLimit > 0)
				{
					int pageNumber = ((filter.PageNumber > 0) ? filter.PageNumber.Value : 1);
					filter.PageNumber = (pageNumber - 1) * filter.PageLimit;
				}
				// When no site is requested, the filter uses every site the user can access rather
				// than every site in the organisation.
				if (filter.SiteIds == null || !filter.SiteIds.Any())
				{
					filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
				}
				int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PPE Items");
				// The requested category ids are replaced by the result of the base class's access
				// resolution for this user and module.
				filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds);
				if (filter.ShowPendingWithMe)
				{
					int currentUserId = _currentUserDetails.CurentUserId;
					List<int> pendingWithMeIds = _ppeItemsRepo.GetPendingWithMePpeItemsIds(orgId, moduleId, currentUserId);
					// When nothing is pending, the list is set to a single -1 instead of being
					// left empty, so the filter still receives a non-empty id list.
					filter.PendingWithMeIds = ((pendingWithMeIds.Any() == false) ? new List<int>
					{
						-1
					}: pendingWithMeIds);
				}
				PpeItemsListResponseDto ppeItemsList = await _ppeItemsRepo.GetAllPpeItemsAsync(orgId, filter).ConfigureAwait(continueOnCapturedContext: false);
				// Stored action and list-page JSON are converted on each item through getter and
				// setter delegates. The null-conditional passes a null list straight through.
				ActionChecksHelper.NormalizeActionChecksOnList(ppeItemsList?.PpeItemsList, (PpeItemsResponseDto x) => x.ActionChecks, delegate (PpeItemsResponseDto x, object v)
				{
					x.ActionChecks = v;
				});
				ListPageChecksHelper.NormalizeListPageChecksOnList(ppeItemsList?.PpeItemsList, (PpeItemsResponseDto x) => x.ListPageChecks, delegate (PpeItemsResponseDto x, object v)
				{
					x.ListPageChecks = v;
				});
				await AttachAssociatedModulesToPpeItemsListAsync(orgId, moduleId, ppeItemsList?.PpeItemsList).ConfigureAwait(continueOnCapturedContext: false);
				response.Status = ResponseStatus.Success;
				response.Data = ppeItemsList;
			}
			catch (Exception ex)
			{
				LogError(ex, null, "GetAllPpeItems");
				response.Status = ResponseStatus.Error;
				response.Message = "An unexpected error occurred.";
			}
			return response;
		}

		/// <summary>
		/// Soft-deletes the item and its checks row. The organisation and the record must both
		/// exist before the transaction starts.
		/// </summary>
		public async Task<BaseResponse> DeletePpeItemsAsync(int orgId, int ppeItemsId)
		{
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			MySqlTransaction transaction = null;
			try
			{
				OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(continueOnCapturedContext: false);
				if (org == null)
				{
					response.Message = "No Organisation found for given orgId";
					return response;
				}
				PpeItemsDbo existingPpeItems = await _ppeItemsRepo.GetPpeItemsByIdRecordAsync(orgId, ppeItemsId).ConfigureAwait(continueOnCapturedContext: false);
				if (existingPpeItems == null)
				{
					response.Message = "PPE Item not found.";
					return response;
				}
				int currentUserId = _currentUserDetails.CurentUserId;
				_conn.Open();
				transaction = _conn.BeginTransaction();
				// A false result is reported as not found after rolling back.
				bool softDeleted = await _ppeItemsRepo.SoftDeletePpeItemsAsync(orgId, ppeItemsId, currentUserId, transaction).ConfigureAwait(continueOnCapturedContext: false);
				if (!softDeleted)
				{
					transaction.Rollback();
					response.Message = "PPE Item not found.";
					return response;
				}
				// The checks row is soft-deleted in the same transaction, so both rows change
				// together or neither does.
				await _ppeItemsRepo.SoftDeletePpeItemsChecksByPpeItemsIdAsync(ppeItemsId, currentUserId, transaction).ConfigureAwait(continueOnCapturedContext: false);
				transaction.Commit();
				response.Status = ResponseStatus.Success;
				response.Message = "PPE Item deleted successfully.";
			}
			catch (Exception ex)
			{
				transaction?.Rollback();
				LogError(ex, null, "DeletePpeItemsAsync");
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
		/// Reads PageFlags as a JSON array of objects and takes the first object with a
		/// PpeItemsUIDFormatOptions key. Newtonsoft turns nested objects held in object values into
		/// JObject, which is why the value is cast before ToObject. A missing entry, a non-object
		/// value or an empty Attributes list throws InvalidOperationException.
		/// </summary>
		private async Task<PpeItemsUidFormatOptions> GetPpeItemsUidFormatOptionsAsync(int orgId)
		{
			OrganisationPreferences preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(continueOnCapturedContext: false);
			List<Dictionary<string, object>> pagesFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
			Dictionary<string, object> ppeItemsUidFormatOptions = pagesFlags.FirstOrDefault((Dictionary<string, object> p) => p.ContainsKey("PpeItemsUIDFormatOptions"));
			if (ppeItemsUidFormatOptions == null)
			{
				throw new InvalidOperationException("PpeItemsUIDFormatOptions not found in PageFlags.");
			}
			var formatOptions = (ppeItemsUidFormatOptions["PpeItemsUIDFormatOptions"] as JObject)?.ToObject<PpeItemsUidFormatOptions>();
			if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
			{
				throw new InvalidOperationException("Invalid PPE Item UID format configuration.");
			}
			return formatOptions;
		}

		/// <summary>
		/// Joins parts in Attributes order using Separator, which defaults to /. Example: with
		/// OrganisationShortCode, SiteShortCode, PpeItemsTypeShortCode, CurrentYear and
		/// FiveDigitSerialNumber, and codes ORG, S1 and GLV, the prefix is ORG/S1/GLV/YY. If
		/// ORG/S1/GLV/YY/00012 is the highest existing match, the result is ORG/S1/GLV/YY/00013.
		/// </summary>
		private async Task<string> GeneratePpeItemsUidAsync(int orgId, PpeItemsShortCodesDto shortCodes, PpeItemsUidFormatOptions formatOptions, string checkValue)
		{
			string separator = formatOptions.Separator ?? "/";
			List<string> optionalAttributes = formatOptions.OptionalAttributes ?? new List<string>();
			List<string> parts = new List<string>();
			foreach (string attribute in formatOptions.Attributes)
			{
				// A site code is skipped only when it is both optional and empty. A required but
				// empty site code is added as null, which string.Join writes as an empty part,
				// producing two adjacent separators.
				if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
				{
					continue;
				}
				// An empty type code is skipped whether or not it is optional.
				if (attribute == "PpeItemsTypeShortCode" && string.IsNullOrEmpty(shortCodes.PpeItemsTypeShortCode))
				{
					continue;
				}
				switch (attribute)
				{
					case "OrganisationShortCode":
						parts.Add(shortCodes.OrganisationShortCode);
						// Each case continues to the next attribute, so the throw after the switch
						// is reached only when the name matched no case.
						continue;
					case "SiteShortCode":
						parts.Add(shortCodes.SiteShortCode);
						continue;
					case "PpeItemsTypeShortCode":
						parts.Add(shortCodes.PpeItemsTypeShortCode);
						continue;
					case "CurrentYear":
						// Takes the last two digits of the UTC year from its four-digit form.
						parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
						continue;
					case "PpeItems_SSC":
						parts.Add("PPI");
						continue;
					case "CheckValue":
						parts.Add(checkValue);
						continue;
					// The serial is not placed here; it is always appended as the last part below,
					// wherever it appears in Attributes.
					case "FiveDigitSerialNumber":
						continue;
				}
				// An unknown attribute name throws, which fails the whole create through the
				// caller's catch.
				throw new InvalidOperationException($"Unknown PPE Item UID attribute: {attribute}.");
			}
			bool usesCheckValue = formatOptions.Attributes.Contains("CheckValue");
			// A CheckValue UID without FiveDigitSerialNumber gets no serial. Every other
			// combination gets one, including formats with neither attribute.
			if (usesCheckValue && !formatOptions.Attributes.Contains("FiveDigitSerialNumber"))
			{
				return string.Join(separator, parts);
			}
			string basePrefix = string.Join(separator, parts);
			// All existing UIDs of the organisation are scanned in memory to find the highest
			// serial under this prefix.
			List<string> existingUids = await _ppeItemsRepo.GetExistingPpeItemsUidsAsync(orgId).ConfigureAwait(continueOnCapturedContext: false);
			List<int> serialNumbers = new List<int>();
			foreach (string existingUid in existingUids)
			{
				// When CheckValue is part of the UID, the prefix match ignores case, so values
				// that differ only in case share one serial sequence. Otherwise the match is
				// case-sensitive.
				bool matches = (usesCheckValue ? existingUid.StartsWith(basePrefix + separator, StringComparison.OrdinalIgnoreCase) : existingUid.StartsWith(basePrefix + separator));
				// A UID counts only if its whole remainder after the prefix and separator parses
				// as an int. For example, ORG/S1/GLV/YY/00007/A is ignored.
				if (matches && int.TryParse(existingUid.Substring((basePrefix + separator).Length), out int serialNumber))
				{
					serialNumbers.Add(serialNumber);
				}
			}
			int defaultSerialNumber = 1;
			// The first item under a prefix gets 1. After that the next serial is the highest
			// found plus one, so gaps below the highest are not reused.
			int nextSerialNumber = (serialNumbers.Any() ? (serialNumbers.Max() + 1) : defaultSerialNumber);
			// D5 pads to at least five digits: 13 becomes 00013, while 123456 stays six digits.
			parts.Add(nextSerialNumber.ToString("D5"));
			return string.Join(separator, parts);
		}

		/// <summary>
		/// Returns null when valid, otherwise the first failing message. It checks the organisation
		/// and site, then that the category id is positive and valid for this organisation and
		/// module.
		/// </summary>
		private async Task<string> ValidateCreateInputAsync(CreatePpeItemsRequestDto request, int orgId, int moduleId)
		{
			string validationMessage = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(continueOnCapturedContext: false);
			if (!string.IsNullOrWhiteSpace(validationMessage))
			{
				return validationMessage;
			}
			// A category id of zero or less is rejected without a repository lookup.
			if (request.CategoryId <= 0)
			{
				return "At least one PPE Item type is required.";
			}
			bool valid = await _ppeItemsRepo.IsValidPpeItemsCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(continueOnCapturedContext: false);
			if (!valid)
			{
				return "One or more PPE Item type ids are invalid.";
			}
			return null;
		}

		/// <summary>
		/// Applies the same checks as ValidateCreateInputAsync, in the same order, to the update
		/// request.
		/// </summary>
		private async Task<string> ValidateUpdateInputAsync(UpdatePpeItemsRequestDto request, int orgId, int moduleId)
		{
			string validationMessage = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(continueOnCapturedContext: false);
			if (!string.IsNullOrWhiteSpace(validationMessage))
			{
				return validationMessage;
			}
			if (request.CategoryId <= 0)
			{
				return "At least one PPE Item type is required.";
			}
			bool valid = await _ppeItemsRepo.IsValidPpeItemsCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(continueOnCapturedContext: false);
			if (!valid)
			{
				return "One or more PPE Item type ids are invalid.";
			}
			return null;
		}

		/// <summary>
		/// The site lookup is scoped to the organisation, so a site id belonging to another
		/// organisation fails here.
		/// </summary>
		private async Task<string> ValidateOrganisationAndSiteAsync(int orgId, int siteId)
		{
			OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(continueOnCapturedContext: false);
			if (org == null)
			{
				return "No Organisation found for given orgId";
			}
			LocationDBO location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, siteId);
			if (location == null)
			{
				return "Site not found or inactive for given site Id";
			}
			return null;
		}

		/// <summary>
		/// Fetches associations for all listed items in one batched call keyed by item id. Items
		/// without an entry get an empty list, so AssociatedModules is not null for any item
		/// afterwards.
		/// </summary>
		private async Task AttachAssociatedModulesToPpeItemsListAsync(int orgId, int moduleId, List<PpeItemsResponseDto> ppeItemsList)
		{
			if (ppeItemsList == null || !ppeItemsList.Any())
			{
				return;
			}
			List<int> ppeItemsIds = ppeItemsList.Select((PpeItemsResponseDto i) => i.Id).ToList();
			Dictionary<int, List<AssociatedModuleRecordDto>> associatedModulesByPpeItemsId = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, ppeItemsIds).ConfigureAwait(continueOnCapturedContext: false);
			foreach (PpeItemsResponseDto ppeItem in ppeItemsList)
			{
				if (associatedModulesByPpeItemsId.TryGetValue(ppeItem.Id, out var associatedModules))
				{
					ppeItem.AssociatedModules = associatedModules;
				}
				else
				{
					ppeItem.AssociatedModules = new List<AssociatedModuleRecordDto>();
				}
			}
		}

		/// <summary>
		/// Resolves the module id by name on each call; both export methods use it.
		/// </summary>
		private int GetPpeItemsModuleId()
		{
			return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PPE Items");
		}

		/// <summary>
		/// Exports the filtered list to CSV. It uses the same repository query as the list page,
		/// but filter preparation goes to the export helper, which receives callbacks for the
		/// user's accessible sites and categories.
		/// </summary>
		public async Task<BaseResponse> ExportPpeItemsAsync(int orgId, PpeItemsFilterParamDto filter)
		{
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			try
			{
				OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
				OrganisationDBO org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(continueOnCapturedContext: false);
				if (org == null)
				{
					response.Message = "No Organisation found for given orgId";
					return response;
				}
				int moduleId = GetPpeItemsModuleId();
				int currentUserId = _currentUserDetails.CurentUserId;
				filter = V2ModuleExportHelper.PrepareExportFilter(filter ?? new PpeItemsFilterParamDto(), () => new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, currentUserId), (List<int> categoryIds) => ResolveAccessibleModuleTypeIds(_connectionString, currentUserId, orgId, moduleId, categoryIds));
				PpeItemsListResponseDto exportData = await _ppeItemsRepo.GetAllPpeItemsAsync(orgId, filter).ConfigureAwait(continueOnCapturedContext: false);
				// An empty result returns Fail with a not-found message instead of producing an
				// empty file.
				if (exportData?.PpeItemsList == null || !exportData.PpeItemsList.Any())
				{
					response.Message = "PPE Item not found.";
					return response;
				}
				await AttachAssociatedModulesToPpeItemsListAsync(orgId, moduleId, exportData.PpeItemsList).ConfigureAwait(continueOnCapturedContext: false);
				// Times are converted to the organisation's time zone before formatting, so the
				// CSV shows local times. The same time zone is also passed to the save step.
				string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
				foreach (PpeItemsResponseDto record in exportData.PpeItemsList)
				{
					record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
					record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);
				}
				string filePath = V2ModuleExportHelper.SaveCsvAndUpload(BuildPpeItemsDataTable(exportData.PpeItemsList), "TELMEVO_PPE_Items_", V2ModuleExportHelper.GetExportsFolder(ExportsFolderConfigKey, DefaultExportsFolder), timeZone);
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
				LogError(ex, null, "ExportPpeItemsAsync");
				response.Status = ResponseStatus.Error;
				response.Message = "An unexpected error occurred.";
			}
			return response;
		}

		/// <summary>
		/// Writes one row per record in a fixed column order. Null text becomes an empty string,
		/// and dates use a 12-hour clock with an AM/PM marker. Department is read from the
		/// associated modules, so this must run after AttachAssociatedModulesToPpeItemsListAsync.
		/// </summary>
		private static DataTable BuildPpeItemsDataTable(List<PpeItemsResponseDto> records)
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("PPE Item UID");
			dt.Columns.Add("Created On");
			dt.Columns.Add("Modified On");
			dt.Columns.Add("Site");
			dt.Columns.Add("Department");
			dt.Columns.Add("Raised by");
			dt.Columns.Add("Category");
			dt.Columns.Add("Status");
			foreach (PpeItemsResponseDto record in records)
			{
				DataRow row = dt.NewRow();
				row["PPE Item UID"] = record.Uid ?? string.Empty;
				row["Created On"] = record.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
				row["Modified On"] = record.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
				row["Site"] = record.SiteName ?? string.Empty;
				row["Department"] = V2ModuleExportHelper.ResolveDepartment(record.AssociatedModules);
				row["Raised by"] = record.InitiatedByName ?? string.Empty;
				row["Category"] = record.CategoryName ?? string.Empty;
				row["Status"] = record.PpeItemsStatusName ?? string.Empty;
				dt.Rows.Add(row);
			}
			return dt;
		}

		/// <summary>
		/// Renders one item to PDF through the export helper. A missing item sets ErrorCode and
		/// HTTP 404 instead of a message.
		/// </summary>
		public async Task<BaseResponse> ExportPpeItemsPDFAsync(int orgId, int ppeItemsId)
		{
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			try
			{
				OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
				OrganisationDBO org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(continueOnCapturedContext: false);
				if (org == null)
				{
					response.Message = "No Organisation found for given orgId";
					return response;
				}
				PpeItemsResponseDto record = await _ppeItemsRepo.GetPpeItemsDetailsByIdAsync(orgId, ppeItemsId).ConfigureAwait(continueOnCapturedContext: false);
				if (record == null)
				{
					response.ErrorCode = ErrorCode.PPE_ITEM_NOT_FOUND;
					response.HttpStatusCode = 404;
					return response;
				}
				string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
				record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
				record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);
				// The transition history is fetched as a string and passed to the renderer
				// together with the checks and the metadata.
				string transitionHistory = await _ppeItemsRepo.GetPpeItemsTransitionHistoryAsync(record.Id).ConfigureAwait(continueOnCapturedContext: false);
				string filePath = await V2ModuleExportHelper.RenderPdfAndUploadAsync(new V2ModulePdfExportRequest
				{
					ConnectionString = _connectionString,
					OrgId = orgId,
					ModuleId = GetPpeItemsModuleId(),
					ModuleKey = "PPE Items",
					RecordId = record.Id,
					Uid = record.Uid,
					CategoryId = record.CategoryId,
					CategoryName = record.CategoryName,
					Checks = record.Checks,
					TransitionHistory = transitionHistory,
					FileNamePrefix = "TELMEVO_PPE_Items_",
					ExportsFolder = V2ModuleExportHelper.GetExportsFolder(ExportsFolderConfigKey, DefaultExportsFolder),
					TimeZone = timeZone,
					Metadata = BuildJsReportMetadata(record, org),
					LogInfo = delegate (string msg)
					{
						// Log output from the helper is routed to this class's logger under this
						// method's name.
						LogInfo(msg, null, "ExportPpeItemsPDFAsync");
					},
					LogError = delegate (Exception err)
					{
						LogError(err, null, "ExportPpeItemsPDFAsync");
					}
				}).ConfigureAwait(continueOnCapturedContext: false);
				// An empty path from the renderer is returned as a Fail.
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
				LogError(ex, null, "ExportPpeItemsPDFAsync");
				response.Message = "An unexpected error occurred.";
				response.Status = ResponseStatus.Error;
			}
			return response;
		}

		/// <summary>
		/// Builds a flat metadata object for the report template. Null strings become empty
		/// strings, and dates use the round-trip format o after the caller's time zone conversion.
		/// </summary>
		private static JObject BuildJsReportMetadata(PpeItemsResponseDto record, OrganisationDBO org)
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
				["StatusName"] = record.PpeItemsStatusName ?? string.Empty,
				["CreatedOn"] = record.CreatedOn.ToString("o"),
				["ModifiedOn"] = record.ModifiedOn.ToString("o"),
				["InitiatedBy"] = record.InitiatedBy,
				["InitiatedByName"] = record.InitiatedByName ?? string.Empty
			};
		}
	}
}
