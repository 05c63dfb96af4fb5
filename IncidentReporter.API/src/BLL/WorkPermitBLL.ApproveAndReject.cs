/*
 * Handles work permits for the signed-in employee's company: raising them, listing them with their
 * approvers and workers, changing their progress fields, and letting an approver approve or
 * reject. Every method reads and writes through _workPermitSvc and takes the company, and where
 * used the employee, from _currentUser rather than from the request. Failures inside the try are
 * only logged, including the ApplicationException and ArgumentException the methods throw
 * themselves. Each failure becomes a response built with false, so callers see a plain failure
 * without its cause. Approve and Reject both find the current employee's own pending approver row
 * before changing it.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public class WorkPermitBLL : BaseBLL
    {
        public async Task<BaseResponse> ApproveWorkPermit(WorkPermitActionRequest request)
        {
            try
            {
                // The employee id sent by the caller is replaced by the signed-in one, so the
                // search below looks for the current user's rows.
                request.EmployeeId = _currentUser.EmployeeId;
                // The search asks for active, not-yet-approved approver rows of this employee and
                // department, then picks the one whose WorkPermitId matches the request.
                var workPermit = (await _workPermitSvc.GetWorkPermits(new WorkPermitApproverSearch { EmployeeId = request.EmployeeId, DepartmentId = request.DepartmentId, IsApproved = false, IsActive = true }, _currentUser.CompanyId))
                .WorkPermits.FirstOrDefault(x => x.WorkPermitId == request.WorkPermitId);
                // Thrown only to reach the shared catch; the message is logged and not returned to
                // the caller.
                if (workPermit == null)
                    throw new ArgumentException($"no pending work permit #{request.WorkPermitId} found for current user");
                workPermit.IsApproved = true;
                // The action time is the server date from AppTools for the current user, and the
                // actor is the acting employee.
                workPermit.ActionedOn = AppTools.GetServerDate(_currentUser);
                workPermit.ActionedBy = request.EmployeeId;
                // Only the approver row with SortOrder 1 gets a QR code, made from
                // WORK_PERMIT_VALIDATE_PORTAL followed by the permit id; other approvals leave
                // GeneratedQRCode as it was.
                if (workPermit.SortOrder == 1)
                    workPermit.GeneratedQRCode = AppTools.GetQRCode(Constants.WORK_PERMIT_VALIDATE_PORTAL + request.WorkPermitId);
                // The single row is sent as a one-item list; a result without Success becomes
                // DB_UPDATE_ERROR and so a failed response.
                if ((await _workPermitSvc.UpdateWorkPermitApprover(new List<WorkPermitApproverDTO> { workPermit })).Success)
                    return new BaseResponse();
                throw new ApplicationException(ErrorTypes.DB_UPDATE_ERROR);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
            return new BaseResponse(false);
        }

        public async Task<BaseResponse> RejectWorkPermit(WorkPermitActionRequest request)
        {
            try
            {
                request.EmployeeId = _currentUser.EmployeeId;
                var workPermit = (await _workPermitSvc.GetWorkPermits(new WorkPermitApproverSearch { EmployeeId = request.EmployeeId, DepartmentId = request.DepartmentId, IsApproved = false, IsActive = true }, _currentUser.CompanyId))
                 .WorkPermits.FirstOrDefault(x => x.WorkPermitId == request.WorkPermitId);
                if (workPermit == null)
                    throw new ArgumentException($"no pending work permit #{request.WorkPermitId} found for current user");
                // Same pending-row search as ApproveWorkPermit. Rejecting sets IsRejected, leaves
                // IsApproved false and makes no QR code.
                workPermit.IsRejected = true;
                workPermit.ActionedOn = AppTools.GetServerDate(_currentUser);
                workPermit.ActionedBy = request.EmployeeId;
                if ((await _workPermitSvc.UpdateWorkPermitApprover(new List<WorkPermitApproverDTO> { workPermit })).Success)
                    return new BaseResponse();
                throw new ApplicationException(ErrorTypes.DB_UPDATE_ERROR);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
            return new BaseResponse(false);
        }

        public async Task<BaseResponse> PostWorkPermit(WorkPermitDTO request)
        {
            try
            {
                // Employee and company come from the signed-in user.
                request.EmployeeId = _currentUser.EmployeeId;
                request.CompanyId = _currentUser.CompanyId;
                // A service result above 0 counts as stored; 0 or less becomes DB_INSERT_ERROR.
                if ((await _workPermitSvc.PostWorkPermit(request)) > 0)
                    return new BaseResponse();
                throw new ApplicationException(ErrorTypes.DB_INSERT_ERROR);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
            return new BaseResponse(false);
        }

        public async Task<GetWorkPermitsResponse> GetWorkPermits(WorkPermitSearch request)
        {
            try
            {
                // The listing is for the signed-in employee, whatever EmployeeId the request
                // holds.
                request.EmployeeId = _currentUser.EmployeeId;
                var dbo = await _workPermitSvc.GetWorkPermits(request, _currentUser.CompanyId);
                if (dbo != null)
                {
                    // The filter is turned into text and parsed as a WorkPermitRequestType. If
                    // parsing fails, requestType keeps the enum's default value, and every listed
                    // permit gets this same RequestType.
                    Enum.TryParse<WorkPermitRequestType>(request.WorkPermitRequestTypeFilter.TryIntToString(), out var requestType);
                    // This is a deferred LINQ query, so each row is shaped into a WorkPermitDTO
                    // only when the sequence is enumerated. ContractorId, DepartmentId and
                    // EmployeeId come from the request and the current user, not from the row.
                    var workPermits = from workPermit in dbo.WorkPermits
                                      select new WorkPermitDTO
                                      {
                                          // Approvers below are matched on the row's Id, while
                                          // Details are matched on its WorkPermitId.
                                          Id = workPermit.Id,
                                          RequestType = requestType,
                                          EmployeeId = _currentUser.EmployeeId,
                                          ContractorId = request.ContractorId,
                                          DepartmentId = request.DepartmentId,
                                          DurationType = workPermit.DurationType,
                                          CustomDurationType = workPermit.CustomDurationType,
                                          CustomDurationHour = workPermit.CustomDurationHour,
                                          FromDate = workPermit.FromDate,
                                          ToDate = workPermit.ToDate,
                                          Remarks = workPermit.Remarks,
                                          Approvers = (from approver in dbo.Approvers
                                                       where approver.WorkPermitId == workPermit.Id
                                                       select new WorkPermitApproverDTO
                                                       {
                                                           // ApproverId carries the approver row's own Id,
                                                           // which is separate from the permit's id.
                                                           ApproverId = approver.Id,
                                                           EmployeeId = approver.EmployeeId,
                                                           DepartmentId = approver.DepartmentId,
                                                           SortOrder = approver.SortOrder,
                                                           IsApproved = approver.IsApproved,
                                                           IsRejected = approver.IsRejected,
                                                           IsActive = approver.IsActive,
                                                           ActionedOn = approver.ActionedOn,
                                                           ActionedBy = approver.ActionedBy
                                                       }).ToList(),
                                          Details = (from detail in dbo.Details
                                                     where detail.WorkPermitId == workPermit.WorkPermitId
                                                     select new WorkPermitWorkerDTO
                                                     {
                                                         Id = detail.Id,
                                                         EmployeeId = detail.EmployeeId,
                                                         ContractorId = detail.ContractorId,
                                                         WorkerMobile = detail.WorkerMobile,
                                                         IdentityNumber = detail.IdentityNumber,
                                                         WorkArea = detail.WorkArea,
                                                         WorkDescription = detail.WorkDescription,
                                                         WorkOrderNumber = detail.WorkOrderNumber
                                                     }).ToList()
                                      };
                    // A null service result skips this and throws DB_NO_DATA, which ends in
                    // GetWorkPermitsResponse(false).
                    return new GetWorkPermitsResponse(workPermits);
                }
                throw new ApplicationException(ErrorTypes.DB_NO_DATA);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
            return new GetWorkPermitsResponse(false);
        }

        public async Task<BaseResponse> UpdateWorkPermit(WorkPermitDTO request)
        {
            try
            {
                // The permit is fetched by Id, with WorkPermitHistoryFilter set to 1, in the
                // current user's company; every row returned gets the same changes.
                var workPermits = (await _workPermitSvc.GetWorkPermits(new WorkPermitSearch { Id = request.Id, WorkPermitHistoryFilter = 1 }, _currentUser.CompanyId)).WorkPermits;
                if (workPermits != null && workPermits.Any())
                {
                    foreach (var workPermit in workPermits)
                    {
                        // These nine fields are copied from the request as given, null or default
                        // values included. The request must therefore carry all of them, not only
                        // the ones being changed.
                        workPermit.IsCancel = request.IsCancel;
                        workPermit.BeginWorkDate = request.BeginWorkDate;
                        workPermit.FinishWorkDate = request.FinishWorkDate;
                        workPermit.IsBeginWork = request.IsBeginWork;
                        workPermit.IsInsect = request.IsInsect;
                        workPermit.IsRate = request.IsRate;
                        workPermit.RateValue = request.RateValue;
                        workPermit.RateRemark = request.RateRemark;
                        workPermit.CancelRemarks = request.CancelRemarks;
                    }
                    // All rows go to the service in one call; when no rows are found the result is
                    // DB_NO_DATA rather than an update error.
                    if ((await _workPermitSvc.UpdateWorkPermit(workPermits)).Success)
                        return new BaseResponse();
                    throw new ApplicationException(ErrorTypes.DB_UPDATE_ERROR);
                }
                throw new ApplicationException(ErrorTypes.DB_NO_DATA);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
            return new BaseResponse(false);
        }

        public async Task<BaseResponse> UpdateWorkPermitApprovers(WorkPermitDTO request)
        {
            try
            {
                // The request's approver rows are passed on as sent. Unlike ApproveWorkPermit,
                // there is no pending-row lookup or employee override here.
                if ((await _workPermitSvc.UpdateWorkPermitApprover(request.Approvers)).Success)
                    return new BaseResponse();
                throw new ApplicationException(ErrorTypes.DB_UPDATE_ERROR);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
            return new BaseResponse(false);
        }

        public async Task<BaseResponse> UpdateWorkPermitWorkers(WorkPermitDTO request)
        {
            try
            {
                // The service's per-worker results go back in BaseResponses; a null or empty
                // result list counts as a failure.
                var results = (await _workPermitSvc.UpdateWorkPermitWorkers(request.PostedQRCodeWorkers));
                if (results != null && results.Any())
                    return new BaseResponse { BaseResponses = results };
                throw new ApplicationException(ErrorTypes.DB_UPDATE_ERROR);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(ex);
            }
            return new BaseResponse(false);
        }
    }
}
