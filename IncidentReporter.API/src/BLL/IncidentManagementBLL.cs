/*
 * Builds Investigation Report support for the incident business layer in three parts. The first
 * logs an audit entry and turns it into an investigation history comment. The second assembles a
 * report UID from the organisation's configured format plus the next free serial. The third checks
 * that a create request carries both an incident ID and a category ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Swashbuckle.Swagger;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.API.BLL
{
    public partial class IncidentManagementBLL
    {
        /// <summary> Log Audit for Investigation Report </summary>
        private async Task LogInvestigationAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue, string additionalComments = null)
        {
            // Get user name for audit
            int userId = _currentUserDetails.CurentUserId;
            // A new UsersRepo is built on the shared _conn on every call, only to resolve the
            // current user's display name for the audit record.
            var userRepo = new UsersRepo(_conn);
            var userName = userRepo.GetUserNameById(userId);
            var user = new AuditLogUser(userId, userName);
            var auditHelper = new AuditLogHelper();
            var response = await auditHelper.LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, user);
            var auditLog = response;
            // The comment text comes from the audit log entry just written, so it reflects the old
            // and new values passed in.
            string comment = auditHelper.GenerateAuditComment(auditLog);

            // Extra comments go on their own line below the generated text, and only when they are
            // non-empty.
            if (!string.IsNullOrEmpty(additionalComments))
                comment = $"{comment}\n{additionalComments}";

            // No history row is written when the combined comment is blank.
            if (!string.IsNullOrWhiteSpace(comment))
            {
                // Any entity type other than Investigation is recorded as InvestigationCategory.
                var investigationHistory = new InvestigationHistoryDBO
                {
                    EntityId = entityId,
                    Comment = comment,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    CommentedBy = userId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active,
                    EntityType = entityType == AuditLogEntityType.Investigation ? InvestigationCommentEntityType.Investigation : InvestigationCommentEntityType.InvestigationCategory
                };
                _repo.InsertInvestigationHistory(investigationHistory);
            }
        }
        // --- Investigation UID Generation Method ---
        public async Task<string> GenerateInvestigationUidAsync(int orgId, InvestigationShortCodesDTO shortCodes)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var preferences = await orgRepo.GetOrganisationPreferences(orgId);
            // PageFlags holds a JSON array of objects, and the first object containing the UID key
            // wins. Nested values come back as JObject, which is why the cast below is needed.
            var pageFlagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var uidConfig = pageFlagsList.FirstOrDefault(d => d.ContainsKey("InvestigationUIDFormatOptions"));
            if (uidConfig == null)
                throw new InvalidOperationException("UID format config for Investigation Report not found in organisation preferences.");
            var uidFormat = (uidConfig["InvestigationUIDFormatOptions"] as JObject)?.ToObject<InvestigationUIDFormatOptions>();
            if (uidFormat == null || uidFormat.Attributes == null || !uidFormat.Attributes.Any())
                throw new InvalidOperationException("Investigation Report UID format is invalid or missing required attributes.");
            // Without a configured separator, parts are joined with "/".
            var separator = uidFormat.Separator ?? "/";
            var optional = uidFormat.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();
            foreach (var attr in uidFormat.Attributes)
            {
                // CategoryShortCode is skipped only when it is listed as optional and is empty.
                // Otherwise it is added even if empty.
                if (optional.Contains(attr) && attr == "CategoryShortCode" && string.IsNullOrEmpty(shortCodes.CategoryShortCode))
                    continue;
                switch (attr)
                {
                    // The serial placeholder adds nothing here, because the serial is always
                    // appended last, wherever it sits in Attributes.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode); break;
                    case "CategoryShortCode":
                        parts.Add(shortCodes.CategoryShortCode); break;
                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2)); break;
                    case "IR_SSC":
                        parts.Add("IR"); break;
                    default:
                        // Any attribute name not listed above aborts generation.
                        throw new InvalidOperationException($"Unknown attribute in UID format: {attr}");
                }
            }
            // Serial number logic
            var basePrefix = string.Join(separator, parts);
            // Serials are counted only among existing UIDs sharing this exact prefix. With prefix
            // "ORG/IR", "ORG/IR/00012" yields 12, while "ORG/IR/X/3" fails to parse and is
            // ignored.
            var allUids = await _repo.GetExistingInvestigationReportUids(orgId);
            var serials = new List<int>();
            foreach (var uid in allUids)
            {
                if (uid.StartsWith(basePrefix + separator) &&
                    int.TryParse(uid.Substring((basePrefix + separator).Length), out int serial))
                {
                    serials.Add(serial);
                }
            }
            int startSerial = 1;
            // The serial is the highest existing serial plus one, or 1 when none match. D5 pads it
            // to five digits, as in 00013, and larger numbers simply grow longer.
            int nextSerial = serials.Any() ? serials.Max() + 1 : startSerial;
            parts.Add(nextSerial.ToString("D5"));
            return string.Join(separator, parts);
        }
        // --- Validation Method ---
        private BaseResponse ValidateInvestigationCreateRequest(CreateInvestigationRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            // Both tests check the same thing. A missing value returns Error status rather than
            // the initial Fail.
            if (!request.IncidentId.HasValue || request.IncidentId == null)
            {
                response.Message = "Incident ID is required for Investigation Report.";
                response.Status = ResponseStatus.Error;
                return response;
            }
            if (!request.CategoryId.HasValue || request.CategoryId == null)
            {
                response.Message = "Investigation Report Category ID is required.";
                response.Status = ResponseStatus.Error;
                return response;
            }
            // A fresh Success response is returned, with no message set.
            return new BaseResponse(ResponseStatus.Success);
        }
    }
}
