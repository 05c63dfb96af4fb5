/*
 * Holds the organisation business rules for media-limit settings, organisation listings, payment
 * details and adding field staff, all scoped to the caller through _currentUserDetails. Each
 * public method starts from a Fail response, sets Success only when the work completes, and turns
 * any exception into a logged Error response with a generic message. The settings create and
 * update paths reject missing or zero values, then cap each value at a limit read from app
 * settings before writing. Adding field staff validates the phone details, finds or creates the
 * user, links them to the organisation, reconciles their incident sites and divisions, and then
 * registers them as staff.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        /// <summary>
        /// Caps the request's six media limits against app-settings maxima and inserts the row
        /// under the caller's organisation. On success the settings object is returned in Data with
        /// its new Id; validation failures leave the status at Fail.
        /// </summary>
        public BaseResponse CreateOrganisationSettings(OrganisationSettings orgSettings)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // These limits are parsed before the try block, so a non-numeric setting throws
            // straight to the caller instead of producing an Error response; a missing key
            // converts to 0.
            var audioDurationConfig = Convert.ToInt32(ConfigurationManager.AppSettings["AUDIO_DURATION_MAX_LIMIT"]);
            var videoDurationConfig = Convert.ToInt32(ConfigurationManager.AppSettings["VIDEO_DURATION_MAX_LIMIT"]);
            var audioSizeConfig = Convert.ToDouble(ConfigurationManager.AppSettings["AUDIO_SIZE_MAX_LIMIT"]);
            var videoSizeConfig = Convert.ToDouble(ConfigurationManager.AppSettings["VIDEO_SIZE_MAX_LIMIT"]);
            var imageSizeConfig = Convert.ToDouble(ConfigurationManager.AppSettings["IMAGE_SIZE_MAX_LIMIT"]);
            var fileSizeConfig = Convert.ToDouble(ConfigurationManager.AppSettings["FILE_SIZE_MAX_LIMIT"]);
            try
            {
                // The checks run in a fixed order and the first failure wins: with AudioSize 0 and
                // VideoSize null, only the AudioSize message is returned. The message goes into
                // Data.Status, not Message. Negative values are not rejected here.
                if (orgSettings.AudioSize == null || orgSettings.AudioSize == 0)
                {
                    response.Data = new { Status = "AudioSize is required." };
                    return response;
                }
                if (orgSettings.AudioDuration == null || orgSettings.AudioDuration == 0)
                {
                    response.Data = new { Status = "AudioDuration is required." };
                    return response;
                }
                if (orgSettings.VideoSize == null || orgSettings.VideoSize == 0)
                {
                    response.Data = new { Status = "VideoSize is required." };
                    return response;
                }
                if (orgSettings.VideoDuration == null || orgSettings.VideoDuration == 0)
                {
                    response.Data = new { Status = "VideoDuration is required." };
                    return response;
                }
                if (orgSettings.ImageSize == null || orgSettings.ImageSize == 0)
                {
                    response.Data = new { Status = "ImageSize is required." };
                    return response;
                }
                if (orgSettings.FileSize == null || orgSettings.FileSize == 0)
                {
                    response.Data = new { Status = "FileSize is required" };
                    return response;
                }

                // The organisation always comes from the signed-in user, so any OrganisationId in
                // the request body is overwritten.
                orgSettings.OrganisationId = _currentUserDetails.OrgId;
                // Only an upper bound is applied: with a limit of 120, a requested 300 becomes 120
                // and 90 stays 90. Values below the limit are stored as sent.
                orgSettings.AudioDuration = orgSettings.AudioDuration > audioDurationConfig ? audioDurationConfig : orgSettings.AudioDuration;
                orgSettings.VideoDuration = orgSettings.VideoDuration > videoDurationConfig ? videoDurationConfig : orgSettings.VideoDuration;
                orgSettings.AudioSize = orgSettings.AudioSize > audioSizeConfig ? audioSizeConfig : orgSettings.AudioSize;
                orgSettings.VideoSize = orgSettings.VideoSize > videoSizeConfig ? videoSizeConfig : orgSettings.VideoSize;
                orgSettings.ImageSize = orgSettings.ImageSize > imageSizeConfig ? imageSizeConfig : orgSettings.ImageSize;
                orgSettings.FileSize = orgSettings.FileSize > fileSizeConfig ? fileSizeConfig : orgSettings.FileSize;

                // The repository's return value becomes the Id, so the returned object can be used
                // directly for a later update.
                orgSettings.Id = _repo.CreateOrganisationSettings(orgSettings);

                response.Data = new BaseResponseData()
                {
                    OrganisationSetting = orgSettings
                };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "CreateOrganisationSettings");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Returns settings for every organisation the caller owns (OwnedOrgs), under the plural
        /// OrganisationSettings key, unlike the single-organisation lookup below.
        /// </summary>
        public BaseResponse GetOrganisationSettings()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgSettings = _repo.GetOrganisationSettings(_currentUserDetails.OwnedOrgs);
                response.Data = new BaseResponseData()
                {
                    OrganisationSettings = orgSettings
                };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrganisationSettings");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }


        /// <summary>
        /// Loads the single settings record for the caller's current organisation through the
        /// awaited overload and returns it under OrganisationSetting.
        /// </summary>
        public async Task<BaseResponse> GetOrganisationIdSettings()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationSettings = await _repo.GetOrganisationSettings(_currentUserDetails.OrgId);

                response.Data = new BaseResponseData()
                {
                    OrganisationSetting = organisationSettings
                };

                response.Status = ResponseStatus.Success;

                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrganisationIdSettings");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Uses the same validation and capping as creation, except that ImageSize is not among the
        /// required checks. A null ImageSize stays null after capping, because a lifted comparison
        /// against null is false.
        /// </summary>
        public BaseResponse UpdateOrganisationSettings(OrganisationSettings orgSettings)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            var audioDurationConfig = Convert.ToInt32(ConfigurationManager.AppSettings["AUDIO_DURATION_MAX_LIMIT"]);
            var videoDurationConfig = Convert.ToInt32(ConfigurationManager.AppSettings["VIDEO_DURATION_MAX_LIMIT"]);
            var audioSizeConfig = Convert.ToDouble(ConfigurationManager.AppSettings["AUDIO_SIZE_MAX_LIMIT"]);
            var videoSizeConfig = Convert.ToDouble(ConfigurationManager.AppSettings["VIDEO_SIZE_MAX_LIMIT"]);
            var imageSizeConfig = Convert.ToDouble(ConfigurationManager.AppSettings["IMAGE_SIZE_MAX_LIMIT"]);
            var fileSizeConfig = Convert.ToDouble(ConfigurationManager.AppSettings["FILE_SIZE_MAX_LIMIT"]);
            try
            {
                if (orgSettings.AudioSize == null || orgSettings.AudioSize == 0)
                {
                    response.Data = new { Status = "AudioSize is required." };
                    return response;
                }
                if (orgSettings.AudioDuration == null || orgSettings.AudioDuration == 0)
                {
                    response.Data = new { Status = "AudioDuration is required." };
                    return response;
                }
                if (orgSettings.VideoSize == null || orgSettings.VideoSize == 0)
                {
                    response.Data = new { Status = "VideoSize is required." };
                    return response;
                }
                if (orgSettings.VideoDuration == null || orgSettings.VideoDuration == 0)
                {
                    response.Data = new { Status = "VideoDuration is required." };
                    return response;
                }
                if (orgSettings.FileSize == null || orgSettings.FileSize == 0)
                {
                    response.Data = new { Status = "FileSize is required" };
                    return response;
                }
                orgSettings.OrganisationId = _currentUserDetails.OrgId;
                // The record Id comes from the caller's ResourceId rather than from the request
                // body.
                orgSettings.Id = _currentUserDetails.ResourceId;
                orgSettings.AudioDuration = orgSettings.AudioDuration > audioDurationConfig ? audioDurationConfig : orgSettings.AudioDuration;
                orgSettings.VideoDuration = orgSettings.VideoDuration > videoDurationConfig ? videoDurationConfig : orgSettings.VideoDuration;
                orgSettings.AudioSize = orgSettings.AudioSize > audioSizeConfig ? audioSizeConfig : orgSettings.AudioSize;
                orgSettings.VideoSize = orgSettings.VideoSize > videoSizeConfig ? videoSizeConfig : orgSettings.VideoSize;
                orgSettings.ImageSize = orgSettings.ImageSize > imageSizeConfig ? imageSizeConfig : orgSettings.ImageSize;
                orgSettings.FileSize = orgSettings.FileSize > fileSizeConfig ? fileSizeConfig : orgSettings.FileSize;
                // Success is set only when the repository reports at least one affected row.
                // Otherwise the response stays Fail with no message or data, for example when no
                // row matches the Id and organisation.
                if ((_repo.UpdateOrganisationSettings(orgSettings)) > 0)
                {
                    response.Status = ResponseStatus.Success;
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateOrganisationSettings");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Lists organisations with invoice data, optionally narrowed by country and package. A
        /// null filter passes null for both arguments. The result is returned under
        /// OrganisationDetails.
        /// </summary>
        public BaseResponse GetOrganisationsData(OrganisationFilter orgFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            List<OrganisationInvoiceDBO> orgData = new List<OrganisationInvoiceDBO>();
            try
            {
                if (orgFilter != null)
                {
                    orgData = _repo.GetOrganisationsData(orgFilter.CountryId, orgFilter.PackageId);
                }
                else
                {
                    orgData = _repo.GetOrganisationsData(null, null);
                }

                response.Data = new BaseResponseData { OrganisationDetails = orgData };
                response.Status = ResponseStatus.Success;
                return response;

            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrganisationsData");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Builds the language list by pairing the comma-separated Languages and LanguageCodes
        /// settings by position. For example, "English, French" with "en,fr" gives English/en and
        /// French/fr.
        /// </summary>
        private static List<LanguagesDBO> GetDefaultLanguages()
        {
            var languageNames = (ConfigurationManager.AppSettings["Languages"] ?? string.Empty).Split(',');
            var languageCodes = (ConfigurationManager.AppSettings["LanguageCodes"] ?? string.Empty).Split(',');

            // A missing key becomes an empty string, and splitting that gives one empty element
            // rather than zero. It is the blank-first-element test that catches this case. Lists
            // with mismatched counts also yield an empty result instead of pairing wrongly.
            if (languageNames.Length != languageCodes.Length || languageNames.Length == 0 || string.IsNullOrWhiteSpace(languageNames[0]))
                return new List<LanguagesDBO>();

            // Names and codes are trimmed, and pairs with either part blank are dropped.
            // "English,,French" with "en,,fr" therefore yields two entries.
            return languageNames
                .Select((name, index) => new LanguagesDBO
                {
                    LanguageName = name.Trim(),
                    LanguageCode = languageCodes[index].Trim()
                })
                .Where(language => !string.IsNullOrWhiteSpace(language.LanguageName) && !string.IsNullOrWhiteSpace(language.LanguageCode))
                .ToList();
        }

        /// <summary>
        /// Requires a PayPal email only when payments are enabled; with payments disabled, a blank
        /// email is accepted. The organisation Id is forced to the caller's organisation before the
        /// update.
        /// </summary>
        public BaseResponse UpdatePaymentDetails(OrganisationDBO organisation)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                if (organisation.EnablePayments && string.IsNullOrWhiteSpace(organisation.PayPalEmail))
                {
                    response.Data = new { Status = "PayPalEmail is required." };
                    return response;
                }

                organisation.Id = _currentUserDetails.OrgId;
                if (_repo.UpdatePaymentDetails(organisation) > 0)
                    response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdatePaymentDetails");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Adds a person as field staff in the caller's organisation. It reuses an existing user
        /// with the same mobile number and country code, or creates one. It then syncs the person's
        /// incident-site links to the requested list, assigns divisions and registers the staff
        /// record. On success the enriched request object is returned.
        /// </summary>
        public BaseResponse InsertFieldStaff(OrganisationFieldStaffDBO organisation)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // This is filled by ValidateAddFieldStaff through its out parameter and is used
                // for a newly created user.
                var countryId = 0;

                var usersRepo = new UsersRepo(_conn);

                // The organisation is set before validation, so every later step and the returned
                // object use the caller's organisation.
                organisation.OrganisationId = _currentUserDetails.OrgId;

                // When validation fails, the validator has already written its message into
                // response.Data, and the method falls through to return that Fail response.
                if (this.ValidateAddFieldStaff(organisation, response, out countryId))
                {
                    // The user is matched on both mobile number and country code, so the same
                    // number under a different code is treated as a different person.
                    var user = new UsersRepo(this._conn).GetUserIDByMobileNumber(organisation.MobileNumber, organisation.CountryCode);
                    if (user == null)
                    {
                        // A brand-new user gets the country resolved during validation and is
                        // attached directly to this organisation.
                        var userDbo = new UserDBO()
                        {
                            MobileNumber = organisation.MobileNumber,
                            CountryCode = organisation.CountryCode,
                            CountryId = countryId,
                            OrganisationId = organisation.OrganisationId,
                            FirstName = organisation.FirstName,
                            LastName = organisation.LastName
                        };

                        organisation.UserId = new UsersRepo(this._conn).InsertUser(userDbo);

                        // New staff are linked as verified FieldStaff without portal access, so no
                        // separate verification step follows.
                        var userOrganisation = new UserOrganisationDBO()
                        {
                            UserId = organisation.UserId,
                            OrganisationId = organisation.OrganisationId,
                            Role = Role.FieldStaff,
                            VerificationStatus = VerificationStatus.Verified,
                            IsPortalUser = false
                        };

                        userOrganisation.Id = new UsersRepo(this._conn).InsertUserOrganisation(userOrganisation);
                    }
                    else
                    {
                        // An existing user's names are overwritten before the duplicate-staff
                        // check. They therefore change even when the request is then rejected.
                        usersRepo.UpdateUserFirstLast(organisation.FirstName, organisation.LastName, user.Id.Value);
                        organisation.UserId = user.Id;

                        // A person who already has a staff record in this organisation is
                        // rejected. Unlike validation failures, this reports through ErrorCode and
                        // Message rather than Data.
                        int? existingStaffId = _repo.CheckStaffIDByOrgIdUserId(organisation.OrganisationId, organisation.UserId);
                        if (existingStaffId != null)
                        {
                            response.ErrorCode = ErrorCode.CouldNotCompleteDue;
                            response.Message = "The entered Mobile number is already in use as staff.";
                            _logger.Error("The entered Mobile number is already in use as staff.");
                            response.Status = ResponseStatus.Fail;
                            return response;
                        }

                        // If the user has no link to this organisation, a verified FieldStaff link
                        // is created. If a link exists, its status is set back to Active instead
                        // of inserting a second link.
                        if (usersRepo.GetUserOrganisation(user.Id.Value, _currentUserDetails.OrgId) == null)
                        {
                            var userOrganisation = new UserOrganisationDBO()
                            {
                                UserId = organisation.UserId,
                                OrganisationId = organisation.OrganisationId,
                                Role = Role.FieldStaff,
                                VerificationStatus = VerificationStatus.Verified,
                                IsPortalUser = false,
                            };

                            userOrganisation.Id = new UsersRepo(this._conn).InsertUserOrganisation(userOrganisation);
                        }
                        else
                        {
                            var userOrg = new UserOrganisationDBO()
                            {
                                OrganisationId = _currentUserDetails.OrgId,
                                UserId = user.Id,
                                Status = RecordStatus.Active
                            };

                            userOrg.Id = usersRepo.UpdateUserOrganisationStatus(userOrg);
                        }
                    }

                    // Starting from the locations already linked for this user in this
                    // organisation, stored links missing from the request are queued for deletion,
                    // and requested sites not yet linked are inserted. For example, stored {1,2}
                    // with requested {2,3} deletes 1 and inserts 3.
                    var incidentLocationIds = usersRepo.GetIncidentLocationsByOrgIdUserId(_currentUserDetails.OrgId, organisation.UserId.Value);

                    var incidentLocationIdsToDelete = new List<int>();

                    // A null stored list means nothing is deleted. A null IncidentSites list means
                    // every stored location is queued for deletion.
                    if (incidentLocationIds != null)
                    {
                        foreach (var locationId in incidentLocationIds)
                        {
                            var isLocationExist = false;
                            if (organisation.IncidentSites != null)
                            foreach (var incidentSite in organisation.IncidentSites)
                            {
                                if (locationId == incidentSite.Id)
                                {
                                    isLocationExist = true;
                                    break;
                                }
                            }
                            if (!isLocationExist)
                                incidentLocationIdsToDelete.Add(locationId);
                        }
                    }

                    if (organisation.IncidentSites != null)
                    {
                        foreach (var incidentSite in organisation.IncidentSites)
                        {
                            var isLocationExist = false;
                            if (incidentLocationIds != null)
                            foreach (var locationId in incidentLocationIds)
                            {
                                if (locationId == incidentSite.Id)
                                {
                                    isLocationExist = true;
                                    break;
                                }
                            }
                            if (!isLocationExist)
                            {
                                // This lookup takes only the user and location, with no
                                // organisation, so it stops an insert when a link row already
                                // exists that the organisation-scoped list did not return.
                                if (usersRepo.GetIncidentSiteByUserIdAndLocationId(organisation.UserId.Value, incidentSite.Id) == null)
                                    usersRepo.InsertIncidentSites(incidentSite.Id, organisation.UserId.Value);
                            }
                        }
                    }

                    // Deletion runs after the inserts and only when something was queued. This
                    // avoids a repository call with an empty id list.
                    if (incidentLocationIdsToDelete.Count > 0)
                    {
                        usersRepo.DeleteIncidentSitesByLocationIds(incidentLocationIdsToDelete, organisation.UserId.Value);
                    }

                    // ResponsibleDivisions must be non-null here. A null list throws on Count, and
                    // that exception ends in the Error response after the user and site changes
                    // above have already been made.
                    var responsibleDivisions = organisation.ResponsibleDivisions;

                    if (responsibleDivisions.Count > 0)
                    {
                        // Each division row is stamped with the resolved UserId, which is only
                        // known at this point for newly created users, before the bulk insert.
                        for (var i = 0; i < responsibleDivisions.Count; i++)
                        {
                            responsibleDivisions[i].UserId = organisation.UserId;
                        }
                        new DivisionsRepo(_conn).CreateDivisionFieldStaff(responsibleDivisions);
                    }

                    // The staff record is added last, after the user, organisation link, sites and
                    // divisions are in place.
                    _repo.AddFieldStaff(organisation.OrganisationId, organisation.UserId);

                    response.Status = ResponseStatus.Success;
                    // The request object is returned as FieldStaff, now carrying the organisation
                    // and user Ids filled in above.
                    response.Data = new { FieldStaff = organisation };
                }

            }
            catch (Exception ex)
            {
                LogError(ex, null, "InsertFieldStaff");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Checks that a mobile number is present and that the country code resolves to a country.
        /// It writes the failure message into response.Data and returns false on the first problem.
        /// </summary>
        private bool ValidateAddFieldStaff(OrganisationFieldStaffDBO request, BaseResponse response, out int countryId)
        {
            // The out parameter must be assigned on every path. Starting at 0 makes a blank
            // country code fall into the invalid-code branch below.
            countryId = 0;
            if (string.IsNullOrWhiteSpace(request.MobileNumber))
            {
                response.Data = new { Status = "MobileNumber is required." };
                return false;
            }
            if (!string.IsNullOrWhiteSpace(request.CountryCode))
            {
                countryId = new UsersRepo(this._conn).GetCountryIdByCountryCode(request.CountryCode);
            }
            // A zero here covers both a blank country code and a lookup that found no country;
            // both give the same message.
            if (countryId == 0)
            {
                response.Data = new { Status = "Please Enter Valid Country Code." };
                return false;
            }
            return true;
        }
    }
}
