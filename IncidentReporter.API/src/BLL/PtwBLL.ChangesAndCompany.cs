/*
 * Works out which users should be told about a permit-to-work update, builds a readable summary of
 * what changed between two serialized versions of a permit, updates a company record after
 * uniqueness checks, and joins short codes into a case-number prefix.
 * CheckPermitToWorkChangesAsync gathers user ids from the organisation preferences, from
 * repository lookups of admins, approvers and issuers, from closure and close-status rules, and
 * from a property-by-property comparison with the stored permit. GeneratePtwChangesDetails works
 * only on JSON text, while the other methods share the class's repository, connection and
 * current-user details.
 */
using AutoMapper;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Threading.Tasks;
using System.Transactions;
using System.Web;

namespace IncidentReporter.API.BLL
{
  public sealed partial class PtwBLL : BaseBLL
  {
    /// <summary>
    /// Returns the ids of users to notify, in the order the steps below add them; nothing removes
    /// duplicates, so the same id can appear more than once. The result is never null, but it can
    /// be empty when no preference, lookup or rule adds anyone.
    /// </summary>
    public async Task<List<int?>> CheckPermitToWorkChangesAsync(int ptwId, int organizationId, PermitToWorkDBO permitToWork, PtwPreferences orgPreferences)
    {

      // These stay 0 unless the permit has no linked users, so the role lookups below only ever
      // see real site, company and job type ids.
      int siteId = 0, companyId = 0, jobTypeId = 0;

      // The site, company and job type filters and all three role lookups run only when this list
      // is null or empty; a permit with linked users skips them entirely.
      var UsersLinked = await _repo.GetPtwLinkedUsers(ptwId);
      if (UsersLinked == null || UsersLinked.Count == 0)
      {
        siteId = permitToWork.PtwSite?.SiteId ?? 0;
        companyId = permitToWork.PtwCompany?.Id ?? 0;
        jobTypeId = permitToWork.PtwJobType?.Id ?? 0;
      }

      var userIds = new List<int?>();
      // The organisation's system admin, when one is set, is always the first id in the result.
      if (orgPreferences.SystemAdmin != null)
      {
        userIds.Add((int?)orgPreferences.SystemAdmin);
      }

      if (UsersLinked == null || UsersLinked.Count == 0)
      {
        // The permit's admin-type roles come from its involved users; a null UsersInvolved gives
        // null here, and the Any check below then skips the admin lookup.
        var AdminroleIds = permitToWork.UsersInvolved?
                              .Where(u => u.Role?.RoleType == "admin")
                              .Select(u => u.Role.Id)
                              .ToList();


        if (AdminroleIds?.Any() == true)
        {
          var admins = await _repo.GetAdminsBySiteCompanyJobtypeRoles(AdminroleIds, siteId, companyId, jobTypeId);

          if (admins?.Count > 0)
          {
            userIds.AddRange(admins.Select(a => (int?)a.UserId));
          }
        }
        // Approvers are added only when the organisation defines approver roles and at least one
        // approval timer (work activity or additional controls) has started on the incoming
        // permit.
        if (orgPreferences.ApproverRoleIds?.Any() == true &&
          (permitToWork.ApproveWorkActivityTimerStart == true ||
           permitToWork.ApproveAdditionalControlsTimerStart == true))
        {
          var approvers = await _repo.GetApproversBySiteCompanyJobtypeRoles(
              orgPreferences.ApproverRoleIds, siteId, companyId, jobTypeId);

          if (approvers?.Count > 0)
          {
            userIds.AddRange(approvers.Select(a => (int?)a.UserId));
          }

        }


        // Issuers follow the same pattern but depend only on the issue timer.
        if (orgPreferences.IssuerRoleIds?.Any() == true &&
            permitToWork.IssueTimerStart == true)
        {
          var issuers = await _repo.GetIssuersBySiteCompanyJobtypeRoles(
              orgPreferences.IssuerRoleIds, siteId, companyId, jobTypeId);

          if (issuers?.Count > 0)
          {
            userIds.AddRange(issuers.Select(i => (int?)i.UserId));
          }

        }
      }

      // The stored permit is the "old" side of the comparison further down; if it is null, that
      // comparison is skipped.
      var currentPtw = _repo.GetPermitToWorkById(ptwId, organizationId);

      if (permitToWork.PtwClosureChecks != null && permitToWork.PtwClosureChecks.Count > 0)
      {
        // This is true as soon as any closure check is empty, "Missing Info" or "No", compared
        // without regard to case.
        bool allFalseorempty = permitToWork.PtwClosureChecks.Any(check =>
          string.IsNullOrEmpty(check.Value) ||
          check.Value.Equals("Missing Info", StringComparison.OrdinalIgnoreCase) ||
          check.Value.Equals("No", StringComparison.OrdinalIgnoreCase));
        // When every closure check holds some other value, an exception entry is logged and the
        // current user is added.
        if (!allFalseorempty)
        {
          LogException("Check permit to closed details", new Exception("Closure Checks does not have valid values"));
          userIds.Add(_currentUserDetails.CurentUserId);
        }
      }

      string closerName = string.Empty;
      // The closer's name is looked up only for a positive user id; otherwise it stays empty in
      // the serialized data.
      if(permitToWork.ClosedByUserId > 0)
        closerName = _repo.GetUser(permitToWork.ClosedByUserId);
      if (permitToWork.PtwStatusId == (int)Enum.ePtwStatus.Closed)
      {
        // The closing time is converted by the repository and formatted day/month/year with a
        // 12-hour clock and an AM/PM designator.
        var ptwData = new
        {
          ClosedBy = closerName,
          ClosedDateAndTime = _repo.GetUserDateTime(permitToWork.ClosedDateAndTime).ToString("dd/MM/yyyy hh:mm tt")
        };
        var requiredData = JsonConvert.SerializeObject(ptwData);

        // When the serialized close data is not empty, the current user is added and the closure
        // is logged with the permit title.
        if (!string.IsNullOrEmpty(requiredData))
        {
          userIds.Add(_currentUserDetails.CurentUserId);
          LogInfo($"{permitToWork.Title} is closed");
        }
      }
      if (permitToWork != null && currentPtw != null)
      {
        PermitToWorkDBO newPermit = permitToWork;
        PermitToWorkDBO oldPermit = currentPtw;

        // When the two permits are not equal, each public property is compared by its ToString
        // text, with null read as "null", so a property counts as changed only when those strings
        // differ.
        if (!oldPermit.Equals(newPermit))
        {
          foreach (PropertyInfo property in typeof(PermitToWorkDBO).GetProperties())
          {

            var newValue = property.GetValue(newPermit)?.ToString() ?? "null";
            var oldValue = property.GetValue(oldPermit)?.ToString() ?? "null";


            if (newValue != oldValue)
            {
              switch (property.Name)
              {
                // Only these seven properties can add users here. Conclusion, ClosedByUserId and
                // ClosedDateAndTime fall to the default arm, so they reach the helper with role,
                // user and message all null.
                case nameof(PermitToWorkDBO.ShowSubmitReportLink):
                case nameof(PermitToWorkDBO.IssueTimerStart):
                case nameof(PermitToWorkDBO.Conclusion):
                case nameof(PermitToWorkDBO.ApproveAdditionalControlsTimerStart):
                case nameof(PermitToWorkDBO.ApproveWorkActivityTimerStart):
                case nameof(PermitToWorkDBO.ClosedByUserId):
                case nameof(PermitToWorkDBO.ClosedDateAndTime):
                  (var role, var userId, var logMsg) = property.Name switch
                  {
                    nameof(PermitToWorkDBO.ShowSubmitReportLink) => (
                        permitToWork.SubmitFormUserRoleId,
                        oldPermit.SubmitFormUser.Id == 0 ? (int?)null : oldPermit.SubmitFormUser.Id,
                        permitToWork.SubmitFormUserRoleId != null ? $"has an internal submit report for: {permitToWork.Title}" : null
                    ),
                    nameof(PermitToWorkDBO.IssueTimerStart) => (
                        permitToWork.IssueRoleId,
                        oldPermit.IssuedUserId == 0 ? (int?)null : oldPermit.IssuedUserId,
                        permitToWork.IssueRoleId != null ? $"has an internal issuance to issue" : null
                    ),
                    nameof(PermitToWorkDBO.ApproveWorkActivityTimerStart) => (
                        permitToWork.ApproveWorkActivityRoleId,
                        oldPermit.ApproveWorkActivityUserId == 0 ? (int?)null : oldPermit.ApproveWorkActivityUserId,
                        permitToWork.ApproveWorkActivityRoleId != null ? $"has an internal approve work to approve" : null
                    ),
                    nameof(PermitToWorkDBO.ApproveAdditionalControlsTimerStart) => (
                        permitToWork.ApproveAdditionalControlsRoleId,
                        oldPermit.ApproveAdditionalControlsUserId == 0 ? (int?)null : oldPermit.ApproveAdditionalControlsUserId,
                        permitToWork.ApproveAdditionalControlsRoleId != null ? $"has an internal additional controls approvel" : null
                    ),

                    _ => (null, null, null)
                  };

                  // For each matched property, the helper receives the role taken from the
                  // incoming permit, the user who filled that slot on the stored permit (null when
                  // it was 0), and a log message that is null when no role is set.
                  HandleUserIdAdditionOrCompare(role, userId, userIds, logMsg);
                  break;
              }

            }
          }
        }

      }
      return userIds;
    }

