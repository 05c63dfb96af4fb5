/*
 * Creates a work permit for an organisation from a request DTO, returning a BaseResponse whose
 * Data holds the new permit on success. The request is validated first, and the checks JSON is
 * serialized and structure-checked. Then one MySQL transaction on the shared `_conn` inserts the
 * permit row, its category rows, approvers, checks, company users and reminders. The transaction
 * is committed before status lookup, notifications and the audit log, so a failure after the
 * commit leaves the permit stored. The finally block closes the connection on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Helpers;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL : BaseBLL
    {
        /// <summary>
        /// The orgId argument wins over any OrganisationId in the request. Validation failures
        /// return 400, shift mismatches return 400 or 404, and unexpected exceptions become an
        /// Error response carrying the exception message.
        /// </summary>
        public async Task<BaseResponse> CreateWorkPermitAsync(int orgId, CreateWorkPermitRequestDTO request)
        {
            // The response starts as Fail. It only becomes Success on the last step, so any early
            // return keeps a non-success status unless that branch sets Error.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // The route's orgId is copied into the request before validation, so every later
                // lookup and insert uses the caller's organisation rather than a client-supplied
                // one.
                request.OrganisationId = orgId;
                WorkPermitInputValidation workPermitInputValidation = await ValidateWorkPermitInput(request);
                if (!workPermitInputValidation.IsValid)
                {
                    response.Message = workPermitInputValidation.Message;
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // The status name comes from validation. It is reused later for
                // WorkPermitStatusPastTenseName in the response and for the audit entry's Status.
                string workPermitStatus = workPermitInputValidation.StatusName;

                // A null Checks becomes "{}" on both the validation call and the stored value, so
                // the checks row always holds a JSON object text.
                var checks = request.Checks != null ? JToken.FromObject(request.Checks) : null;

                BaseResponse validateJsonStructure = JsonSanitizationHelper.ValidateJsonStructure(checks?.ToString(Formatting.None) ?? "{}", true);
                if (validateJsonStructure.Status != ResponseStatus.Success)
                {
                    // The validation helper's own response is returned unchanged, including its
                    // status and message.
                    return validateJsonStructure;
                }

                string sanitizedChecksJson = checks?.ToString(Formatting.None) ?? "{}";

                // An empty list replaces a null one so the approver loop further down can iterate
                // without a null check.
                if (request.Approvers == null || !request.Approvers.Any())
                {
                    request.Approvers = new List<WorkPermitApproverRequestDTO>();
                }

                // The connection is opened here and closed in finally, and every insert below
                // passes the same transaction so they commit or roll back together.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                int submittedByUserId = _currentUserDetails.CurentUserId;

                // The permit-type short code is taken from the first category id only. If the list
                // is empty, FirstOrDefault yields 0 and the lookup is made with that id.
                string workPermitShortCode = await _repo.GetWorkPermitCategoryShortCodeById(request.OrganisationId, request.CategoryIds.FirstOrDefault());
                if (string.IsNullOrEmpty(workPermitShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Work Permit Category Not found or has no short code";
                    return response;
                }

                OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(request.OrganisationId);

                // A missing location leaves SiteShortCode null rather than failing here; the uid
                // is still generated from the other two short codes.
                LocationDBO loc = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(request.OrganisationId, request.SiteId);

                WorkPermitShortCodesDTO workPermitShortCodes = new WorkPermitShortCodesDTO
                {
                    OrganisationShortCode = org.OrganisationShortCode,
                    SiteShortCode = loc?.SiteShortCode,
                    WorkPermitTypeShortCode = workPermitShortCode
                };

                // The uid is built from the organisation, site and permit-type short codes before
                // any row is inserted.
                string uid = await GenerateWorkPermitUidAsync(request.OrganisationId, workPermitShortCodes);

                // The shift window is enforced only when a shift and all four date/time fields are
                // present. If any is missing, the check is skipped.
                bool isShiftChangeBlocked =
                    request.ShiftId != null &&
                    request.StartTime != null &&
                    request.EndTime != null &&
                    request.StartDate != null &&
                    request.EndDate != null;
                if (isShiftChangeBlocked)
                {
                    WorkPermitShiftTiming shift = await _repo.GetShiftByIdAsync(request.ShiftId.Value);
                    if (shift == null)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Invalid Shift Selected for Work Permit";
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }

                    // The shift window ends at EndTime on the permit's end date and starts
                    // StartTimeHours earlier. For example, EndTime "18:00:00" with StartTimeHours
                    // 8 on an EndDate of the 5th gives 10:00 to 18:00 on the 5th.
                    TimeSpan shiftEndTime = TimeSpan.Parse(shift.EndTime);
                    TimeSpan shiftStartTime = TimeSpan.FromHours(shift.StartTimeHours);

                    DateTime shiftEndDateTime = request.EndDate.Value.Date.Add(shiftEndTime);
                    DateTime shiftStartDateTime = shiftEndDateTime - shiftStartTime;

                    // Permit start and end combine each date with its time-of-day, so a permit may
                    // span several days as long as start is not after end.
                    DateTime permitStartDateTime = request.StartDate.Value.Date.Add(request.StartTime.Value);
                    DateTime permitEndDateTime = request.EndDate.Value.Date.Add(request.EndTime.Value);

                    if (permitStartDateTime > permitEndDateTime)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Work Permit End Time Cannot Exceed Start Time";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }

                    // Both bounds are inclusive. A permit from 10:00 to 18:00 fits the example
                    // window above, while one starting at 09:59 is rejected.
                    bool isWithinOrEqualToStart = permitStartDateTime >= shiftStartDateTime;
                    bool isWithinOrEqualToEnd = permitEndDateTime <= shiftEndDateTime;

                    if (!(isWithinOrEqualToStart && isWithinOrEqualToEnd))
                    {
                        response.Status = ResponseStatus.Error;
                        // The window is shown in 12-hour format with AM/PM in the error message.
                        response.Message = $"Work Permit Start and End times must fall within the shift range: {shiftStartDateTime:hh:mm:ss tt} to {shiftEndDateTime:hh:mm:ss tt}.";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }
                }

                // The company id is resolved from the explicit CompanyId, the contractor text, the
                // organisation, the site and the submitting user.
                int? resolvedCompanyId = await ResolveCompanyIdAsync(
                    request.CompanyId,
                    request.Contractor,
                    request.OrganisationId,
                    request.SiteId,
                    submittedByUserId);

                // The .Value reads assume the dates and times were supplied. A null here throws,
                // and the catch block rolls back and reports the message. IsApproved stays null
                // until an approval decision is recorded.
                WorkPermitDBO wp = new WorkPermitDBO
                {
                    Uid = uid,
                    OrganisationId = request.OrganisationId,
                    SiteId = request.SiteId,
                    IsOnline = request.IsOnline,
                    StartDate = request.StartDate.Value,
                    EndDate = request.EndDate.Value,
                    StartTime = request.StartTime.Value,
                    EndTime = request.EndTime.Value,
                    ShiftId = request.ShiftId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    DepartmentInchargeId = request.DepartmentInchargeId,
                    InitiatedBy = submittedByUserId,
                    WorkPermitStatusId = request.WorkPermitStatusId,
                    CreatedBy = submittedByUserId,
                    ModifiedBy = submittedByUserId,
                    Status = RecordStatus.Active,
                    DueDate = request.DueDate,
                    CreatedOn = DateTime.UtcNow,
                    Description = request.Description,
                    Contractor = request.Contractor,
                    CompanyId = resolvedCompanyId,
                    ProjectId = request.ProjectId,
                    IsApproved = null,
                };

                // The returned id becomes the foreign key for every child row inserted below.
                int workPermitId = await _repo.InsertWorkPermit(wp, transaction);

                List<WorkPermitJobTypeDBO> jobtypes = new List<WorkPermitJobTypeDBO>();
                // One timestamp is shared by all category rows so they carry identical created and
                // modified times.
                DateTime now = DateTime.UtcNow;
                foreach (int id in request.CategoryIds)
                {
                    jobtypes.Add(new WorkPermitJobTypeDBO
                    {
                        WorkPermitId = workPermitId,
                        CategoryId = id,
                        CreatedBy = submittedByUserId,
                        ModifiedBy = submittedByUserId,
                        CreatedOn = now,
                        ModifiedOn = now,
                        Status = RecordStatus.Active
                    });
                }

                if (jobtypes.Any())
                {
                    await _repo.BulkInsertWorkPermitJobTypes(jobtypes, transaction);
                }

                List<WorkPermitApproverDBO> workPermitApprovers = new List<WorkPermitApproverDBO>();

                foreach (WorkPermitApproverRequestDTO approver in request.Approvers)
                {
                    // Approvers with UserId 0 are dropped. Each kept approver starts unapproved
                    // and is tagged with the permit's initial status id.
                    if (approver.UserId != 0)
                    {
                        workPermitApprovers.Add(new WorkPermitApproverDBO
                        {
                            WorkPermitId = workPermitId,
                            WorkPermitStatusId = request.WorkPermitStatusId,
                            MimetoRoleId = approver.MimetoRoleId,
                            UserId = approver.UserId,
                            IsApproved = false,
                            ApproverLevel = approver.ApproverLevel,
                            ApproverLevelString = approver.ApproverLevel.ToString(),
                            Sequence = approver.Sequence,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedOn = DateTime.UtcNow,
                            CreatedBy = submittedByUserId,
                            ModifiedBy = submittedByUserId,
                            Status = RecordStatus.Active
                        });
                    }
                }

                if (workPermitApprovers.Any())
                {
                    await _repo.BulkInsertWorkPermitApprovers(workPermitApprovers, transaction);
                }

                // A checks row is written for every permit, holding "{}" when no checks were sent.
                WorkPermitChecksDBO wpCheck = new WorkPermitChecksDBO()
                {
                    WorkPermitId = workPermitId,
                    Checks = sanitizedChecksJson,
                    CreatedBy = submittedByUserId,
                    ModifiedBy = submittedByUserId,
                    Status = RecordStatus.Active,
                };

                await _repo.InsertWorkPermitChecks(wpCheck, transaction);

                if (request.WorkPermitCompanyUsers != null && request.WorkPermitCompanyUsers.Any())
                {
                    bool InValidRequest = false;

                    // All stops at the first entry whose company name, email and mobile number are
                    // all blank, leaving InValidRequest set. Entries after it are not visited.
                    request.WorkPermitCompanyUsers.All(c => { 
                            if (string.IsNullOrWhiteSpace(c.CompanyName) && string.IsNullOrWhiteSpace(c.UserEmail) && string.IsNullOrWhiteSpace(c.MobileNumber))
                            {
                                InValidRequest = true;
                            }
                            return !InValidRequest;
                        });

                    if (InValidRequest)
                    {
                        // This return leaves the response at Fail with no HTTP code set.
                        response.Message = "Either Company Name or User Email is required.";
                        return response;
                    }


                    // Each entry becomes one row tied to the new permit and organisation, then all
                    // rows are inserted in one bulk call.
                    List<WorkPermitCompanyUserDBO> workPermitCompanyUsers = new List<WorkPermitCompanyUserDBO>();

                    foreach (var user in request.WorkPermitCompanyUsers)
                    {
                        var workPermitCompanyUser = new WorkPermitCompanyUserDBO
                        {
                            WorkPermitId = workPermitId,
                            CompanyName = user.CompanyName,
                            UserEmail = user.UserEmail,
                            CountryCode = user.CountryCode,
                            MobileNumber = user.MobileNumber,
                            OrganisationId = request.OrganisationId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            Status = RecordStatus.Active
                        };
                        workPermitCompanyUsers.Add(workPermitCompanyUser);
                    }

                    await _repo.InsertWorkPermitCompanyUsersBulkAsync(workPermitCompanyUsers, transaction);
                }


                // The department and site names are read for the response DTO. The site list
                // contains only this permit's single SiteId.
                DepartmentDBO dept = new DepartmentsRepo(_conn).GetDepartmentById(wp.DepartmentId);
                string siteName = _repo.GetSiteNames(wp.OrganisationId, new List<int> { wp.SiteId.Value });

                string projectName = null;
                // The project name stays null when no project id was sent or no project matches
                // it.
                if (request.ProjectId.HasValue)
                {
                    ProjectDetailsDbo project = await new ProjectsRepo(_conn).GetProjectDetailsByIdAsync(request.ProjectId.Value);
                    if (project != null)
                        projectName = project.Name;
                }

                // The response echoes the request's Checks object rather than the stored JSON
                // string. CreatedOn is a new timestamp taken here, not the value written to the
                // row.
                WorkPermitResponseDTO insertedPermit = new WorkPermitResponseDTO
                {
                    Id = workPermitId,
                    Uid = wp.Uid,
                    OrganisationId = request.OrganisationId,
                    SiteId = request.SiteId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    DepartmentInchargeId = request.DepartmentInchargeId,
                    CategoryIds = request.CategoryIds,
                    InitiatedBy = submittedByUserId,
                    WorkPermitStatusId = request.WorkPermitStatusId,
                    WorkPermitStatusPastTenseName = workPermitStatus,
                    CreatedOn = DateTime.UtcNow,
                    Checks = request.Checks,
                    DueDate = request.DueDate,
                    StartDate = wp.StartDate,
                    StartTime = wp.StartTime,
                    EndDate = wp.EndDate,
                    EndTime = wp.EndTime,
                    IsOnline = wp.IsOnline,
                    DepartmentName = dept.Name,
                    SiteName = siteName,
                    InitiatedByName = new UsersRepo(_conn).GetUserNameById(submittedByUserId),
                    ProjectId = wp.ProjectId,
                    ProjectName = projectName,
                };

                // Reminders are created inside the same transaction, so a failure while creating
                // them rolls back the permit and all its child rows.
                if (request.RemindersConfig != null && request.RemindersConfig.Count > 0)
                {
                    LogInfo("[WorkPermit] Processing WorkPermit reminders", null, "CreateWorkPermitAsync");
                    await CreateWorkPermitRemindersAsync(request, insertedPermit, transaction);
                }
                else
                {
                    LogInfo("[WorkPermit] No WorkPermit reminders to process", null, "CreateWorkPermitAsync");
                }

                // Clearing the reference after Commit makes the catch block's rollback a no-op for
                // exceptions raised during the post-commit steps.
                transaction.Commit();
                transaction = null;

                List<WorkPermitApproverDBO> wpApprovers = workPermitApprovers.Where(x => x.ApproverLevel == ApproverLevel.LevelOne).ToList();

                // The permit is already committed here, so a missing status returns Error while
                // the stored permit remains.
                WorkPermitStatusDBO statusDBO = _repo.GetWorkPermitStatusById(request.WorkPermitStatusId, request.OrganisationId);

                if (statusDBO == null)
                {
                    response.Message = "Status Not Found";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Notifications to the approvers and to the department in-charge go out only when
                // the status's Position equals the Submit value.
                if (statusDBO.Position == (int)WorkPermitStatusEnum.Submit)
                {
                    await SendWorkPermitSubmitNotificationAsync(workPermitId, request.WorkPermitStatusId, request.OrganisationId);
                    await SendWorkPermitSubmitNotificationDepartmentIncharge(workPermitId, request.WorkPermitStatusId, request.OrganisationId);
                }

                // The audit's start and end combine each stored date with its time-of-day, the
                // same way the shift check does.
                DateTime auditStart = wp.StartDate.Date.Add(wp.StartTime);
                DateTime auditEnd = wp.EndDate.Date.Add(wp.EndTime);

                WorkPermitShiftTiming requestedShift = null;
                if (request.ShiftId != null)
                {
                    requestedShift = await _repo.GetShiftByIdAsync(request.ShiftId.Value).ConfigureAwait(false);
                }


                // The audit dates use the format from the PTW_PDF_DATE_FORMAT app setting, while
                // times always use a 12-hour clock with AM/PM.
                string ptwDateFormat = ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"];
                string ptwTimeFormat = "hh:mm tt";

                // The audit snapshot uses display names rather than ids. IsManualPtw is true
                // exactly when IsOnline is 0, and Shift is null when no shift was requested or
                // none was found.
                AuditLogWorkPermitDto dto = new AuditLogWorkPermitDto
                {
                    SiteName = insertedPermit.SiteName,
                    Department = insertedPermit.DepartmentName,
                    DepartmentIncharge = wp.DepartmentInchargeId.HasValue
                        ? new UsersRepo(_conn).GetUserNameById(wp.DepartmentInchargeId.Value)
                        : null,
                    TypeOfPermit = _repo.GetCategoryNamesByWorkPermitId(request.OrganisationId, workPermitId),
                    Contractor = wp.Contractor,
                    NameOfRequestor = insertedPermit.InitiatedByName,
                    Shift = requestedShift?.Name,
                    WorkPermitDateStart = auditStart.ToString(ptwDateFormat),
                    WorkPermitDateEnd = auditEnd.ToString(ptwDateFormat),
                    WorkPermitTimeStart = auditStart.ToString(ptwTimeFormat),
                    WorkPermitTimeEnd = auditEnd.ToString(ptwTimeFormat),
                    IsManualPtw = wp.IsOnline == 0,
                    Status = workPermitStatus,
                    Description = wp.Description,
                    Location = wp.Location
                };

                // The snapshot is logged as the new value with no previous value.
                await LogAuditAsync(workPermitId, AuditLogEntityType.WorkPermit, AuditLogChangeType.Updated, null, dto);

                // Success is set only after every insert, the commit, the notifications and the
                // audit have completed.
                response.Status = ResponseStatus.Success;
                response.Data = insertedPermit;
            }
            catch (Exception ex)
            {
                // Rollback runs only while the transaction is still uncommitted, which is any
                // exception raised before the commit line.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                // The raw exception message is returned to the caller, and the error is logged
                // under this method's name.
                response.Message = ex.Message;
                LogError(ex, null, nameof(CreateWorkPermitAsync));
            }
            finally
            {
                // The finally block closes the connection on every exit path, including early
                // returns made before the connection was opened.
                _conn.Close();
            }

            return response;
        }
    }
}
