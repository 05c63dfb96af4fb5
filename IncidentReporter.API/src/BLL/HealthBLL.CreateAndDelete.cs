/*
 * Soft-deletes health types and health records together with the rows that depend on them. Creates
 * a health request and, for a non-draft workplace injury, the incident raised from it. Also builds
 * the export's per-record detail sheet. Each public method checks the organisation and its target
 * before opening the shared _conn, and closes that connection in a finally on every path. Any
 * exception becomes an Error response carrying its message rather than being thrown. Creation
 * validates the request, may make the patient a contractor user, generates the UID and then writes
 * the record, its checks and its processes in one transaction on _conn; IncidentFromHealthAsync
 * writes the incident afterwards on a connection of its own.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Health members the controller and the other parts call: deleting health types and requests,
    /// creating a health request with its incident, and the export's data sheets.
    /// </summary>
    public partial class HealthBLL
    {
        /// <summary>
        /// Soft-deletes the health type, its site links and the health records of that type (with
        /// their checks).
        /// </summary>
        public async Task<BaseResponse> DeleteHealthTypeAsync(int orgId, int healthTypeId)
        {
            // The response starts as Fail, so every early return reports failure without setting
            // the status; the not-found paths add a 404, while the failed-delete path leaves
            // HttpStatusCode unset.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The organisation is checked first, so an unknown orgId yields the organisation
                // message even when the health type ID is also unknown.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var existing = await _repo.GetHealthTypeById(orgId, healthTypeId);
                if (existing == null)
                {
                    response.Message = "Unable to find the Health Type with the given ID";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The site links' soft delete runs on the connection opened here.
                _conn.Open();
                // The type's request IDs are gathered first, and the bulk soft delete is skipped
                // when the type has no records.
                var requestIds = await _repo.GetAllHealthRequestsByTypeId(orgId, healthTypeId);
                if (requestIds.Any())
                {
                    await _repo.SoftDeleteHealthRequestsByTypeId(orgId, requestIds);
                }
                // The records go first, then the site links, then the type itself; only the type's
                // own delete result is inspected, and a false there returns Fail.
                await _repo.SoftDeleteHealthTypeSites(healthTypeId);
                if (!await _repo.SoftDeleteHealthTypeById(orgId, healthTypeId))
                {
                    response.Message = "Unable to delete the Health Type";
                    return response;
                }

                // The audit entry stores the name and description read before the delete as the
                // old value, with null as the new value.
                await LogAuditAsync(healthTypeId, AuditLogEntityType.HealthType, AuditLogChangeType.Deleted,
                    new AuditLogHealthTypeUpdate { HealthTypeName = existing.HealthTypeName, Description = existing.Description }, null);

                response.Status = ResponseStatus.Success;
                response.Message = "Health Type deleted successfully.";
                response.Data = new { Id = healthTypeId };
            }
            catch (Exception ex)
            {
                // An exception turns the response into Error with the exception's message and
                // leaves any HttpStatusCode unset.
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, nameof(DeleteHealthTypeAsync));
            }
            finally
            {
                // This runs on every path, including the early 404 returns, where this method
                // never opened the connection.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes the health record with its checks, history and processes, and the incident
        /// raised from it (with the incident's checks, comments, attachments and approvers).
        /// </summary>
        public async Task<BaseResponse> DeleteHealthByIdAsync(int orgId, int healthId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The organisation is checked first and the record second, so each missing one
                // gets its own 404 message.
                var existing = await _repo.GetHealthRequestById(orgId, healthId);
                if (existing == null)
                {
                    response.Message = "Health request not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The soft deletes below run on the connection opened here.
                _conn.Open();
                // Only a positive incident ID triggers the incident cascade; null or 0 means no
                // incident is linked, and the incident's children are soft-deleted before the
                // incident itself.
                int? incidentId = await _repo.GetIncidentIdByHealthId(orgId, healthId);
                if (incidentId.HasValue && incidentId.Value > 0)
                {
                    await _repo.SoftDeleteIncidentChecks(incidentId.Value);
                    await _repo.SoftDeleteIncidentComments(incidentId.Value);
                    await _repo.SoftDeleteIncidentAttachments(incidentId.Value);
                    await _repo.SoftDeleteIncidentApprovers(incidentId.Value);
                    await _repo.SoftDeleteIncidentById(orgId, incidentId.Value);
                }
                // The record's checks, history and processes are soft-deleted whether or not an
                // incident existed; only the final delete of the record itself is checked for
                // success.
                await _repo.SoftDeleteHealthChecksByHealthId(healthId);
                await _repo.SoftDeleteHealthHistoryByHealthId(healthId);
                await _repo.SoftDeleteHealthProcessesByHealthId(healthId);
                if (!await _repo.SoftDeleteHealthById(orgId, healthId))
                {
                    response.Message = "Unable to delete the health request";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Health request deleted successfully.";
                response.Data = new { HealthRequestId = healthId };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, nameof(DeleteHealthByIdAsync));
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Records a health request: the type, site, department and processes checked (department and
        /// processes may be optional per type, by the organisation's page flags), the checks validated
        /// against the type's configuration, an outside patient made a contractor user of the
        /// organisation where the page flags allow it, the UID from HealthUIDFormatOptions; a
        /// "Workplace Injury" that is not a draft raises an incident of the organisation's "Injury"
        /// category, as an update does.
        /// </summary>
        public async Task<BaseResponse> CreateHealthRequestAsync(CreateHealthRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // A null body returns 400 before anything is read from it.
                if (request == null)
                {
                    response.Message = "Invalid request";
                    response.HttpStatusCode = 400;
                    return response;
                }
                int orgId = request.OrganisationId;
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // SiteId must be positive, and this is checked before the health type lookup, so a
                // bad site reports 400 even when the type is also unknown.
                if (request.SiteId <= 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The request's CategoryId is the health type ID; the type found here supplies the
                // configuration used for validation and the name used to decide on an incident.
                var category = await _repo.GetHealthTypeById(orgId, request.CategoryId);
                if (category == null)
                {
                    response.Message = "Unable to find the Health Type with the given ID";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // A department counts as missing when it is null or 0, and the page flag is
                // consulted only then; a 0 that passes is stored on the record as it is.
                if ((!request.DepartmentId.HasValue || request.DepartmentId.Value == 0) && !await IsDepartmentOptionalAsync(orgId, request.CategoryId))
                {
                    response.Message = "DepartmentId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // The process list counts as missing when it is null or empty, and only then is
                // the type's optional-process flag consulted.
                if ((request.ProcessListIds == null || !request.ProcessListIds.Any()) && !await IsProcessOptionalAsync(orgId, request.CategoryId))
                {
                    response.Message = "ProcessListIds is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // A missing configuration or missing checks both become "{}", and the checks are
                // serialised compactly; this same string is stored as the record's checks.
                var configJson = category.ConfigurationJson ?? "{}";
                var dataJson = request.HealthChecks?.ToString(Formatting.None) ?? "{}";
                // The structure check runs before the comparison with the type's configuration,
                // and each failure passes on its own status and message with a 400.
                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(dataJson, false);
                if (validationResult.Status != ResponseStatus.Success)
                {
                    response.Message = validationResult.Message;
                    response.Status = validationResult.Status;
                    response.HttpStatusCode = 400;
                    return response;
                }
                var schemaValidation = JsonSanitizationHelper.CompareJsonSchema(configJson, dataJson);
                if (schemaValidation.Status != ResponseStatus.Success)
                {
                    response.Message = schemaValidation.Message;
                    response.Status = schemaValidation.Status;
                    response.HttpStatusCode = 400;
                    return response;
                }

                // An outside patient becomes a contractor user of the organisation (and of its
                // company) where the page flags allow it for this type.
                bool patientCreated = false;
                // Only a newly created patient sets patientCreated; an existing patient ID only
                // gets its company ensured. Both paths map the patient to the site, and the new ID
                // is written back into request, where the record and later steps read it.
                if (await ShouldAutoCreateContractorUserAsync(request))
                {
                    var usersRepo = new UsersRepo(_conn);
                    var contractorRepo = new ContractorRepo(_conn);
                    if (!request.PatientId.HasValue)
                    {
                        EnsureCompany(request, contractorRepo);
                        request.PatientId = CreateNewUser(request, usersRepo);
                        LinkUserToOrganisationAndCompany(request, usersRepo, contractorRepo);
                        patientCreated = true;
                    }
                    else
                    {
                        EnsureCompanyForExistingUser(request, contractorRepo);
                    }
                    EnsureIncidentSiteMapping(request.PatientId.Value, request.SiteId);
                }

                // The UID is generated before the transaction begins, from the organisation, site
                // and type short codes; a site that isn't found passes a null site short code.
                var uid = await GenerateHealthUid(orgId, new HealthShortCodesDTO
                {
                    OrganisationShortCode = org.OrganisationShortCode,
                    SiteShortCode = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId)?.SiteShortCode,
                    HealthTypeShortCode = _repo.GetHealthTypeShortCodeById(orgId, request.CategoryId)
                });

                // The transaction opened here covers the record insert and its checks insert.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                var record = new HealthRequestDBO
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    CategoryId = request.CategoryId,
                    InitiatedBy = _currentUserDetails.CurentUserId,
                    HealthStatusId = request.HealthStatusId,
                    DueDate = request.DueDate,
                    Description = request.Description,
                    PatientType = request.PatientType,
                    PatientId = request.PatientId,
                    PatientName = request.PatientName,
                    PatientCompany = request.PatientCompany,
                    PatientCompanyId = request.PatientCompanyId,
                    SupervisorId = request.SupervisorId,
                    TypeOfIllnessId = request.TypeOfIllnessId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    Status = (int)RecordStatus.Active
                };
                // The ID returned by the insert links the checks and the process rows to the new
                // record.
                int healthId = _repo.InsertHealthRequest(record, transaction);
                _repo.InsertHealthCheck(new HealthCheckDBO
                {
                    HealthId = healthId,
                    Checks = dataJson,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = (int)RecordStatus.Active
                }, transaction);

                // Process rows are written only when the request lists some; a type with optional
                // processes may have none.
                if (request.ProcessListIds != null && request.ProcessListIds.Any())
                {
                    await _repo.InsertHealthRequestProcessesAsync(request.ProcessListIds.Select(pid => new HealthRequestProcessDBO
                    {
                        HealthRequestId = healthId,
                        ProcessListId = pid,
                        CreatedOn = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        Status = RecordStatus.Active
                    }).ToList()).ConfigureAwait(false);
                }
                // The health record is committed before any incident work, so the incident steps
                // below run after the record already exists.
                transaction.Commit();

                int? incidentId = null;
                // An incident is raised only when the trimmed type name equals "Workplace Injury"
                // ignoring case, the organisation has an "Injury" category, and the status name
                // isn't "Draft" ignoring case. For example, " workplace injury " with status
                // "Open" raises one, while status "draft" does not; a null status name also passes
                // the draft test.
                var incidentCategoryId = await _repo.GetIncidentCategoryIdByName(orgId, "Injury");
                var statusName = _repo.GetHealthStatusName(orgId, request.HealthStatusId);
                if (string.Equals(category.HealthTypeName?.Trim(), "Workplace Injury", StringComparison.OrdinalIgnoreCase)
                    && incidentCategoryId.HasValue
                    && !string.Equals(statusName, "Draft", StringComparison.OrdinalIgnoreCase))
                {
                    incidentId = await IncidentFromHealthAsync(request, _currentUserDetails.CurentUserId, incidentCategoryId, healthId);
                }

                // Roles and a QR code are given only to a patient created in this call, after the
                // commit.
                if (patientCreated)
                {
                    await AssignMimetoRolesToUserAsync(request.PatientId.Value, orgId);
                    GenerateAndAssignQrCodeToUser(request.PatientId.Value, orgId);
                }

                // The audit entry has null as the old value; the site's name is looked up again
                // here for the new value.
                await LogAuditAsync(healthId, AuditLogEntityType.Health, AuditLogChangeType.Created, null,
                    new AuditLogHealthUpdate
                    {
                        Site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId)?.LocationName,
                        HealthRecordType = category.HealthTypeName,
                        UserType = request.PatientType.ToString(),
                        Patient = request.PatientName,
                        Location = request.Location
                    });

                // A notification goes out only when an incident was raised. The supervisor is the
                // sole recipient when set; otherwise the site's EHS users for the Health module
                // are used, and nothing is sent when that list is null or empty.
                if (incidentId.HasValue)
                {
                    int healthModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Health");
                    List<int> recipients = request.SupervisorId != null
                        ? new List<int> { request.SupervisorId.Value }
                        : _repo.GetSiteEHSUserIdFromPreferences(orgId, request.SiteId, healthModuleId);
                    if (recipients != null && recipients.Any())
                    {
                        SendHealthIncidentCreationNotification(healthId, incidentId.Value, orgId, recipients);
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Health Request created successfully.";
                // IncidentId is null in the data whenever no incident was raised.
                response.Data = new { HealthRequestId = healthId, Uid = uid, IncidentId = incidentId };
            }
            catch (Exception ex)
            {
                // The transaction is null when the failure happened before it began, so the
                // rollback is skipped in that case.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, nameof(CreateHealthRequestAsync));
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Raises the incident of a health record (in the organisation's "Injury" category, at its
        /// first status) on a connection and transaction of its own: the incident with its UID, its
        /// checks, its processes and its link to the health record. Null when there is no category.
        /// </summary>
        private async Task<int?> IncidentFromHealthAsync(CreateHealthRequestDTO request, int userId, int? incidentCategoryId, int healthId)
        {
            // A missing category returns null before any mapping or connection work.
            if (!incidentCategoryId.HasValue)
            {
                return null;
            }
            int orgId = request.OrganisationId;
            string healthCheckName;
            // The checks are mapped before the connection is opened; healthCheckName comes back
            // with them for the description fallback.
            var incidentChecks = MapHealthChecksToIncidentChecks(request, out healthCheckName);

            // The connection is separate from _conn and disposed by the using block, so it closes
            // on every path, including exceptions.
            using (var conn = new MySqlConnection(connectionString))
            {
                var incidentRepo = new IncidentManagementRepo(conn);
                var category = await incidentRepo.GetIncidentCategoryById(orgId, incidentCategoryId.Value).ConfigureAwait(false);
                var firstStatus = await incidentRepo.GetIncidentStatusByPosition(1, orgId).ConfigureAwait(false);
                var org = await new OrganisationRepo(conn).GetOrgById(orgId);
                // A missing organisation or category passes a null short code into the incident
                // UID rather than failing here.
                string uid = await _incidentManagmentBll.GenerateIncidentUidAsync(orgId, new IncidentShortCodesDTO
                {
                    OrganisationShortCode = org?.OrganisationShortCode,
                    SiteShortCode = new IncidentsRepo(conn).GetLocationByOrgIdAndId(orgId, request.SiteId)?.SiteShortCode,
                    CategoryShortCode = category?.ShortCode
                });

                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    DateTime now = DateTime.UtcNow;
                    // The incident time is the moment of insertion. DepartmentId falls back to 0,
                    // the description to the first question's text, and the status to the first
                    // position's ID or 0 when there is none.
                    int incidentId = await incidentRepo.InsertIncidentAsync(new IncidentManagementIncidentDBO
                    {
                        Uid = uid,
                        IncidentDateTime = now,
                        SiteId = request.SiteId,
                        CategoryId = incidentCategoryId.Value,
                        DepartmentId = request.DepartmentId ?? 0,
                        IncidentDescription = request.Description ?? healthCheckName,
                        OrganisationId = orgId,
                        ReportedBy = userId,
                        StatusId = firstStatus?.Id ?? 0,
                        CreatedBy = userId,
                        CreatedOn = now,
                        ModifiedBy = userId,
                        ModifiedOn = now,
                        Status = (int)RecordStatus.Active
                    }, transaction);
                    // The incident's checks are stored as the serialised JObject holding only the
                    // Sections array.
                    await incidentRepo.InsertIncidentChecksAsync(new IncidentCheckDBO
                    {
                        IncidentManagementIncidentId = incidentId,
                        ChecksString = JsonConvert.SerializeObject(incidentChecks),
                        CreatedBy = userId,
                        CreatedOn = now,
                        ModifiedBy = userId,
                        ModifiedOn = now,
                        Status = RecordStatus.Active
                    }, transaction);
                    // The link to the health record is written in the same transaction as the
                    // incident and its checks, so those three commit together.
                    await incidentRepo.LinkIncidentToHealthAsync(incidentId, healthId, orgId, transaction);
                    transaction.Commit();

                    // The process rows are written after the commit, outside the transaction, with
                    // the same process IDs as the health record.
                    if (request.ProcessListIds != null && request.ProcessListIds.Any())
                    {
                        await incidentRepo.InsertIncidentManagementIncidentProcessesAsync(request.ProcessListIds.Select(pid => new IncidentManagementIncidentProcessDBO
                        {
                            IncidentId = incidentId,
                            ProcessListId = pid,
                            CreatedOn = now,
                            CreatedBy = userId,
                            ModifiedOn = now,
                            ModifiedBy = userId,
                            Status = RecordStatus.Active
                        }).ToList()).ConfigureAwait(false);
                    }
                    return incidentId;
                }
            }
        }

        /// <summary>
        /// The incident's checks from the health record's: its sections carried over as they are.
        /// healthCheckName is the record's first question, the incident's description when the
        /// request has none.
        /// </summary>
        private JObject MapHealthChecksToIncidentChecks(CreateHealthRequestDTO request, out string healthCheckName)
        {
            // Sections that are missing or not an array become an empty array. healthCheckName is
            // the first non-blank "Check" value across all sections in order, or an empty string:
            // Sections [{Checks:[{Check:""},{Check:"Cut finger"}]}] gives "Cut finger".
            var sections = request.HealthChecks?["Sections"] as JArray ?? new JArray();
            healthCheckName = sections.SelectMany(s => s["Checks"] as JArray ?? new JArray())
                                      .Select(c => c.Value<string>("Check"))
                                      .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty;
            // DeepClone gives the incident its own copy of the sections, so later changes to one
            // JObject do not show in the other.
            return new JObject { ["Sections"] = sections.DeepClone() };
        }

        /// <summary>
        /// The export's second sheet, "Health_Details": one row per health record, its UID and one
        /// column per checklist question (the answers read by GetHealthChecklistQuestionsAndAnswers).
        /// </summary>
        private Dictionary<string, DataTable> GetDataSheetsByHealthId(List<HealthRequestListItemDTO> healthRequests, int orgId)
        {
            // The organisation's time zone is read once and passed to every record's answer
            // reading.
            string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
            var table = new DataTable();
            table.Columns.Add("Health record UID");

            foreach (var health in healthRequests)
            {
                var answers = GetHealthChecklistQuestionsAndAnswers(health.HealthChecks, timeZone);
                // Columns are added as new questions appear; rows added before a question first
                // appeared hold DBNull in its column.
                foreach (var question in answers.Keys.Where(q => !table.Columns.Contains(q)))
                {
                    table.Columns.Add(question);
                }
                var row = table.NewRow();
                row["Health record UID"] = health.Uid ?? string.Empty;
                foreach (var answer in answers)
                {
                    // A null answer is written as an empty string, so only questions a record
                    // lacks stay DBNull.
                    row[answer.Key] = answer.Value ?? string.Empty;
                }
                table.Rows.Add(row);
            }

            // The table is returned as the only sheet, keyed by its sheet name.
            return new Dictionary<string, DataTable> { { "Health_Details", table } };
        }
    }
}