    /// <summary>
    /// Returns an empty string when nothing qualifying changed; otherwise every line is prefixed by
    /// one header. Both arguments must deserialize to PermitToWorkDBO.
    /// </summary>
    private string GeneratePtwChangesDetails(string previousDataJson, string newDataJson)
    {
      var oldPermit = JsonConvert.DeserializeObject<PermitToWorkDBO>(previousDataJson);
      var newPermit = JsonConvert.DeserializeObject<PermitToWorkDBO>(newDataJson);
      var message = "";
      bool hasChanges = false;

      foreach (var property in typeof(PermitToWorkDBO).GetProperties())
      {
        var oldValue = property.GetValue(oldPermit);
        var newValue = property.GetValue(newPermit);

        // Despite its name, this list holds the only properties that get reported; a property
        // qualifies when at least one side is non-null and Equals finds the two sides different.
        var ignoredProperties = new List<string>
                {
                    "WorkLocation",
                    "ScopeOfWork",
                    "NoOfWorkers",
                    "ToolsUsed",
                    "WorkDescription",
                    "ReferencePermitNumber",
                    "PermitToWorkChecks"
                };

        // Dictionary for custom display names
        var fieldDisplayNames = new Dictionary<string, string>
            {
                { "WorkLocation", "Work Location" },
                { "ScopeOfWork", "Scope Of Work" },
                { "NoOfWorkers", "No Of Workers" },
                { "ToolsUsed", "Tools Used" },
                { "WorkDescription", "Work Description" },
                { "ReferencePermitNumber", "Reference Permit Number" },
                { "PermitToWorkChecks", "Permit To Work Checks" }
            };

        // For example, WorkLocation going from null to a new value appends "Work Location: "
        // followed by that value and a newline.
        if (ignoredProperties.Contains(property.Name) && (oldValue != null || newValue != null) && (oldValue == null || newValue == null || !oldValue.Equals(newValue)))
        {
          if (property.Name == "PermitToWorkChecks")
          {
            // Get the old and new checks as dictionaries with SectionId as the key
            var oldSections = (oldValue as List<PermitToWorkSection>)?.ToDictionary(s => s.SectionId) ?? new Dictionary<int, PermitToWorkSection>();
            var newSections = (newValue as List<PermitToWorkSection>)?.ToDictionary(s => s.SectionId) ?? new Dictionary<int, PermitToWorkSection>();

            // Loop over all section IDs from both old and new sections
            var allSectionIds = oldSections.Keys.Union(newSections.Keys);
            foreach (var sectionId in allSectionIds)
            {
              if (oldSections.ContainsKey(sectionId) && newSections.ContainsKey(sectionId))
              {
                var oldSection = oldSections[sectionId];
                var newSection = newSections[sectionId];

                // Serializing both sections gives a quick whole-section test before any checks are
                // walked one by one.
                if (JsonConvert.SerializeObject(oldSection) != JsonConvert.SerializeObject(newSection))
                {
                  var sectionChanged = false;

                  // Checks are matched by Id. A check that exists only in the new section, or
                  // whose Value did not change, adds nothing.
                  foreach (var check in newSection.Checks)
                  {
                    var oldCheck = oldSection.Checks.FirstOrDefault(c => c.Id == check.Id);
                    _logger.Info($"Previous Check: {oldCheck?.Check}");
                    _logger.Info($"Check: {check.Check}");
                    if (oldCheck != null && !object.Equals(oldCheck.Value, check.Value))
                    {
                      // The section heading is written once, just before the first changed check
                      // in that section.
                      if (!sectionChanged)
                      {
                        message += $"\n";
                        message += $"Section: {newSection.SectionName}\n";
                        sectionChanged = true;
                      }

                      // A signature check that has a signer name is reported as who signed and
                      // when; every other check is reported by its name and its new display value.
                      if (check.Type == "signature" && !string.IsNullOrWhiteSpace(check.SignatureConfiguration.SignedUserName))
                      {
                        message += $" Signed by {check.SignatureConfiguration.SignedUserName} at {check.SignatureConfiguration.SignedDateAndTime}.";
                      }
                      else
                      {
                        var oldDisplayValue = GetDisplayValue(oldCheck.Value, oldCheck.Type);
                        var newDisplayValue = GetDisplayValue(check.Value, check.Type);
                        message += $"  {check.Check} - {newDisplayValue}\n";
                      }

                      sectionChanged = true;
                      hasChanges = true;
                    }
                  }
                }
              }
              // If the section is removed
              else if (oldSections.ContainsKey(sectionId))
              {
                var oldSection = oldSections[sectionId];
                message += $"\nSection: {oldSection.SectionName} (removed)\n";
                hasChanges = true;
              }
              // If the section is added
              else if (newSections.ContainsKey(sectionId))
              {
                var newSection = newSections[sectionId];
                message += $"\nSection: {newSection.SectionName} (added)\n";

                // A section present only in the new version is listed with all of its checks and
                // their display values.
                foreach (var check in newSection.Checks)
                {
                  var newDisplayValue = GetDisplayValue(check.Value, check.Type);
                  message += $"  {check.Check} - {newDisplayValue}\n";
                  hasChanges = true;
                }
              }
            }
          }
          else
          {

            // Handle general properties with the dictionary
            var additionalIgnoredProperties = new HashSet<string>
            {
              "PtwUsersInvolved",
              "PtwOtherUsersInvolved",
              "Latitude",
              "Longitude",
              "UsersInvolved",
              "PtwStatusId",
              "PtwStatusCustomName",
              "PtwClosureChecks"
            };

            if (!additionalIgnoredProperties.Contains(property.Name) &&
                    !property.Name.StartsWith("Approve") &&
                    !property.Name.StartsWith("Issue"))
            {
              // The display-name dictionary turns property names into spaced labels; any name
              // missing from it is printed exactly as it is.
              if (fieldDisplayNames.ContainsKey(property.Name))
              {
                message += $"{fieldDisplayNames[property.Name]}: {newValue}\n";
              }
              else
              {
                message += $"{property.Name}: {newValue}\n";
              }
              hasChanges = true;
            }
          }


        }

      }

      if (hasChanges)
      {
        message = "Following changes are made in the PTW data: \n\n" + message;
      }

      return message;
    }

