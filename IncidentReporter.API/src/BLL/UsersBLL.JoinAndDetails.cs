/*
 * Handles a signed-in user joining their organisation and reading back user details for an
 * organisation. JoinOrganisation looks up the organisation by the current user's OrgId and checks
 * the closed-organisation code and visibility. It then creates or re-requests the user's OrgUser
 * link and writes role, incident-site and (for open organisations) division records through
 * several repositories. The first GetUserDetails overload returns the current user's details with
 * its delimited role and designation strings parsed into integer lists. The second builds an
 * audit-log record for any user, turning role ids and job type ids into names.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using JWT;
using JWT.Serializers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        public async Task<BaseResponse> JoinOrganisation(OrganisationJoinRequest request)
        {
            // Starts as Fail, and only a successful membership insert or update switches it to
            // Success, so every early return reports Fail with a message or warning in Data.
            BaseResponse r = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null request is replaced by an empty one, and a null OrganisationUid by an
                // empty string, so the case-insensitive comparison below has a value to work on.
                request ??= new OrganisationJoinRequest();
                request.OrganisationUid = request.OrganisationUid ?? "";
                bool isUpdated = false; // by default (isUpdated)
                int? adminRoleId = null;

                // The organisation comes from the caller's own OrgId, not from the request;
                // request.OrganisationUid is only the code checked for closed organisations.
                OrganisationDBO? organisation = await new OrganisationRepo(_connectionString)
                                                     .GetOrgById(_currentUserDetails.OrgId);
                if (organisation == null)
                {
                    r.Data = new MsgData<string>("Organisation doesn' exist.");
                    r.HttpStatusCode = 404;
                    return r;
                }

                // Closed organisations require the supplied uid to match ignoring case, e.g.
                // "ABC1" matches "abc1"; organisations whose closed flag is false or null skip
                // this check.
                if (organisation.IsCloseOrganisation == true
                    && !request.OrganisationUid.ToLower().Equals(organisation.OrganisationUid.ToLower()))
                {
                    r.Data = new MsgData<string>("OrganisationUid is invalid.");
                    r.HttpStatusCode = 400;
                    return r;
                }

                // Visibility false returns a warning while the status stays Fail and no HTTP code
                // is set; null visibility is treated as visible.
                if (organisation.Visibility == false)
                {
                    r.Data = new WarningData<string>("Organisation visibility is turned off.");
                    return r;
                }

                // Only an existing link with the OrgUser role counts here; links under other roles
                // do not block creating a new OrgUser row.
                UserOrganisationDBO? existingUserOrg = _repo.GetUserOrganisationByRoleId(_currentUserDetails.CurentUserId, organisation.Id!.Value, (int)Role.OrgUser);
                if (existingUserOrg != null)
                {
                    // A declined link may be requested again; any other status stops the join with
                    // a message.
                    if (existingUserOrg.VerificationStatus.Value != VerificationStatus.Declined)
                    {
                        r.Data = new MsgData<string>("User already subscribed to given organisation.");
                        return r;
                    }
                }

                if (existingUserOrg == null)
                {
                    // Closed organisations start the membership as Pending approval, open ones as
                    // Verified straight away.
                    var userOrg = new UserOrganisationDBO
                    {
                        OrganisationId = organisation.Id!.Value,
                        UserId = _currentUserDetails.CurentUserId,
                        VerificationStatus = organisation.IsCloseOrganisation == true ? VerificationStatus.Pending : VerificationStatus.Verified,
                        Role = Role.OrgUser,
                        IsPortalUser = false,
                        IsSelectAll = request.IsSelectAll,
                        IsSelectAllFieldStaff = request.IsSelectAllFieldStaff,
                        ShowAllIncidents = request.ShowAllIncidents
                    };

                    existingUserOrg = userOrg;
                    // The insert returns the new id; a non-positive id leaves isUpdated false, so
                    // the response stays Fail even though the later steps still run.
                    existingUserOrg.Id = _repo.InsertUserOrganisation(existingUserOrg);
                    if (existingUserOrg.Id > 0) { isUpdated = true; }
                }
                else
                {
                    // Joining again after a decline always goes back to Pending, even for an open
                    // organisation.
                    existingUserOrg.VerificationStatus = VerificationStatus.Pending;
                    if (_repo.UpdateVerificationStatus(existingUserOrg) > 0) { isUpdated = true; }
                }
                // The role is looked up by its name; if no role has that name, no role mapping is
                // written.
                adminRoleId = new TaltetorRepo(_conn).GetRoleIdByName("Default App User");
                if (adminRoleId.HasValue)
                {
                    new UsersRepo(_conn).InsertUserMimetoRole(_currentUserDetails.CurentUserId, adminRoleId.Value, organisation.Id.Value);
                }

                // Each organisation location gets an incident-site row for this user unless one
                // already exists, so repeated joins do not duplicate sites.
                List<int> orgLocations = _repo.GetIncidentLocationsByOrgId(organisation.Id.Value);
                for (int index = 0; index < orgLocations.Count; index++)
                {
                    if (_repo.GetIncidentSiteByUserIdAndLocationId(_currentUserDetails.CurentUserId, orgLocations[index]) == null)
                    {
                        _repo.InsertIncidentSites(orgLocations[index], _currentUserDetails.CurentUserId);
                    }
                }
                // registerResult is the same object as existingUserOrg, so the loaded incident
                // sites also appear on the UserOrganisation returned in the response.
                UserOrganisationDBO registerResult = existingUserOrg;
                registerResult.IncidentSites = await _repo.GetIncidentSiteByUserIdOrgId(_currentUserDetails.CurentUserId, organisation.Id.Value);
                // Only organisations whose closed flag is exactly false enroll the user in every
                // division as OrgUser; closed memberships get no division links here.
                if (organisation.IsCloseOrganisation == false)
                {
                    var divRepo = new DivisionsRepo(_conn);
                    var fetchDivisions = divRepo.GetAllDivisionsData(organisation.Id.Value, null, null);
                    List<UserDivisionDBO> userDivisionDBOs = new List<UserDivisionDBO>();
                    existingUserOrg.IsSelectAll = request.IsSelectAll;
                    existingUserOrg.IsSelectAllFieldStaff = request.IsSelectAllFieldStaff;
                    fetchDivisions.ForEach(division =>
                    {
                        var userDiv = new UserDivisionDBO() { Role = (int)Role.OrgUser, UserId = _currentUserDetails.CurentUserId };
                        userDiv.DivisionId = division.Id;
                        userDivisionDBOs.Add(userDiv);
                    });
                    // All division links are written in one call after the whole list is built.
                    new DivisionsRepo(_conn).CreateDivisionUsers(userDivisionDBOs);
                }
                // Success depends only on the membership insert or update; the role, site and
                // division writes above do not change it.
                if (isUpdated)
                {
                    r.Status = ResponseStatus.Success;
                    r.Data = new BaseResponseData
                    {
                        UserOrganisation = existingUserOrg
                    };
                }

                organisation = null;
                existingUserOrg = null;
            }
            catch (Exception e)
            {
                // Any exception, including one from a repository write, ends as Error with a
                // generic message and is logged under this method's name.
                r.Status = ResponseStatus.Error;
                r.Message = "An unexpected error occurred.";
                LogError(e, callerName: "JoinOrganisation");
            }
            return r;
        }

        public async Task<BaseResponse> GetUserDetails(int orgId)
        {
            BaseResponse r = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Fetch user details
                UserDetailsDTO? userDetails = await _repo.GetUserDetailsByUserIdAndOrgId(_currentUserDetails.CurentUserId, orgId);

                // Fetch and set the user's departments
                InspectionsRepo inspectRepo = new InspectionsRepo(_conn);
                // Departments are loaded only when the user has details in this organisation.
                if (userDetails != null)
                    userDetails.Departments = inspectRepo.GetUserDepartments(_currentUserDetails.CurentUserId, orgId);

                // Each string is split on commas and on the U+0001 character, and every piece is
                // trimmed and parsed, e.g. "3, 7" gives [3, 7]; a null string gives an empty list,
                // while an empty or non-numeric piece makes int.Parse throw, which the catch below
                // turns into Error.
                if (userDetails != null)
                {
                    // Split roles by comma and parse to integers
                    userDetails.UserOrgRoles = userDetails.UserOrgRole?
                        .Split(new[] { ',', '\u0001' })
                        .Select(roleStr => int.Parse(roleStr.Trim()))
                        .ToList() ?? new List<int>();

                    // Split job designations by comma and parse to integers
                    userDetails.UserOrgJobDesignations = userDetails.UserJobDesignation?
                        .Split(new[] { ',', '\u0001' })
                        .Select(desigStr => int.Parse(desigStr.Trim()))
                        .ToList() ?? new List<int>();

                    r.Status = ResponseStatus.Success;
                    r.Data = userDetails;
                }
                else
                {
                    // Missing details leave the status as Fail with this message.
                    r.Message = "User details not found for the specified organization.";
                }
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: "GetUserDetails");
                r.Message = "An unexpected error occurred.";
                r.Status = ResponseStatus.Error;
            }
            return r;
        }

        /// <summary>
        /// Unlike the overload above, this returns the DTO directly with no catch, so exceptions
        /// reach the caller; when no user-organisation row exists the result is a DTO with only
        /// default values.
        /// </summary>
        public async Task<UserAuditLogDTO> GetUserDetails(int userId, int orgId)
        {
            UserAuditLogDTO userAuditLogDTO = new UserAuditLogDTO();
            List<int> jobDesignations;
            UserOrganisationDBO? userDetailsForUserOrg = await _repo.GetUserRoleAndDesignationByUserIdAndOrgId(userId, orgId);
            if (userDetailsForUserOrg != null)
            {
                // The role value is turned into a string before splitting, and here only commas
                // separate values, unlike the overload above.
                string? userRoles = userDetailsForUserOrg.UserOrgRole?.ToString();
                string? userJobDesignations = userDetailsForUserOrg.UserJobDesignation;

                // A null role string leaves rolesList null, which makes the filter below drop
                // every role; null designations become an empty list.
                List<int>? rolesList = userRoles?.Split(',').Select(int.Parse).ToList();
                jobDesignations = userJobDesignations?.Split(',').Select(int.Parse).ToList() ?? new List<int>();

                List<GetUserRolesDTO> getUserRolesDTOList = await _repo.GetUserRolesByUserIdAndOrgId(userId, orgId);
                // Keeps only repository roles whose id appears in the user-org role list, copying
                // just id and name; e.g. list [2, 5] with repository roles 2, 3 and 5 keeps 2 and
                // 5.
                getUserRolesDTOList = getUserRolesDTOList.Where(roles => rolesList != null && rolesList.Contains((int)roles.RoleId)).Select(roles => new GetUserRolesDTO
                {
                    RoleId = roles.RoleId,
                    Name = roles.Name,
                }).ToList();

                // IncidentSiteId is set to the first incident site's id, or 0 if there is none,
                // only when the user record exists.
                UserDBO? userDetailsFromApcUsers = await _repo.GetUserDetailsIfExist(userId, orgId);
                if (userDetailsFromApcUsers != null)
                {
                    IncidentSitesDBO? incidentSite = (await _repo.GetIncidentSiteByUserIdOrgId(userId, orgId))?.FirstOrDefault();
                    userAuditLogDTO.IncidentSiteId = incidentSite?.Id ?? 0;
                }

                List<JobTypeDTO> jobTypes = await _utilityRepo.GetJobTypesAsync().ConfigureAwait(false);
                // ToDictionary throws if two job types share a JobTypeId.
                Dictionary<int, string> jobDesignationMap = jobTypes.ToDictionary(jobType => jobType.JobTypeId, jobType => jobType.JobTypeName);
                // Designation ids with no matching job type are dropped; e.g. [1, 9] with only
                // type 1 known gives one name.
                List<string> getFilterJobDesignationList = jobDesignations.Where(id => jobDesignationMap.ContainsKey(id)).Select(id => jobDesignationMap[id]).ToList();

                userAuditLogDTO.OrgId = orgId;
                userAuditLogDTO.UserId = userId;
                userAuditLogDTO.JobDesignation = getFilterJobDesignationList;
                // Name, email and mobile number stay null when the user record was not found.
                userAuditLogDTO.FullName = userDetailsFromApcUsers?.DisplayName;
                userAuditLogDTO.Email = userDetailsFromApcUsers?.Email;
                userAuditLogDTO.MobileNumber = userDetailsFromApcUsers?.MobileNumber;
                userAuditLogDTO.SelectedRoles = getUserRolesDTOList!;
            }
            return userAuditLogDTO;
        }
    }
}
