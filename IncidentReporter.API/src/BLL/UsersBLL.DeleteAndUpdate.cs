/*
 * Deletes and edits user records for an incident reporting API by running fixed sequences of
 * repository deletes and updates. Each public method returns a BaseResponse that starts as Fail,
 * becomes Success only when the expected repository counts come back, and becomes Error with a
 * generic message when any call throws. The broad delete either removes a user from every table
 * or, given an organisation, strips that one membership and then clears wider data only when the
 * repository no longer finds the user. The update methods check names, email, country code and
 * mobile number before writing. They then bring the user's incident sites and field staff
 * divisions in line with what the caller sent. Several methods take the acting user or
 * organisation from the current user details rather than from their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using System.IO;
using System.Web;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Deletes a user in one of two modes. With orgId left at 0, the whole account and its
        /// dependent rows go. With any other orgId, only the membership in that organisation is
        /// removed, and the wider cleanup runs only when the user no longer exists afterwards.
        /// </summary>
        public BaseResponse DeleteAllUserTypes(int userId, int orgId = 0)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Holds the row count from the final users delete in the full branch, or from the
                // portal user delete in the organisation branch.
                int delResult = 0;
                // Zero is the marker for deleting the account everywhere; any other value limits
                // the work to that one organisation.
                if (orgId == 0)
                {
                    // The users row is deleted last in this branch, after every table keyed by
                    // this user id has been cleared.
                    _repo.DeleteUserAllDivisionFieldStaff(userId);
                    _repo.DeletePortalUserAll(userId);
                    // Notification ids are collected first because the per-user notification rows
                    // are removed by notification id; the count check skips that call when the
                    // user has none.
                    List<int> notificationIds = _repo.GetNotificationIdbyUserId(userId);
                    if (notificationIds.Count > 0)
                    {
                        _repo.DeletefromUserNotificationByNotificationId(notificationIds);
                    }

                    // Null is passed here where the organisation branch passes a one-element
                    // organisation list.
                    _repo.DeleteUserNotificationByUserIdOrgId(userId, null);
                    _repo.DeleteUserActivitiesByUserId(userId);
                    _repo.DeleteFromRenewalRemindersByUserId(userId);
                    _repo.DeleteUserAppPreference(userId);
                    _repo.DeleteAppointmentByUserId(userId);
                    _repo.DeleteUserInvoiceByUserId(userId);
                    _repo.DeleteUserImagesByUserId(userId);


                    // Attachment files are removed from disk before the rows that hold their paths
                    // are deleted, because the paths are read from those rows.
                    List<IncidentHistoryAttachmentDBO> attachments = _repo.GetUserAttachments(userId);
                    foreach (IncidentHistoryAttachmentDBO attachment in attachments)
                    {
                        // The application root is resolved on each pass and given a trailing
                        // directory separator before the stored relative path is joined to it.
                        string serverRootPath = HttpContext.Current.Server.MapPath("~/");
                        if (!serverRootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            serverRootPath += Path.DirectorySeparatorChar.ToString();
                        }
                        string path = Path.Combine(serverRootPath, attachment.Path);

                        // Missing files are skipped, so rows whose files are already gone do not
                        // stop the delete.
                        if (File.Exists(path))
                        {
                            AttachmentsHelper.DeleteAttachment(path);
                        }

                    }
                    _repo.DeleteAttachmentsByUserId(userId);

                    //delete userlogin record
                    _repo.DeleteUserLogins(userId);

                    //delete user in org field staff
                    _repo.DeleteFromOrganisatiobFieldStaffByUserId(userId);

                    // Course membership is handled by a separate repository built on the same
                    // connection.
                    CoursesRepo coursesRepo = new CoursesRepo(_conn);
                    coursesRepo.DeleteUserFromCourses(userId);

                    _repo.DeleteFromUserCompanies(userId);

                    _repo.DeleteFromUserJobDesignation(userId);

                    _repo.DeleteFromPtwTertiaryStatusTable(userId);

                    //Check if user exists in any escalation and remove him
                    List<EscalateDBO> existingRecords = _repo.GetEscalateConfigByUserIds(userId);
                    // Each escalation config stores its users as a comma-separated id list; the
                    // deleted user is taken out and the rest is written back. For example, 4,7,9
                    // with user 7 becomes 4, 9, while a list holding only 7 becomes empty, and the
                    // config is then deleted along with its escalated cron rows.
                    for (int i = 0; i < existingRecords.Count; i++)
                    {
                        // The ids are read with int.Parse, so a non-numeric entry throws and ends
                        // in the catch below.
                        List<int> userIds = existingRecords[i].UserIds?.Split(',')?.Select(int.Parse)?.ToList();
                        for (int j = 0; j < userIds.Count; j++)
                        {
                            if (userIds[j] == userId)
                            {
                                //Remove him
                                userIds.RemoveAt(j);
                            }
                        }

                        // Joining with comma and space still parses on the next read, since
                        // int.Parse accepts surrounding whitespace.
                        existingRecords[i].UserIds = String.Join(", ", userIds);

                        if (string.IsNullOrEmpty(existingRecords[i].UserIds))
                        {
                            // Cron rows tied to the config are removed before the config itself.
                            _repo.DeleteEscalatedCronByEscalateMasterId(existingRecords[i].Id);
                            _repo.DeleteEscalateConfigById(existingRecords[i].Id);
                        }
                        else
                        {
                            //Update the record
                            _repo.UpdateEscalateConfigbyId(existingRecords[i].Id, existingRecords[i].UserIds);
                        }
                    }

                    _repo.DeleteUserDeviceByUserId(userId);

                    _repo.DeleteUserMIMETORoles(userId);

                    // Before the users row goes, each organisation tied to the user gets a
                    // replacement owner if the repository finds one, or is closed if not. The
                    // user's owner link is then removed.
                    List<int> orgIds = _repo.GetOrganisationIdssByUserId(userId);

                    foreach (int orgid in orgIds)
                    {
                        UserDBO newOwner = _repo.GetOrganisationOwner(userId, orgid);
                        if (newOwner != null)
                        {
                            _repo.UpdateOrganisationOwner(newOwner, orgid);
                        }
                        else
                        {
                            _repo.CloseOrganiation(orgid);
                        }

                        _repo.DeleteUserAsOrganisationOwner(userId, orgid);
                    }
                    //Delete user completely from users table
                    delResult = _repo.DeleteUserFromDB(userId);
                }
                else
                {
                    // In the organisation branch, membership rows for this org are removed first,
                    // and the portal user delete count becomes delResult.
                    _repo.DeleteDivisionFieldStaff(userId, orgId);

                    //check if user has any locations and delete them then
                    _repo.DeleteUserLocations(userId, orgId);

                    //Delete userform Portal_users
                    delResult = _repo.DeletePortalUser(userId, orgId);

                    //query to update new organisation owner
                    UserDBO owner = _repo.GetOrganisationOwner(userId, orgId);
                    // Uses the same owner hand-over as the full delete, limited to this
                    // organisation.
                    if (owner != null)
                    {
                        _repo.UpdateOrganisationOwner(owner, orgId);
                    }
                    else
                    {
                        _repo.CloseOrganiation(orgId);
                    }

                    _repo.DeleteUserAsOrganisationOwner(userId, orgId);

                    CoursesRepo coursesRepo = new CoursesRepo(_conn);
                    coursesRepo.DeleteUserFromCoursesByOrgId(userId, orgId);

                    _repo.DeleteFromUserCompaniesByUserIdAndOrgId(userId, orgId);

                    _repo.DeleteFromUserJobDesignationByUserIdAndOrgId(userId, orgId);

                    _repo.DeleteUserMIMETORolesByOrgId(userId, orgId);

                    // Checked after this organisation's portal membership is gone; false means the
                    // user is no longer found, and the org-scoped personal data below is cleared
                    // as well.
                    bool exists = _repo.CheckIfUserExists(userId, false);

                    //Block all the existing JTIs for the user
                    int result = _jwtRepo.BlacklistAllJtisForUserId(userId);
                    // Tokens are blacklisted whether or not the user still exists elsewhere, so
                    // existing sessions end right after the membership is removed; the count is
                    // logged with the acting user's id.
                    LogInfo($"Current User: {_currentUserDetails.CurentUserId}, JTIs blacklisted count for the userId ({userId}) = {result}");

                    if (!exists)
                    {

                        // The notification lookups take a list of organisation ids, so the single
                        // org is wrapped in a one-element list.
                        var newOrgId = new List<int>()
                        {
                            orgId
                        };

                        List<int> notificationIds = _repo.GetNotificationIdbyUserIdAndOrgId(userId, newOrgId);
                        if (notificationIds.Count > 0)
                        {
                            _repo.DeletefromUserNotificationByNotificationId(notificationIds);
                        }

                        _repo.DeleteUserNotificationByUserIdOrgId(userId, newOrgId);
                        _repo.DeleteUserActivitiesByUserIdAndOrgId(userId, orgId);
                        _repo.DeleteFromRenewalRemindersByUserIdAndOrgId(userId, orgId);
                        _repo.DeleteAppointmentByUserIdAndOrgId(userId, orgId);
                        _repo.DeleteUserInvoiceByUserIdAndOrgId(userId, orgId);
                        _repo.DeleteUserImagesByUserIdAndOrgId(userId, orgId);

                        // Files come from the user's attachment list, then the attachment rows are
                        // deleted for this organisation.
                        List<IncidentHistoryAttachmentDBO> attachments = _repo.GetUserAttachments(userId);
                        foreach (IncidentHistoryAttachmentDBO attachment in attachments)
                        {
                            string serverRootPath = HttpContext.Current.Server.MapPath("~/");
                            if (!serverRootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            {
                                serverRootPath += Path.DirectorySeparatorChar.ToString();
                            }
                            string path = Path.Combine(serverRootPath, attachment.Path);

                            if (File.Exists(path))
                            {
                                AttachmentsHelper.DeleteAttachment(path);
                            }
                        }
                        _repo.DeleteAttachmentsByUserIdAndOrgId(userId, orgId);


                        //delete entry from users_login only when the user does not exists in any other organisation or as web admin
                        bool userOrgExists = _repo.CheckIfUserExists(userId, true);
                        if (!userOrgExists)
                        {
                            _repo.DeleteUserLogins(userId);
                        }
                        _repo.DeleteFromOrganisatiobFieldStaffByUserIdAndOrgId(userId, orgId);

                        //Check if user exists in any escalation and remove him
                        List<EscalateDBO> existingRecords = _repo.GetEscalateConfigByUserIdsAndOrgId(userId, orgId);
                        // Uses the same id-list removal as the full delete, over escalation
                        // configs limited to this organisation.
                        for (int i = 0; i < existingRecords.Count; i++)
                        {
                            List<int> userIds = existingRecords[i].UserIds?.Split(',')?.Select(int.Parse)?.ToList();
                            for (int j = 0; j < userIds.Count; j++)
                            {
                                if (userIds[j] == userId)
                                {
                                    //Remove him
                                    userIds.RemoveAt(j);
                                }
                            }

                            existingRecords[i].UserIds = String.Join(", ", userIds);

                            if (string.IsNullOrEmpty(existingRecords[i].UserIds))
                            {
                                _repo.DeleteEscalatedCronByEscalateMasterId(existingRecords[i].Id);
                                _repo.DeleteEscalateConfigById(existingRecords[i].Id);
                            }
                            else
                            {
                                //Update the record
                                _repo.UpdateEscalateConfigbyId(existingRecords[i].Id, existingRecords[i].UserIds);
                            }
                        }

                        // With no membership left, device rows are removed for the user overall
                        // and the users row is deleted through the organisation repository.
                        _repo.DeleteUserDeviceByUserId(userId);

                        OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                        organisationRepo.DeleteFromUsersByUserId(userId);

                    }

                    if (delResult == 0 && orgId == 0)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "There wasn't any user to delete";
                        return response;
                    }
                }
                // Reached when no step threw.
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Any exception ends the sequence at the step that threw; the caller sees Error
                // with a generic message, and the details go to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        //Method to delete only portal user
        public BaseResponse DeletePortalUser(int userId, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The field staff link for this organisation is removed before the portal user
                // row.
                _repo.DeleteOrgFieldStaff(userId, orgId);

                int delResult1 = _repo.DeletePortalUser(userId, orgId);
                // If there is no portal row for this user and organisation, the method stops with
                // Error before the user's logins are touched.
                if (delResult1 == 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "There wasn't any portal user to delete";
                    return response;
                }
                int delResult2 = _repo.DeleteUserLogins(userId);

                // Success needs both deletes to report rows. If the logins delete returns 0, the
                // response stays Fail even though the portal row is already gone.
                if (delResult1 * delResult2 > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;

        }

        //Method to delete only App user
        public BaseResponse DeleteAppUserByRole(int userId, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The organisation link and that organisation's appointments go first. Only the
                // role delete count decides Success, so a count of 0 leaves Fail.
                _repo.DeleteAppUserFromOrganisation(userId, orgId);
                _repo.DeleteAppointmentByUserIdAndOrgid(userId, orgId);
                if (_repo.DeleteAppUserByRole(userId, orgId) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;

        }

        /// <summary>
        /// Hard-deletes a user who owns no organisation. It clears attachment rows, activities,
        /// staff links, devices, organisation links, invoices, notifications, logins and
        /// appointments before the users row.
        /// </summary>
        public BaseResponse DeleteUserData(int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                int userOrgId = _repo.GetOwnerOrgIdByUserId(userId);
                // A non-zero owner organisation id blocks the delete; the response keeps Fail with
                // an explanatory message and nothing is removed.
                if (userOrgId != 0)
                {
                    response.Message = "User is organisation Owner";
                    return response;
                }

                _repo.DeleteAttachmentsByUserId(userId);

                _repo.DeleteUserActivitiesByUserId(userId);
                _repo.DeleteDivisionStaffByUserId(userId, 3);
                _repo.DeleteOrgStaffByUserId(userId);
                _repo.DeleteUserDeviceByUserId(userId);
                _repo.DeleteUserOrganisationsByUserId(userId);
                _repo.DeleteUserInvoiceByUserId(userId);
                _repo.DeleteUserNotificationByUserId(userId);
                _repo.DeleteUserLoginsByUserId(userId);
                _repo.DeleteAppointmentByUserId(userId);

                // Only the final users delete decides Success; earlier deletes that touch no rows
                // do not affect the result.
                if (_repo.DeleteUserByUserId(userId) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;

        }

        /// <summary>
        /// Updates a portal user's names, email, country and mobile, then syncs their incident
        /// sites and organisation field staff flag.
        /// </summary>
        public BaseResponse UpdatePortalUserDetails(int orgId, int userId, UserDBO user)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // The userId argument overrides any id in the body, so every lookup below checks
            // against the user being edited.
            user.Id = userId;
            try
            {
                //Check FirstName and LastName are not empty
                if (string.IsNullOrWhiteSpace(user.FirstName))
                {
                    response.Message = "FirstName is required.";
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }
                if (string.IsNullOrWhiteSpace(user.LastName))
                {
                    response.Message = "LastName is required.";
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }
                if (string.IsNullOrWhiteSpace(user.Email))
                {
                    response.Message = "Email is required.";
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }
                // The country code must map to a known country, and 0 means no match. The message
                // is returned in Data with status Fail and no HTTP status set.
                user.CountryId = _repo.GetCountryIdByCountryCode(user.CountryCode);
                if(user.CountryId == 0)
                {
                    response.Data = "Please Enter Valid Country Code.";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                //Check for unique mobile number
                bool isMobileNumberUnique =  _repo.CheckIfMobileNumberIsUnique(userId, user.MobileNumber, user.CountryId);

                // A true result from this mobile check means the number is treated as taken by
                // another user, and the update is rejected with MobileNumberExists.
                if (isMobileNumberUnique)
                {
                    response.ErrorCode = ErrorCode.MobileNumberExists;
                    response.Message = "The entered Mobile number is already in use by some other user.";
                    _logger.Error("The entered Mobile number is already in use by some other user.");
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }

                // find if the email is already associated with an existing userId & if yes validate if the userId would be the same as the requested user
                UserLoginDBO existingUserId = _repo.GetUserLoginByEmail(user.Email);
                // A login email owned by the same user is allowed, so a user can keep their own
                // email.
                if (existingUserId != null && existingUserId.UserId != user.Id)
                {
                    response.Data = "Some other user is already using this Email id for logging in. Please try with some other email.";
                    return response;
                }

                //find any matching record in users_logins table
                int updateUserLoginResult = _repo.UpdateEmailInUsersLogin(user);

                // The login email and the user row are both written before incident sites are
                // synced; their counts are checked only afterwards.
                int result = _repo.UpdatePortalUserDetails(user);
                //update incident sites in user's response
                List<int> locationList = _repo.GetIncidentLocationsByOrgIdUserId(_currentUserDetails.OrgId, user.Id.Value);
                List<int> locationsToBeDeleted = new List<int>();

                // Incident sites are matched against the stored locations for the current user's
                // organisation: stored ids that were not sent are deleted, and sent ids that are
                // not stored are inserted. For example, stored 1, 2, 3 and sent 2, 4 delete 1 and
                // 3 and insert 4.
                if (locationList != null && user.IncidentSites != null)
                {
                    foreach (int locationid in locationList)
                    {
                        bool existsInSites = false;
                        // A missing IncidentSites list leaves the stored locations as they are.
                        foreach (IncidentSitesDBO site in user.IncidentSites)
                        {
                            if (locationid == site.Id)
                            {
                                existsInSites = true;
                                break;
                            }
                        }
                        if (!existsInSites)
                        {
                            locationsToBeDeleted.Add(locationid);
                        }
                    }
                }
                if (user.IncidentSites != null)
                {
                    foreach (IncidentSitesDBO site in user.IncidentSites)
                    {
                        bool existsInDB = false;
                        foreach (int locationId in locationList)
                        {
                            if (locationId == site.Id)
                            {
                                existsInDB = true;
                                break;
                            }
                        }
                        if (!existsInDB)
                        {
                            _repo.InsertIncidentSites(site.Id, user.Id.Value);
                        }
                    }
                }
                // All collected deletions go in one call after the inserts.
                if (locationsToBeDeleted.Count > 0)
                {
                    _repo.DeleteIncidentSitesByLocationIds(locationsToBeDeleted, user.Id.Value);
                }

                // A product of zero or less means at least one update touched no row; for example,
                // 1 and 0 give 0. The response then stays Fail with the reason in Data, and the
                // field staff step is skipped.
                if (result * updateUserLoginResult <= 0)
                {
                    response.Data = "Was not able to update the user details";
                    return response;
                }

                // For the field staff flag, true with no record inserts one, false with a record
                // deletes it, and null leaves the record as it is.
                OrganisationFieldStaffDBO fieldStaffRecord = _repo.GetOrgFieldStaffRecord(userId, orgId);
                if (user.IsFieldStaff.HasValue)
                {
                    if (user.IsFieldStaff.Value && fieldStaffRecord == null)
                    {
                        OrganisationFieldStaffDBO record = new OrganisationFieldStaffDBO()
                        {
                            UserId = userId,
                            OrganisationId = orgId
                        };
                        // A negative insert result returns Error and skips the final status step.
                        if (_repo.InsertOrgFieldStaff(record) < 0)
                        {
                            response.Status = ResponseStatus.Error;
                            string errorMessage = "Was not able to add new record in organisation_field_staff";
                            response.Message = errorMessage;
                            _logger.Error(errorMessage);
                            return response;
                        }
                    }
                }
                if (user.IsFieldStaff.HasValue)
                {
                    if (!user.IsFieldStaff.Value && fieldStaffRecord != null)
                    {
                        _repo.DeleteOrgFieldStaff(userId, orgId);
                    }
                }
                // This is the same product as above, which is positive on this path, so the method
                // ends in Success.
                if (result * updateUserLoginResult > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;

        }

        /// <summary>
        /// Removes the user as field staff from the organisation and its divisions. The arguments
        /// arrive as orgId then userId, while both repository calls take userId first. Success does
        /// not depend on how many rows were deleted.
        /// </summary>
        public BaseResponse DeleteOrgFieldStaff(int orgId, int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                _repo.DeleteOrgFieldStaff(userId, orgId);
                _repo.DeleteDivisionFieldStaff(userId, orgId);
                response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Updates a field staff member's basic details, then makes their division assignments and
        /// incident sites match the lists sent.
        /// </summary>
        public BaseResponse UpdateUserSpecificFieldStaffData(int orgId, int userId, OrganisationFieldStaffDBO fieldStaffDetails)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Uses the same country code check as the portal update, and here it also sets
                // BadRequest.
                fieldStaffDetails.CountryId = _repo.GetCountryIdByCountryCode(fieldStaffDetails.CountryCode);
                if(fieldStaffDetails.CountryId == 0)
                {
                    response.Data = "Please Enter Valid Country Code.";
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }
                //Check for unique mobile number
                bool isMobileNumberUnique = _repo.CheckIfMobileNumberIsUnique(userId, fieldStaffDetails.MobileNumber, fieldStaffDetails.CountryId);
                if (isMobileNumberUnique)
                {
                    response.ErrorCode = ErrorCode.MobileNumberExists;
                    response.Message = "The entered Mobile number is already in use by some other user.";
                    _logger.Error("The entered Mobile number is already in use by some other user.");
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }
                // Only the names, mobile and country fields are copied into the user update. A
                // zero or negative count stops with Fail before divisions are touched.
                UserDBO userDetails=new UserDBO()
                {
                    Id = userId,
                    MobileNumber = fieldStaffDetails.MobileNumber,
                    FirstName = fieldStaffDetails.FirstName,
                    LastName = fieldStaffDetails.LastName,
                    CountryId = fieldStaffDetails.CountryId,
                    CountryCode = fieldStaffDetails.CountryCode
                };
                int updateResult = _repo.UpdateFieldStaffUserDetails(userDetails);
                if (updateResult <= 0)
                {
                    response.Data = "Was not able to update the users data in the users table";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                List<int> divisionIds = new List<int>();
                // Division entries without an id are skipped.
                for (int i = 0; i < fieldStaffDetails.ResponsibleDivisions.Count; i++)
                {
                    if (fieldStaffDetails.ResponsibleDivisions[i].DivisionId != null)
                    {
                        divisionIds.Add((int)fieldStaffDetails.ResponsibleDivisions[i].DivisionId);
                    }
                }

                //NOTE : Delete divisions NOT in list provided by the user
                DivisionsRepo divRepo = new DivisionsRepo(_conn);
                // Stored divisions not in the list are removed first, so the re-read below holds
                // only ids that stay. For example, stored 5, 6 and sent 5, 8 delete 6, re-read 5
                // and insert 8.
                divRepo.DeleteDivisionsNotInList(divisionIds, userId);

                //check if new division ids are provided by the user
                List<long> existingDivisions = new List<long>();
                existingDivisions = divRepo.GetDivisionFieldStaffRecordsForUserId(userId);
                List<FieldStaffDBO> divisionsToInsert = new List<FieldStaffDBO>();

                // IndexOf compares each int id against the long list through the implicit int to
                // long conversion.
                for (int i = 0; i < divisionIds.Count; i++)
                {
                    //search in existing divisions
                    if (existingDivisions.IndexOf(divisionIds[i]) == -1)
                    {
                        FieldStaffDBO fsd = new FieldStaffDBO()
                        {
                            DivisionId = divisionIds[i],
                            UserId = userId
                        };
                        divisionsToInsert.Add(fsd);
                    }
                }

                if (divisionsToInsert.Count > 0)
                {
                    //Insert new divisions
                    divRepo.CreateDivisionFieldStaff(divisionsToInsert);
                }
                //update incident sites in user's response
                List<int> locationList = _repo.GetIncidentLocationsByOrgIdUserId(_currentUserDetails.OrgId, userId);
                // Incident sites are synced the same way as for portal users, using the current
                // user's organisation for the stored list.
                List<int> locationsToBeDeleted = new List<int>();

                if (locationList != null && fieldStaffDetails.IncidentSites != null)
                {
                    foreach (int locationid in locationList)
                    {
                        bool existsInSites = false;
                        foreach (IncidentSitesDBO site in fieldStaffDetails.IncidentSites)
                        {
                            if (locationid == site.Id)
                            {
                                existsInSites = true;
                                break;
                            }
                        }
                        if (!existsInSites)
                        {
                            locationsToBeDeleted.Add(locationid);
                        }
                    }
                }
                if (fieldStaffDetails.IncidentSites != null)
                {
                    foreach (IncidentSitesDBO site in fieldStaffDetails.IncidentSites)
                    {
                        bool existsInDB = false;
                        foreach (int locationId in locationList)
                        {
                            if (locationId == site.Id)
                            {
                                existsInDB = true;
                                break;
                            }
                        }
                        if (!existsInDB)
                        {
                            _repo.InsertIncidentSites(site.Id, userId);
                        }
                    }
                }
                if (locationsToBeDeleted.Count > 0)
                {
                    _repo.DeleteIncidentSitesByLocationIds(locationsToBeDeleted, userId);
                }

                // Success once every step has run without throwing.
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;

        }

        /// <summary>
        /// Lets the current user edit their own profile; any id in the body is replaced by the
        /// current user id before the write.
        /// </summary>
        public BaseResponse UpdateUserDetails(UserDBO user)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            
            try
            {
                // At least one of first name or email must be present; a blank email skips the
                // format check.
                if (string.IsNullOrWhiteSpace(user.FirstName) && string.IsNullOrWhiteSpace(user.Email))
                {
                    response.Message = "First Name (or) Email is required.";
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }

                if (!string.IsNullOrWhiteSpace(user.Email) && !IsValidEmail(user.Email))
                {
                    response.ErrorCode = ErrorCode.InvalidEmail;
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }

                // An email already held by another user is rejected; a match on the current user
                // passes.
                UserDBO userRecord = _repo.GetUserIDByEmail(user.Email);
                if (userRecord != null && userRecord.Id != _currentUserDetails.CurentUserId)
                {
                    response.Data = "Another user exists with given email.";
                    response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                    return response;
                }

                if (!string.IsNullOrWhiteSpace(user.MobileNumber))
                {
                    // When a mobile number is given, the country code is looked up from CountryId
                    // and also used as the WhatsApp country code. The number plus that code must
                    // not belong to another user.
                    user.CountryCode = _repo.GetCountryCodeByCountryId(user.CountryId.Value);
                    user.WhatsAppCountryCode = user.CountryCode;
                    UserDBO userData = _repo.GetUserByMobileNumberAndCountrycode(user.MobileNumber, user.CountryCode);
                    if (userData != null && userData.Id != _currentUserDetails.CurentUserId)
                    {
                        response.Data = "Another user exists with given mobile no.";
                        response.HttpStatusCode = Constants.HttpStatusCode.BadRequest;
                        return response;
                    }
                }

                user.Id = _currentUserDetails.CurentUserId;

                // Success only when the update reports at least one row.
                int result = _repo.UpdateUserDetails(user);
                if (result > 0)
                {
                    response.Status = ResponseStatus.Success;
                }

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Writes location details for the current user only, since the id is forced to the current
        /// user before the update; a zero count leaves Fail.
        /// </summary>
        public BaseResponse UpdateUserLocationDetails(UserDBO user)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                user.Id = _currentUserDetails.CurentUserId;

                int result = _repo.UpdateUserLocationDetails(user);
                if (result > 0)
                {
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
           
        }

    }
}
