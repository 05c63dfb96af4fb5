/*
 * Reads change history for health requests and health types, returns audit-log comments for a
 * request, grants an organisation's configured roles to a user, stores a generated QR code for a
 * user and builds new health UIDs. The read methods follow one pattern: check that the
 * organisation exists, check that the record belongs to it, then run a query keyed only by the
 * record ID. Any exception in them becomes a generic Error response and is logged. The UID builder
 * reads a format from the organisation's page flags and adds a sequence one past the highest
 * stored sequence for the same prefix.
 */
using Amazon.SimpleNotificationService.Model;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class HealthBLL:BaseBLL 
    {
        /// <summary>
        /// Grants every MIMETO role listed in the organisation's page flags to the user. The response
        /// is Success even when the user already had all of them.
        /// </summary>
        private async Task<BaseResponse> AssignMimetoRolesToUserAsync(int userId, int organisationId)
        {
            // Starts as Success, and only the missing-configuration branch below changes it, so a
            // call that inserts nothing still reports Success.
            var response = new BaseResponse(ResponseStatus.Success);

            // Get configured role IDs from PageFlags
            var roleIds = await GetAutoCreateContractorRoleIdsAsync(organisationId);

            // Returns Fail before any lookup or write when the page flags give no role IDs.
            if (roleIds == null || roleIds.Count == 0)
            {
                response.Status = ResponseStatus.Fail;
                response.Message = "MIMETO role not configured. Please configure AutoCreatedContractorMimetoRoleIds in PageFlags.";
                return response;
            }

            var userRepo = new UsersRepo(_conn);

            // Check existing roles to avoid duplicates
            var existingRoles = userRepo.GetUserMimetoRoleByUserIdOrgId(userId, organisationId);

            var rolesToAdd = new List<UserMimetoRoleDBO>();

            foreach (var roleId in roleIds)
            {
                var exists = existingRoles.FirstOrDefault(x => x.MimetoRoleId == roleId);
                if (exists == null)
                {
                    rolesToAdd.Add(new UserMimetoRoleDBO
                    {
                        UserId = userId,
                        OrgId = organisationId,
                        MimetoRoleId = roleId
                    });
                }
            }

            // The batch insert runs only when at least one configured role is new, so a user who
            // already holds every role causes no write.
            if (rolesToAdd.Count > 0)
            {
                userRepo.BatchInsertUserMimetoRoles(rolesToAdd);
            }

            return response;
        }

        public async Task<BaseResponse> GetHealthRequestHistoryAsync(int orgId, int healthRequestId)
        {
            // Starts as Fail so that every early return sets its own status and message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The lookup takes orgId, so a request ID from another organisation returns null
                // here and yields a 404.
                var health = await _repo.GetHealthRequestById(orgId, healthRequestId);
                if (health == null)
                {
                    response.Message = "Health request not found.";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // This query takes only the request ID, so the organisation scoping comes entirely
                // from the check above.
                var healthhistory = _repo.GetHealthRequestHistoryById(healthRequestId);
                response.Status = ResponseStatus.Success;
                response.Data = new { healthId = healthRequestId, healthhistory = healthhistory };
            }
            catch (Exception ex)
            {
                // The catch sets no HttpStatusCode, unlike the 404 branches, and hides the
                // exception text behind a fixed message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetHealthRequestHistoryAsync");
            }
            return response;
        }
        public async Task<BaseResponse> GetHealthRequestHistoryCommentsAsync(int orgId, int healthRequestId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }

                var health = await _repo.GetHealthRequestById(orgId, healthRequestId);
                if (health == null)
                {
                    response.Message = "Health request not found.";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Audit comments are keyed by the MIMETO module ID for "Health" plus the request ID
                // and entity type, limited to this organisation.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Health");
                // The API's AuditLogEntityType value is cast to the DAL enum of the same name that
                // the repository expects.
                var auditLogs = await new AuditLogHistoryRepo(_conn).GetAuditLogsByEntityModuleAndTypeAsync(moduleId, healthRequestId, (IncidentReporter.DAL.Models.AuditLogEntityType)AuditLogEntityType.Health,orgId);
                response.Status = ResponseStatus.Success;
                // The keys match GetHealthRequestHistoryAsync, so a caller can read history and
                // comments with the same shape.
                response.Data = new { healthId = healthRequestId, healthhistory = auditLogs };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetHealthRequestHistoryCommentsAsync");
            }
            return response;
        }

        public void GenerateAndAssignQrCodeToUser(int userId, int orgId)
        {
            // QR generation goes through UsersBLL, built from this class's connection string and
            // current user details, and the resulting JSON is then saved against the user and
            // organisation.
            var bll = new UsersBLL(connectionString, _currentUserDetails);
            var userRepo = new UsersRepo(_conn);
            var qrCodeJson = bll.GenerateUserQrCode(userId, orgId);

            userRepo.UpdateUserSiteForQrCode(qrCodeJson, userId, orgId);
        }

        public async Task<BaseResponse> GetHealthTypeHistory(int orgId, int healthTypeId, HealthCommentEntityType type)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    // Unlike the other not-found branches, this one leaves Status as Fail and sets
                    // no HTTP code.
                    return response;
                }

                // The ID must belong to orgId: a health type for HealthTypeManagement, a health
                // request for the other types, before the history query reads it by ID.
                if (type == HealthCommentEntityType.HealthType)
                {
                    var healthType = await _repo.GetHealthTypeById(orgId, healthTypeId);
                    if (healthType == null)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Health type not found for the given ID.";
                        return response;
                    }
                }
                else if (await _repo.GetHealthRequestById(orgId, healthTypeId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Health request not found.";
                    return response;
                }

                // The history query is keyed by ID and type only, so the ownership checks above
                // must pass first.
                var healthHistory = _repo.GetHealthRequestHistoryByTypeId(healthTypeId, type);
                if (healthHistory == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Health history record not found.";
                    return response;
                }

                if (type == HealthCommentEntityType.HealthType)
                {
                    // Attachments for all history records load concurrently, and WhenAll waits for
                    // every one. A null result becomes an empty list, so callers never see null
                    // attachments. Other types skip this step.
                    await Task.WhenAll(healthHistory.Select(async history =>
                    {
                        history.HealthAttachments = await _repo.GetHealthAttachments(history.Id, EntityType.HealthHistory)
                                                   ?? new List<HealthCommentAttachmentDbo>();
                    }));
                }

                response.Status = ResponseStatus.Success;
                // count is the length of the records list.
                response.Data = new { identifier = healthTypeId, healthHistory = new { count = healthHistory.Count, records = healthHistory } };
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "GetHealthTypeHistory");
            }

            return response;
        }
        /// <summary>
        /// Example: prefix components "AB" and "HT" with separator "/" give prefix "AB/HT"; stored
        /// UIDs "AB/HT/00007" and "AB/HT/00012" give next sequence 13 and result "AB/HT/00013".
        /// With no match, the sequence is 1, giving "AB/HT/00001".
        /// </summary>
        private async Task<string> GenerateHealthUid(int orgId, HealthShortCodesDTO shortCodes)
        {
            var prefs = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            // Page flags are stored as a JSON array of objects, and the first object that has the
            // HealthUIDFormatOptions key supplies the format.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(prefs.PageFlags);
            var uidFormat = pageFlags
                .FirstOrDefault(p => p.ContainsKey("HealthUIDFormatOptions"));
            if (uidFormat == null)
            {
                // This method has no catch, so the exception reaches the caller.
                throw new InvalidOperationException("HealthUIDFormatOptions not found in page flags.");
            }
            // Newtonsoft deserialises a nested object held in an object-typed dictionary value as
            // a JObject, so it has to be converted explicitly into the options type.
            var uidFormatOptions = (uidFormat["HealthUIDFormatOptions"] as JObject)
                ?.ToObject<InspectionUIDFormatOptions>();
            // The separator defaults to "/" when the options give none.
            var separator = uidFormatOptions?.Separator ?? "/";
            var optionalAttributes = uidFormatOptions?.OptionalAttributes ?? new List<string>();
            var components = new List<string>();
            foreach (var attribute in uidFormatOptions.Attributes)
            {
                // Attribute names that do not parse as HealthUidAttribute are skipped without
                // error.
                if (Enum.TryParse(attribute, out HealthUidAttribute attr))
                {
                    // Only SiteShortCode can be dropped, and only when it is listed as optional
                    // and is empty. Other empty codes still add an empty component.
                    if (optionalAttributes.Contains(attribute) && attr == HealthUidAttribute.SiteShortCode && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                        continue;
                    switch (attr)
                    {
                        case HealthUidAttribute.OrganisationShortCode:
                            components.Add(shortCodes.OrganisationShortCode);
                            break;
                        case HealthUidAttribute.SiteShortCode:
                            components.Add(shortCodes.SiteShortCode);
                            break;
                        case HealthUidAttribute.HealthTypeShortCode:
                            components.Add(shortCodes.HealthTypeShortCode);
                            break;
                        case HealthUidAttribute.CurrentYear:
                            // Takes the last two digits of the current UTC year.
                            components.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                            break;
                        case HealthUidAttribute.HT_SSC:
                            // HT_SSC adds the literal "HT" rather than a looked-up code.
                            components.Add("HT");
                            break;
                    }
                }
            }
            var uidPrefix = string.Join(separator, components);
            var existingUids = _repo.GetExistingHealthUids(orgId);
            var nextSequence = 1;
            foreach (var uid in existingUids)
            {
                // Matching prefix plus separator avoids counting a longer prefix such as "AB/HTX".
                // A suffix that is not a plain integer, including one with a further separator,
                // fails TryParse and is ignored.
                if (uid.StartsWith(uidPrefix + separator) && int.TryParse(uid.Substring((uidPrefix + separator).Length), out var sequence))
                {
                    nextSequence = Math.Max(nextSequence, sequence + 1);
                }
            }
            // D5 pads to five digits, so 13 becomes "00013". Values above 99999 are printed in
            // full and still parse on later runs.
            components.Add(nextSequence.ToString("D5"));
            return string.Join(separator, components);
        }
    }

}
