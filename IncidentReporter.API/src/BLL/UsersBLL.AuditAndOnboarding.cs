/*
 * Builds a per-user audit report by reading profile, company, site, role, permit designation, job
 * type, flag, department and asset-type data from several repositories and turning each into a
 * display string. Dates use the organisation's time zone, booleans become "Yes"/"No" and lists
 * become comma-joined text. Onboarding rebuilds a user's staff-flag section mappings and reports
 * whether any carries a sign-off form. Password change returns a success flag plus a message that
 * separates reuse of a previous password from a wrong old password. The geofence check reads
 * organisation settings to decide whether validation is switched off for a site.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.UI.WebControls;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Each repository call is awaited in turn, so the lookups run one after another.
        /// Collections become comma-separated strings, with blank entries dropped.
        /// </summary>
        public async Task<UserAuditLogDTO> UserWiseAuditReport(int userId, int orgId)
        {
            var user = await _repo.GetUserDetailsAsync(userId, orgId);

            var jobDesignationIds = await _repo.GetJobDesignations(userId, orgId);

            var companyId = await _repo.GetCompanyId(orgId, userId); 

            var companyDetails = await _repo.GetCompanyDetails(companyId, orgId);
            
            var siteNames = await _repo.GetIncidentSiteByUserIdOrgId(userId, orgId);

            // Null or empty location names are skipped, so sites "North", "" and "South" give
            // "North, South".
            var siteNameConcat = string.Join(", ", siteNames
                .Where(s => !string.IsNullOrEmpty(s.LocationName))
                .Select(s => s.LocationName));

            var findUserRoleById = new TaltetorRepo(_conn).GetUserRoleByUserId(userId, orgId);

            // Only the first role is used. A user with no role row, or a role with no MimetoRoleId,
            // gets an empty role name.
            var firstUserRole = findUserRoleById?.FirstOrDefault();
            // The role name is fetched only when the first role row has a MimetoRoleId.
            var findRoleNameById = firstUserRole?.MimetoRoleId != null
                ? new TaltetorRepo(_conn).GetMimetoRoleNameById(firstUserRole.MimetoRoleId.Value)
                : string.Empty;

            // Fixed lookup from permit designation id to its display name; ids outside 1 to 4 have
            // no name.
            var jobDesignationMap = new Dictionary<int, string>
            {
                { 1, "Requestor" },
                { 2, "Issuer" },
                { 3, "Approver" },
                { 4, "Reviewer" }
            };

            // Unknown ids are dropped and the rest are sorted by id, so ids {3, 1, 7} give
            // "Requestor, Approver". A null or empty id list gives an empty string.
            var jobDesignationNames = jobDesignationIds != null && jobDesignationIds.Any()
                ? string.Join(", ", jobDesignationIds
                    .Where(id => jobDesignationMap.ContainsKey(id))
                    .OrderBy(id => id)
                    .Select(id => jobDesignationMap[id]))
                : string.Empty;

            var jobTypes = await _repo.GetActiveJobTypesByUserId(orgId, userId).ConfigureAwait(false);

            var jobTypeList = string.Join(", ", jobTypes
                .Where(s => !string.IsNullOrEmpty(s.JobTypeName))
                .Select(s => s.JobTypeName));
            
            var flags = _repo.GetAllUserOrganisationFlags(userId, orgId);

            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var departments = new InspectionsRepo(_conn).GetUserDepartments(userId, orgId);

            var departmentNames = "";
            // Only the first department's name is reported, even when the user belongs to several.
            if (departments != null && departments.Any())
            {
                departmentNames = departments.FirstOrDefault().Name;
            }

            var assetTypeIdsByUser = _repo.GetAssetTypeIdsByUser(userId, orgId);

            var assetTypeNames = new InspectionsRepo(_conn).GetAssetTypeNames(assetTypeIdsByUser,orgId);

            // Null contract and joining dates become "", and the others are formatted for the
            // organisation's time zone. The nullable flags are compared with true, so a null flag
            // reads as "No".
            var toReturn = new UserAuditLogDTO
            {
                DisplayName = user.DisplayName,
                WhatsappCountryCode = user.WhatsAppCountryCode,
                WhatsappNumber = user.WhatsAppNumber,
                MobileCountryCode = user.CountryCode,
                MobileNumber = user.MobileNumber,
                EmployeeCode = user.EmployeeNumber,
                ContractStartedOn = user.ContractStartedOn != null ? DateConversionHelper.ConvertDateTimeToLocalString(user.ContractStartedOn.Value, timeZone) : "",
                ContractEndsOn = user.ContractEndsOn != null ? DateConversionHelper.ConvertDateTimeToLocalString(user.ContractEndsOn.Value, timeZone) : "",
                EmployeeType = user.UserType.ToString(),
                CompanyName = companyDetails != null ? companyDetails.CompanyName : "",
                Department = departmentNames,
                DateOfJoining = user.DateOfJoining != null ? DateConversionHelper.ConvertDateTimeToLocalString(user.DateOfJoining.Value, timeZone) : "",
                DateOfBirth = user.DateOfBirth,
                ReportingManager = user.ReportingManager,
                EmergencyContactName = user.EmergencyContactName,
                EmergencyContactNumber = user.EmergencyContactNumber,
                Address = user.Address,
                AdditionalQualifications = user.AdditionalQualifications,
                Email = user.Email,
                UserUid = user.UserUid,
                ShowAllTickets = flags.ShowAllIncidents == true ? "Yes" : "No",
                ExemptFromGeofencing = user.ExemptFromGeofencing ? "Yes" : "No",
                SeeAllPtw = flags.SeeAllPtws == true ? "Yes" : "No",
                ReceiveAllPtwNotifications = flags.ReceiveAllPtwNotifications == true ? "Yes" : "No",
                ViewAllInspections = flags.SeeAllInspections == true ? "Yes" : "No",
                ReceiveAttendanceNotification = user.SendNotificationsOnCheckedOut ? "Yes" : "No",
                Sites = siteNameConcat,
                Role = findRoleNameById,
                PtwRole = jobDesignationNames,
                TypeOfPermits = jobTypeList,
                AssetTypes = assetTypeNames,
                IsUserActive = user.IsActive == true ? "Active" : "Inactive"
            };

            return toReturn;
        }
        /// <summary>
        /// Returns true only when the user has staff flags and at least one of them has a non-null
        /// SignOffFormId. A user with no staff flags gets false and no repository writes.
        /// </summary>
        public bool HandleUpdateOnboarding(UserDBO user, OnboardingCompletionItemsDTO completedCompanyFlags)
        {
            try
            {
                bool assignCompanyAdminWorkflow = false;

                if (user.UserStaffFlags != null && user.UserStaffFlags.Any())
                {
                    // Flags without a section id are ignored here and in every later step.
                    List<int> oldSectionIds = user.UserStaffFlags
                                               .Select(sf => sf.OrganisationSectionId)
                                               .Where(id => id != null)
                                               .Select(id => id.Value)
                                               .ToList();

                    // Each id's decimal text becomes one name entry, so ids [5, 12] give names
                    // ["5", "12"], one per id and in the same order.
                    string[] sectionNames = oldSectionIds.SelectMany(section => section.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                      .Select(name => name.Trim())
                      .ToArray();

                    var newDepartments = new OrganisationRepo(_conn).CreateOrganisationDepartment(sectionNames.ToList(), user.OrganisationId.Value);


                    // Existing mappings for this user are deleted before the new set is built.
                    // When OrgSectionSignInFormFlag is false, nothing is inserted afterwards, so
                    // the user ends with no mappings.
                    new OrganisationRepo(_conn)
                        .DeleteStaffFlagFormBuilderToOrgSectionByUserId(user.OrganisationId.Value, user.Id);

                    // The Select overload passes each id's position, which pairs the id with the
                    // name at that index. If a section id appears on several flags, the first
                    // flag's SignOffFormId is used.
                    OrganisationSectionDbo CreateMapping(int sectionId, int index) => new OrganisationSectionDbo
                    {
                        Id = sectionId,
                        OrganisationId = user.OrganisationId ?? 0,
                        Name = index < sectionNames.Length ? sectionNames[index].Trim() : string.Empty,
                        signOffFormId = user.UserStaffFlags.First(sf => sf.OrganisationSectionId == sectionId).SignOffFormId
                    };

                    var insertedSections = oldSectionIds.Select(CreateMapping).ToList();

                    if (insertedSections != null)
                    {
                        bool anySignOffFormSet = insertedSections.Any(item => item.signOffFormId != null);

                        if (anySignOffFormSet)
                        {
                            assignCompanyAdminWorkflow = true;
                        }
                    }

                    // Insertion depends on the completed-items flag, not on whether any sign-off
                    // form was found.
                    if (completedCompanyFlags.OrgSectionSignInFormFlag)
                    {
                        new OrganisationRepo(_conn)
                            .InsertStaffFlagFormBuilderToOrgSection(user.OrganisationId.Value, insertedSections, user);
                    }
                }

                return assignCompanyAdminWorkflow;
            }
            catch (Exception ex)
            {
                // Logs and rethrows with the original stack trace, so callers still see the
                // failure.
                _logger.Error(ex);
                throw;
            }
            
        }


        /// <summary>
        /// The exception parameter works only as a local; its value reaches the caller through the
        /// returned tuple as (success, message).
        /// </summary>
        public async Task<(bool, string)> UpdatePasswordAsync(string emailId, string newPassword, string oldPassword, int? subdomainOrgId, string exception)
        {
            try
            {
                bool success = await _repo.UpdatePasswordAsync(new UserPasswordChangeDTO
                {
                    Email = emailId,
                    NewPassword = newPassword,
                    OldPassword = oldPassword
                }, subdomainOrgId);

                if (!success)
                {
                    // Picks the user with this email in the subdomain's organisation. A null
                    // subdomainOrgId throws here, and the catch below turns that into (false,
                    // message).
                    var user = (await _repo
                        .GetUserDetailsByEmailAsync(emailId))
                        .FirstOrDefault(l => l.OrganisationId == subdomainOrgId.Value);

                    // No matching user gives failure with a null message.
                    if (user == null)
                        return (false, null);

                    var oldHashes = _repo.GetOldPasswordHashesByUserId((int)user.Id);

                    // A failed update is told apart here: if the supplied new password verifies
                    // against any stored previous hash, the caller gets the reuse message,
                    // otherwise the incorrect-password message. Empty stored hashes are skipped
                    // rather than verified.
                    bool matchesOldPassword = oldHashes != null && oldHashes.Any(hash =>
                      !string.IsNullOrEmpty(hash) &&
                      IncidentReporter.DAL.Helpers.PasswordHelper.VerifyPassword(newPassword, hash)
                    );

                    // Reuse takes priority: a new password matching any stored previous hash
                    // returns the reuse message, even if the old password was also wrong.
                    if (matchesOldPassword)
                    {
                       exception = Constants.CannotReusePreviousPasswordException;

                        _logger.Error("Error: Cannot reuse previous password");

                        return (false, exception);
                    }
                    
                    exception = Constants.IncorrectPasswordException;

                    _logger.Error("Error: Invalid Old Password");

                    return (false, exception);

                }

                // Runs only after a successful update, so the replaced password joins the history
                // that later reuse checks verify against.
                _repo.AddOldPasswordToUserById(emailId, oldPassword, subdomainOrgId);

                return (true, null);
            }
            catch (Exception e)
            {
                // Unlike onboarding, errors here are not rethrown; every exception becomes (false,
                // e.Message).
                _logger.Error($"UpdatePasswordAsync failed: {e.Message}");
                exception = e.Message;
                return (false, exception);
            }
        }

        /// <summary>
        /// Returns true when the organisation has turned off geofence validation for the PWA and
        /// the site falls within scope. An empty or missing site list means all sites, so a list
        /// [4, 9] gives true for site 9 and false for site 5.
        /// </summary>
        public async Task<bool> IsCheckBoxChecked(int orgId, int siteId)
        {
            var userSettings = await new OrganisationRepo(_conn).GetOrganisationSettingsByOrgId(orgId).ConfigureAwait(false);
            var additionalSettings = userSettings?.AdditionalSettings;

            // Missing settings or additional settings count as validation enabled.
            if (additionalSettings == null) return false;

            if (!additionalSettings.DisableValidationUsingGeofenceForPwa) return false;

            var siteIds = additionalSettings.DisableValidationUsingGeofenceForSiteIds;

            return siteIds == null || !siteIds.Any() || siteIds.Contains(siteId);
        }
    }
}
