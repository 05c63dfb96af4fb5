/*
 * Business logic for permit-to-work records: it works out a permit's next workflow status and
 * button label, names the person a permit is pending with, loads the section and check tree for a
 * job type, validates and hands off status changes, and lists permit users. The constructor builds
 * one repository, one MySQL connection and the current user's request details, and the methods
 * share them. GetNextStatus and GetNextStatusForExport apply the same status rules. The first asks
 * the repository which role lists the site and company have, while the export variant takes
 * precomputed designation counts. Public methods that return BaseResponse catch every exception
 * and turn it into an Error response after logging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Transactions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Repository built from the same connection string as _conn; each data call in the methods
        /// shown goes through it or through helpers given it.
        /// </summary>
        private PtwRepo _repo;
        /// <summary>
        /// Details of the calling user, supplied per instance. UpdateWorkPermitStatus reads UserId
        /// and DeviceId from it for punch-in checks and logs with it on failure.
        /// </summary>
        private RequestParams _currentUserDetails;
        /// <summary>
        /// Created here but not opened here; passed to UsersRepo in GetPendingWith and to the
        /// helper and status processor in UpdateWorkPermitStatus.
        /// </summary>
        private MySqlConnection _conn;
        private readonly AuditLogHelper _auditLogHelper;
        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private string _connectionString = String.Empty;

        public PtwBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new PtwRepo(connectionString);
            _currentUserDetails = currentUserDetails;
            _auditLogHelper = new AuditLogHelper();
        }

        /// <summary>
        /// Builds an Error response with HTTP 409, a fixed code and a data object whose
        /// versionConflict flag is true, so a client can spot a concurrent edit without parsing the
        /// message.
        /// </summary>
        private BaseResponse CreatePtwVersionConflictResponse()
        {
            return new BaseResponse(ResponseStatus.Error)
            {
                Code = "PTW_VERSION_CONFLICT",
                Message = "PTW changed by another user. Reload PTW and retry.",
                HttpStatusCode = 409,
                Data = new
                {
                    versionConflict = true
                }
            };
        }

        /// <summary>
        /// Returns the status a permit would move to next and the label for that action. Checks run
        /// in a fixed order: draft, then statuses with a fixed successor, then role-based statuses.
        /// When no branch sets a status, Item1 is null; a null currStatus matches none of the fixed
        /// groups and falls into the role-based branch.
        /// </summary>
        public Tuple<int?, string> GetNextStatus(WorkPermitStatus? currStatus, int? siteId, int? companyId, int orgId)
        {
            string nextStatusLabel = String.Empty;
            int? nextStatus = null;
            //Draft
            if (currStatus == WorkPermitStatus.Draft)
            {
                // A draft has no next action, so the caller gets a null status and an empty label.
                return new Tuple<int?, string>(null, String.Empty);
            }
            // Once a permit is reviewed, externally reviewed, reapproved or validation-approved,
            // the next step is always to start work, whatever roles exist.
            if (currStatus == WorkPermitStatus.Reviewed || currStatus == WorkPermitStatus.ExtReviewed || currStatus == WorkPermitStatus.Reapproved || currStatus == WorkPermitStatus.ValidationApproved)
            {
                nextStatusLabel = "Start work";
                nextStatus = (int)WorkPermitStatus.WorkStarted;
            }
            else if (currStatus == WorkPermitStatus.Resubmitted)
            {
                nextStatusLabel = "Reapprove";
                nextStatus = (int)WorkPermitStatus.Reapproved;
            }
            else if (currStatus == WorkPermitStatus.WorkFinished)
            {
                nextStatusLabel = "Validation Request";
                nextStatus = (int)WorkPermitStatus.ValidationRequest;
            }
            else if (currStatus == WorkPermitStatus.Rejected || currStatus == WorkPermitStatus.ExtReject || currStatus == WorkPermitStatus.ValidationReject)
            {
                nextStatusLabel = "Request again";
                nextStatus = (int)WorkPermitStatus.RequestAgain;
            }
            else
            {
                // The repository fills these tuples through ref. Only the first tuple is read
                // below; going by the inline comments, its three lists are issuers, approvers and
                // reviewers.
                Tuple<List<int>, List<int>, List<int>> PtwUserIdLists = new Tuple<List<int>, List<int>, List<int>>(new List<int>(),new List<int>(), new List<int>());
                Tuple<List<int>, List<int>, List<int>> PtwUserIdListsExt = new Tuple<List<int>, List<int>, List<int>>(new List<int>(),new List<int>(), new List<int>());
                // Both siteId and companyId must have values here, since .Value is read before the
                // call.
                _repo.GetUserExistsInSiteAndCompany(siteId.Value, companyId.Value, orgId, ref PtwUserIdLists,ref PtwUserIdListsExt);
                // Roles are tried in priority order, and each later block runs only while the
                // label is still empty. Example: status Issued with issuer and approver lists both
                // non-empty; the issuer block has no case for Issued, so the approver block sets
                // Approved.
                if(PtwUserIdLists.Item1.Any())//internal issuer
                {
                    if(currStatus == WorkPermitStatus.Submitted)
                    {
                        nextStatusLabel = "Issue";
                        nextStatus = (int)WorkPermitStatus.Issued;
                    }
                    else if(currStatus == WorkPermitStatus.ExtSubmitted)
                    {
                        nextStatusLabel = "Ext_Issue";
                        nextStatus = (int)WorkPermitStatus.ExtIssued;
                    }
                    else if (currStatus == WorkPermitStatus.ValidationRequest)
                    {
                        nextStatusLabel = "Issue validation";
                        nextStatus = (int)WorkPermitStatus.ValidationIssued;
                    }
                }
                if (PtwUserIdLists.Item2.Any() && string.IsNullOrWhiteSpace(nextStatusLabel))//internal approver
                {
                    // Without an issuer for the site and company, a Submitted permit can go
                    // straight to Approved here.
                    if (currStatus == WorkPermitStatus.Submitted || currStatus == WorkPermitStatus.Issued)
                    {
                        nextStatusLabel = "Approve";
                        nextStatus = (int)WorkPermitStatus.Approved;
                    }
                    else if (currStatus == WorkPermitStatus.ExtSubmitted || currStatus == WorkPermitStatus.ExtIssued)
                    {
                        nextStatusLabel = "Ext_Approve";
                        nextStatus = (int)WorkPermitStatus.ExtApproved;
                    }
                    else if (currStatus == WorkPermitStatus.ValidationRequest || currStatus == WorkPermitStatus.ValidationIssued)
                    {
                        nextStatusLabel = "Approve validation";
                        nextStatus = (int)WorkPermitStatus.ValidationApproved;
                    }
                }
                if (PtwUserIdLists.Item3.Any() && string.IsNullOrWhiteSpace(nextStatusLabel))//internal reviewer
                {
                    // A reviewer can act from Submitted, Issued or Approved, so missing issuer or
                    // approver roles do not stall the chain.
                    if (currStatus == WorkPermitStatus.Submitted || currStatus == WorkPermitStatus.Issued || currStatus == WorkPermitStatus.Approved)
                    {
                        nextStatusLabel = "Review";
                        nextStatus = (int)WorkPermitStatus.Reviewed;
                    }
                    else if (currStatus == WorkPermitStatus.ExtSubmitted || currStatus == WorkPermitStatus.ExtIssued || currStatus == WorkPermitStatus.ExtApproved)
                    {
                        nextStatusLabel = "Ext_Review";
                        nextStatus = (int)WorkPermitStatus.ExtReviewed;
                    }
                }
                // When no role matched, the label falls back to "Start work" but the status stays
                // null. This happens, for example, for WorkStarted, or for Submitted when all
                // three lists are empty.
                if(string.IsNullOrWhiteSpace(nextStatusLabel))
                {
                    nextStatusLabel = "Start work";
                }
            }
            return new Tuple<int?, string>(nextStatus, nextStatusLabel);
        }


        /// <summary>
        /// Same rules as GetNextStatus, but it needs no repository call per permit: role presence
        /// comes from summed user counts per designation in the given list. ExtDraft is treated
        /// like Draft here as well.
        /// </summary>
        public Tuple<int?, string> GetNextStatusForExport(WorkPermitStatus? currStatus, List<PtwUserCountDTO> ptwUsersDesignationCount)
        {
            string nextStatusLabel = String.Empty;
            int? nextStatus = null;
            //Draft
            if (currStatus == WorkPermitStatus.Draft || currStatus == WorkPermitStatus.ExtDraft)
            {
                return new Tuple<int?, string>(null, String.Empty);
            }
            if (currStatus == WorkPermitStatus.Reviewed || currStatus == WorkPermitStatus.ExtReviewed || currStatus == WorkPermitStatus.Reapproved || currStatus == WorkPermitStatus.ValidationApproved)
            {
                nextStatusLabel = "Start work";
                nextStatus = (int)WorkPermitStatus.WorkStarted;
            }
            else if(currStatus == WorkPermitStatus.Resubmitted)
            {
                nextStatusLabel = "Reapprove";
                nextStatus = (int)WorkPermitStatus.Reapproved;
            }
            else if (currStatus == WorkPermitStatus.Rejected || currStatus == WorkPermitStatus.ExtReject || currStatus == WorkPermitStatus.ValidationReject)
            {
                nextStatusLabel = "Request again";
                nextStatus = (int)WorkPermitStatus.RequestAgain;
            }
            else
            {
                // Sum adds up all entries for a designation, so counts split across several rows
                // still add up. For an empty list all three counts are 0, and most statuses then
                // get "Start work" with a null status.
                var issuerCount = ptwUsersDesignationCount.Where(p => p.PtwDesignationId == (int)PtwDesignationType.Issuer).Sum(p => p.UserCount);
                var approverCount = ptwUsersDesignationCount.Where(p => p.PtwDesignationId == (int)PtwDesignationType.Approver).Sum(p => p.UserCount);
                var reviewerCount = ptwUsersDesignationCount.Where(p => p.PtwDesignationId == (int)PtwDesignationType.Reviewer).Sum(p => p.UserCount);

                if (issuerCount > 0)//internal issuer
                {
                    if (currStatus == WorkPermitStatus.Submitted)
                    {
                        nextStatusLabel = "Issue";
                        nextStatus = (int)WorkPermitStatus.Issued;
                    }
                    else if (currStatus == WorkPermitStatus.ExtSubmitted)
                    {
                        nextStatusLabel = "Ext_Issue";
                        nextStatus = (int)WorkPermitStatus.ExtIssued;
                    }
                    else if (currStatus == WorkPermitStatus.ValidationRequest)
                    {
                        nextStatusLabel = "Issue validation";
                        nextStatus = (int)WorkPermitStatus.ValidationIssued;
                    }
                }
                if (approverCount > 0 && string.IsNullOrWhiteSpace(nextStatusLabel))//internal approver
                {
                    if (currStatus == WorkPermitStatus.Submitted || currStatus == WorkPermitStatus.Issued)
                    {
                        nextStatusLabel = "Approve";
                        nextStatus = (int)WorkPermitStatus.Approved;
                    }
                    else if (currStatus == WorkPermitStatus.ExtSubmitted || currStatus == WorkPermitStatus.ExtIssued)
                    {
                        nextStatusLabel = "Ext_Approve";
                        nextStatus = (int)WorkPermitStatus.ExtApproved;
                    }
                    else if (currStatus == WorkPermitStatus.ValidationRequest || currStatus == WorkPermitStatus.ValidationIssued)
                    {
                        nextStatusLabel = "Approve validation";
                        nextStatus = (int)WorkPermitStatus.ValidationApproved;
                    }
                }
                if (reviewerCount > 0 && string.IsNullOrWhiteSpace(nextStatusLabel))//internal reviewer
                {
                    if (currStatus == WorkPermitStatus.Submitted || currStatus == WorkPermitStatus.Issued || currStatus == WorkPermitStatus.Approved)
                    {
                        nextStatusLabel = "Review";
                        nextStatus = (int)WorkPermitStatus.Reviewed;
                    }
                    else if (currStatus == WorkPermitStatus.ExtSubmitted || currStatus == WorkPermitStatus.ExtIssued || currStatus == WorkPermitStatus.ExtApproved)
                    {
                        nextStatusLabel = "Ext_Review";
                        nextStatus = (int)WorkPermitStatus.ExtReviewed;
                    }
                }
                // WorkFinished reaches this branch in the export variant. It matches no role case
                // and is kept out of the "Start work" fallback, so the block below can set it.
                if (string.IsNullOrWhiteSpace(nextStatusLabel))
                {
                    if(currStatus != WorkPermitStatus.WorkFinished)
                    {
                        nextStatusLabel = "Start work";
                    }
                }
                // Runs after the role checks, giving WorkFinished the same result as
                // GetNextStatus: ValidationRequest with the label "Validation Request".
                if (currStatus == WorkPermitStatus.WorkFinished)
                {
                    nextStatus = (int)WorkPermitStatus.ValidationRequest;
                    nextStatusLabel = "Validation Request";
                }
            }
            return new Tuple<int?, string>(nextStatus, nextStatusLabel);
        }

        /// <summary>
        /// Returns the display name of the user a permit is waiting on. A stored PendingWith value
        /// wins; otherwise a user id is picked from the current and next expected statuses.
        /// </summary>
        public string GetPendingWith(PermitToWorkDBO permitToWork)
        {
            if(!string.IsNullOrWhiteSpace(permitToWork.PendingWith))
            {
                return permitToWork.PendingWith;
            }

            // 0 means no user was resolved. Each check below keeps the earlier value when its
            // nullable field is empty.
            int userId = 0;
            // These are separate ifs, not else-ifs, so a later match overwrites an earlier one.
            // Example: PtwStatusId Rejected with NextExpectedStatusId Reapproved first picks
            // RequestedBy, then switches to ApproverAssignedTo if that has a value.
            if (permitToWork.PtwStatusId == (int)WorkPermitStatus.ExtReject || permitToWork.PtwStatusId == (int)WorkPermitStatus.Rejected ||
              permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.Rejected)
            {
                userId = permitToWork.RequestedBy.HasValue ? permitToWork.RequestedBy.Value : userId;
            }
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.Reapproved)//reapprove
            {
                userId = permitToWork.ApproverAssignedTo.HasValue ? permitToWork.ApproverAssignedTo.Value : userId;
            }
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.ValidationIssued)//issue validation
            {
                userId = permitToWork.IssuerAssignedTo.HasValue ? permitToWork.IssuerAssignedTo.Value : userId;
            }
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.ValidationApproved)//validation approved
            {
                userId = permitToWork.ApproverAssignedTo.HasValue ? permitToWork.ApproverAssignedTo.Value : userId;
            }
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.ValidationReject || permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.ValidationRequest || permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.RequestAgain)//Request again
            {
                userId = permitToWork.RequestedBy.HasValue ? permitToWork.RequestedBy.Value : userId;
            }
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.ExtIssued)
            {
                userId = permitToWork.IssuerAssignedTo.HasValue ? permitToWork.IssuerAssignedTo.Value : userId;
            }
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.ExtApproved)
            {
                userId = permitToWork.ApproverAssignedTo.HasValue ? permitToWork.ApproverAssignedTo.Value : userId;
            }
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.ExtSubmitted)
            {
                userId = permitToWork.RequestedBy.HasValue ? permitToWork.RequestedBy.Value : userId;
            }
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.ExtReviewed)
            {
                userId = permitToWork.ReviewerAssignedTo.HasValue ? permitToWork.ReviewerAssignedTo.Value : userId;
            }
            // An empty string is returned both for drafts and when no rule produced a user, so no
            // name lookup is made with id 0.
            if (permitToWork.NextExpectedStatusId == (int)WorkPermitStatus.Draft || userId == 0)
            {
                return "";
            }
            // A new UsersRepo is built on the shared connection for each call.
            var userRepo = new IncidentReporter.DAL.Repositories.UsersRepo(_conn);
            return userRepo.GetUserDisplayName(userId);
        }

        /// <summary>
        /// Builds the full tree for a job type: sections, then the checks of each section, then the
        /// sub-checks of each check. This makes one repository call for the sections, one per
        /// section and one per check.
        /// </summary>
        public BaseResponse GetSectionsByJobTypeId(int jobTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                var sections = _repo.GetSectionsByJobTypeId(jobTypeId, 1);
                foreach (var section in sections)
                {
                    section.Checks = _repo.GetCheckDataBySectionIdAndJobTypeId(section.SectionId, jobTypeId, 1);
                    foreach (var check in section.Checks)
                    {
                        check.SubChecks = _repo.GetSubCheckByCheckId(check.Id, jobTypeId);
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    JobTypeId = jobTypeId,
                    Sections = sections
                };
            }
            catch (Exception ex)
            {
                // The client gets a generic message. The exception is logged without user details,
                // since this method does not use them.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetSectionsByJobTypeId");
            }
            return response;
        }

        /// <summary>
        /// Runs status-specific checks on the caller before the transition, then passes the request
        /// to the status processor, which builds the response. Only the first matching branch below
        /// runs.
        /// </summary>
        public async Task<BaseResponse> UpdateWorkPermitStatus(PermitToWorkDBO request, int orgId, int ptwId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Called before any punch-in check. If it throws, the catch below returns an Error
                // response and no transition is processed.
                _repo.EnsureCurrentSubTaskCompleted(ptwId);

                PtwBLLHelpers helper = new PtwBLLHelpers(_repo, _conn, _auditLogHelper);
                // Holds the user id, device id and timestamp returned by the validators. It stays
                // null for target statuses with no branch, for ExtApproved, and for WorkStarted or
                // ValidationRequest requests that lack coordinates.
                Tuple<int, int?, DateTime> userIdDeviceIdTimestamp = null;
                if (request.NextExpectedStatusId == (int)WorkPermitStatus.ExtApproved)
                {
                    // ExtApproved only gets a repository validation and no caller punch-in, so the
                    // tuple passed on stays null.
                    _repo.ValidateExtApproval(ptwId);
                }
                else if (request.NextExpectedStatusId == (int)WorkPermitStatus.Approved ||
                    request.NextExpectedStatusId == (int)WorkPermitStatus.WorkFinished)
                {
                    userIdDeviceIdTimestamp = helper.ValidatePunchIn(_currentUserDetails.UserId, _currentUserDetails.DeviceId, request.PtwId, orgId);
                }
                else if (request.NextExpectedStatusId == (int)WorkPermitStatus.ValidationApproved)
                {
                    // Validation approval is checked with the issuer-specific punch-in variant,
                    // unlike Approved and WorkFinished above.
                    userIdDeviceIdTimestamp = helper.ValidatePunchInForIssuer(_currentUserDetails.UserId, _currentUserDetails.DeviceId, request.PtwId, orgId);
                }
                else if (request.NextExpectedStatusId == (int)WorkPermitStatus.WorkStarted && request.PunchInLat != null && request.PunchInLong != null)
                {
                    // Starting work is only location-checked when both latitude and longitude are
                    // present.
                    userIdDeviceIdTimestamp = helper.ValidateOntifyStatus(request.PunchInLat, request.PunchInLong, _currentUserDetails, request.PtwId, orgId, request.CompanyId, request.SiteId);
                }
                else if(request.NextExpectedStatusId == (int)WorkPermitStatus.ExtWorkStarted)
                {
                    // The external worker's identity and contact fields from the request are
                    // passed along for validation.
                    userIdDeviceIdTimestamp = helper.ValidateOntifyStatusForExtWorker( 0, _currentUserDetails, request.PtwId, orgId, request.CompanyId, request.SiteId, request.ExtPersonName, request.ExtPhoneNumber, request.ExtPersonAge, request.ExtPersonPan, request.ExtPersonDepartment, request.ExtPersonDesignation, request.NextExpectedStatusComment, request.ExtPersonAadhaar);
                }
                else if (request.NextExpectedStatusId == (int)WorkPermitStatus.ValidationRequest && !request.IsEdited 
                    && request.PunchInLat != null && request.PunchInLong != null)
                {
                    // An edited ValidationRequest skips the location check.
                    userIdDeviceIdTimestamp = helper.ValidateOntifyStatus(request.PunchInLat, request.PunchInLong, _currentUserDetails, request.PtwId, orgId, request.CompanyId, request.SiteId);
                }
                // The status processor gets the shared repository, connection and audit helper,
                // plus the validated tuple, so it works against the same data objects as this
                // class.
                PtwBLL_StatusZero statusZero = new PtwBLL_StatusZero(_repo, _conn, _auditLogHelper);
                return statusZero.Process(request, orgId, userIdDeviceIdTimestamp, _currentUserDetails, _logger);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // Unlike the other methods, the client message here is derived from the exception
                // text, and the log entry includes the current user details.
                response.Message = CustomExceptionMessage(ex.Message);
                LogError(ex, _currentUserDetails, "UpdateWorkPermitStatus");
            }
            return response;
        }


        /// <summary>
        /// Lists permit users for an organisation; jobDesignationId is passed to the repository
        /// unchanged, even when null.
        /// </summary>
        public BaseResponse GetPermitToWorkUsers(int orgId, int? jobDesignationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var users = _repo.GetPermitToWorkUsers(orgId, jobDesignationId);

                response.Status = ResponseStatus.Success;
                response.Data = new PermitToWorkUsersResponse(users);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetPermitToWorkUsers");
            }
            return response;
        }
    }
}
