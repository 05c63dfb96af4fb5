/*
 * Gathers the workflow and organisation data that the organisation business layer returns to
 * callers. To find an entity's workflow dimensions, the module's name selects the repository for
 * that module, and the repository's result is folded into a single CategoryTypeId key. Startable
 * workflow states are requested from EntityStateWorkflowHandler using the caller's role ids and
 * any dimensions passed in. Owned organisations are loaded from the repository and filled with
 * modules and settings, then with privileges. Each public method catches exceptions, logs them,
 * and returns an Error response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Data;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Handlers;
using Newtonsoft.Json;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        /// <summary>
        /// Returns an empty dictionary when no entity id is given. Otherwise the module name found
        /// for moduleId chooses which repository reads the entity's category data within orgId.
        /// </summary>
        private async Task<Dictionary<string, List<string>>> GetWorkflowDimensionsDataFromEntityAsync(int orgId, int moduleId, int? entityId)
        {
            if (!entityId.HasValue)
            {
                return new Dictionary<string, List<string>>();
            }
            // The name must match one of the string cases below exactly, so a name that differs in
            // case or spelling falls through every case.
            var moduleName = await new UsersRepo(_connectionString).GetModuleNameById(moduleId)
                .ConfigureAwait(continueOnCapturedContext: false);

            // Starting with a constructed DTO rather than null lets the CategoryTypeId check below
            // run even when no single-dimension repository was called, as for Work Permit V2 or an
            // unmatched module name.
            EntityWorkflowDimensionsDto dimensionDto = new EntityWorkflowDimensionsDto();
            // Only the Work Permit V2 case assigns this; its repository returns a list of category
            // type ids rather than one.
            EntityWorkflowMultiDimensionsDto multiDimensionDto = null;

            switch (moduleName)
            {
                case ("Inspection V2"):
                    dimensionDto = await new InspectionV2Repo(_connectionString).GetDimensionsDataFromInspectionV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("PMC V2"):
                    dimensionDto = await new PmcV2Repo(_connectionString).GetDimensionsDataFromPmcV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Quality Management"):
                    dimensionDto = await new QualityManagementV2Repo(_connectionString).GetDimensionsDataFromQualityManagementV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("TNI V2"):
                    dimensionDto = await new TniV2Repo(_connectionString).GetDimensionsDataFromTniV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Environment Management"):
                    dimensionDto = await new EnvironmentManagementV2Repo(_connectionString).GetDimensionsDataFromEnvironmentManagementV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Last Minute Risk Assessment"):
                    dimensionDto = await new LastMinuteRiskAssessmentRepo(_connectionString).GetDimensionsDataFromLastMinuteRiskAssessmentByIdAsync(orgId, entityId.Value);
                    break;
                case ("Breakdown Maintenance"):
                    dimensionDto = await new BreakdownMaintenanceRepo(_connectionString).GetDimensionsDataFromBreakdownMaintenanceByIdAsync(orgId, entityId.Value);
                    break;
                case ("Inventory"):
                    dimensionDto = await new InventoryRepo(_connectionString).GetDimensionsDataFromInventoryByIdAsync(orgId, entityId.Value);
                    break;
                case ("Toolbox Talk"):
                    dimensionDto = await new ToolboxTalkRepo(_connectionString).GetDimensionsDataFromToolboxTalkByIdAsync(orgId, entityId.Value);
                    break;
                case ("Kiken Yochi Training"):
                    dimensionDto = await new KikenYochiTrainingRepo(_connectionString).GetDimensionsDataFromKikenYochiTrainingByIdAsync(orgId, entityId.Value);
                    break;
                case ("Consequence Management"):
                    dimensionDto = await new ConsequenceManagementRepo(_connectionString).GetDimensionsDataFromConsequenceManagementByIdAsync(orgId, entityId.Value);
                    break;
                case ("Reports V2"):
                    dimensionDto = await new ReportsV2Repo(_connectionString).GetDimensionsDataFromReportsV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Contractor Lifecycle"):
                    dimensionDto = await new ContractorLifecycleRepo(_connectionString).GetDimensionsDataFromContractorLifecycleByIdAsync(orgId, entityId.Value);
                    break;
                case ("LotoExecution"):
                    dimensionDto = await new LotoExecutionRepo(_connectionString).GetDimensionsDataFromLotoExecutionByIdAsync(orgId, entityId.Value);
                    break;
                case ("LotoDevices"):
                    dimensionDto = await new LotoDevicesRepo(_connectionString).GetDimensionsDataFromLotoDevicesByIdAsync(orgId, entityId.Value);
                    break;
                case ("Non-Conformance Report"):
                    dimensionDto = await new NonConformanceReportRepo(_connectionString).GetDimensionsDataFromNonConformanceReportByIdAsync(orgId, entityId.Value);
                    break;
                case ("Safety Committee Meeting"):
                    dimensionDto = await new SafetyCommitteeMeetingRepo(_connectionString).GetDimensionsDataFromSafetyCommitteeMeetingByIdAsync(orgId, entityId.Value);
                    break;
                case ("PPE Issuance V2"):
                    dimensionDto = await new PpeIssuanceV2Repo(_connectionString).GetDimensionsDataFromPpeIssuanceV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Activities"):
                    dimensionDto = await new ActivitiesRepo(_connectionString).GetDimensionsDataFromActivitiesByIdAsync(orgId, entityId.Value);
                    break;
                case ("PPE Items"):
                    dimensionDto = await new PpeItemsRepo(_connectionString).GetDimensionsDataFromPpeItemsByIdAsync(orgId, entityId.Value);
                    break;
                case ("Assets V2"):
                    dimensionDto = await new AssetsV2Repo(_connectionString).GetDimensionsDataFromAssetsV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Preventive Maintenance"):
                    dimensionDto = await new PreventiveMaintenanceRepo(_connectionString).GetDimensionsDataFromPreventiveMaintenanceByIdAsync(orgId, entityId.Value);
                    break;
                case ("Safety Alerts"):
                    dimensionDto = await new SafetyAlertsRepo(_connectionString).GetDimensionsDataFromSafetyAlertByIdAsync(orgId, entityId.Value);
                    break;
                case ("HIRA V2"):
                    dimensionDto = await new HiraV2Repo(_connectionString).GetDimensionsDataFromHiraV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("FIR"):
                    dimensionDto = await new FirRepo(_connectionString).GetDimensionsDataFromFirByIdAsync(orgId, entityId.Value);
                    break;
                case ("Investigations"):
                    dimensionDto = await new InvestigationsRepo(_connectionString).GetDimensionsDataFromInvestigationByIdAsync(orgId, entityId.Value);
                    break;
                case ("Action Trackers"):
                    dimensionDto = await new ActionTrackersRepo(_connectionString).GetDimensionsDataFromActionTrackerByIdAsync(orgId, entityId.Value);
                    break;
                case ("Safety Kaizen V2"):
                    dimensionDto = await new SafetyKaizenV2Repo(_connectionString).GetDimensionsDataFromSafetyKaizenV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Work Permit V2"):
                    // This is the one case that returns the multi-dimension shape, so dimensionDto
                    // keeps its starting value here.
                    multiDimensionDto = await new WorkPermitV2Repo(_connectionString).GetDimensionsDataFromWorkPermitV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Visitor Management"):
                    dimensionDto = await new VisitorManagementRepo(_connectionString).GetDimensionsDataFromVisitorManagementByIdAsync(orgId, entityId.Value);
                    break;
                case ("Moc V2"):
                    dimensionDto = await new MocV2Repo(_connectionString).GetDimensionsDataFromMocV2ByIdAsync(orgId, entityId.Value);
                    break;
                case ("Pre Startup Safety Review"):
                    dimensionDto = await new PreStartupSafetyReviewRepo(_connectionString).GetDimensionsDataFromPssrV2ByIdAsync(orgId, entityId.Value);
                    break;
            }
            var dimensions = new Dictionary<string, List<string>>();

            // A single id takes precedence over the multi-dimension list; for example, a
            // CategoryTypeId of 7 gives the result {"CategoryTypeId": ["7"]}.
            if (dimensionDto.CategoryTypeId.HasValue)
            {
                dimensions.Add("CategoryTypeId", new List<string>() { $"{dimensionDto.CategoryTypeId}" });
            }
            else if (multiDimensionDto != null)
            {
                // Each id becomes one string in the same list, so ids 3 and 5 give
                // {"CategoryTypeId": ["3", "5"]}. If neither branch applies, the dictionary stays
                // empty.
                dimensions.Add("CategoryTypeId", multiDimensionDto.CategoryTypeIds.Select(c => c.ToString()).ToList());
            }

            return dimensions;
        }

        /// <summary>
        /// Asks the workflow handler which states the current user may start an entity in, for this
        /// organisation and module, optionally narrowed by dimensions such as those built above.
        /// </summary>
        public async Task<BaseResponse> GetEntityWorkflowStartableStatesAsync(int orgId, int moduleId, Dictionary<string, List<string>> dimensions = null)
        {
            // The response starts as Fail, so a null result from the handler returns Fail with no
            // message and no data.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                // Role assignments without an MIMETO role id are dropped, so only concrete role ids
                // reach the workflow handler.
                var userRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                                    .Where(mimetoRole => mimetoRole.MimetoRoleId.HasValue)
                                    .Select(mimetoRole => mimetoRole.MimetoRoleId.Value).ToList();
               
                // Dimensions defaults to null and is passed to the handler unchanged; the current
                // user's id and filtered role ids go with it.
                var request = new GetStartableStatesRequestDto
                {

                     Dimensions = dimensions,
                    UserId = _currentUserDetails.CurentUserId,
                    UserRoles = userRoles,
                };

                var handler = new EntityStateWorkflowHandler();
                var result = await handler.GetStartableWorkflowStatesAsync(orgId, moduleId, request);

                if(result != null)
                {
                    if (result.IsSuccess)
                    {
                        response.Data = result.Data;
                        response.Status = ResponseStatus.Success;
                    }
                    else
                    {
                        // The handler's error text is passed up to the caller unchanged.
                        response.Message = result.ErrorMessage;
                        response.Status = ResponseStatus.Fail;
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is only logged; the caller receives a generic message and Error
                // status instead of the exception details.
                base.LogError(ex, null, "GetEntityWorkflowStartableStatesAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }


        /// <summary>
        /// Looks up owned organisations from the current user's owned-org list and user id,
        /// narrowed by orgId when one is given, then enriches them before returning.
        /// </summary>
        public async Task<BaseResponse> GetOwnedOrgsAsync(int? orgId = null)
        {
            // The response starts as Success because there is no result object to check here; only
            // an exception changes the status.
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var orgs = _repo.GetOwnedOrgs(_currentUserDetails.OwnedOrgs, _currentUserDetails.CurentUserId, orgId);

                // Modules and settings are filled first, and privileges are added afterwards on
                // the same organisation objects.
                await PopulateOrganisationDataAsync(orgs);

                await PopulatePrivilegesAsync(orgs);

                response.Data = new BaseResponseData { Organisations = orgs };
            }
            catch (Exception ex)
            {
                base.LogError(ex, null, nameof(GetOwnedOrgsAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        /// <summary>
        /// Fills Modules and OrganisationSettings on each organisation in place, using three
        /// batched reads rather than a query per organisation. An empty list still issues the
        /// reads, and the loop then does nothing.
        /// </summary>
        private async Task PopulateOrganisationDataAsync(List<OrganisationDBO> organisations)
        {
            // Every organisation must have an Id, because calling .Value on a null Id throws
            // InvalidOperationException.
            var orgIds = organisations.Select(o => o.Id.Value).ToList();
            var preferences = await _repo.GetOrganisationPreferencesByOrgIds(orgIds);
            var settings = await _repo.GetOrganisationSettingsByOrgIds(orgIds);
            // Mandatory modules are read even when every organisation turns out to have a
            // preferences row.
            var mandatoryModules = await _repo.GetOrganisationMandatoryModules();

            // ToDictionary throws ArgumentException if two preference rows share an OrgId or two
            // settings rows share an OrganisationId. Settings rows also need a non-null
            // OrganisationId.
            var prefDictionary = preferences.ToDictionary(p => p.OrgId);
            var settingsDictionary = settings.ToDictionary(s => s.OrganisationId.Value);

            foreach (var org in organisations)
            {
                var orgId = org.Id.Value;
                // Preferences JSON replaces the mandatory list entirely. Organisations without a
                // preference row all receive the same mandatoryModules list object, so changing
                // one organisation's Modules list in place would show on the others.
                org.Modules = prefDictionary.TryGetValue(orgId, out var pref)
                    ? JsonConvert.DeserializeObject<List<Modules>>(pref.Preferences)
                    : mandatoryModules;

                // An organisation with no settings row keeps its existing OrganisationSettings
                // value.
                if (settingsDictionary.TryGetValue(org.Id.Value, out var setting))
                {
                    org.OrganisationSettings = setting;
                }
            }
        }
    }
}
