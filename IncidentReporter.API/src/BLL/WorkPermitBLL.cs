/*
 * Business logic for work permits that turns repository calls into BaseResponse results. It covers
 * reading an organisation's permit statuses, validating input, generating permit UIDs from the
 * organisation's configured format, recording answers to clarifications, and assembling the full
 * view of one permit. Each instance opens one MySqlConnection from the given connection string and
 * shares it with every repository it creates, including those built inside methods. Most public
 * methods start from a Fail response and switch it to Success or Error.
 * SubmitClarificationCommentsAsync and GenerateWorkPermitUidAsync have no catch, so their
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Constants;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL : BaseBLL
    {
        private readonly IncidentReporter.DAL.Repositories.WorkPermitRepo _repo;
        private readonly Models.RequestParams _currentUserDetails;
        /// <summary>
        /// One connection per instance, passed to _repo and to every OrganisationRepo, UsersRepo
        /// and PtwRepo built later, so all queries from this object go through it.
        /// </summary>
        private readonly MySql.Data.MySqlClient.MySqlConnection _conn;
        private readonly AuditLogHelper _auditLogHelper;
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private string _connectionString = string.Empty;

        /// <summary>
        /// Builds the connection and the main repository up front, so every method can use _repo
        /// and _conn without any setup call first.
        /// </summary>
        public WorkPermitBLL(string connectionString, Models.RequestParams currentUserDetails) 
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _conn = new MySql.Data.MySqlClient.MySqlConnection(connectionString);
            _repo = new IncidentReporter.DAL.Repositories.WorkPermitRepo(_conn);
            _auditLogHelper = new AuditLogHelper();
        }

        /// <summary>
        /// This Api is used to get statuses of workpermit. 
        /// </summary>
        /// <param name="orgId">The Id of organization</param>
        /// <returns></returns>
        public async Task<BaseResponse> GetWorkPermitStatusesAsync(int orgId)
        {
            // Starts as Fail; only the success path below replaces it with Success, and the catch
            // replaces it with Error.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);

                // The organisation is checked first, so an unknown orgId gets a 404 instead of an
                // empty status list.
                if (org == null)
                {
                    response.Message = "No organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }

                var wpstatus = await _repo.GetWorkPermitStatusesByOrgId(orgId).ConfigureAwait(false);
                response.Data = new { WorkPermitStatuses = wpstatus };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Failures are logged and the exception message is returned with Error status, but
                // HttpStatusCode is left as the BaseResponse default here.
                this.LogError(ex, null, "GetWorkPermitStatusesAsync");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// This API is used to validate whether the work permit entries are valid,
        /// mandatory, and match the expected pre-configured structure.
        /// </summary>
        /// <param name="request">Work Permit request details</param>
        /// <returns></returns>
        private async Task<WorkPermitInputValidation> ValidateWorkPermitInput(CreateWorkPermitRequestDTO request)
        {
            // Validation runs in order: organisation existence first, then the status lookup, and
            // it stops at the first failure.
            var organisationRepo = new OrganisationRepo(_conn);
            var org = await organisationRepo.GetOrgById(request.OrganisationId);

            if (org == null)
            {
                return new WorkPermitInputValidation
                {
                    IsValid = false,
                    Message = "No Organisation found for given orgId"
                };
            }

            // Validate WorkPermit Code exists for given organisation
            var statusname = _repo.GetWorkPermitStatusName(request.OrganisationId, request.WorkPermitStatusId);
            // A null or empty status name means the status id is not defined for this
            // organisation, so it is rejected.
            if (string.IsNullOrEmpty(statusname))
            {
                return new WorkPermitInputValidation
                {
                    IsValid = false,
                    Message = "Invalid WorkPermitStatusId for this organisation"
                };
            }

            // The resolved status name travels with the success result, so a caller can use it
            // without looking it up again.
            return new WorkPermitInputValidation
            {
                IsValid = true,
                StatusName = statusname
            };
        }


        /// <summary>
        /// This method is used to validate value type. can be string,boolean or number.
        /// </summary>
        /// <param name="expectedType">Type of the value.</param>
        /// <param name="actualValue">value</param>
        /// <returns></returns>
        private string ValidateValueType(string expectedType, string actualValue)
        {
            // A null return means the value is acceptable, and a string return is the error
            // message; a blank expected type skips the check entirely.
            if (string.IsNullOrWhiteSpace(expectedType)) return null;

            // The type is lower-cased, so "Boolean" and "NUMBER" match the cases below.
            switch (expectedType.ToLower())
            {
                case "string":
                    return null; // Always valid
                case "boolean":
                    // The match ignores case, so "TRUE" and "False" pass while "yes" or "1" fail;
                    // a null value is tested as an empty string and fails.
                    return Regex.IsMatch(actualValue ?? "", "^(true|false)$", RegexOptions.IgnoreCase)
                        ? null : "Value must be a boolean ('true' or 'false').";
                case "number":
                    // Plain decimals pass, for example "42" and "-3.5", while ".5", "+2", "1,000"
                    // and "1e3" fail.
                    return Regex.IsMatch(actualValue ?? "", @"^-?\d+(\.\d+)?$")
                        ? null : "Value must be numeric.";
                default:
                    // A type outside the three known ones is reported as a schema error instead of
                    // being accepted.
                    return $"Unsupported value type '{expectedType}' in schema.";
            }
        }

        /// <summary>
        /// This method is used to generate WorkPermit UID based on its work permit category and organisation id.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="shortCodes"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task<string> GenerateWorkPermitUidAsync(int orgId,WorkPermitShortCodesDTO shortCodes)
        {
            // The UID layout comes from the organisation's PageFlags JSON, an array of objects;
            // the first object with a WorkPermitUIDFormatOptions key is used.
            var organisationRepo = new OrganisationRepo(_conn);
            var organisationPreferences = await organisationRepo.GetOrganisationPreferences(orgId);

            var format = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags)
                .FirstOrDefault(flag => flag.ContainsKey("WorkPermitUIDFormatOptions"));

            if (format == null)
                throw new InvalidOperationException("Work Permit UID format options not found in PageFlags.");

            // If the value is not a JSON object, the cast gives null and the configuration is
            // rejected below.
            var options = (format["WorkPermitUIDFormatOptions"] as JObject)?.ToObject<WorkPermitUIDFormatOptions>();
            if (options == null || options.Attributes == null || !options.Attributes.Any())
                throw new InvalidOperationException("Invalid WorkPermit UID format configuration.");

            // "/" is the separator when the configuration sets none.
            string separator = options.Separator ?? "/";
            var optionalFields = options.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            foreach (var attr in options.Attributes)
            {
                // SiteShortCode is the only attribute that can be dropped, and only when it is
                // listed as optional and the site has no short code; other optional attributes are
                // still added.
                if (optionalFields.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;

                switch (attr)
                {
                    // No part is added here; the serial always goes last, wherever it appears in
                    // the Attributes list.
                    case "FiveDigitSerialNumber":
                        // Appended later after fetching existing UIDs
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "CategoryShortCode":
                        parts.Add(shortCodes.WorkPermitTypeShortCode);
                        break;
                    case "CurrentYear":
                        // Uses the last two digits of the current UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    // Adds the fixed text "WP".
                    case "WP_SSC":
                        parts.Add("WP");
                        break;
                    // An attribute name not handled above stops generation, so a misconfigured
                    // format cannot yield a partial UID.
                    default:
                        throw new InvalidOperationException($"Unknown WorkPermit UID attribute: {attr}");
                }
            }

            
            // Example: attributes OrganisationShortCode, CategoryShortCode, FiveDigitSerialNumber
            // with codes "ABC" and "HW" give the prefix "ABC/HW".
            string basePrefix = string.Join(separator, parts);

            var existingUids = await _repo.GetExistingWorkPermitUids(orgId);
            var existingSerials = new List<int>();
            foreach (var uid in existingUids)
            {
                // Matching on prefix plus separator keeps "ABC/HW2/00001" from counting toward
                // "ABC/HW". Only a remainder that parses wholly as an int is kept, so
                // "ABC/HW/00007" yields 7 and "ABC/HW/X/00007" is ignored.
                if (uid.StartsWith(basePrefix + separator))
                {
                    var serialPart = uid.Substring((basePrefix + separator).Length);
                    if (int.TryParse(serialPart, out int serial))
                        existingSerials.Add(serial);
                }
            }

            int initial = 1;
            // The next serial is the highest existing one plus one, not a count, so gaps are not
            // refilled: serials 3 and 7 give 8, and no match gives 1.
            int next = existingSerials.Any() ? existingSerials.Max() + 1 : initial;

            // The serial is zero-padded to five digits, so 8 becomes "00008"; values above 99999
            // print in full.
            parts.Add(next.ToString("D5"));

            // With the example above, the result is "ABC/HW/00008".
            return string.Join(separator, parts);
        }

        /// <summary>
        /// This API is used to validate that the organisation of an update request exists.
        /// </summary>
        /// <param name="organisationId">The id of organisation.</param>
        /// <returns>Returns true if Validation is true else false.</returns>
        private async Task<WorkPermitInputValidation> ValidateWorkPermitUpdateInput(int organisationId)
        {
            // For updates, only the organisation's existence is checked; no status or field checks
            // run here.
            var organisationRepo = new OrganisationRepo(_conn);
            var org = await organisationRepo.GetOrgById(organisationId);

            if (org == null)
            {
                return new WorkPermitInputValidation
                {
                    IsValid = false,
                    Message = "No Organisation found for given orgId"
                };
            }

            return new WorkPermitInputValidation
            {
                IsValid = true
            };
        }

        /// <summary>
        /// Builds a composite key from approver level and user id, for example ("L2", 15) gives
        /// "L2|15", and a null level gives "|15".
        /// </summary>
        private static string BuildApproverKey(string levelOfApprover, int userId)
        {
            return (levelOfApprover ?? string.Empty) + "|" + userId;
        }

        /// <summary>
        /// This API is used for submitting clarification comments against the list of clarifications.
        /// </summary>
        /// <param name="workPermitId">The id of work permit record.</param>
        /// <param name="commentsList">The list of clarifications answer information.</param>
        /// <returns>The count of records updated.</returns>
        public async Task<BaseResponse> SubmitClarificationCommentsAsync(int orgId, int workPermitId, List<ClarificationCommentRequestDTO> commentsList)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            // Fetch all clarification IDs in list
            var clarificationIds = commentsList.Select(x => x.ClarificationId).Distinct().ToList();
            // Distinct ids are fetched once, so a clarification repeated in the request is looked
            // up only once.
            var existingClarifications = await _repo.GetClarificationsByIdsAsync(clarificationIds).ConfigureAwait(false);

            // Check if any IDs are invalid or belong to another work permit
            if (existingClarifications.Count != clarificationIds.Count || existingClarifications.Any(x => x.WorkPermitId != workPermitId))
            {
                // The whole batch is rejected before any write if a fetched count differs from the
                // distinct ids, or any record belongs to another work permit.
                response.Message = "One or more clarification IDs are invalid.";
                response.Status = ResponseStatus.Error;
                response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                return response;
            }
            var clarificationsToUpdate = new List<WorkPermitClarificationDBO>();
            // Build clarification object to be updated
            foreach (var commentItem in commentsList)
            {
                // The check above has matched every distinct id to a fetched record. If an id
                // repeats in the request, the same object is updated and added twice, and the last
                // comment wins.
                var clarification = existingClarifications.FirstOrDefault(x => x.Id == commentItem.ClarificationId);

                // Each answered clarification is marked Clarified, with the enum and its string
                // form kept in step.
                clarification.Answer = commentItem.Comment;
                clarification.ClarificationStatus = WorkPermitClarificationStatusEnum.Clarified;
                clarification.ClarificationStatusString = WorkPermitClarificationStatusEnum.Clarified.ToString();
                clarification.ModifiedBy = _currentUserDetails.CurentUserId;
                clarification.ModifiedOn = DateTime.UtcNow;

                clarificationsToUpdate.Add(clarification);

                var workPermitHistory = new WorkPermitHistoryDBO()
                {
                    EntityId = workPermitId,
                    EntityType = WorkPermitCommentEntityType.WorkPermit,
                    Comment = commentItem.Comment,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };

                // History rows are inserted one at a time inside the loop, while the clarification
                // rows are written together after the loop.
                workPermitHistory.Id =  _repo.InsertWorkPermitHistory(workPermitHistory);

                // The notification goes to the user who raised the clarification, with both the
                // question and the answer. It runs once per item, before the batched update.
                await SendNotificationToWorkPermitApproverForClarificationAnswer(workPermitId, orgId, clarification.UserId, clarification.Clarification, commentItem.Comment).ConfigureAwait(false);
            }

            // One batched update writes every modified clarification, and the count it returns is
            // reported in the message.
            int updatedCount = _repo.UpdateWorkPermitClarifications(clarificationsToUpdate);

            response.Status = ResponseStatus.Success;
            response.Message = $"{updatedCount} clarification(s) updated successfully.";
            return response;
        }

        /// <summary>
        /// This Api is used to to get WorkPermit Data. 
        /// </summary>
        /// <param name="orgId">The Id of organization</param>
        /// <param name="workPermitId">The id of workpermit record</param>
        /// <returns>Returns WorkPermit data </returns>
        public async Task<BaseResponse> GetWorkPermitById(int orgId, int workPermitId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The lookup is by organisation and id together, so a permit id from another
                // organisation gives the 404 below.
                var workPermitData = await _repo.GetWorkPermitById(orgId, workPermitId);

                if (workPermitData == null)
                {
                    response.Message = "No WorkPermit found for the given ID.";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return response;
                }
                // The status name is resolved against the permit's own organisation and status id.
                var statusName = _repo.GetWorkPermitStatusName(workPermitData.OrganisationId, workPermitData.WorkPermitStatusId);
                // fetch approvers
                var approvers = await _repo.GetWorkPermitApproversWithStatusById(workPermitId);

                // Each approver's status is derived in order. Approved wins. Otherwise any pending
                // clarification gives SeekClarification, and everything else is NotApproved. For
                // example, IsApproved false with 2 total and 0 pending clarifications gives
                // NotApproved.
                foreach (var approver in approvers)
                {
                    if (approver.IsApproved)
                    {
                        approver.ApproverStatus = WorkPermitApproverStatus.Approved;
                    }
                    else if (approver.TotalClarifications > 0) 
                    { 
                        if (approver.PendingClarifications > 0) 
                        {
                            approver.ApproverStatus = WorkPermitApproverStatus.SeekClarification;
                        }
                        else
                        {
                            approver.ApproverStatus = WorkPermitApproverStatus.NotApproved;
                        }
                    }
                    else
                    {
                        approver.ApproverStatus = WorkPermitApproverStatus.NotApproved;
                    }
                }

                var workPermitChecks = await _repo.GetChecksByWorkPermitId(workPermitId);

                
                var userRepo = new UsersRepo(_conn);
                userRepo.GetUserNameById(workPermitData.InitiatedBy);

                var workPermitClarifications = await _repo.GetClarificationsByWorkPermitId(workPermitId).ConfigureAwait(false);
                var companyusers = await _repo.GetActiveWorkPermitCompanyUserIds(workPermitId, orgId);
                var reminderConfigs = _repo.GetWorkPermitRemindersByWorkPermitId(workPermitId);
                
                // Fetch categories IDs
                var categoryIds = _repo.GetJobCategoriesByWorkPermitId(workPermitId, orgId);

                var extensionsData = await _repo.GetWorkPermitExtensionsWithApprovers(workPermitId).ConfigureAwait(false);

                string companyName = null;
                // A company name is looked up only when the permit links to a company. If the
                // company is not found, companyName stays null.
                if (workPermitData.CompanyId.HasValue)
                {
                    var ptwRepo = new PtwRepo(_conn);
                    var company = ptwRepo.GetCompanyByCompanyId(workPermitData.CompanyId.Value, orgId);
                    companyName = company?.CompanyName;
                }

                var closureChecks = await _repo.GetClosureChecksByWorkPermitId(workPermitId);

                // Contractor below uses the linked company's name when there is one, and otherwise
                // falls back to the permit's own Contractor text.
                var workPermitResponse = new WorkPermitResponseDTO()
                {
                    Id = workPermitData.Id,
                    Uid = workPermitData.Uid,
                    OrganisationId = workPermitData.OrganisationId,
                    SiteId = (int)workPermitData.SiteId,
                    SiteName = workPermitData.SiteName,
                    Location = workPermitData.Location ?? string.Empty,
                    DepartmentId = workPermitData.DepartmentId,
                    DepartmentInchargeId = workPermitData.DepartmentInchargeId,
                    DepartmentName = workPermitData.DepartmentName,
                    CategoryIds = categoryIds,
                    InitiatedBy = workPermitData.InitiatedBy,
                    InitiatedByName = workPermitData.InitiatedByName,
                    WorkPermitStatusId = workPermitData.WorkPermitStatusId,
                    WorkPermitStatusName = statusName,
                    CreatedOn = workPermitData.CreatedOn,
                    Checks = workPermitChecks,
                    Approvers = approvers,
                    DueDate = workPermitData.DueDate,
                    WorkPermitClarifications = workPermitClarifications,
                    WorkPermitCompanyUsers = companyusers,
                    Description = workPermitData.Description,
                    ShiftId = workPermitData.ShiftId,
                    IsOnline = workPermitData.IsOnline,
                    StartDate = workPermitData.StartDate,
                    StartTime = workPermitData.StartTime,
                    EndDate = workPermitData.EndDate,
                    EndTime = workPermitData.EndTime,
                    WorkPermitReminders = reminderConfigs,
                    Status = workPermitData.Status,
                    Contractor = companyName ?? workPermitData.Contractor,
                    Extensions = extensionsData,
                    WorkPermitClosureChecks = closureChecks,
                    CreatedBy = workPermitData.CreatedBy,
                    ModifiedBy = workPermitData.ModifiedBy,
                    ProjectId = workPermitData.ProjectId,
                    ProjectName = workPermitData.ProjectName,
                    IsApproved = workPermitData.IsApproved

                };
                response.Status = ResponseStatus.Success;
                response.Data = workPermitResponse;
            }
            catch (Exception ex)
            {
                // An exception from any of the lookups above ends here, and no partial permit data
                // is returned.
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                this.LogError(ex, null, "GetWorkPermitById");
            }

            return response;
        }


    }
}