    /// <summary>
    /// The steps run in order: organisation lookup, name clash check, short-code defaulting,
    /// short-code clash check, then update. The first failure returns early with status Fail, and
    /// only the missing organisation sets HTTP 404.
    /// </summary>
    public async Task<BaseResponse> UpdatePtwCompany(CompanyDTO company, int orgId, int ptwCompanyId)
    {
      BaseResponse response = new BaseResponse(ResponseStatus.Fail);
      try
      {
        var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
        if (org == null)
        {
          response.Message = "No Organisation found for given orgId";
          response.HttpStatusCode = 404;
          return response;
        }

        string companyName = company.CompanyName;
        // A non-null result means the organisation already has a company with this name, so the
        // update stops.
        var ExistingCompanyByName = _repo.GetCompanyNameById(ptwCompanyId, orgId, companyName);

        if (ExistingCompanyByName != null)
        {
          response.Message = "Company with the same name already exists for the given organisation, Please create a new Company name";
          return response;
        }

        // When no short code is supplied, the company's current short code is copied in, so the
        // clash check below always runs with a value.
        if (company.CompanyShortCode == null)
        {
          var oldcompany = _repo.GetCompanyByCompanyId(ptwCompanyId, orgId);
          company.CompanyShortCode = oldcompany.CompanyShortCode;
        }
        if (company.CompanyShortCode != null)
        {
          var ExistingCompanyByShortCode = _repo.GetCompanyShortCodeById(company.CompanyShortCode,  orgId, ptwCompanyId);
          if (ExistingCompanyByShortCode != null)
          {
            response.Message = "Company with the same short code already exists for the given organisation, Please create a new Company short code";
            return response;
          }
        }
        // The caller's own id, organisation and company id are overwritten here, so the body
        // cannot move the update to a different company or organisation.
        company.UpdatedBy = _currentUserDetails.CurentUserId;
        company.OrganisationId = orgId;
        company.Id = ptwCompanyId;

        _repo.UpdatePtwCompany(company);

        response.Data = new { company };
        response.Status = ResponseStatus.Success;
      }
      catch (Exception ex)
      {
        // Any exception becomes status Error with a generic message, and the details go only to
        // the log.
        response.Status = ResponseStatus.Error;
        response.Message = "An unexpected error occurred.";
        LogError(ex, null, "UpdatePtwCompany");
      }
      return response;
    }

