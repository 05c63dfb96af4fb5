/*
 * Helpers for listing permits to work. They narrow the filter parameters by the user's sites,
 * signature roles and company, then finish each loaded permit by setting its display date, pending
 * assignee, attachments, signature state and blank fields from its checklist JSON. The checklist
 * JSON in PermitToWorkChecksString is parsed into PermitToWorkSection lists. GetOrParsePtwSections
 * and PopulatePtwSectionAttachments keep the result on ParsedPtwSectionsCache so later helpers can
 * reuse it, while ExtractNoOfWorkersFromJson and SetSignaturePropertyForPtw parse on their own.
 * The static Build...Lookup methods turn flat query results into dictionaries, and
 * GetDesignationsForPermit reads the nested designations lookup per permit.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Narrows filterParam for a user with signature roles. When any of the user's roles
        /// appears in a signature config, JobType is replaced by the job types the repository
        /// returns for the matching signature check ids, scoped to the locations below and the
        /// current user. Otherwise JobType keeps the caller's value. Company ids are applied in
        /// both cases. Every config's SignatureCheckId must have a value, since .Value is read on
        /// each one.
        /// </summary>
        private PermitToWorkFilterParam ValidationSignatureMimetoRolesWithUsersMimetoRole(List<int> loggedInUserMimetoRoles, PtwPreferences preferences, PermitToWorkFilterParam filterParam, int orgId)
        {
            var mimetoConfig = preferences.SignatureRolesConfig.SelectMany(preference => preference.MimetoRoles).ToList();
            var signatureCheckIds = preferences.SignatureRolesConfig.Select(preference => preference.SignatureCheckId.Value).ToList();

            var alratecRepo = new TaltetorRepo(_conn);
            var adminRoleId = alratecRepo.GetRoleIdByNameAndOrgId("Admin", orgId).Value;

            List<int> locationIds = new List<int>();
            // With no site filter the locations are the user's associated locations. Otherwise
            // they are the non-null requested site ids, e.g. [4, null, 9] gives [4, 9], and an
            // empty but non-null SiteId list gives no locations.
            if (filterParam.SiteId == null)
            {
                locationIds = _repo.GetUserAssociatedLocation(_currentUserDetails.CurentUserId, orgId);
            }
            else
            {
                locationIds.AddRange(filterParam.SiteId.Where(id => id.HasValue).Select(id => id.Value));
            }

            // mimetoConfig holds the roles of all configs flattened together, so this is true when
            // the user holds at least one configured role.
            if (mimetoConfig.Any(role => loggedInUserMimetoRoles.Contains(role)))
            {
                // Only the configs whose MimetoRoles overlap the user's roles; e.g. with configs
                // {roles [3], check 10} and {roles [5], check 11}, a user holding role 5 yields
                // [11].
                var signatureValidationStatusForUser = preferences.SignatureRolesConfig
                .Where(preference => preference.MimetoRoles.Any(role => loggedInUserMimetoRoles.Contains(role)))
                .Select(preference => preference.SignatureCheckId.Value)
                .ToList();

                filterParam.JobType = new PtwRepo(_conn).GetJobTypeIdsBySignatureCheckIds(signatureValidationStatusForUser, orgId, locationIds, _currentUserDetails.CurentUserId);
            }

            // Runs whether or not JobType was changed, and its result replaces filterParam.
            filterParam = GetCompanyIdsBasedOnUserType(orgId, filterParam);
            return filterParam;
        }
        /// <summary>
        /// Returns false when the user has no accessible sites, or when sites were requested and
        /// none of the non-null ones is accessible. With no requested sites it returns true. E.g.
        /// requested [1, 2] with accessible [2, 3] intersects to [2] and returns true.
        /// </summary>
        private bool ValidateSiteIds(PermitToWorkFilterParam filterParams, List<int> accessibleSiteIds)
        {
            // if site id is empty we need to fetch  ptw based on all the accessible sites
            if (accessibleSiteIds == null || !accessibleSiteIds.Any())
            {
                return false;
            }
            // A list holding only null ids passes this check but intersects to nothing, so it
            // returns false.
            if (filterParams.SiteId != null && filterParams.SiteId.Any())
            {
                // filtering sites that should be available for the currentUser
                var siteIdsAssignedForCurrentUser = filterParams.SiteId.Where(id => id.HasValue).Select(id => id.Value).ToList().Intersect(accessibleSiteIds).ToList();
                var isValidSites = siteIdsAssignedForCurrentUser.Any();
                if (!isValidSites)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Rewrites SiteId in place. With no non-null id requested it becomes every accessible
        /// site; otherwise it becomes the requested ids that are accessible. Intersect also drops
        /// duplicates, e.g. requested [4, 4, 7] with accessible [4, 5] becomes [4].
        /// accessibleSiteIds must not be null on either branch.
        /// </summary>
        private void UpdateSiteIds(PermitToWorkFilterParam filterParams, List<int> accessibleSiteIds)
        {

            // Check if SiteId is null or empty, and AccessibleSiteIds has values
            if (filterParams.SiteId == null || !filterParams.SiteId.Any(id => id.HasValue))
            {
                // Add all AccessibleSiteIds to filterParams.SiteId
                filterParams.SiteId = accessibleSiteIds.Select(id => (int?)id).ToList();
            }
            else
            {
                //filtering the input by site and Accessible site
                var siteIdsAssignedForCurrentUser = filterParams.SiteId.Where(id => id.HasValue).Select(id => id.Value).ToList().Intersect(accessibleSiteIds).ToList();

                filterParams.SiteId = siteIdsAssignedForCurrentUser.Select(id => (int?)id).ToList();
            }
        }

        /// <summary>
        /// A requested validation date, when present, takes precedence over the permit's start
        /// date.
        /// </summary>
        private void SetWorkPermitForDate(PermitToWorkDBO ptw)
        {
            if (ptw.PtwValidation != null && ptw.PtwValidation.ValidationRequestedOn.HasValue)
            {
                ptw.WorkPermitForDate = ptw.PtwValidation.ValidationRequestedOn;
            }
            else
            {
                ptw.WorkPermitForDate = ptw.PermitToWorkStartDate;
            }
        }

        /// <summary>
        /// BUILD CUSTOM STATUS LOOKUP FOR O(1) ACCESS
        /// Converts list of custom statuses to dictionary for fast lookup
        /// </summary>
        private static Dictionary<int, PtwCustomStatus> BuildCustomStatusLookup(List<PtwCustomStatus> customStatusNames)
        {
            // Null or empty input gives an empty dictionary rather than null. With duplicates the
            // first in list order wins, e.g. statuses [{2, A}, {2, B}] map 2 to A.
            if (customStatusNames == null || !customStatusNames.Any())
            {
                return new Dictionary<int, PtwCustomStatus>();
            }

            // Use ToDictionary with proper key selection
            // GroupBy handles duplicate StatusIds by taking the first one
            return customStatusNames
                .GroupBy(s => s.StatusId)
                .ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>
        /// BUILD LATEST VALIDATION LOOKUP FOR O(1) ACCESS
        /// Converts list of validations to dictionary, keeping only the latest per PTW
        /// </summary>
        private static Dictionary<int, PtwValidationDBO> BuildLatestValidationLookup(List<PtwValidationDBO> validations)
        {
            // Null or empty input gives an empty dictionary. For each PtwId the entry with the
            // greatest CreatedOn is kept, e.g. PTW 7 with validations created at 09:00 and 11:00
            // maps to the 11:00 one. OrderByDescending is stable, so on a tie the entry earlier in
            // the list wins.
            if (validations == null || !validations.Any())
            {
                return new Dictionary<int, PtwValidationDBO>();
            }

            // Use ToDictionary with GroupBy to handle duplicates, keeping the latest by CreatedOn
            return validations
                .GroupBy(v => v.PtwId)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(v => v.CreatedOn).First()
                );
        }

        /// <summary>
        /// BUILD DESIGNATIONS LOOKUP FOR O(1) ACCESS BY SITE AND COMPANY
        /// Converts flat list of designations to nested dictionary: SiteId -> CompanyId -> Designations
        /// </summary>
        private static Dictionary<int, Dictionary<int, List<PtwUserCountDTO>>> BuildDesignationsBySiteAndCompanyLookup(
            List<PtwUserCountDTO> ptwDesignationsInfo)
        {
            // Groups first by SiteId, then within each site by CompanyId, keeping each group's
            // entries in input order. Empty input gives an empty outer dictionary.
            if (ptwDesignationsInfo == null || !ptwDesignationsInfo.Any())
            {
                return new Dictionary<int, Dictionary<int, List<PtwUserCountDTO>>>();
            }

            // Build nested dictionary: SiteId -> CompanyId -> List<Designations>
            return ptwDesignationsInfo
                .GroupBy(d => d.SiteId)
                .ToDictionary(
                    siteGroup => siteGroup.Key,
                    siteGroup => siteGroup
                        .GroupBy(d => d.CompanyId)
                        .ToDictionary(
                            companyGroup => companyGroup.Key,
                            companyGroup => companyGroup.ToList()
                        )
                );
        }

        /// <summary>
        /// GET DESIGNATIONS FOR PERMIT - O(1) DICTIONARY LOOKUP
        /// Returns designations for a specific permit based on siteId and companyId,
        /// together with the designations of orgDefaultCompanyId for the same site
        /// Uses pre-built dictionary instead of LINQ filtering for O(1) performance
        /// </summary>
        private static List<PtwUserCountDTO> GetDesignationsForPermit(
            Dictionary<int, Dictionary<int, List<PtwUserCountDTO>>> designationsBySiteAndCompany,
            int? siteId,
            int? companyId,
            int orgDefaultCompanyId)
        {
            // A permit without a site gets no designations, even if its company has some.
            if (!siteId.HasValue)
            {
                return new List<PtwUserCountDTO>();
            }

            // Get all companies for this site
            if (!designationsBySiteAndCompany.TryGetValue(siteId.Value, out var companiesForSite))
            {
                return new List<PtwUserCountDTO>();
            }

            // Get designations from permit's company (if provided)
            var designations = new List<PtwUserCountDTO>();
            // The permit company's entries come first, then the org default company's for the same
            // site. E.g. site 1 holding company 5 → [a] and default company 2 → [b] gives [a, b]
            // for companyId 5, and [b] for companyId null.
            if (companyId.HasValue && companiesForSite.TryGetValue(companyId.Value, out var companyDesignations))
            {
                designations.AddRange(companyDesignations);
            }

            // Also add designations from the org default company
            if (companiesForSite.TryGetValue(orgDefaultCompanyId, out var defaultCompanyDesignations))
            {
                designations.AddRange(defaultCompanyDesignations);
            }

            // A new list is returned, so adding to it leaves the lookup's own lists unchanged.
            return designations;
        }

        /// <summary>
        /// Stores the parsed checklist on ParsedPtwSectionsCache so later calls for the same permit
        /// skip deserialization. Blank JSON gives null without caching. A parse failure is logged
        /// and gives null, also uncached, so a later call tries parsing again.
        /// </summary>
        private List<PermitToWorkSection> GetOrParsePtwSections(PermitToWorkDBO permit)
        {
            if (permit == null) return null;

            // Return cached if available
            if (permit.ParsedPtwSectionsCache != null)
            {
                return permit.ParsedPtwSectionsCache;
            }

            // Parse once and cache
            if (string.IsNullOrWhiteSpace(permit.PermitToWorkChecksString))
            {
                return null;
            }

            try
            {
                permit.ParsedPtwSectionsCache = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(
                    permit.PermitToWorkChecksString);
                return permit.ParsedPtwSectionsCache;
            }
            catch (Exception ex)
            {
                LogError(ex, null, $"GetOrParsePtwSections");
                return null;
            }
        }

        /// <summary>
        /// Extract NoOfWorkers from already-parsed PTW sections
        /// No need to re-parse the JSON (O(n) instead of expensive deserialization)
        /// </summary>
        private int? ExtractNoOfWorkersFromSections(List<PermitToWorkSection> sections)
        {
            // Returns the first check named Number of Workers (trimmed, any case) whose value
            // parses as an int. A matching check with an unparsable value, e.g. "five", is skipped
            // and the scan goes on. Null sections or no match give null.
            if (sections == null) return null;

            foreach (var section in sections)
            {
                if (section.Checks != null)
                {
                    foreach (var check in section.Checks)
                    {
                        if (check.Check != null &&
                            check.Check.Trim().Equals("Number of Workers", StringComparison.OrdinalIgnoreCase) &&
                            !string.IsNullOrEmpty(Convert.ToString(check.Value)))
                        {
                            if (int.TryParse(Convert.ToString(check.Value), out int count))
                            {
                                return count;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Extract NoOfWorkers from JSON string (backward-compatible method)
        /// Used only when sections are not already parsed
        /// </summary>
        private int? ExtractNoOfWorkersFromJson(string jsonString)
        {
            // Always parses afresh and touches no permit's cache. A blank string or a parse
            // failure (logged) gives null.
            if (string.IsNullOrWhiteSpace(jsonString)) return null;

            try
            {
                var sections = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(jsonString);
                return ExtractNoOfWorkersFromSections(sections);
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExtractNoOfWorkersFromJson");
                return null;
            }
        }

        /// <summary>
        /// OPTIMIZED: Set fallback values from already-parsed PTW sections
        /// Uses cached sections if available, avoiding repeated JSON deserialization
        /// </summary>
        private void SetFallbackValuesFromPtwChecks(PermitToWorkDBO permit)
        {
            // Going through GetOrParsePtwSections leaves the parsed sections in the permit's cache
            // for later helpers.
            var sections = GetOrParsePtwSections(permit);
            SetFallbackValuesFromPtwChecks(permit, sections);
        }

        /// <summary>
        /// Internal method that accepts pre-parsed sections to avoid multiple parsing calls
        /// Populates permit fields from already-parsed sections
        /// </summary>
        private void SetFallbackValuesFromPtwChecks(PermitToWorkDBO permit, List<PermitToWorkSection> sections)
        {
            // Only fills fields that are blank, or for NoOfWorkers missing or zero, so values
            // already on the permit win. The first non-blank matching check fills a field, and
            // later checks with the same name are ignored once it is set. Because of the else-if
            // chain, one check fills at most one field.
            if (permit == null || sections == null || !sections.Any())
                return;

            try
            {
                foreach (var section in sections)
                {
                    if (section?.Checks == null) continue;

                    foreach (var check in section.Checks)
                    {
                        var checkName = check?.Check?.Trim();
                        // Convert.ToString covers non-string values, as in
                        // ExtractNoOfWorkersFromSections.
                        var checkValue = check?.Value != null ? Convert.ToString(check.Value).Trim() : null;

                        // Checks with a blank name or value are skipped, so a blank answer never
                        // counts as the first match.
                        if (string.IsNullOrWhiteSpace(checkName) || string.IsNullOrWhiteSpace(checkValue))
                            continue;

                        // Fill in fallback values for null fields
                        if (string.IsNullOrWhiteSpace(permit.WorkLocation) &&
                            checkName.Equals("Work Location", StringComparison.OrdinalIgnoreCase))
                        {
                            permit.WorkLocation = checkValue;
                        }
                        else if (string.IsNullOrWhiteSpace(permit.ScopeOfWork) &&
                                 checkName.Equals("Scope of Work", StringComparison.OrdinalIgnoreCase))
                        {
                            permit.ScopeOfWork = checkValue;
                        }
                        else if (string.IsNullOrWhiteSpace(permit.ToolsUsed) &&
                                 checkName.Equals("Tools/equipment", StringComparison.OrdinalIgnoreCase))
                        {
                            permit.ToolsUsed = checkValue;
                        }
                        else if (string.IsNullOrWhiteSpace(permit.WorkDescription) &&
                                 checkName.Equals("Description Of Work", StringComparison.OrdinalIgnoreCase))
                        {
                            permit.WorkDescription = checkValue;
                        }
                        else if (string.IsNullOrWhiteSpace(permit.ReferencePermitNumber) &&
                                 checkName.Equals("Reference Permit Number", StringComparison.OrdinalIgnoreCase))
                        {
                            permit.ReferencePermitNumber = checkValue;
                        }
                        else if ((!permit.NoOfWorkers.HasValue || permit.NoOfWorkers == 0) &&
                                 checkName.Equals("Number Of Workers", StringComparison.OrdinalIgnoreCase) &&
                                 int.TryParse(checkValue, out int workerCount))
                        {
                            permit.NoOfWorkers = workerCount;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Fields filled before an exception stay filled; the error is logged and not
                // rethrown.
                LogError(ex, null, $"SetFallbackValuesFromPtwChecks");
            }
        }

        /// <summary>
        /// Sets who the permit is pending with and which status is expected next. Permit-level
        /// assignments are tried in the order reviewer, approver, issuer. A validation approver
        /// then overrides them, and failing that a validation issuer. E.g. reviewer 10 with
        /// validation issuer 20 gives pending user 20 and PRE_EXTENDED. With no assignment at all,
        /// both fields keep their values.
        /// </summary>
        private static void ApplyAbandonedPendingWithAssignments(PermitToWorkDBO permitToWork)
        {
            if (permitToWork.ReviewerAssignedTo.HasValue)
            {
                permitToWork.PendingWithUserId = permitToWork.ReviewerAssignedTo;
                permitToWork.NextExpectedStatusId = (int)PermitStatus.CHECKED;
            }
            else if (permitToWork.ApproverAssignedTo.HasValue)
            {
                permitToWork.PendingWithUserId = permitToWork.ApproverAssignedTo;
                permitToWork.NextExpectedStatusId = (int)PermitStatus.APPROVED;
            }
            else if (permitToWork.IssuerAssignedTo.HasValue)
            {
                permitToWork.PendingWithUserId = permitToWork.IssuerAssignedTo;
                permitToWork.NextExpectedStatusId = (int)PermitStatus.EXTENDED;
            }
            if (permitToWork.PtwValidation != null)
            {
                if (permitToWork.PtwValidation.ApproverAssignedTo.HasValue)
                {
                    permitToWork.PendingWithUserId = permitToWork.PtwValidation.ApproverAssignedTo;
                    permitToWork.NextExpectedStatusId = (int)PermitStatus.PRE_EXTENDED_APPROVED;
                    // Returning here keeps a validation issuer from overriding the validation
                    // approver.
                    return;
                }
            }
            if (permitToWork.PtwValidation != null)
            {
                if (permitToWork.PtwValidation.IssuerAssignedTo.HasValue)
                {
                    permitToWork.PendingWithUserId = permitToWork.PtwValidation.IssuerAssignedTo;
                    permitToWork.NextExpectedStatusId = (int)PermitStatus.PRE_EXTENDED;
                }
            }
        }

        /// <summary>
        /// Fills PtwAttachmentList with the files of every section, in section order, reusing or
        /// filling the parse cache. Invalid JSON is swallowed without logging and, like missing
        /// JSON, yields an empty list rather than null.
        /// </summary>
        private static void PopulatePtwSectionAttachments(PermitToWorkDBO permit)
        {
            var sections = permit.ParsedPtwSectionsCache;

            if (sections == null && !string.IsNullOrEmpty(permit.PermitToWorkChecksString))
            {
                try
                {
                    sections = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(permit.PermitToWorkChecksString);
                    permit.ParsedPtwSectionsCache = sections;
                }
                catch { sections = null; }
            }

            if (sections != null)
            {
                var allAttachments = new List<FileDetail>();

                foreach (var section in sections)
                {
                    if (section.SectionFiles != null && section.SectionFiles.Count > 0)
                    {
                        allAttachments.AddRange(section.SectionFiles);
                    }
                }
                permit.PtwAttachmentList = allAttachments;
            }
            else
            {
                permit.PtwAttachmentList = new List<FileDetail>();
            }
        }

        /// <summary>
        /// Sets IsSigned for userId from each permit's signature checks. It is true if any was
        /// signed by userId, otherwise null if any is still unsigned (SignedUserId 0), otherwise
        /// false; a permit with no signature checks gets null. E.g. checks signed by 0 and 8 give
        /// null for user 5, and checks signed by 8 only give false. Permits with blank JSON keep
        /// their IsSigned.
        /// </summary>
        private void SetSignaturePropertyForPtw(List<PermitToWorkDBO> permitToWorks, int userId)
        {
            foreach (var permit in permitToWorks)
            {
                if (!string.IsNullOrWhiteSpace(permit.PermitToWorkChecksString))
                {
                    // Parses afresh rather than using ParsedPtwSectionsCache. A parse error is not
                    // caught here, so it propagates out of the loop.
                    var signatureChecks = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(permit.PermitToWorkChecksString)
                        .SelectMany(section => section.Checks)
                        .Where(check => check.Type == "signature")
                        .ToList();

                    permit.IsSigned = signatureChecks.Any()
                        ? signatureChecks.Any(check => check.SignatureConfiguration.SignedUserId == userId)
                            ? true
                            : signatureChecks.Any(check => check.SignatureConfiguration.SignedUserId == 0)
                                ? (bool?)null
                                : false
                        : (bool?)null;
                    // The JSON is emptied after use, so anything that needs the raw checklist
                    // string must read it before this runs. The parse cache is left as it is.
                    permit.PermitToWorkChecksString = string.Empty;
                }
            }
        }
    }
}
