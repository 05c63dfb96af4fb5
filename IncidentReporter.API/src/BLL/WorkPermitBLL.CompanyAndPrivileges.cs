/*
 * Reads per-organisation Work Permit settings from the organisation's PageFlags JSON, and resolves
 * or creates contractor companies for work permits. PageFlags is read as a JSON array of objects.
 * Each reader picks the entry whose mimetoModuleId equals the Work Permit module id, looked up by
 * name, and then reads one key from that entry. The readers fail soft: when PageFlags, the module
 * entry or the key is absent, the status mapping returns null, the privilege check returns true
 * and the boolean flag returns false. Company resolution prefers a given id, then an existing
 * company with the same name, and only then inserts a new company using the organisation's first
 * company type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL : BaseBLL
    {
        /// <summary>
        /// Returns a map from status number to label, taken from the first Work Permit entry that
        /// carries the WorkPermitStatusSequenceMapping key, or null when there is none.
        /// </summary>
        public async Task<Dictionary<int, string>> GetWorkPermitStatusSequenceMappingAsync(int orgId)
        {
            var org = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            var pageFlagsJson = org?.PageFlags;
            // Get MimetoModuleId for Work Permit module
            var taltetorRepo = new TaltetorRepo(_conn);
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");

            if (string.IsNullOrWhiteSpace(pageFlagsJson))
                return null;

            var flags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlagsJson);
            string flagName = "WorkPermitStatusSequenceMapping";
            // An entry qualifies only if it holds both the module id and the mapping key, so a
            // module entry without the key is passed over for a later one that has it.
            var matchingFlag = flags?.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == moduleId && p.ContainsKey(flagName));
            if (matchingFlag == null)
                return null;

            try
            {
                // The value is expected to be a JSON object: { "1": "Approval Pending", ... }
                var mappingObj = matchingFlag[flagName] as Newtonsoft.Json.Linq.JObject;
                // Nested JSON objects stored in an object-typed dictionary value arrive as
                // JObject, so any other shape, such as a string or an array, gives null here.
                if (mappingObj == null)
                    return null;
                // Property names become int keys: {"1": "Approval Pending", "2": "Approved"}
                // yields {1: Approval Pending, 2: Approved}; a non-numeric name throws
                // FormatException, which the catch turns into null.
                return mappingObj.Properties().ToDictionary(p => Convert.ToInt32(p.Name), p => p.Value.ToString());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Access is allowed by default and is denied only when the Work Permit entry lists role
        /// ids and none of the user's roles is among them.
        /// </summary>
        public async Task<bool> IsWorkPermitUserPrivilegedAsync(int orgId, List<int> currentUserRoleIds)
        {
            var org = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            var pageFlagsJson = org?.PageFlags;
            // Get MimetoModuleId for Work Permit module
            var taltetorRepo = new TaltetorRepo(_conn);
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");

            if (string.IsNullOrWhiteSpace(pageFlagsJson))
                return true; // No privilege flags, allow access (legacy behavior)

            var flags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlagsJson);
            var flagName = "WorkPermitPrivilegeRoleIds";
            // This takes the first entry for the module whether or not it holds the privilege key,
            // so the key must sit on that first entry to have any effect.
            var matchingFlag = flags?.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == moduleId);
            if (matchingFlag == null)
                return true; // No privilege flags, allow access (legacy behavior)

            if (!matchingFlag.ContainsKey(flagName))
                return true; // No privilege flag for this module

            try
            {
                // A value that is not a JSON array throws InvalidCastException here, and the catch
                // below turns that into allowed access.
                var roleIdsToken = (JArray)matchingFlag[flagName];
                // The listed ids are compared with the user's roles: with [3, 7] configured, roles
                // [2, 7] pass and roles [2] fail; an empty configured list denies everyone, and a
                // null role list always fails.
                var roleIds = roleIdsToken.ToObject<List<int>>();
                // Return true if intersection is not empty
                return roleIds != null && currentUserRoleIds != null && currentUserRoleIds.Any(r => roleIds.Contains(r));
            }
            catch
            {
                return true; // Malformed/missing flag, allow access (legacy behavior)
            }
        }

        /// <summary>
        /// Returns the requested type id when it is positive, otherwise the organisation's first
        /// company type; every failure, including having no type at all, is logged and replaced by
        /// one generic exception, so callers can tell the cases apart only from the log.
        /// </summary>
        private int GetValidCompanyTypeId(int? requestedTypeId, int orgId)
        {
            var contractorRepo = new ContractorRepo(_conn);
            try
            {
                if (requestedTypeId.HasValue && requestedTypeId.Value > 0)
                    return requestedTypeId.Value;

                int? firstCompanyTypeId = contractorRepo.GetFirstCompanyTypeIdByOrgId(orgId);
                if (firstCompanyTypeId.HasValue && firstCompanyTypeId.Value > 0)
                    return firstCompanyTypeId.Value;

                throw new Exception("CompanyTypeId is missing and no active company types found for the organisation.");
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetValidCompanyTypeId");
                throw new Exception("Unable to determine a valid Company Type for the organisation.");
            }
        }

        /// <summary>
        /// Takes the first four characters of the trimmed name in upper case: "  Acme Builders "
        /// gives "ACME", "Bob" gives "BOB", and a blank name gives null.
        /// </summary>
        private static string BuildCompanyShortCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            string normalized = name.Trim().ToUpperInvariant();
            if (normalized.Length <= 4)
                return normalized;

            return normalized.Substring(0, 4);
        }

        /// <summary>
        /// Returns a positive companyId unchanged; otherwise null for a blank contractor name, then
        /// an existing company with the trimmed name in the organisation, and finally a newly
        /// inserted company.
        /// </summary>
        private async Task<int?> ResolveCompanyIdAsync(int? companyId, string contractorName, int organisationId, int siteId, int currentUserId)
        {
            var contractorRepo = new ContractorRepo(_conn);
            int? finalCompanyId = companyId;
            if (finalCompanyId.HasValue && finalCompanyId.Value > 0)
                return finalCompanyId;

            if (string.IsNullOrWhiteSpace(contractorName))
                return null;

            int? existingCompanyId = contractorRepo.GetCompanyIdByName(contractorName.Trim(), organisationId);
            if (existingCompanyId.HasValue)
                return existingCompanyId.Value;

            // Passing null forces the organisation's first company type; if the organisation has
            // none this throws, and no company is created.
            int companyTypeId = GetValidCompanyTypeId(null, organisationId);
            var company = new CompanyDBO
            {
                CompanyName = contractorName.Trim(),
                CompanyShortCode = BuildCompanyShortCode(contractorName),
                CompanyTypeId = companyTypeId,
                OrganisationId = organisationId,
                IsActive = 1,
                Status = (int)RecordStatus.Active,
                CreatedBy = currentUserId,
                UpdatedBy = currentUserId,
                CreatedOn = DateTime.UtcNow,
                UpdatedOn = DateTime.UtcNow
            };

            // The site link can be written only after the company row exists, because it needs the
            // new id; a siteId of zero or less leaves the company linked to no site.
            int newCompanyId = contractorRepo.CreateCompanyRecord(company);
            if (siteId > 0)
            {
                await contractorRepo.InsertSiteIdsForCompanyAsync(newCompanyId, new List<int> { siteId });
            }

            return newCompanyId;
        }

        /// <summary>
        /// Reads a true/false setting from the Work Permit entry of PageFlags and returns false
        /// whenever PageFlags, the entry or the key is missing or cannot be parsed.
        /// </summary>
        private async Task<bool> FetchBooleanInspectionFlag(int orgId, string booleanFlagName)
        {
            int workPermitModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Work Permit");
            var org = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

            if (org == null || string.IsNullOrWhiteSpace(org.PageFlags))
                return false;

            var flags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(org.PageFlags);
            if (flags == null || !flags.Any())
                return false;

            // The module id is compared through its text form, so both a JSON number 5 and a
            // string "5" match, while a non-numeric value skips the entry instead of throwing.
            var matchingFlag = flags.FirstOrDefault(flag =>
                flag.ContainsKey("mimetoModuleId") && TryGetIntValue(flag["mimetoModuleId"], out var moduleId) && moduleId == workPermitModuleId);
            if (matchingFlag == null)
                return false;

            // bool.TryParse on the value's text accepts JSON true (text "True") or the string
            // "true" in any case; anything else, such as 1 or "yes", reads as false.
            return matchingFlag.ContainsKey(booleanFlagName)
                && bool.TryParse(matchingFlag[booleanFlagName]?.ToString(), out var isEnabled)
                && isEnabled;
        }

        /// <summary>
        /// Parses any value through its string form and leaves result at 0 when the value is null
        /// or not an integer.
        /// </summary>
        private static bool TryGetIntValue(object value, out int result)
        {
            result = 0;
            return value != null && int.TryParse(value.ToString(), out result);
        }
    }
}