    /// <summary>
    /// Company and job type codes are required; the organisation and site codes are optional and
    /// left out when null. The four conditions cannot overlap, so at most one of them applies. For
    /// example, organisation "A", no site, company "C" and job type "J" give "A/C/J/". Any other
    /// combination, or a null argument, returns an empty string.
    /// </summary>
    public string GetShortCodeCombination(ShortCodesDTO shortCodes)
    {
      string casenumber = string.Empty;
      if (shortCodes != null && shortCodes.OrganisationShortCode != null && shortCodes.SiteShortCode != null && shortCodes.CompanyShortCode != null && shortCodes.JobTypeShortCode != null)
      {
        casenumber = shortCodes.OrganisationShortCode + "/" + shortCodes.SiteShortCode + "/" + shortCodes.CompanyShortCode + "/" + shortCodes.JobTypeShortCode + "/";
      }
      if (shortCodes != null && shortCodes.OrganisationShortCode == null && shortCodes.SiteShortCode != null && shortCodes.CompanyShortCode != null && shortCodes.JobTypeShortCode != null)
      {
        casenumber = shortCodes.SiteShortCode + "/" + shortCodes.CompanyShortCode + "/" + shortCodes.JobTypeShortCode + "/";
      }
      if (shortCodes != null && shortCodes.OrganisationShortCode != null && shortCodes.SiteShortCode == null && shortCodes.CompanyShortCode != null && shortCodes.JobTypeShortCode != null)
      {
        casenumber = shortCodes.OrganisationShortCode + "/" + shortCodes.CompanyShortCode + "/" + shortCodes.JobTypeShortCode + "/";
      }
      if (shortCodes != null && shortCodes.OrganisationShortCode == null && shortCodes.SiteShortCode == null && shortCodes.CompanyShortCode != null && shortCodes.JobTypeShortCode != null)
      {
        casenumber = shortCodes.CompanyShortCode + "/" + shortCodes.JobTypeShortCode + "/";
      }
      return casenumber;
    }
  }
}
