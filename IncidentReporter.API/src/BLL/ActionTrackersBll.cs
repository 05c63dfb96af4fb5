/*
 * Creates, fetches and lists action trackers. Creation checks the request, organisation, start
 * trigger, sites and category short codes, then works out one workflow start state for the whole
 * batch, generates per-site UIDs and builds the tracker rows. It then writes each tracker with its
 * checks, module associations, assignees and departments inside a single MySQL transaction on the
 * instance's shared connection, rolling everything back if any step fails. Fetching one tracker
 * parses its stored JSON columns and attaches attachments, assignees, departments and its primary
 * association. Listing applies access, visibility, site, paging and time-zone rules to the filter
 * before querying, then enriches each row from several lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using System.Configuration;
using IncidentReporter.API.Models;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class ActionTrackersBll : BaseBLL
    {
        /// <summary>
        /// Identity of the caller: CurentUserId fills audit columns, role lookup, "pending with me"
        /// and show-own filtering. Only the first constructor sets it, so creation and listing need
        /// that constructor.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        private readonly  ActionTrackersRepo _actionTrackersRepo;

		/// <summary>
		/// One connection per instance. Creation opens it for its transaction and its finally block
		/// closes it again; the list path hands it to repositories.
		/// </summary>
		private readonly MySqlConnection _conn;
		public ActionTrackersBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
			_actionTrackersRepo = new IncidentReporter.DAL.Repositories.ActionTrackersRepo(_connectionString);
			_conn = new MySqlConnection(_connectionString);
			_currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Leaves _currentUserDetails null, so this instance can only serve paths that never read
        /// the current user, such as fetching a tracker by ID.
        /// </summary>
        public ActionTrackersBll(string connectionString)
        {
            _connectionString = connectionString;
            _actionTrackersRepo = new IncidentReporter.DAL.Repositories.ActionTrackersRepo(_connectionString);
			_conn = new MySqlConnection(_connectionString);
		}

		/// <summary>
		/// Creates one tracker per site of the request, per tracker entry and (when the organisation allows
		/// multi creation) per row of the checks' MultiRecordValues, all in the workflow's start state, with their
		/// checks, assignees, departments and linked records, in one transaction.
		/// </summary>
		public async Task<BaseResponse> CreateActionTrackerAsync(int orgId, RequestActionTrackerDto request)
		{
			BaseResponse response = new BaseResponse(ResponseStatus.Fail);
			MySqlTransaction transaction = null;

			try
			{
				// All validation happens before the connection is opened. Early returns therefore
				// leave the transaction null and the connection closed.
				if (request == null || request.SiteIds == null || !request.SiteIds.Any())
				{
					response.Message = "Invalid request payload. Missing required fields.";
					return response;
				}

				var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
				if (org == null)
				{
					response.Message = "Please provide valid organisation id";
					return response;
				}

				if (string.IsNullOrWhiteSpace(request.StartTrigger))
				{
					response.Message = "Start trigger for record is not found.";
					return response;
				}

				// The module ID is resolved by name and reused for short codes, workflow
				// dimensions and association rows.
				var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Action Trackers");
				var sitesRepo = new IncidentsRepo(_connectionString);
				// Sites are checked one at a time. If any single site is unknown, the whole
				// request is rejected and nothing is created.
				if (request.SiteIds.Any(siteId => sitesRepo.GetLocationByOrgIdAndId(orgId, siteId) == null))
				{
					response.Message = "Site not found or inactive for given site Id";
					return response;
				}

				// A null result is treated as an unknown category, not as an empty list of codes.
				var shortCodes = await _actionTrackersRepo.GetActionTrackerShortCodesAsync(orgId, moduleId, request.CategoryId, request.SiteIds);
				if (shortCodes == null)
				{
					response.Message = "Action tracker category not found by ID";
					return response;
				}

				// The grouped entries must come back in the same order as the rows
				// PrepareActionTrackers builds from them, because the insert loop pairs
				// trackers[i] with actionTrackers[i]. When grouping fails, groupingError carries
				// the reason.
				var trackers = GroupActionTrackers(request, GetActionTrackerPageFlag(orgId, "AllowMultiCreation"), out string groupingError);
				if (trackers == null || !trackers.Any())
				{
					response.Message = groupingError ?? "No action trackers given to create.";
					return response;
				}

				var currentUserId = _currentUserDetails.CurentUserId;
				// Only role rows that actually hold a role ID are passed to the workflow.
				var userMimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(currentUserId, orgId)
					.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();
				// The start state is worked out once and every tracker in the batch gets the same
				// state and recorded action.
				var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto
				{
					Dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId),
					StartTriggerName = request.StartTrigger,
					User = new UserContextDto { UserId = currentUserId, Roles = userMimetoRoles }
				}).ConfigureAwait(false);
				if (!initialStateResult.IsSuccess)
				{
					response.Message = initialStateResult.ErrorMessage;
					return response;
				}

				// A single timestamp is taken so that every row written in this batch shares the
				// same created and modified time.
				var now = DateTime.UtcNow;
				var context = new ActionTrackerBulkContext
				{
					OrgId = orgId,
					ModuleId = moduleId,
					CategoryId = request.CategoryId,
					StateName = initialStateResult.StateName,
					StateTypeId = initialStateResult.StateTypeId,
					Now = now,
					UserId = currentUserId
				};
				// UIDs are generated before the transaction starts, so this step is outside the
				// rollback.
				var siteUidMap = await GenerateBulkUidsPerSite(orgId, shortCodes, trackers);
				var actionTrackers = PrepareActionTrackers(trackers, siteUidMap, context);
				var userDetails = await new UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId);
				int departmentsModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Departments");

				// The connection is opened only after all reads are done, so the transaction
				// covers just the inserts below.
				_conn.Open();
				transaction = _conn.BeginTransaction();

				var ids = new List<int>();
				// Index i walks both lists together: actionTrackers holds the rows to insert and
				// trackers holds the request entries they came from.
				for (int i = 0; i < actionTrackers.Count; i++)
				{
					var tracker = actionTrackers[i];
					var source = trackers[i];
					// The record the tracker was raised from (another module's record, its section and check).
					tracker.ModuleId = source.ModuleId;
					tracker.EntityId = source.EntityId;
					tracker.SectionId = source.SectionId;
					tracker.CheckId = source.CheckId;

					// A non-positive ID aborts the batch. The rollback also removes every tracker
					// already inserted earlier in this loop.
					var id = await _actionTrackersRepo.InsertActionTrackerAsync(tracker, _conn, transaction);
					if (id <= 0)
					{
						transaction.Rollback();
						response.Message = "Failed to create Action Tracker";
						return response;
					}
					ids.Add(id);

					// Trackers without checks get no checks row, no action history and no
					// association sync.
					if (source.Checks != null)
					{
						// Passing null as the existing history starts a new action log whose first
						// entry is the start-state action. If the workflow recorded no action,
						// those fields are left null.
						var actionChecks = ActionChecksHelper.AppendAction(null, source.Checks, null, new ActionCheckEntryDto
						{
							UserId = currentUserId,
							UserName = userDetails?.DisplayName,
							StateName = context.StateName,
							DynamicActor = initialStateResult.RecordedAction?.DynamicActorKey,
							TimestampUtc = now,
							ActionType = initialStateResult.RecordedAction?.ActionType,
							TransitionId = initialStateResult.RecordedAction?.TransitionId,
							Trigger = initialStateResult.RecordedAction?.Trigger,
							MatchedRuleId = initialStateResult.RecordedAction?.MatchedRuleId,
							StageOrder = initialStateResult.RecordedAction?.StageOrder,
							IsFinalizingAction = initialStateResult.RecordedAction?.IsFinalizingAction,
							GroupKey = initialStateResult.RecordedAction?.GroupKey,
							Comments = initialStateResult.RecordedAction?.Comments,
							ActedOn = initialStateResult.RecordedAction?.ActedOn
						});
						// Three forms are stored: the raw checks JSON, the action history, and a
						// list-page projection built from the same checks.
						await _actionTrackersRepo.InsertTrackerChecksAsync(new ActionTrackerChecksDbo
						{
							ActionTrackerId = id,
							OrganisationId = orgId,
							Checks = JsonConvert.SerializeObject(source.Checks),
							ActionChecks = actionChecks,
							ListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(source.Checks),
							CreatedOn = now,
							ModifiedOn = now,
							CreatedBy = currentUserId,
							ModifiedBy = currentUserId,
							Status = RecordStatus.Active
						}, _conn, transaction);

						// If the association sync reports failure, the whole batch is rolled back,
						// including trackers created earlier in this call.
						if (!await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, id, (int?)request.CategoryId,
								GetActionTrackerAssociationChecks(source.Checks), currentUserId, isUpdate: false))
						{
							transaction.Rollback();
							response.Message = "Failed to sync module associations.";
							return response;
						}
					}

					if (source.AssignedTo != null && source.AssignedTo.Any())
					{
						await _actionTrackersRepo.InsertActionTrackerAssigneesAsync(source.AssignedTo.Select(userId => new ActionTrackersAssigneesDbo
						{
							ActionTrackerId = id,
							AssignedTo = userId,
							OrganisationId = orgId,
							CreatedOn = now,
							ModifiedOn = now,
							CreatedBy = currentUserId,
							ModifiedBy = currentUserId,
							Status = RecordStatus.Active
						}).ToList(), _conn, transaction);
					}

					if (source.Department != null && source.Department.Any())
					{
						await ModuleAssociationHelper.UpsertActionTrackerDepartmentAssociationsAsync(_conn, transaction, orgId, moduleId,
							departmentsModuleId, id, source.Department, currentUserId, isUpdate: false);
					}
				}

				// Committing only after the loop makes the batch all-or-nothing.
				transaction.Commit();

				response.Status = ResponseStatus.Success;
				response.Message = "Action Tracker record successfully created.";
				// ids cannot be empty here, because at least one tracker was grouped and every
				// successful insert adds its ID. "id" is the first ID created; "ids" lists them
				// all in creation order.
				response.Data = new { id = ids.First(), ids };
			}
			catch (Exception ex)
			{
				// The transaction is still null if the exception happened before BeginTransaction,
				// hence the null-conditional call.
				transaction?.Rollback();
				response.Status = ResponseStatus.Error;
				response.Message = "An unexpected error occurred.";
				LogError(ex, null, nameof(CreateActionTrackerAsync));
			}
			finally
			{
				// Closing in finally covers success, early returns and exceptions alike, so the
				// same instance can open the connection again on its next call.
				if (_conn.State == System.Data.ConnectionState.Open)
				{
					_conn.Close();
				}
			}
			return response;
		}

        public async Task<BaseResponse> GetActionTrackerByIdAsync(int orgId, int actionTrackerId)
        {

            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

				var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Action Trackers");
				var actionTracker = await _actionTrackersRepo.GetActionTrackersDetailsByIdAsync(orgId, moduleId, actionTrackerId);

				if (actionTracker == null)
                {
                    response.Message = "Action tracker not found by given ID";
                    return response;
                }

				// Attachments are looked up by tracker ID and the ActionTrackers entity type.
				actionTracker.Attachments = _actionTrackersRepo.GetActionTrackerAttachments(actionTrackerId, EntityType.ActionTrackers);

                // Parse Checks JSON if not null
                if (actionTracker.Checks != null)
                {
                    // The raw string is cleared after parsing, so the response carries only the
                    // parsed JSON form.
                    actionTracker.ChecksJson = JsonConvert.DeserializeObject<JToken>(actionTracker.Checks ?? "[]");
                    actionTracker.Checks = null;
                }
                // The literal text "null" is skipped. If the action history is not valid JSON, it
                // is returned as a plain JSON string token instead of failing the request.
                if (!string.IsNullOrWhiteSpace(actionTracker.ActionChecksString) && actionTracker.ActionChecksString != "null")
                {
                    try
                    {
                        actionTracker.ActionChecks = JsonConvert.DeserializeObject<JToken>(actionTracker.ActionChecksString);
                    }
                    catch (JsonException)
                    {
                        actionTracker.ActionChecks = (JToken)actionTracker.ActionChecksString;
                    }
                }
				// This column has no inner catch, so invalid JSON reaches the outer catch and
				// turns the whole call into an Error response.
				if (!string.IsNullOrWhiteSpace(actionTracker.ListPageChecksString) && actionTracker.ListPageChecksString != "null")
				{
					actionTracker.ListPageChecks = JsonConvert.DeserializeObject<JToken>(actionTracker.ListPageChecksString ?? "[]");
				}

				//Get Assignees
				actionTracker.AssignedTo = await _actionTrackersRepo.GetActionTrackerAssigneesAsync(actionTrackerId);

                //Get Departments
                var departmentsModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Departments");
                // Departments are resolved through the association between the Action Trackers
                // module and the Departments module.
                actionTracker.Department = await _actionTrackersRepo.GetActionTrackerDepartmentIdsAsync(orgId, actionTrackerId, moduleId, departmentsModuleId);

                // A single-entry map from tracker ID to category is passed with no preloaded
                // associated modules, unlike the list path.
                var primaryAssociations = await ModuleAssociationHelper.GetPrimaryAssociationsAsync(_connectionString, orgId, moduleId,
                    new Dictionary<int, int> { { actionTracker.Id, actionTracker.CategoryId } }, null).ConfigureAwait(false);
                // If the helper returns nothing for this tracker, PrimaryAssociation is left
                // unset.
                if (primaryAssociations.TryGetValue(actionTracker.Id, out var primaryAssociation))
                {
                    actionTracker.PrimaryAssociation = primaryAssociation;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Action tracker fetched successfully.";
                response.Data = new { ActionTrackers = actionTracker };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetActionTrackerByIdAsync));
            }
            return response; 
        }

		public async Task<BaseResponse> GetActionTrackersAsync(int orgId, ActionTrackerListFilter objActionTrackerFilter)
		{
			// The response starts as Success; only an exception changes its status.
			var response = new BaseResponse(ResponseStatus.Success);

			try
			{
				// If the setting is missing, Convert.ToInt32 returns 0. The cap below then turns
				// any positive page limit into 0, which skips paging.
				var maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
				int recordCount = 0;

				// Ensure filter is not null
				objActionTrackerFilter = objActionTrackerFilter ?? new ActionTrackerListFilter();
				objActionTrackerFilter.OrgId = orgId;

				// Handle "pending with me" filter
				if (objActionTrackerFilter.ShowPendingWithMe)
				{
					objActionTrackerFilter.CurrentUserId = _currentUserDetails.CurentUserId;
				}

				var siteRepo = new IncidentsRepo(_conn);
				var organisationRepo = new OrganisationRepo(_conn);

				int alratecModule = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Action Trackers");

				// The requested categories are narrowed to those the current user is allowed to
				// see for this module.
				objActionTrackerFilter.CategoryId = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, alratecModule, objActionTrackerFilter.CategoryId, true);
				int currentUserId = _currentUserDetails.CurentUserId;
				// When the visibility rules say so, results are limited to the current user's own
				// records.
				if (VisibilityQueryHelper.ShouldApplyShowOwnFilter(_conn, orgId, currentUserId, alratecModule))
				{
					objActionTrackerFilter.ShowOwnUserId = currentUserId;
				}

				// Apply site restrictions if needed
				if (objActionTrackerFilter.SiteId == null || !objActionTrackerFilter.SiteId.Any())
				{
					// An empty site filter means every site the user can access, never every site
					// in the organisation.
					objActionTrackerFilter.SiteId = siteRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
				}

				// Pagination logic
				objActionTrackerFilter.PageLimit = objActionTrackerFilter.PageLimit > maxPageLimit ? maxPageLimit : objActionTrackerFilter.PageLimit;
				// PageNumber is reused as a row offset. For example, page 3 with limit 20 gives
				// (3-1)*20 = 40, and a page of 0 or below counts as page 1, giving offset 0.
				if (objActionTrackerFilter.PageLimit > 0)
				{
					var pageNumber = objActionTrackerFilter.PageNumber > 0 ? objActionTrackerFilter.PageNumber : 1;
					objActionTrackerFilter.PageNumber = (pageNumber - 1) * objActionTrackerFilter.PageLimit;
				}

				// Timezone handling
				var timeZoneString = organisationRepo.GetTimeZoneByOrgId(objActionTrackerFilter.OrgId);
				// An unknown or null time-zone ID throws here, which ends up as an Error response.
				var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneString);
				NormalizeDateFilterToUtc(objActionTrackerFilter, timeZoneInfo);

				// Fetch Action Trackers data
				var data = _actionTrackersRepo.Get(objActionTrackerFilter, out recordCount);

				// The JSON columns are normalised and parsed before the emptiness check below, so
				// these helpers receive the list as the repository returned it.
				IncidentReporter.API.Helpers.ActionChecksHelper.NormalizeActionChecksOnList(data, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
				IncidentReporter.API.Helpers.ListPageChecksHelper.ParseListPageChecksStringOnList(data, x => x.ListPageChecksString, (x, v) => x.ListPageChecks = v);

				if (data != null && data.Any())
				{
					var actionTrackerIds = data.Select(x => x.Id).ToList();

					var assigneeRecords = _actionTrackersRepo.GetActionTrackerAssigneesByActionTrackerIds(actionTrackerIds);

					// Create a dictionary for quick lookup of assignees by action tracker ID
					var assigneesDict = assigneeRecords
						.GroupBy(x => x.ActionTrackerId)
						.ToDictionary(g => g.Key, g => g.ToList());

					// Enrich action trackers with assignees
					foreach (var correctiveActionSite in data)
					{
						// Trackers with no assignee rows keep AssignedToUsers unset rather than
						// getting an empty string.
						if (assigneesDict.ContainsKey(correctiveActionSite.Id))
						{
							var namesList = assigneesDict[correctiveActionSite.Id]
								.Select(x => x.AssignedToDisplayName)
								.ToList();
							// Display names are joined in row order, for example "Ann, Bob".
							correctiveActionSite.AssignedToUsers = string.Join(", ", namesList);
						}
					}

					var _taltetorRepo = new TaltetorRepo(_conn);

					var moduleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Action Trackers");

					var recordIds = data.Select(x => x.Id).ToList();

					// Associated modules are loaded first because SetPrimaryAssociationsAsync
					// reuses them instead of fetching them again.
					var associatedModulesDict = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, recordIds, true);
					foreach (var tracker in data)
					{
						if (associatedModulesDict.TryGetValue(tracker.Id, out var modules))
						{
							tracker.AssociatedModules = modules;
						}
					}
					await SetPrimaryAssociationsAsync(orgId, moduleId, data).ConfigureAwait(false);

					var pendingWithDict = _actionTrackersRepo.GetPendingWithNames(orgId, moduleId, recordIds);
					foreach (var tracker in data)
					{
						// Trackers with no pending-with entry are explicitly set to null.
						tracker.PendingWith = pendingWithDict.TryGetValue(tracker.Id, out var pendingWithName)
							? pendingWithName
							: null;
					}
					// departments
					var departmentsModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Departments");
					var departmentRows = _actionTrackersRepo.GetDepartmentsByActionTrackerIds(orgId, recordIds, moduleId, departmentsModuleId);
					// A null department name becomes an empty string, so it still takes a slot in
					// the joined text.
					var departmentsDict = departmentRows
						.GroupBy(x => x.ActionTrackerId)
						.ToDictionary(
							g => g.Key,
							g => g.Select(x => x.DepartmentName ?? string.Empty).ToList());
					foreach (var tracker in data)
					{
						// Unlike assignees, trackers with no departments get an empty string.
						tracker.Departments = departmentsDict.TryGetValue(tracker.Id, out var departments)
							? string.Join(", ", departments)
							: string.Empty;
					}
					// Overdue days
					await CalculateOverdueDaysAsync(orgId, moduleId, data).ConfigureAwait(false);
				}

				var responseData = new BaseResponseData
				{
					ActionTrackers = data
				};
				// PageNumber now holds the offset, so page 1 gives 0; the total count is returned
				// whenever a page limit or non-zero offset is in effect.
				if (objActionTrackerFilter.PageNumber > 0 || objActionTrackerFilter.PageLimit > 0)
				{
					responseData.TotalNumberOfRecords = recordCount;
				}
				response.Data = responseData;
			}
			catch (Exception ex)
			{
				LogError(ex, null, nameof(GetActionTrackersAsync));
				response.Message = "An unexpected error occurred.";
				response.Status = ResponseStatus.Error;
			}

			return response;
		}

		/// <summary>
		/// Sets the primary association for each action tracker.
		/// </summary>
		private async Task SetPrimaryAssociationsAsync(int orgId, int actionTrackerModuleId, List<ActionTrackersDbo> trackers)
		{
			// ToDictionary throws if two trackers share an ID. Trackers without loaded associated
			// modules are left out of the second map.
			var primaryAssociations = await ModuleAssociationHelper.GetPrimaryAssociationsAsync(_connectionString,
				orgId, actionTrackerModuleId, trackers.ToDictionary(x => x.Id, x => x.CategoryId),
				trackers.Where(x => x.AssociatedModules != null).ToDictionary(x => x.Id, x => x.AssociatedModules)).ConfigureAwait(false);
			foreach (var tracker in trackers)
			{
				// Trackers with no primary association returned keep their existing value.
				if (primaryAssociations.TryGetValue(tracker.Id, out var primaryAssociation))
				{
					tracker.PrimaryAssociation = primaryAssociation;
				}
			}
		}
	}
}
