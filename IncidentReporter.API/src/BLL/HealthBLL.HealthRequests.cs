/*
 * Handles health requests for an organisation: it updates a request together with its checks,
 * processes, linked injury incident and audit trail, reads one request or a filtered and paged
 * list, lists statuses and illness options, and saves uploaded attachments. Each public method
 * builds a BaseResponse that starts as Fail and becomes Success only at the end of its normal
 * path, and sets 404, 400 or 403 on early returns. Exceptions are logged and returned as an Error
 * status or as a generic message. All methods share the class's connection _conn and repository
 * _repo. UpdateHealthRequest and GetHealthRequestsAsync open that connection themselves and close
 * it in a finally block. The update passes one MySQL transaction to the record update, check reset
 * and check insert, and commits it only after both audit writes succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;

using System.Configuration;
using System.Web;
using NLog;
using AngleSharp.Dom;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace IncidentReporter.API.BLL
{
    public partial class HealthBLL : BaseBLL
    {
        /// <summary>
        /// Checks the organisation, the stored request, the target health type and the check JSON
        /// before any write. It then updates the record, replaces process links and checks, creates
        /// or updates a linked injury incident when the rules below match, writes old and new audit
        /// snapshots, commits, and finally notifies recipients about a newly created incident.
        /// </summary>
        public async Task<BaseResponse> UpdateHealthRequest(int orgId, int healthId, UpdateHealthRequestDTO request)
        {
            // Starting as Fail means every early return that sets only a message still reports
            // failure to the caller.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch can roll it back; it stays null for failures
            // before the transaction starts, which the null-conditional rollback handles.
            MySqlTransaction transaction = null;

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

                // Fetch existing record so we can log a proper old-value to the audit log
                var existing = await _repo.GetHealthRequestById(orgId, healthId);
                if (existing == null)
                {
                    response.Message = "Health request not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The health type comes from the request's CategoryId, not the stored one, so the
                // checks are validated against the type the request is being moved to.
                var category = await _repo.GetHealthTypeById(orgId, request.CategoryId);
                if (category == null)
                {
                    response.Message = "Unable to find the Health Type with the given ID";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // A missing configuration or a missing HealthChecks value becomes "{}", so both
                // validators always receive a JSON string and a request without checks stores
                // "{}".
                var configJson = category.ConfigurationJson ?? "{}";
                var dataJson = request.HealthChecks?.ToString(Formatting.None) ?? "{}";

                // --- 1. Validate raw JSON structure ---
                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(dataJson, false);
                // A structural failure copies the helper's message and status and returns 400
                // before the connection is opened, so nothing has been written.
                if (validationResult.Status != ResponseStatus.Success)
                {
                    response.Message = validationResult.Message;
                    response.Status = validationResult.Status;
                    response.HttpStatusCode = 400;
                    return response;
                }

                // --- 2. Compare against health type configuration ---
                var schemaValidation = JsonSanitizationHelper.CompareJsonSchema(configJson, dataJson);
                // A schema mismatch against the health type configuration also returns 400 with
                // the helper's message, before any write.
                if (schemaValidation.Status != ResponseStatus.Success)
                {
                    response.Message = schemaValidation.Message;
                    response.Status = schemaValidation.Status;
                    response.HttpStatusCode = 400;
                    return response;
                }

                // --- 3. Pre-fetch old TypeOfIllness name for audit ---
                string oldTypeOfIllnessName = null;
                // With no stored illness id the old audit block keeps a null TypeOfIllness.
                if (existing.TypeOfIllnessId != null)
                {
                    oldTypeOfIllnessName = _repo.GetTypeOfIllnessName(existing.TypeOfIllnessId.Value);
                }

                // Opened only after validation, so the 404 and 400 returns above never hold an
                // open connection; the finally block closes it on every exit, including the early
                // returns below.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // --- Pre-fetch old process names for audit ---
                var oldProcessNames = _repo.GetProcessNamesByHealthId(existing.Id);

                // --- 4. Build audit log entries (old vs new) ---
                // Old values are taken from the existing record fetched before the update.
                var oldAudit = new AuditLogHealthUpdate
                {
                    Site = existing.SiteName,
                    Department = existing.DepartmentName,
                    Processes = oldProcessNames,
                    HealthRecordType = existing.CategoryName,
                    UserType = existing.PatientType.ToString(),
                    Patient = existing.PatientName,
                    Supervisor = existing.SupervisorName,
                    InitiatedBy = existing.InitiatedByName,
                    Location = existing.Location,
                    TypeOfIllness = oldTypeOfIllnessName
                };

                // Every field except PatientName and Status comes from the request. A null
                // PatientName falls back to the stored name, Status is kept from the stored
                // record, and ModifiedOn is UTC.
                var oldRecord = new HealthRequestDBO
                {
                    Id = healthId,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,

                    PatientType = request.PatientType,
                    PatientId = request.PatientId,
                    PatientName = request.PatientName ?? existing.PatientName,
                    PatientCompany = request.PatientCompany,

                    SupervisorId = request.SupervisorId,

                    CategoryId = request.CategoryId,
                    TypeOfIllnessId = request.TypeOfIllnessId,
                    HealthStatusId = request.HealthStatusId,
                    DueDate = request.DueDate,
                    Description = request.Description,

                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = existing.Status
                };

                // A false result rolls back and returns with status Fail and no HTTP code set.
                if (!_repo.UpdateHealthRequest(oldRecord, transaction))
                {
                    transaction.Rollback();
                    response.Message = "Failed to update health request.";
                    return response;
                }

                // Soft-delete old Processes
                await _repo.SoftDeleteHealthRequestProcessesAsync(healthId, _currentUserDetails.CurentUserId).ConfigureAwait(false);

                // Process links are replaced, not merged: the old ones are soft-deleted above,
                // then one active row is built per id. A null or empty list leaves the request
                // with no active processes, and a repeated id yields a row for each occurrence.
                if (request.ProcessListIds != null && request.ProcessListIds.Any())
                {
                    var processList = new List<HealthRequestProcessDBO>();
                    foreach (var pid in request.ProcessListIds)
                    {
                        var recordObj = new HealthRequestProcessDBO
                        {
                            HealthRequestId = healthId,
                            ProcessListId = pid,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            ModifiedBy = _currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active
                        };
                        processList.Add(recordObj);
                    }

                    if (processList.Any())
                    {
                        await _repo.InsertHealthRequestProcessesAsync(processList).ConfigureAwait(false);
                    }
                }

                // Reset checks
                if (!_repo.DeleteHealthChecksByHealthId(healthId, transaction))
                {
                    transaction.Rollback();
                    response.Message = "Failed to reset health checks.";
                    return response;
                }

                // The whole compact check JSON is stored as a single row, inserted after the reset
                // above.
                var healthChecksDBO = new HealthCheckDBO
                {
                    HealthId = healthId,
                    Checks = dataJson,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = (int)RecordStatus.Active
                };

                _repo.InsertHealthCheck(healthChecksDBO, transaction);
                if(request.TypeOfIllnessId != null)
                {
                    _repo.GetTypeOfIllnessName(request.TypeOfIllnessId.Value); 
                }

                // Calculate logic for auto-incident
                int? healthIncidentIdOnUpdate = null;
                // 0 means no linked incident was found; a positive value is the incident id that
                // is handed to the update call. It also decides later whether notifications are
                // sent.
                int existingFIR = 0;

                // The incident category is found by the name "Injury"; if none exists, HasValue is
                // false and no incident is created or updated.
                var incidentCategoryIdOnUpdate = await _repo.GetIncidentCategoryIdByName(orgId, "Injury");

                // The branch below needs three things: the health type name, trimmed, equals
                // "Workplace Injury" ignoring case; an Injury category exists; and the new status
                // name is not "Draft". For example, type " workplace injury " with status
                // "Submitted" enters the branch, while the same type with status "draft" does not.
                var newStatus = _repo.GetHealthStatusName(orgId, request.HealthStatusId);
                //Incident on Health update logic 
                if (string.Equals(category.HealthTypeName?.Trim(), "Workplace Injury", StringComparison.OrdinalIgnoreCase)
                    && incidentCategoryIdOnUpdate.HasValue
                    && !string.Equals(newStatus, "Draft", StringComparison.OrdinalIgnoreCase))
                {
                    var incidentMgmt = new IncidentManagementRepo(_conn);
                    existingFIR = await incidentMgmt.HasAssociatedFIRAsync(healthId, orgId);
                    //INSERT INTO FIR
                    if (existingFIR == 0)
                    {
                        // Department is mandatory for injury-related health surveys
                        if (!request.DepartmentId.HasValue || request.DepartmentId.Value == 0)
                        {
                            // A missing department or a department id of 0 rolls back the update,
                            // check reset and check insert, and returns Fail with no HTTP code.
                            transaction.Rollback();
                            response.Status = ResponseStatus.Fail;
                            response.Message = "Department is mandatory when the illness type is Workplace Injury";
                            return response;
                        }

                        // Builds a creation DTO copied field by field from the request and passes
                        // the Injury category id and healthId. The returned incident id is kept
                        // for the notification step after commit.
                        healthIncidentIdOnUpdate = await IncidentFromHealthAsync(new CreateHealthRequestDTO
                        {
                            OrganisationId = orgId,
                            SiteId = request.SiteId,
                            DepartmentId = request.DepartmentId,
                            CategoryId = request.CategoryId,
                            Location = request.Location,
                            SupervisorId = request.SupervisorId,
                            TypeOfIllnessId = request.TypeOfIllnessId,
                            HealthStatusId = request.HealthStatusId,
                            HealthChecks = request.HealthChecks,
                            PatientId = request.PatientId,
                            PatientName = request.PatientName,
                            PatientCompany = request.PatientCompany,
                            PatientType = request.PatientType,
                            ProcessListIds = request.ProcessListIds
                        }, _currentUserDetails.CurentUserId, incidentCategoryIdOnUpdate, healthId);
                    }
                    //UPDATE ASSOCIATED FIR
                    else if (existingFIR > 0)
                    {
                        // The existing incident id and the open transaction are passed so the
                        // incident is updated from the same request values.
                        healthIncidentIdOnUpdate = await UpdateIncidentFromHealthAsync(new CreateHealthRequestDTO
                        {
                            OrganisationId = orgId,
                            SiteId = request.SiteId,
                            DepartmentId = request.DepartmentId,
                            CategoryId = request.CategoryId,
                            Location = request.Location,
                            SupervisorId = request.SupervisorId,
                            TypeOfIllnessId = request.TypeOfIllnessId,
                            HealthStatusId = request.HealthStatusId,
                            HealthChecks = request.HealthChecks,
                            PatientId = request.PatientId,
                            PatientName = request.PatientName,
                            PatientCompany = request.PatientCompany,
                            PatientType = request.PatientType,
                            ProcessListIds = request.ProcessListIds
                        }, _currentUserDetails.CurentUserId, existingFIR, transaction);
                    }
                }

                // Re-fetch updated record for the audit + notification
                var finalStatus = await _repo.GetHealthRequestById(orgId, healthId);
                var updatedStatus = _repo.GetHealthStatusName(orgId, finalStatus.HealthStatusId);

                // --- Build audit log entries from pre-update (old) and post-update (new) records ---
                // Parse the old sections from the record fetched before the update
                List<JToken> oldSections = null;
                // Blank values and the literal text "null" are skipped. A stored value that is not
                // a JSON object makes JObject.Parse throw, which reaches the catch and rolls back
                // the whole update. A missing "Sections" property leaves the list null.
                if (!string.IsNullOrWhiteSpace(existing.HealthChecks) && existing.HealthChecks != "null")
                {
                    var oldParsed = JObject.Parse(existing.HealthChecks);
                    oldSections = oldParsed["Sections"]?.Children().ToList();
                }

                // Parse the new sections from the request that was saved to the DB
                List<JToken> newSections = null;
                // dataJson is at least "{}", so this guard always passes; "{}" has no "Sections"
                // property, and newSections stays null.
                if (!string.IsNullOrWhiteSpace(dataJson))
                {
                    var newParsed = JObject.Parse(dataJson);
                    newSections = newParsed["Sections"]?.Children().ToList();
                }

                // Resolve the new TypeOfIllness name
                string newTypeOfIllnessName = null;
                if (request.TypeOfIllnessId != null)
                {
                    newTypeOfIllnessName = _repo.GetTypeOfIllnessName(request.TypeOfIllnessId.Value);
                }

                // Fetch the actual site/department/process/category names for the audit "new" block.
                // The DTO only contains IDs; names must be resolved from the final DB record.
                var newSiteName = finalStatus.SiteName;
                var newDepartmentName = finalStatus.DepartmentName;
                var newHealthRecordType = finalStatus.CategoryName;
                var newPatientName = finalStatus.PatientName; // populated from stored record
                var newSupervisorName = finalStatus.SupervisorName;
                var newInitiatedByName = finalStatus.InitiatedByName;
                // Read after the process replacement, so the names reflect the newly inserted
                // links.
                var newProcessNames = _repo.GetProcessNamesByHealthId(finalStatus.Id);
                var newLocation = finalStatus.Location;

                var mimetoRepo = new TaltetorRepo(_conn);
                // This module id is used for the audit record and, after commit, for looking up
                // the site EHS users.
                int healthModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("Health");

                var newAudit = new AuditLogHealthUpdate
                {
                    Site = newSiteName,
                    Department = newDepartmentName,
                    Processes = newProcessNames,
                    HealthRecordType = newHealthRecordType,
                    UserType = finalStatus.PatientType.ToString(),
                    Patient = newPatientName,
                    Supervisor = newSupervisorName,
                    InitiatedBy = newInitiatedByName,
                    Location = newLocation,
                    Sections = newSections != null && newSections.Any() ? newSections : null,
                    TypeOfIllness = newTypeOfIllnessName
                };

                // Empty section lists are stored as null in both snapshots, so an empty array and
                // an absent one are logged the same way.
                oldAudit.Sections = oldSections != null && oldSections.Any() ? oldSections : null;

                var updatedBy = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);
                // The record holds both snapshots, keyed by module and health id, and stores the
                // updater's name next to the user id.
                var auditLog = new AuditLogRecordsDbo {
                    ModuleId = healthModuleId,
                    EntityId = healthId,
                    OrganisationId = orgId,
                    OldValue = oldAudit,
                    NewValue = newAudit,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = updatedBy
                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // A second audit entry is written through the base logging method with the same
                // old and new snapshots.
                await LogAuditAsync(healthId, AuditLogEntityType.Health, AuditLogChangeType.Updated, oldAudit, newAudit);

                // Committed only after both audit writes; if either throws, the catch rolls back
                // the record, check and incident changes made with the transaction.
                transaction.Commit();

                // --- Send notifications for a newly created incident ---
                if (healthIncidentIdOnUpdate.HasValue && existingFIR == 0)
                {
                    List<int> currentOrgAdmins = null;

                    // If new survey is submitted as SELF then supervisor will be null. In this case send notifications to default site EHS team
                    if (request.SupervisorId != null)
                    {
                        // When a supervisor is set, that supervisor is the only recipient.
                        currentOrgAdmins = new List<int> { request.SupervisorId.Value };
                    }
                    else
                    {
                        currentOrgAdmins = _repo.GetSiteEHSUserIdFromPreferences(orgId, request.SiteId, healthModuleId);
                    }

                    // A null or empty recipient list, for example when the site has no EHS users
                    // configured, skips notification silently.
                    if (currentOrgAdmins != null && currentOrgAdmins.Any())
                    {
                        SendHealthIncidentCreationNotification(healthId, healthIncidentIdOnUpdate.Value, orgId, currentOrgAdmins);
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Health Request updated successfully.";
                response.Data = new { HealthRequestId = healthId };
            }
            catch (Exception ex)
            {
                // Rolls back only if the transaction was started; the exception text becomes the
                // response message and the status becomes Error.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "UpdateHealthRequest");
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns one request enriched with its status name, parsed checks, process links and a
        /// flag telling whether its associated incident was submitted, all wrapped under a Health
        /// property.
        /// </summary>
        public async Task<BaseResponse> GetHealthRequestById(int orgId, int healthId)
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

                var health = await _repo.GetHealthRequestById(orgId, healthId);
                if (health == null)
                {
                    response.Message = "Health request not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Retrieve Health Status Name
                var healthStatusName = _repo.GetHealthStatusName(health.OrganisationId, health.HealthStatusId);

                JToken parsedChecks = null;
                // A parse failure is logged but not fatal: ParsedHealthChecks stays null and the
                // rest of the record is still returned. JToken.Parse accepts any JSON value, not
                // only objects.
                if (!string.IsNullOrWhiteSpace(health.HealthChecks) && health.HealthChecks != "null")
                {
                    try
                    {
                        parsedChecks = JToken.Parse(health.HealthChecks);
                    }
                    catch (Exception jEx)
                    {
                        LogError(jEx, null, "GetHealthRequestById");
                    }
                }
                health.HealthStatusName = healthStatusName;
                health.ParsedHealthChecks = parsedChecks;
                health.ProcessLists = await _repo.GetHealthRequestProcessesAsync(healthId).ConfigureAwait(false);
                health.IsAssociatedIncidentSubmitted = await _repo.GetIsAssociatedIncidentSubmittedAsync(healthId, orgId);

                response.Status = ResponseStatus.Success;
                response.Data = new { Health = health };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "GetHealthRequestById");
            }

            return response;
        }

        public async Task<BaseResponse> GetHealthRequestsAsync(int orgId, HealthFilterDTO filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            // Open connection once and reuse it for the sub-queries in this method;
            // the finally block closes it once everything is done.
            bool opened = false;
            try
            {
                // Opened inside the try, so if Open throws, opened stays false and the finally
                // block does not call Close.
                _conn.Open();
                opened = true;

                // Authorization guard: if the caller supplied no site filter, default to
                // all sites that the requesting user has access to in their current organisation.
                if (!ScopeToAccessibleSites(orgId, filters))
                {
                    response.Message = "Access denied to one or more requested sites.";
                    response.HttpStatusCode = 403;
                    return response;
                }

                // Authorization guard: if no HealthType filter was supplied by the caller,
                // default to the health types the current user can access in the Health module.
                if (filters.HealthTypeId == null || !filters.HealthTypeId.Any())
                {
                    var healthModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Health");
                    // When no module id is found, the HealthTypeId filter stays null or empty and
                    // is passed on unchanged.
                    if (healthModuleId > 0)
                    {
                        var usersRepo = new UsersRepo(_conn);
                        // The caller's filters object is modified in place, so the caller sees the
                        // filled-in type ids afterwards.
                        filters.HealthTypeId = usersRepo.ResolveAccessibleModuleTypeIds(
                            _currentUserDetails.CurentUserId, orgId, healthModuleId);
                    }
                }

                var result = await _repo.GetHealthRequestsPagedAsync(orgId, filters);
                var healthRequestList = result.HealthRequestList;

                response.Status = ResponseStatus.Success;
                // TotalRecords comes from the paged query, so it counts every match rather than
                // only the returned page.
                response.Data = new HealthRequestsListDTO { HealthRequestList = healthRequestList, TotalRecords = result.TotalRecords };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetHealthRequestsAsync");
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
            }
            finally
            {
                if (opened) _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Fills an empty site filter with every site the current user can access, which also
        /// scopes the repository query, so an empty filter never means "all sites in the org".
        /// Returns false when an asked site is not one of them.
        /// </summary>
        private bool ScopeToAccessibleSites(int orgId, HealthFilterDTO filters)
        {
            // Fetched before the filter check because both branches need it.
            var accessibleSiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
            if (filters.SiteIds == null || !filters.SiteIds.Any())
            {
                filters.SiteIds = accessibleSiteIds;
                return true;
            }
            // Every requested site must be accessible. For example, with accessible {1,2,3}, a
            // request for {2,5} leaves {5} after Except and returns false, giving 403, while {1,3}
            // returns true and keeps the filter as given. A null accessible list rejects any
            // non-empty request.
            return accessibleSiteIds != null && !filters.SiteIds.Except(accessibleSiteIds).Any();
        }

        /// <summary>
        /// Checks the organisation and returns its health statuses. On an exception it keeps status
        /// Fail with a generic message and sets no HTTP code.
        /// </summary>
        public async Task<BaseResponse> GetHealthOrganisationStatuses(int orgId)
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

                var healthStatuses = await _repo.GetHealthOrganisationStatusesByOrgId(orgId);
                // The Fail response is replaced with a new Success one rather than having its
                // status changed.
                response = new BaseResponse(ResponseStatus.Success);
                response.Data = healthStatuses;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetHealthOrganisationStatuses");
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        /// <summary>
        /// Validates every multipart and base64 file before writing any of them, then saves both
        /// kinds into the configured folder and returns their details. Size limits come from the
        /// current user's organisation settings, while the folder is built from orgId.
        /// </summary>
        public async Task<BaseResponse> UploadFiles(int orgId, HttpRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var orgAttachmentSettings = await orgRepo.GetOrganisationSettings(_currentUserDetails.OrgId);

                // Validate all files before writing any to disk, so the whole batch
                // is rejected upfront if any file is invalid or exceeds the allowed size.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    // Files are read from the current HTTP context's request, while the base64
                    // helpers below read from the request parameter.
                    var fileUploaded = HttpContext.Current.Request.Files[i];
                    var attachment = AttachmentsHelper.ConvertToAttachment(fileUploaded);

                    // A single unconvertible file, or one without an attachment type, rejects the
                    // whole batch before anything is written.
                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = $"Upload request contains invalid attachment.";
                        return response;
                    }

                    if (!AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, orgAttachmentSettings))
                    {
                        response.Message = "File size exceeds the allowed limit";
                        return response;
                    }
                }

                // The base64 files of the form are written too, so they take the same checks.
                var base64Error = AttachmentsHelper.ValidateBase64Files(request, orgAttachmentSettings);
                if (base64Error != null)
                {
                    response.Message = base64Error;
                    return response;
                }

                // The configured folder setting is formatted with orgId and then mapped under the
                // application root.
                string serverFolderRelative = string.Format(ConfigurationManager.AppSettings["HEALTH_ATTACHMENTS_FOLDER"], orgId);
                string savePath = Path.Combine(HttpContext.Current.Server.MapPath("~/" + serverFolderRelative));

                // CreateDirectory does nothing when the folder already exists, so repeated uploads
                // can share it.
                Directory.CreateDirectory(savePath);

                var uploadedFiles = new List<object>();

                // Both helpers append to the same list, with form files first and base64 files
                // after them.
                AttachmentsHelper.ProcessUploadedFiles(request, savePath, serverFolderRelative, uploadedFiles);
                AttachmentsHelper.ProcessBase64Files(request, savePath, serverFolderRelative, uploadedFiles);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Message = "Files uploaded successfully",
                    Files = uploadedFiles
                };
            }
            catch (Exception ex)
            {
                // Any exception returns Fail with a generic message; the exception details go only
                // to the log.
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UploadFiles");
            }

            return response;
        }
        /// <summary>
        /// Checks that the organisation exists, then returns the illness list; the list call takes
        /// no organisation argument.
        /// </summary>
        public async Task<BaseResponse> GetHealthIllnessDropdown(int orgId)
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
                var data = _repo.GetIllnessDropdownList();
                response.Status = ResponseStatus.Success;
                response.Data = data;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetHealthIllnessDropdown");
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }
    }
}
