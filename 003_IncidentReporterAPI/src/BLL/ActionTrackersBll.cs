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
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class ActionTrackersBll : BaseBLL
    {
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        private readonly  ActionTrackersRepo _actionTrackersRepo;

		private readonly MySqlConnection _conn;
		public ActionTrackersBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
			_actionTrackersRepo = new IncidentReporter.DAL.Repositories.ActionTrackersRepo(_connectionString);
			_conn = new MySqlConnection(_connectionString);
			_currentUserDetails = currentUserDetails;
        }

        public ActionTrackersBll(string connectionString)
        {
            _connectionString = connectionString;
            _actionTrackersRepo = new IncidentReporter.DAL.Repositories.ActionTrackersRepo(_connectionString);
			_conn = new MySqlConnection(_connectionString);
		}

		public async Task<BaseResponse> CreateActionTrackerAsync(int orgId, RequestActionTrackerDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
				var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName(FolderNamesConstant.ActionTrackers);
				// Validate Organisation
				var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "Please provide valid organisation id";
                    return response;
                }

				// Insert ActionTracker
				var id = await _actionTrackersRepo.CreateActionTrackerAsync(orgId, request);
				// A non-positive id means the insert did not happen. Nothing else is saved in that
				// case.
				if (id <= 0)
				{
					response.Message = "Failed to create Action Tracker";
					return response;
				}
				// Save attachments if any
				if (request.Attachments != null)
				{
					await SaveActionTrackerAttachmentsAsync(orgId, id, request.Attachments);
				}

				//Save linked modules
				if (request.Modules != null)
				{
					var associatedModuleRecords = new List<AssociatedModuleRecordDto>();

					foreach (var moduleRecord in request.Modules)
					{
						associatedModuleRecords.Add(new AssociatedModuleRecordDto()
						{
							LinkedModuleTypeId = moduleRecord.ModuleId,
							LinkedModuleRecordId = moduleRecord.RecordId
						});
					}
					// Linked records are stored under the Action Trackers module id found at the
					// start of the method.
					await _actionTrackersRepo.SaveActionTrackerModulesAsync(orgId, id, moduleId, associatedModuleRecords);
				}

				//Save Departments
				if (orgId > 0 && id > 0 && request.Department != null)
				{
					var departmentsModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName(FolderNamesConstant.Departments);
					var associatedModuleRecords = new List<AssociatedModuleRecordDto>();

					foreach (var item in request.Department)
					{
						associatedModuleRecords.Add(new AssociatedModuleRecordDto()
						{
							LinkedModuleTypeId = item
						});
					}
					// Department ids go into LinkedModuleTypeId with no record id, under the
					// Departments module rather than the Action Trackers module.
					await _actionTrackersRepo.SaveActionTrackerModulesAsync(orgId, id, departmentsModuleId, associatedModuleRecords, IsMultiple: true);
				}
				// Assignees are saved even when AssignedTo is null. The repository decides what a
				// null list means.
				await _actionTrackersRepo.SaveActionTrackerAssigneesAsync(orgId, request.CurrentUserId, id, request.AssignedTo, moduleId);
				ActionHistoryHandler(request.CurrentUserId, _connectionString, id, moduleId, null, ActionTypeConstants.INSERT, orgId, moduleId, false);
				response.Status = ResponseStatus.Success;
                response.Message = $"Action Tracker record successfully created.";
                response.Data = new {id};
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateActionTrackerAsync));
            }
            return response;
        }

		public async Task<BaseResponse> UpdateActionTrackerByIdAsync(int orgId, int actionTrackerId, UpdateActionTrackersRequestDto request)
		{
			var response = new BaseResponse(ResponseStatus.Fail);
			try
			{
				var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
				if (org == null)
				{
					response.Message = "No Organisation found for given orgId";
					return response;
				}
				var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName(FolderNamesConstant.ActionTrackers);
				var actionTracker = await _actionTrackersRepo.GetActionTrackerByIdAsync(actionTrackerId, orgId);
				if (actionTracker == null)
				{
					response.Message = "Action tracker not found by given ID";
					return response;
				}

				// Update Action Tracker
				var updated = await _actionTrackersRepo.UpdateActionTrackerAsync(orgId, actionTrackerId, request);
				 
				var departmentsModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName(FolderNamesConstant.Departments);
				// When the update reports no change, attachments, links, departments and assignees
				// are left as they were, yet the response still says success.
				if (updated)
				{
					// Update attachments
					if (request.Attachments != null)
					{
						await SaveActionTrackerAttachmentsAsync(orgId, actionTrackerId, request.Attachments);
					}
					//Save linked modules
					if (request.Modules != null)
					{
						var associatedModuleRecords = new List<AssociatedModuleRecordDto>();
						foreach (var moduleRecord in request.Modules)
						{
							associatedModuleRecords.Add(new AssociatedModuleRecordDto()
							{
								LinkedModuleTypeId = moduleRecord.ModuleId,
								LinkedModuleRecordId = moduleRecord.RecordId
							});
						}
						await _actionTrackersRepo.SaveActionTrackerModulesAsync(orgId, actionTrackerId, moduleId, associatedModuleRecords);
					}
					else
					{
						// A null Modules list is passed on to the repository as null, in place of
						// the caller's links.
						await _actionTrackersRepo.SaveActionTrackerModulesAsync(orgId, actionTrackerId, moduleId, null);
					}

					//Save Departments
					if (orgId > 0 && actionTrackerId > 0 && request.Department != null)
					{
						var associatedModuleRecords = new List<AssociatedModuleRecordDto>();

						foreach (var item in request.Department)
						{
							associatedModuleRecords.Add(new AssociatedModuleRecordDto()
							{
								LinkedModuleTypeId = item
							});
						}
						// Existing department links are removed before the new set is saved, so
						// the request's list replaces them instead of adding to them.
						await _actionTrackersRepo.RemoveActionTrackerAssignedDepartments(orgId, actionTrackerId, moduleId, departmentId: null);
						await _actionTrackersRepo.SaveActionTrackerModulesAsync(orgId, actionTrackerId, departmentsModuleId, associatedModuleRecords, IsMultiple: true);
					}
					else
					{
						// A null Department list clears every department link.
						await _actionTrackersRepo.RemoveActionTrackerAssignedDepartments(orgId, actionTrackerId, moduleId, departmentId: null);
					}

					await _actionTrackersRepo.SaveActionTrackerAssigneesAsync(orgId, request.CurrentUserId, actionTrackerId, request.AssignedTo, moduleId);

					// The history entry is written only after all related data is saved, and only
					// when the update went through.
					ActionHistoryHandler(request.CurrentUserId, _connectionString, actionTrackerId, moduleId, null, actionType: ActionTypeConstants.UPDATE, orgId: orgId, moduleId: moduleId);
				}
				response.Status = ResponseStatus.Success;
				response.Message = "Action Tracker updated successfully.";
				
				response.Data = new { id = actionTrackerId };
			}
			catch (Exception ex)
			{
				response.Status = ResponseStatus.Error;
				response.Message = "An unexpected error occurred.";
				// Logs the whole request body as JSON along with the error, to give context for
				// the failure.
				LogError(ex, $"actionTrackerId={actionTrackerId}, request={JsonConvert.SerializeObject(request)}", nameof(UpdateActionTrackerByIdAsync));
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

				actionTracker.Attachments = _actionTrackersRepo.GetActionTrackerAttachments(actionTrackerId, EntityType.ActionTrackers);

                // Parse Checks JSON if not null
                if (actionTracker.Checks != null)
                {
                    // The "[]" fallback is never reached inside this null check. Checks is cleared
                    // after parsing so that only the parsed form is returned.
                    actionTracker.ChecksJson = JsonConvert.DeserializeObject<JToken>(actionTracker.Checks ?? "[]");
                    actionTracker.Checks = null;
                }
                // The literal "null" text is skipped along with blank text, so ActionChecks stays
                // unset for both.
                if (!string.IsNullOrWhiteSpace(actionTracker.ActionChecksString) && actionTracker.ActionChecksString != "null")
                {
                    try
                    {
                        actionTracker.ActionChecks = JsonConvert.DeserializeObject<JToken>(actionTracker.ActionChecksString);
                    }
                    catch (JsonException)
                    {
                        // Text that is not valid JSON is returned as a JSON string value, not as
                        // an error.
                        actionTracker.ActionChecks = (JToken)actionTracker.ActionChecksString;
                    }
                }
				if (!string.IsNullOrWhiteSpace(actionTracker.ListPageChecksString) && actionTracker.ListPageChecksString != "null")
				{
					// Unlike ActionChecks, a parse failure here is not caught, so it reaches the
					// outer catch and fails the whole fetch.
					actionTracker.ListPageChecks = JsonConvert.DeserializeObject<JToken>(actionTracker.ListPageChecksString ?? "[]");
				}

				//Get Assignees
				actionTracker.AssignedTo = await _actionTrackersRepo.GetActionTrackerAssigneesAsync(actionTrackerId);

                //Get Departments
                var departmentsModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Departments");
                actionTracker.Department = await _actionTrackersRepo.GetActionTrackerDepartmentIdsAsync(orgId, actionTrackerId, moduleId, departmentsModuleId);

                var primaryAssociations = await ModuleAssociationHelper.GetPrimaryAssociationsAsync(_connectionString, orgId, moduleId,
                    new Dictionary<int, int> { { actionTracker.Id, actionTracker.CategoryId } }, null).ConfigureAwait(false);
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
			var response = new BaseResponse(ResponseStatus.Success);

			try
			{
				var maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
				int recordCount = 0;

				// Ensure filter is not null
				objActionTrackerFilter = objActionTrackerFilter ?? new ActionTrackerListFilter();
				objActionTrackerFilter.OrgId = orgId;

				// Handle "pending with me" filter
				if (objActionTrackerFilter.ShowPendingWithMe)
				{
					// The user id comes from the request context, not from the filter body, so a
					// caller cannot ask for another user's pending items.
					objActionTrackerFilter.CurrentUserId = _currentUserDetails.CurentUserId;
				}

				var siteRepo = new IncidentsRepo(_conn);
				var organisationRepo = new OrganisationRepo(_conn);

				int alratecModule = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Action Trackers");

				// Narrows the requested categories to those the current user may reach in this
				// module. The narrowed list replaces what the caller sent, so later filtering only
				// sees accessible categories.
				objActionTrackerFilter.CategoryId = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, alratecModule, objActionTrackerFilter.CategoryId, true);
				int currentUserId = _currentUserDetails.CurentUserId;
				// When the visibility rule applies, the list is limited to the current user's own
				// records through ShowOwnUserId. Otherwise ShowOwnUserId stays as the filter had
				// it.
				if (VisibilityQueryHelper.ShouldApplyShowOwnFilter(_conn, orgId, currentUserId, alratecModule))
				{
					objActionTrackerFilter.ShowOwnUserId = currentUserId;
				}

				// Apply site restrictions if needed
				if (objActionTrackerFilter.SiteId == null || !objActionTrackerFilter.SiteId.Any())
				{
					objActionTrackerFilter.SiteId = siteRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
				}

				// Pagination logic
				objActionTrackerFilter.PageLimit = objActionTrackerFilter.PageLimit > maxPageLimit ? maxPageLimit : objActionTrackerFilter.PageLimit;
				if (objActionTrackerFilter.PageLimit > 0)
				{
					var pageNumber = objActionTrackerFilter.PageNumber > 0 ? objActionTrackerFilter.PageNumber : 1;
					// Turns the 1-based page number into a row offset for the repository. Example:
					// page 3 with limit 20 gives offset 40. Page 0 or a negative page counts as
					// page 1. When PageLimit is 0 or less, PageNumber is left as sent.
					objActionTrackerFilter.PageNumber = (pageNumber - 1) * objActionTrackerFilter.PageLimit;
				}

				// Timezone handling
				var timeZoneString = organisationRepo.GetTimeZoneByOrgId(objActionTrackerFilter.OrgId);
				// Throws when the organisation's stored time zone id is not a known system id. The
				// outer catch then turns this into an error response.
				var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneString);
				// Must run before the repository query so that date bounds entered in org local
				// time are compared as UTC.
				NormalizeDateFilterToUtc(objActionTrackerFilter, timeZoneInfo);

				// Fetch Action Trackers data
				var data = _actionTrackersRepo.Get(objActionTrackerFilter, out recordCount);

				IncidentReporter.API.Helpers.ActionChecksHelper.NormalizeActionChecksOnList(data, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
				IncidentReporter.API.Helpers.ListPageChecksHelper.ParseListPageChecksStringOnList(data, x => x.ListPageChecksString, (x, v) => x.ListPageChecks = v);

				// All enrichment is skipped for an empty result. Each step below looks items up by
				// tracker id, and an id missing from a lookup leaves that field unset, null or
				// empty.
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
						if (assigneesDict.ContainsKey(correctiveActionSite.Id))
						{
							var namesList = assigneesDict[correctiveActionSite.Id]
								.Select(x => x.AssignedToDisplayName)
								.ToList();
							// Trackers with no assignee rows keep whatever AssignedToUsers the
							// repository returned.
							correctiveActionSite.AssignedToUsers = string.Join(", ", namesList);
						}
					}

					var _taltetorRepo = new TaltetorRepo(_conn);

					var moduleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Action Trackers");

					var recordIds = data.Select(x => x.Id).ToList();

					var associatedModulesDict = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, recordIds, true);
					foreach (var tracker in data)
					{
						if (associatedModulesDict.TryGetValue(tracker.Id, out var modules))
						{
							tracker.AssociatedModules = modules;
						}
					}
					// Runs after AssociatedModules is filled, because the primary association is
					// chosen from those modules as well as the category.
					await SetPrimaryAssociationsAsync(orgId, moduleId, data).ConfigureAwait(false);

					var pendingWithDict = _actionTrackersRepo.GetPendingWithNames(orgId, moduleId, recordIds);
					foreach (var tracker in data)
					{
						tracker.PendingWith = pendingWithDict.TryGetValue(tracker.Id, out var pendingWithName)
							? pendingWithName
							: null;
					}
					// departments
					var departmentsModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Departments");
					var departmentRows = _actionTrackersRepo.GetDepartmentsByActionTrackerIds(orgId, recordIds, moduleId, departmentsModuleId);
					var departmentsDict = departmentRows
						.GroupBy(x => x.ActionTrackerId)
						.ToDictionary(
							g => g.Key,
							g => g.Select(x => x.DepartmentName ?? string.Empty).ToList());
					foreach (var tracker in data)
					{
						tracker.Departments = departmentsDict.TryGetValue(tracker.Id, out var departments)
							? string.Join(", ", departments)
							: string.Empty;
					}
					// Overdue days
					await CalculateOverdueDaysAsync(orgId, moduleId, data).ConfigureAwait(false);
				}

				var data1 = new BaseResponseData
				{
					ActionTrackers = data
				};
				// PageNumber already holds the offset here, so page 1 (offset 0) still reports the
				// total through PageLimit > 0. The total is left out only when neither paging
				// value is positive.
				if (objActionTrackerFilter.PageNumber > 0 || objActionTrackerFilter.PageLimit > 0)
				{
					data1.TotalNumberOfRecords = recordCount;
				}
				response.Data = data1;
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
			// Trackers without associated modules are left out of the second map. ToDictionary
			// throws on a duplicate tracker id, so the list must hold each id once.
			var primaryAssociations = await ModuleAssociationHelper.GetPrimaryAssociationsAsync(_connectionString,
				orgId, actionTrackerModuleId, trackers.ToDictionary(x => x.Id, x => x.CategoryId),
				trackers.Where(x => x.AssociatedModules != null).ToDictionary(x => x.Id, x => x.AssociatedModules)).ConfigureAwait(false);
			foreach (var tracker in trackers)
			{
				if (primaryAssociations.TryGetValue(tracker.Id, out var primaryAssociation))
				{
					tracker.PrimaryAssociation = primaryAssociation;
				}
			}
		}
	}
}
