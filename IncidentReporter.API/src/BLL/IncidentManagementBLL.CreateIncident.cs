/*
 * Creates an incident for an organisation inside one database transaction on the shared
 * connection. It checks that the organisation exists and that the request is valid, then checks
 * the submitted checks JSON against the category's configured "Sections". It builds a UID from the
 * site, organisation and category short codes, and inserts the incident with its processes,
 * assets, checks, approvers and status-user row. It then writes a created-audit entry, commits,
 * and sends status notifications. The connection is opened at the start and closed in the finally
 * block; an exception before commit rolls the transaction back and returns an Error response.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using DAL = IncidentReporter.DAL;


namespace IncidentReporter.API.BLL
{
    public partial class IncidentManagementBLL : BaseBLL
    {
        public async Task<BaseResponse> CreateIncident(int orgId, IncidentManagementIncidentRequest request)
        {
            // The response starts as Fail and is set to Success only at the very end, after the
            // commit and the notifications.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until BeginTransaction runs and is reset to null after commit, so the
            // catch block rolls back only a transaction that is still pending.
            IDbTransaction transaction = null;

            try
            {
                // The connection stays open for every repository call below and is closed only in
                // the finally block.
                this._conn.Open();
                transaction = _conn.BeginTransaction();

                // Read once and reused as CreatedBy and ModifiedBy on the incident and check
                // records.
                var currentUserId = this._currentUserDetails.CurentUserId;

                OrganisationDBO organisation = await new OrganisationRepo(this._conn).GetOrgById(orgId);
                if (organisation is null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404; 
                    return response; 
                }

                // From here on, the validation result object is the response, so later messages
                // and statuses are written onto it; an Error result is returned with HTTP 400.
                BaseResponse validationResponse = await ValidateIncidentRequestAsync(orgId, request).ConfigureAwait(false);
                response = validationResponse;
                if (response.Status == ResponseStatus.Error)
                {
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The status is fetched now because its Name is needed for the audit entry after
                // the inserts.
                IncidentStatusDBO status = await _repo.GetIncidentStatusById(request.StatusId, orgId).ConfigureAwait(false);

                // Department is optional: the lookup runs only when DepartmentId has a value, and
                // the audit later shows an empty string otherwise.
                var departmentDBO = request.DepartmentId is null ? null : new DepartmentsRepo(this._conn).GetDepartmentById(request.DepartmentId.Value);
                var timeZone = new OrganisationRepo(this._conn).GetTimeZoneByOrgId(request.OrganisationId);
                // If SiteId has no value, .Value throws, and the catch turns that into an Error
                // response.
                var siteDBO = new IncidentsRepo(this._conn).GetLocationByOrgIdAndId(orgId, request.SiteId.Value);

                IncidentReporter.DAL.Models.IncidentCategoryDBO incidentCategoryDBO = await _repo.GetIncidentCategoryById(orgId, request.CategoryId.Value).ConfigureAwait(false);
                // A null category configuration becomes "{}", which has no Sections token, so it
                // fails the check below.
                string incidentCategoryConfig = incidentCategoryDBO.ConfigurationJson ?? "{}";

                // For example, a request with null Checks gives "{}", so SelectToken("Sections")
                // returns null and the method returns 400 "Missing Sections in config or input".
                string chk = request.Checks != null ? JsonConvert.SerializeObject(request.Checks) : "{}";

                // JObject.Parse throws on text that is not a JSON object; the catch handles that
                // as an Error.
                JToken schemaSctionsJson = JObject.Parse(incidentCategoryConfig).SelectToken("Sections");
                JToken checksSectionsJson = JObject.Parse(chk).SelectToken("Sections");

                if (schemaSctionsJson == null || checksSectionsJson == null)
                {
                    response.Message = "Missing Sections in config or input";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Fail;
                    return response;
                }
                // On failure, the helper's message and status are copied to the response
                // unchanged.
                var jsonSchemaStructureValidationResult = JsonSanitizationHelper.ValidateJsonStructure(chk, false);
                if (jsonSchemaStructureValidationResult.Status != ResponseStatus.Success)
                {
                    response.Message = jsonSchemaStructureValidationResult.Message;
                    response.Status = jsonSchemaStructureValidationResult.Status;
                    return response;

                }
                // Compares the submitted checks against the category configuration; a non-Success
                // result is returned with the helper's message and status.
                var schemaValidationResult = JsonSanitizationHelper.CompareJsonSchema(incidentCategoryConfig, chk);
                    if (schemaValidationResult.Status != ResponseStatus.Success)
                    {
                        response.Message = schemaValidationResult.Message;
                        response.Status = schemaValidationResult.Status;
                        return response;
                    }
                

                // These three short codes are the inputs to the generated incident UID.
                IncidentShortCodesDTO incidentShortCodesDto = new IncidentShortCodesDTO
                {
                    SiteShortCode = siteDBO.SiteShortCode,
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    CategoryShortCode = incidentCategoryDBO.ShortCode
                };

                // The UID is generated before the insert because it is stored on the incident row.
                string uid = await GenerateIncidentUidAsync(orgId, incidentShortCodesDto).ConfigureAwait(false);


                // A missing DepartmentId is stored as 0, and CreatedOn uses UTC.
                var incidentManagementIncident = new IncidentManagementIncidentDBO
                {
                    Uid = uid,
                    IncidentDateTime = request.IncidentDateTime.Value,
                    SiteId = request.SiteId.Value,
                    CategoryId = request.CategoryId.Value,
                    DepartmentId = request.DepartmentId ?? 0,
                    TreatmentOfInjury = request.TreatmentOfInjury,
                    IncidentDescription = request.IncidentDescription,
                    OrganisationId = request.OrganisationId,
                    ReportedBy = request.ReportedBy.Value,
                    StatusId =  request.StatusId,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = (int)RecordStatus.Active,
                    CreatedOn = DateTime.UtcNow,
                    IsSkipInvestigation = request.IsSkipInvestigation,
                    AreaId =  request.AreaId
                };

                // Only for the category whose name matches "Fire and others", ignoring case,
                // TreatmentOfInjury is replaced by a value derived from the submitted checks.
                if (string.Equals(incidentCategoryDBO.CategoryName, "Fire and others", StringComparison.OrdinalIgnoreCase))
                {
                    incidentManagementIncident.TreatmentOfInjury = GetCategoryOfIncidentFromChecks(request.Checks);
                }
                // Insert the main incident
                incidentManagementIncident.Id = await _repo.InsertIncidentAsync(incidentManagementIncident, transaction).ConfigureAwait(false);

                // Process links can be built only after the insert, because each one carries the
                // new incident Id.
                if (request.ProcessListIds != null && request.ProcessListIds.Any())
                {
                    var incidentProcesses = new List<IncidentManagementIncidentProcessDBO>();
                    foreach (var processListId in request.ProcessListIds)
                    {
                        incidentProcesses.Add(new IncidentManagementIncidentProcessDBO
                        {
                            IncidentId = incidentManagementIncident.Id,
                            ProcessListId = processListId,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = this._currentUserDetails.CurentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            ModifiedBy = this._currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active
                        });
                    }

                    // Skips the repository call when the list ended up empty.
                    if (incidentProcesses.Any())
                    {
                        await _repo.InsertIncidentManagementIncidentProcessesAsync(incidentProcesses).ConfigureAwait(false);
                    }
                }

                // Asset links follow the same pattern as processes: one row per asset id, tied to
                // the new incident Id.
                if (request.AssetIds != null && request.AssetIds.Any())
                {
                    var incidentAssets = new List<IncidentManagementIncidentAssetDBO>();
                    foreach (var assetId in request.AssetIds)
                    {
                        incidentAssets.Add(new IncidentManagementIncidentAssetDBO
                        {
                            IncidentId = incidentManagementIncident.Id,
                            AssetId = assetId,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = this._currentUserDetails.CurentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            ModifiedBy = this._currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active
                        });
                    }

                    if (incidentAssets.Any())
                    {
                        await _repo.InsertIncidentManagementIncidentAssetsAsync(incidentAssets).ConfigureAwait(false);
                    }
                }

                // Checks are stored both as the serialized string that was validated above and as
                // the original request object.
                var incidentCheck = new IncidentCheckDBO
                {
                    IncidentManagementIncidentId = incidentManagementIncident.Id,
                    ChecksString = chk,
                    ChecksJson = request.Checks,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active,
                    CreatedOn = DateTime.UtcNow
                };
                incidentCheck.Id = await _repo.InsertIncidentChecksAsync(incidentCheck, transaction).ConfigureAwait(false);

                // Deserializing the configuration into IncidentCheckConfig throws if the JSON
                // cannot be read as that type, which sends control to the catch and rolls back.
                if (!string.IsNullOrWhiteSpace(incidentCategoryDBO.ConfigurationJson))
                {
                    JsonConvert.DeserializeObject<IncidentCheckConfig>(incidentCategoryDBO.ConfigurationJson);
                }

                List<IncidentApproverDBO> approvers = new List<IncidentApproverDBO>();
                // Each approver's Email and Name are mapped onto a row linked to the new incident.
                if (request.Approvers != null && request.Approvers.Any())
                {
                    approvers = request.Approvers.Select(x => new IncidentApproverDBO
                    {
                        IncidentManagementIncidentId = incidentManagementIncident.Id,
                        EmailAddress = x.Email,
                        ApproverName = x.Name
                    }).ToList();
                    int inserResult = await _repo.BulkInsertIncidentApproversAsync(approvers, transaction);
                }

                // Records the current user against the request's status for this incident.
                await this._repo.InsertIntoIncidentManagementStatusUsersAsync(incidentManagementIncident.Id, request.OrganisationId, this._currentUserDetails.CurentUserId, request.StatusId);

                // Processes and assets are read back after insertion so the audit entry can list
                // their names.
                var processes = await _repo.GetIncidentManagementProcessesAsync(incidentManagementIncident.Id);
                var assetsList = await _repo.GetIncidentManagementAssetsAsync(incidentManagementIncident.Id);
                // ReportedBy is cast to int for the lookup; an unknown user is shown as "N/A".
                string reportedBy = new UsersRepo(this._conn).GetUserById((int)incidentManagementIncident.ReportedBy)?.DisplayName ?? "N/A";
                // Area stays an empty string when no AreaId was supplied.
                string areaName = incidentManagementIncident.AreaId == null ? string.Empty : new IncidentsRepo(this._conn).GetAreaNameById((int)incidentManagementIncident.AreaId, incidentManagementIncident.OrganisationId);

                // The audit payload uses readable names; the incident time is converted to the
                // organisation's time zone and formatted with the DATE_FORMAT app setting.
                var incidentIncidentManagementIncident = new AuditLogIncidentManagementIncidentDTO
                {
                    Site = siteDBO.LocationName,
                    Department = departmentDBO != null ? departmentDBO.Name : string.Empty,
                    Process = processes != null && processes.Any()
                        ? string.Join(", ", processes.Select(p => p.ProcessName))
                        : "",
                    Asset = assetsList != null && assetsList.Any()
                        ? string.Join(", ", assetsList.Select(a => a.AssetName))
                        : "",
                    ReportedBy = reportedBy,
                    TypeOfIncident = incidentCategoryDBO.CategoryName,
                    IncidentDescription = incidentManagementIncident.IncidentDescription,
                    IncidentDateTime = TimeConverter.LocalTime((DateTime)incidentManagementIncident.IncidentDateTime, timeZone).ToString(ConfigurationManager.AppSettings["DATE_FORMAT"]),
                    Status = status.Name,
                    Area = areaName
                };

                // Log audit - NEW INCIDENT CREATED (new entity)
                await LogAuditAsync(
                    incidentId: incidentManagementIncident.Id,
                    AuditLogEntityType.IncidentManagementIncident,
                    AuditLogChangeType.Created,
                    null,
                    incidentIncidentManagementIncident
                );

                // Commit the transaction
                transaction.Commit();
                // Clearing the reference stops the catch from calling Rollback on a transaction
                // that has already been committed.
                transaction = null;

                // Notifications run after the commit, so the incident stays saved even if this
                // call throws; in that case the catch reports Error.
                await SendIncidentStatusUpdateNotificationsAsync(incidentManagementIncident.Id, orgId, request).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                // Data returns the new Id together with the full inserted incident object.
                response.Data = new
                {
                    Id = incidentManagementIncident.Id,
                    IncidentManagementIncident = incidentManagementIncident
                };



            }
            catch (Exception ex)
            {
                // The rollback runs only when the failure happened before the commit.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                // The exception's message is passed back to the caller in the response.
                response.Message = ex.Message;
                LogError(ex, null, "CreateIncident");
            }
            finally
            {
                // Runs on every path, including the early returns, so the connection opened at the
                // start is always closed.
                this._conn.Close();
            }

            // Both the success path and the exception path return from here; the validation
            // failures return earlier.
            return response;
        }

    }    
}
