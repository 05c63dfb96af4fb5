/*
 * Writes a user's assignments inside the organisation given by _currentUserDetails: the role
 * membership row with its flags and division links, job types, sections, course batch
 * participation, Mimeto role links and incident sites. Job types and Mimeto role links are
 * replaced by deleting every existing row for the user and org and then inserting one row per
 * requested id. Sections use a set difference, so only changed ids are touched. Batch ids are
 * first filtered through GetValidBatchIds for the org before participants are added or removed.
 * Every method needs _repo, _currentUserDetails and _conn set beforehand, and the extra
 * repositories are built on the shared _conn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using System.Data;
using System.Dynamic;



namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        private UsersRepo _repo;
        /// <summary>
        /// Supplies OrgId, which scopes every read and write here, and CurentUserId, which fills
        /// the created-by and modified-by fields.
        /// </summary>
        private RequestParams _currentUserDetails;
        private MySqlConnection _conn;

        /// <summary>
        /// Looks up the user's organisation row for this role. If there is none, it inserts a full
        /// new row. Otherwise it updates a subset of its fields. In both cases it links the
        /// divisions whose Role matches roleId. user.Id keys the organisation row, while userId is
        /// the id written onto division links and used in the delete.
        /// </summary>
        private void AssignNonAdminRole(UserDBO user, AddAllUserTypeRequest regRequest, int roleId, int userId, List<UserDivisionDBO> divisions)
        {
            var userOrganisation = _repo.GetUserOrganisationByRoleId((int)user.Id, _currentUserDetails.OrgId, roleId);
            if (userOrganisation == null)
            {
                userOrganisation = new UserOrganisationDBO();
                userOrganisation.OrganisationId = _currentUserDetails.OrgId;
                userOrganisation.UserId = user.Id;
                userOrganisation.VerificationStatus = VerificationStatus.NEW;
                // IsPortalUser is true only when roleId equals Role.Admin.
                userOrganisation.IsPortalUser = roleId == (int)Role.Admin;
                userOrganisation.Role = (Role)roleId;
                userOrganisation.IsSelectAll = regRequest.IsSelectAll;
                userOrganisation.IsSelectAllFieldStaff = regRequest.IsSelectAllFieldStaff;
                userOrganisation.ShowAllIncidents = regRequest.ShowAllIncidents;
                userOrganisation.ReceiveAllPtwNotifications = regRequest.ReceiveAllPtwNotifications;
                userOrganisation.SeeAllPtws = regRequest.SeeAllPtws;
                userOrganisation.SeeAllInspections = regRequest.SeeAllInspections;
                userOrganisation.UserType = regRequest.UserType ?? null;
                userOrganisation.ExemptFromGeofencing = regRequest.ExemptFromGeofencing;
                userOrganisation.SendNotificationsOnCheckedOut = regRequest.SendNotificationsOnCheckedOut;
                // Blank or whitespace-only qualifications are stored as null, and any other value
                // is trimmed, so "  First aid " becomes "First aid".
                userOrganisation.AdditionalQualifications = string.IsNullOrWhiteSpace(regRequest.AdditionalQualifications) ? null : regRequest.AdditionalQualifications.Trim();
                userOrganisation.IsActive = regRequest.IsActive;
                userOrganisation.ContractStartedOn = regRequest.ContractStartedOn ?? null;
                userOrganisation.ContractEndsOn = regRequest.ContractEndsOn ?? null;
                userOrganisation.UserCreationSource = UserCreationSource.ADMIN_PANEL;
                // The id returned by the insert is kept on the object.
                userOrganisation.Id = _repo.InsertUserOrganisation(userOrganisation);

                var seletedDivision = new List<UserDivisionDBO>();

                if (divisions.Count > 0)
                {
                    for (var index = 0; index < divisions.Count; index++)
                    {
                        // Only divisions whose Role equals roleId are linked, and each chosen
                        // entry's UserId is overwritten in the caller's list. For divisions with
                        // roles 2, 3, 2 and roleId 2, the first and third are inserted.
                        if (roleId == divisions[index].Role)
                        {
                            divisions[index].UserId = userId;
                            seletedDivision.Add(divisions[index]);
                        }
                    }

                    if (seletedDivision.Count > 0)
                    {
                        var divisionRepo = new DivisionsRepo(_conn);
                        divisionRepo.CreateDivisionUsers(seletedDivision);
                    }
                }
            }
            else
            {
                // The update path leaves Role, VerificationStatus, IsSelectAll,
                // IsSelectAllFieldStaff, ShowAllIncidents and UserCreationSource as stored.
                // SeeAllPtws and SeeAllInspections keep their stored values when the request gives
                // null, while the other fields take the request value even when it is null.
                userOrganisation.ReceiveAllPtwNotifications = regRequest.ReceiveAllPtwNotifications;
                userOrganisation.AdditionalQualifications = string.IsNullOrWhiteSpace(regRequest.AdditionalQualifications) ? null : regRequest.AdditionalQualifications.Trim();
                userOrganisation.SeeAllPtws = regRequest.SeeAllPtws ?? userOrganisation.SeeAllPtws;
                userOrganisation.SeeAllInspections = regRequest.SeeAllInspections ?? userOrganisation.SeeAllInspections;
                userOrganisation.ExemptFromGeofencing = regRequest.ExemptFromGeofencing;
                userOrganisation.SendNotificationsOnCheckedOut = regRequest.SendNotificationsOnCheckedOut;
                userOrganisation.UserType = regRequest.UserType ?? null;
                userOrganisation.IsActive = regRequest.IsActive;
                userOrganisation.ContractStartedOn = regRequest.ContractStartedOn ?? null;
                userOrganisation.ContractEndsOn = regRequest.ContractEndsOn ?? null;
                // Id is replaced with whatever UpdateUserOrganisation returns.
                userOrganisation.Id = _repo.UpdateUserOrganisation(userOrganisation);
                // Existing division links for this user, org and role are removed before
                // re-adding, so the links end up matching the request. If no division matches
                // roleId, the user is left with none for this role.
                _repo.DeleteDivisionFieldStaff(userId, _currentUserDetails.OrgId, roleId);
                var seletedDivision = new List<UserDivisionDBO>();
                if (divisions.Count > 0)
                {
                    for (var index = 0; index < divisions.Count; index++)
                    {
                        if (roleId == divisions[index].Role)
                        {
                            divisions[index].UserId = userId;
                            seletedDivision.Add(divisions[index]);
                        }
                    }

                    if (seletedDivision.Count > 0)
                    {
                        var divisionRepo = new DivisionsRepo(_conn);
                        divisionRepo.CreateDivisionUsers(seletedDivision);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces all of the user's job types in the current org. An empty list just clears them,
        /// and a repeated id causes one insert per occurrence.
        /// </summary>
        private void UpdateUserJobTypes(List<int> jobTypeIds, int userId)
        {
            _repo.DeleteUserJobType(userId, _currentUserDetails.OrgId);
            var createdBy = _currentUserDetails.CurentUserId;
            var modifiedBy = _currentUserDetails.CurentUserId;

            foreach (var jobType in jobTypeIds)
            {
                var userJobTypeDBO = new UserJobTypeDBO
                {
                    UserId = userId,
                    JobTypeId = jobType,
                    OrgId = _currentUserDetails.OrgId,
                    CreatedBy = createdBy,
                    ModifiedBy = modifiedBy
                };

                _repo.InsertUserJobTypes(userJobTypeDBO);

            }
        }

        private void UpdateUserSections(List<int> sectionIds, int userId)
        {
            // 1. Get existing section IDs for this user
            var existingSectionIds = _repo.GetUserSections(userId, _currentUserDetails.OrgId)?
                                        .Select(s => s.Id).ToList() ?? new List<int>();

            // 2. Safe list from request
            var sectionsRequest = sectionIds ?? new List<int>();

            // 3. Determine difference between existing and requested section List
            var sectionsToInsert = sectionsRequest.Except(existingSectionIds).ToList(); // Found in request sections list but not in db list( those will be newly assigned to user )

            // For existing [1,2,3] and requested [2,4], 4 is inserted and 1 and 3 are deleted,
            // while 2 is untouched. A null request deletes every existing section, and Except also
            // drops duplicate ids.
            var sectionsToDelete = existingSectionIds.Except(sectionsRequest).ToList(); // Found in DB list but not in Request section list( those will be removed since not found in request list )

            // 4. Delete the removed sections
            if (sectionsToDelete.Any())
            {
                _repo.DeleteSpecificUserSections(userId, _currentUserDetails.OrgId, sectionsToDelete, _currentUserDetails.CurentUserId);
            }

            // 5. Insert new sections
            if (sectionsToInsert.Any())
            {
                _repo.BatchInsertUserSections(userId, _currentUserDetails.OrgId, sectionsToInsert, _currentUserDetails.CurentUserId);
            }

        }

        /// <summary>
        /// Removes the user's participant rows from the given batches, but only for batch ids that
        /// GetValidBatchIds returns for the current org. Ids outside the org are silently ignored.
        /// </summary>
        private void DeleteUserFromBatchesOptimized(List<int> deleteBatchIds, int userId)
        {
            
            var coursesRepo = new CoursesRepo(_conn);
            
            var modifiedBy = _currentUserDetails.CurentUserId;
            var currentOrgId = _currentUserDetails.OrgId;

            var validDeleteBatchIds = coursesRepo.GetValidBatchIds(deleteBatchIds, currentOrgId);

            if (validDeleteBatchIds.Any())
            {
                var batchParticipantIdsByBatchIdAndUserId =
                    coursesRepo.GetBatchParticipantIdsByUserIdAndBatchIds(validDeleteBatchIds, userId);

                if (batchParticipantIdsByBatchIdAndUserId.Any())
                {
                    // Each participant to delete carries only its Id and the acting user as
                    // ModifiedBy.
                    var deleteBatchParticipants = batchParticipantIdsByBatchIdAndUserId.Select(id => new BatchParticipantsDBO()
                        {
                            Id = id,
                            ModifiedBy = modifiedBy
                        })
                        .ToList();

                    coursesRepo.DeleteBatchParticipants(deleteBatchParticipants, null);
                }
            }
        }

        /// <summary>
        /// Adds the user as a participant, with Status 1, to each batch id accepted by
        /// GetValidBatchIds for the current org. No repository write happens when none is accepted.
        /// </summary>
        private void AddUserToBatches(List<int> batchIds, int userId)
        {
            
            var coursesRepo = new CoursesRepo(_conn);
            var createdBy = _currentUserDetails.CurentUserId;
            var currentOrgId = _currentUserDetails.OrgId;

            var validBatchIds = coursesRepo.GetValidBatchIds(batchIds, currentOrgId);

            var batchParticipants = validBatchIds.Select(batchId => new BatchParticipantsDBO()
                {
                    BatchId = batchId,
                    UserId = userId,
                    CreatedBy = createdBy,
                    ModifiedBy = createdBy,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = 1 //default by setting status as 1
                })
                .ToList();

            if (batchParticipants.Any())
            {
                coursesRepo.BulkAddBatchParticipants(batchParticipants);
            }
        }

        /// <summary>
        /// Replaces all of the user's Mimeto role links in the current org. An empty list clears
        /// them, and each id costs one insert call.
        /// </summary>
        private void AssignUserMimetoRoles(List<int> mimetoRoleIds, int userId)
        {
            _repo.DeleteUserMimetoRolesByUserId(userId, _currentUserDetails.OrgId);
            foreach (var roleId in mimetoRoleIds)
            {
                var userIncidentsRole = new UserMimetoRoleDBO()
                {
                    UserId = userId,
                    MimetoRoleId = roleId,
                    OrgId = _currentUserDetails.OrgId
                };

                _repo.InsertUserMimetoRoles(userIncidentsRole);
            }
        }
        /// <summary>
        /// Appends to deleteSites every stored id that has no requested site with the same Id.
        /// Stored [5,6] with requested ids [6,7] adds 5. The list is not cleared first, so existing
        /// entries stay.
        /// </summary>
        private void FindSitesToDelete(List<int> orgIncidentLocations, List<IncidentSitesDBO> requestSites, List<int> deleteSites)
        {
            foreach (var siteId in orgIncidentLocations)
            {
                var sitePresent = false;
                foreach (var site in requestSites)
                {
                    if (siteId == site.Id)
                    {
                        sitePresent = true;
                        break;
                    }
                }
                if (!sitePresent)
                {
                    deleteSites.Add(siteId);
                }
            }
        }

        /// <summary>
        /// Inserts each requested site whose Id is absent from the stored list. With stored [5,6]
        /// and requested [6,7], only 7 is considered.
        /// </summary>
        private void AddNewIncidentSites(List<IncidentSitesDBO> requestSites, List<int> orgIncidentLocations, int userId)
        {
            foreach (var site in requestSites)
            {
                var sitePresent = false;
                foreach (int siteId in orgIncidentLocations)
                {
                    if (siteId == site.Id)
                    {
                        sitePresent = true;
                        break;
                    }
                }

                if (!sitePresent)
                {
                    // A row for this user and location is looked up again before inserting, so a
                    // site missing from orgIncidentLocations but already stored is not inserted
                    // twice.
                    var existingSiteRow = _repo.GetIncidentSiteByUserIdAndLocationId(userId, site.Id);
                    if (existingSiteRow == null)
                    {
                        _repo.InsertIncidentSites(site.Id, userId);
                    }
                }
            }
        }
    }
}
