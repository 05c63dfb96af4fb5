/*
 * Manages permit-to-work configurations and the records around them: it reads and maps
 * configuration data, creates and updates configurations, keeps site mappings in step, builds
 * permit UIDs, and writes history and audit entries. Create and update follow the same path: check
 * the request shape, check every check against the check-type schemas loaded from the repository,
 * serialize the config to JSON, write the job type and config rows, and only then touch site
 * mappings and send the audit. The public methods start with a Fail response and return early on
 * each failed check. An exception caught by the outer handler turns the response into Error and is
 * logged. All repository work goes through the shared _repo, and the acting user always comes from
 * _currentUserDetails.
 */
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using Amazon.Runtime.Internal;
using System.Configuration;
using System.Linq;
using System.Security.Claims;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using IncidentReporter.API.Models;
using IncidentReporter.API.Helpers;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Web;
using System.Net.WebSockets;
using Newtonsoft.Json.Converters;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Transactions;
using AngleSharp.Common;
using IncidentReporter.API.BLL;
using System.Diagnostics.CodeAnalysis;

using System.Net.Http;
using System.Net.Http.Headers;
using Amazon.Runtime.Internal.Util;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        /// <summary>
        /// Copies a SectionDTO into a Section, down to each check and its options. Null lists
        /// become empty lists, so callers can enumerate Checks, CheckOptions and SectionFiles
        /// without null checks. A null IsMandatory becomes 0. SectionType stays null when the DTO
        /// has none. In the date format, T and Z are copied as literal characters, so the value is
        /// printed as it is and not converted to UTC here.
        /// </summary>
        private Section MapSection(SectionDTO s)
        {
            var section = new Section
            {
                SectionId = s.SectionId,
                SectionName = s.SectionName,
                SectionType = s.SectionType?.ToString(),
                CreatedOn = s.CreatedOn.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Status = s.Status,
                Rank = s.Rank,
                AllowAttachments = s.AllowAttachments,
                FileUploadControl = s.FileUploadControl,
                SectionFiles = s.SectionFiles ?? new List<FileDetail>(),
                Checks = s.Checks?.Select(c => new Checks
                {
                    Id = c.Id,
                    Check = c.Check,
                    CreatedOn = c.CreatedOn.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    Type = c.Type,
                    Value = c.Value,
                    IsMandatory = c.IsMandatory ?? 0,
                    Rank = c.Rank,
                    CheckOptions = c.CheckOptions?.Select(o => new CheckOption
                    {
                        OptionId = o.OptionId,
                        OptionText = o.OptionText
                    }).ToList() ?? new List<CheckOption>(),
                    SignatureConfiguration = c.SignatureConfiguration,
                    CheckConfiguration = c.CheckConfiguration
                }).ToList() ?? new List<Checks>()
            };
            return section;
        }
        /// <summary>
        /// Passes siteIds and jobTypeIds, each of which may be null, straight to the repository as
        /// filters. A null result and an empty result both count as not found, giving Fail with a
        /// message and no Data. On success, the configurations go in Data under PtwConfigurations.
        /// </summary>
        public BaseResponse GetPtwConfigurationById(int orgId, int ptwConfigId, List<int>? siteIds, List<int>? jobTypeIds)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var ptwConfigs = _repo.GetPtwConfigurationById(orgId, ptwConfigId, siteIds, jobTypeIds);

                if (ptwConfigs == null || !ptwConfigs.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "No PTW configurations found for the given parameters.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = new { PtwConfigurations = ptwConfigs };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetPtwConfigurationById");
            }

            return response;
        }




        /// <summary>
        /// The request must have a job type name, a config, at least one section, at least one site
        /// and valid checks, and the job type name must not already be taken. Every one of these
        /// checks runs before anything is written, so any rejection leaves the database unchanged.
        /// After that, the job type row is written, then the config row, then the site mappings,
        /// then the audit.
        /// </summary>
        public async Task<BaseResponse> CreatePtwConfiguration(
            int orgId, PtwConfigurationRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Validate request
                if (request == null || string.IsNullOrWhiteSpace(request.JobTypeName) || request.PtwConfig == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Invalid request. JobTypeName and PtwConfig are required.";
                    return response;
                }

                // Validate sections
                if (request.PtwConfig.Sections == null || request.PtwConfig.Sections.Count == 0)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Invalid request. At least one section is required.";
                    return response;
                }

                if (request.SiteIds == null || !request.SiteIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Site IDs are mandatory.";
                    return response;
                }

                // Collects every problem in every section rather than stopping at the first. The
                // full list is returned in Data so the caller can show all problems together.
                var errors = await ValidatePtwChecksAsync(request.PtwConfig.Sections);
                if (errors.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Validation errors in PTW configuration.";
                    response.Data = errors;
                    return response;
                }

                // Compares the trimmed name, so a name that differs only by leading or trailing
                // spaces counts as a duplicate.
                if (_repo.CheckJobTypeExists(orgId, request.JobTypeName.Trim()) is bool exists && exists)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "A PTW Configuration with the same Job Type already exists.";
                    return response;
                }

                // Serialize PTW Config as JSON
                string ptwConfigJson;
                try
                {
                    // The whole PtwConfig object is stored as one compact JSON string. A
                    // serialization failure is reported as Fail with the serializer's message, not
                    // as Error.
                    ptwConfigJson = JsonConvert.SerializeObject(request.PtwConfig, Formatting.None);
                }
                catch (Exception ex)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Invalid PtwConfig structure: " + ex.Message;
                    return response;
                }

                // Validate serialized JSON (optional deep validation)
                if (string.IsNullOrWhiteSpace(ptwConfigJson))
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "PTW Config JSON is empty or invalid.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime now = DateTime.UtcNow;

                // Insert job type
                int jobTypeId = _repo.InsertJobTypeIfNotExists(orgId, request.JobTypeName, currentUserId, now);
                // The repository returns the job type id, and zero or a negative value is read as
                // failure. No config row is written in that case.
                if (jobTypeId <= 0)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Failed to insert or retrieve Job Type.";
                    return response;
                }

                // Ties the serialized config to the job type id obtained just above. Zero or a
                // negative id again means the insert failed.
                int ptwConfigId = _repo.InsertPtwConfig(orgId, jobTypeId, ptwConfigJson, currentUserId);
                if (ptwConfigId <= 0)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Failed to insert PTW Configuration.";
                    return response;
                }


                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    // Writes the site mappings only after the config row exists, because they
                    // refer to ptwConfigId.
                    AssociatePtwConfigurationToSites(ptwConfigId, request.SiteIds);
                }
                // Copies the job type into TypeOfPermitName before the audit is sent, so the audit
                // entry shows the permit type name.
                request.PtwConfig.TypeOfPermitName = request.PtwConfig.JobType;
                SendAuditForPtwSetup(request, ptwConfigId);

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully inserted ptw configurations.";
                response.Data = new
                {
                    PtwId = ptwConfigId,
                    OrgId = orgId,
                    SiteId = request.SiteIds,
                    JobTypeId = jobTypeId,
                    Config = request.PtwConfig
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreatePtwConfiguration");
            }

            return response;
        }


        /// <summary>
        /// Updates an existing configuration. It checks the request the same way as create, then
        /// renames the job type, takes a snapshot of the old config and its sites, writes the new
        /// config JSON, brings the site mappings in line, and sends an audit of the before and
        /// after state. Every failure found before the job type rename returns with nothing
        /// written.
        /// </summary>
        public async Task<BaseResponse> UpdatePtwConfiguration(int orgId, int ptwConfigId, PtwConfigurationRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request == null || request.PtwConfig == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "PTW Config JSON is empty or invalid.";
                    return response;
                }

                // --- Validation ---
                if (request.PtwConfig.Sections == null || request.PtwConfig.Sections.Count == 0)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Invalid request. At least one section is required.";
                    return response;
                }

                if (request.SiteIds == null || !request.SiteIds.Any())
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Site IDs are mandatory.";
                    return response;
                }

                // This branch sets no status, so the response keeps its starting Fail status and
                // carries the error list in Data.
                var errors = await ValidatePtwChecksAsync(request.PtwConfig.Sections);
                if (errors.Any())
                {
                    response.Message = "Validation errors in PTW configuration.";
                    response.Data = errors;
                    return response;
                }

                // The name clash is only an error when the name belongs to a different job type. A
                // job type that keeps its own name, where the found Id equals request.JobTypeId,
                // passes this check.
                var existingJobType = _repo.CheckJobTypeByName(orgId, request.JobTypeName.Trim());
                if (existingJobType != null && existingJobType.Id != request.JobTypeId)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "A PTW Configuration with the same Job Type already exists.";
                    return response;
                }

                // --- JSON Conversion ---
                string ptwConfigJson;
                try
                {
                    ptwConfigJson = JsonConvert.SerializeObject(request.PtwConfig, Formatting.None);
                }
                catch (Exception ex)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Invalid PtwConfig structure: " + ex.Message;
                    return response;
                }

                // --- Update Job Type Name (instead of inserting) ---
                int currentUserId = _currentUserDetails.CurentUserId;

                // A positive JobTypeId and a non-blank name are both needed, because the job type
                // is renamed in place rather than inserted.
                if (request.JobTypeId <= 0 || string.IsNullOrWhiteSpace(request.JobTypeName))
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Both JobTypeId and JobTypeName are required for update.";
                    return response;
                }

                var jobTypeUpdated = _repo.UpdateJobTypeName(orgId, request.JobTypeId, request.JobTypeName.Trim(), currentUserId);
                if (!jobTypeUpdated)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Failed to update Job Type.";
                    return response;
                }

                // --- Get Existing PtwConfig/Sites data BEFORE update ---
                var oldPtwConfig = _repo.GetExistingPtwConfigWithPtwConfigId(ptwConfigId);
                var oldSiteIds = _repo.GetExistingPtwConfigSitesWithPtwConfigId(ptwConfigId);

                // --- Update PTW configuration ---
                var ptwConfig = new UpdatePtwConfigRequest
                {
                    OrganisationId = orgId,
                    PtwConfigId = ptwConfigId,
                    JobTypeId = request.JobTypeId,
                    PtwConfigJson = ptwConfigJson,
                    CurrentUserId = currentUserId
                };

                // Site mappings are changed and the audit log entry is sent only once the config
                // row is updated; a failed config update leaves them as they were.
                var isUpdated = _repo.UpdatePtwConfiguration(ptwConfig);
                if (!isUpdated)
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Failed to insert PTW Configuration.";
                    return response;
                }

                // request.SiteIds was checked to be non-empty above, and that matters because the
                // site diff calls Except on it.
                UpdatePtwConfigurationSites(ptwConfigId, request.SiteIds);

                // Both the new and the old config get a TypeOfPermitName, so the update log
                // compares permit type names on both sides. The new name comes from the request's
                // job type name. The old name comes from the stored config's JobType.
                request.PtwConfig.TypeOfPermitName = request.JobTypeName;
                oldPtwConfig.TypeOfPermitName = oldPtwConfig.JobType;
                SendPtwSetupUpdateLog(request, oldPtwConfig, oldSiteIds, ptwConfigId);

                // --- Response ---
                response.Status = ResponseStatus.Success;
                response.Message = "Successfully updated ptw configurations.";
                response.Data = new
                {
                    PtwId = ptwConfigId,
                    OrgId = orgId,
                    SiteId = request.SiteIds,
                    JobTypeId = request.JobTypeId,
                    Config = request.PtwConfig
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdatePtwConfiguration");
            }

            return response;

        }


        /// <summary>
        /// Returns users' responses for one permit. The checks run in order: the organisation must
        /// exist and have PTW preferences, then the permit must exist for that organisation, which
        /// gives a 404 status code when it does not. Only then are the responses loaded. The
        /// organisation is looked up through a new OrganisationRepo on the shared connection.
        /// </summary>
        public async Task<BaseResponse> GetUsersResponseForPermitToWork(int orgId, int ptwId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);

                if (organisation == null || organisation.PtwPreferencesJson == null)
                {
                    response.Message = "No Organisation found or PTW preferences missing for given orgId";
                    return response;
                }

                var permitDetail = _repo.GetWorkPermitDetailsByPermitId(ptwId, orgId);
                if (permitDetail == null)
                {
                    response.Message = "Permit to work not found for the given permit to work id";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var userResponseList = await _repo.GetUsersResponseForPermitToWork(ptwId);

                response.Status = ResponseStatus.Success;
                // The list goes back under ResponseList as the repository returned it, including
                // when it is empty.
                response.Data = new { ResponseList = userResponseList };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetUsersResponseForPermitToWork");
            }
            return response;
        }

        /// <summary>
        /// Writes at most one history row. All changed signatures are joined with newlines into a
        /// single comment, and nothing is written when the list is empty. The current user is
        /// recorded as commenter, creator and modifier, and the row is written against the permit
        /// as a WORK_PERMIT entity.
        /// </summary>
        private void CreatePermitToWorkHistoryByPtwId(int ptwId, List<string> updatedSignatures)
        {
            if (updatedSignatures.Any())
            {
                var updatedSignature = string.Join("\n", updatedSignatures);
                var ptwHistory = new PermitToWorkHistoryDBO
                {
                    Comments = updatedSignature,
                    CommentedBy = _currentUserDetails.CurentUserId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    EntityId = ptwId,
                    EntityType = PtwEntityType.WORK_PERMIT,
                };
                LogInfo($"## Adding ptw history for workPermit: {ptwId}) as {JsonConvert.SerializeObject(ptwHistory)}");

                // Saves the id returned by the repository on the history object after the insert.
                ptwHistory.Id = (int?)_repo.CreateWorkPermitHistory(ptwHistory);
            }
        }

        /// <summary>
        /// Sends a closure notification as an event for NSQ. The permit and the organisation
        /// preferences are each put into the event as JSON strings. The topic name is read from the
        /// PTW_CLOSURE_NOTIFICATION_TOPIC_NAME app setting each time the method runs.
        /// </summary>
        private void SendPtwClosureNotification(PermitToWorkDBO permitToWork, PtwPreferences preferences)
        {
            var nsqEvent = new Event(Models.Events.PTW_CLOSURE_NOTIFICATION.ToString());
            nsqEvent.Add("PermitToWork", JsonConvert.SerializeObject(permitToWork));
            nsqEvent.Add("OrganisationPreference", JsonConvert.SerializeObject(preferences));
            LogInfo("Pushing Pending Closure Notification to NSQ ");
            LogInfo("NotificationObject: {@Object}", nsqEvent);

            Helpers.NsqHelper.AddToNSQ(nsqEvent, ConfigurationManager.AppSettings["PTW_CLOSURE_NOTIFICATION_TOPIC_NAME"]);

        }

        /// <summary>
        /// Builds one template row with the config id, the current user and the current UTC time,
        /// and hands it to the repository together with the list of site ids.
        /// </summary>
        public void AssociatePtwConfigurationToSites(int ptwConfigId, List<int>? siteIds)
        {
            var ptwConfigurationSites = new PtwConfigurationSites
            {
                PtwConfigurationId = ptwConfigId,
                CreatedBy = _currentUserDetails.CurentUserId,
                CreatedOn = DateTime.UtcNow
            };

            _repo.MapPtwConfigIdWithSiteIds(ptwConfigurationSites, siteIds);
        }

        /// <summary>
        /// Brings the stored site mappings in line with siteIds by working out two set differences.
        /// For example, stored {1,2,3} and requested {2,3,4} add 4 and soft-delete 1, while 2 and 3
        /// stay as they are. Except also drops duplicates from the results. A null siteIds makes
        /// Except throw, and this file's caller checks for a non-empty list first.
        /// </summary>
        public void UpdatePtwConfigurationSites(int ptwConfigId, List<int>? siteIds)
        {
            var sections = _repo.GetSiteIdsByPtwConfigId(ptwConfigId);

            // Sites to Add
            var sitesToBeAdded = siteIds.Except(sections).ToList();

            // Sites to Remove
            var sitesToBeRemoved = sections.Except(siteIds).ToList();

            // Add new PtwConfiguration-Site associations if not exists
            if (sitesToBeAdded.Any())
            {
                var ptwConfigurationSites = new PtwConfigurationSites
                {
                    PtwConfigurationId = ptwConfigId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow
                };
                _repo.MapPtwConfigIdWithSiteIds(ptwConfigurationSites, sitesToBeAdded);
            }

            // Remove sites that are no longer in PtwConfig
            if (sitesToBeRemoved.Any())
            {
                // Removed sites are soft-deleted with the current user recorded, not hard-deleted.
                _repo.SoftDeleteTheSitesMappedToPtwConfigId(ptwConfigId, sitesToBeRemoved, _currentUserDetails.CurentUserId);
            }
        }


        /// <summary>
        /// The assignment step must run first, because the user name lookup reads the
        /// PendingWithUserId that it sets.
        /// </summary>
        private void SetPendingWithForAbondonedStatus(PermitToWorkDBO permitToWork, UsersRepo usersRepo)
        {
            ApplyAbandonedPendingWithAssignments(permitToWork);
            permitToWork.PendingWith = usersRepo.GetUserNameById(permitToWork.PendingWithUserId);
        }

        /// <summary>
        /// Works in two passes. The first parses each check type's stored schema JSON into
        /// ConfigSchema. A schema that fails to parse adds an error instead of throwing. The second
        /// pass matches each check to a check type by name, ignoring case, and collects every
        /// problem it finds. An empty return list means the sections are valid.
        /// </summary>
        public async Task<List<string>> ValidatePtwChecksAsync(List<Section> sections)
        {
            var errors = new List<string>();

            var dbCheckTypes = await _repo.GetAllCheckTypes();
            foreach (var checkType in dbCheckTypes)
            {
                if (!string.IsNullOrWhiteSpace(checkType.ConfigSchemaString))
                {
                    try
                    {
                        checkType.ConfigSchema = JsonConvert.DeserializeObject<CheckTypeConfigSchema>(checkType.ConfigSchemaString);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Invalid config schema JSON for check type '{checkType.Name}': {ex.Message}");
                    }
                }
            }

            // Validate checks against matching schema
            foreach (var section in sections)
            {
                foreach (var check in section.Checks)
                {
                    // When more than one check type has a matching name, the first one wins. A
                    // check with no match is reported and the rest of its checks are skipped.
                    var checkTypeRecord = dbCheckTypes.FirstOrDefault(ct =>
                        ct.Name.Equals(check.Type, StringComparison.OrdinalIgnoreCase));

                    if (checkTypeRecord == null)
                    {
                        errors.Add($"Unknown check type '{check.Type}' for check '{check.Check}' in section '{section.SectionName}'.");
                        continue;
                    }

                    var schema = checkTypeRecord.ConfigSchema;

                    if (schema == null)
                    {
                        errors.Add($"No config schema defined for check type '{check.Type}' used in '{check.Check}' of section '{section.SectionName}'.");
                        continue;
                    }

                    // Only applies when the schema defines a Check entry and the check has a Check
                    // value whose runtime type is not string.
                    if (schema.Check != null && check.Check != null && check.Check.GetType() != typeof(string))
                    {
                        errors.Add($"'{check.Check}': 'Check' field must be a string.");
                    }
                    // Compares the check's type with the schema's own Type, also ignoring case, on
                    // top of the name match used to find the schema.
                    if (!string.Equals(check.Type, schema.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add($"'{check.Check}': Check type '{check.Type}' does not match schema type '{schema.Type}'.");
                    }

                    var isMandatoryError = ValidateBoolean(check.IsMandatory);
                    if (!string.IsNullOrEmpty(isMandatoryError))
                    {
                        errors.Add($"'{check.Check}': {isMandatoryError}");
                    }
                }
            }

            return errors;
        }


        /// <summary>
        /// Returns null for 0 or 1 and an error message for any other value, such as 2 or -1.
        /// </summary>
        private string? ValidateBoolean(int value)
        {
            return (value == 0 || value == 1) ? null : "IsMandatory must be either 0 or 1 (boolean).";
        }



        /// <summary>
        /// Builds a permit UID by joining the parts named in PtwUIDFormatOptions.Attributes, in
        /// order, with the separator, which defaults to "/". A serial number is then added at the
        /// end. Example: with attributes OrganisationShortCode, SiteShortCode, JobTypeShortCode and
        /// FiveDigitSerialNumber, codes "ABC", "S1" and ["HW"], and existing UIDs "ABC/S1/HW/00007"
        /// and "ABC/S1/HW/00012", the prefix is "ABC/S1/HW", the highest serial is 12, and the
        /// result is "ABC/S1/HW/00013".
        /// </summary>
        public async Task<string> GeneratePtwUidAsync(int orgId, PtwShortCodeDTO shortCodes, Dictionary<string, object> config)
        {
            if (config == null)
            {
                throw new InvalidOperationException();
            }

            // If the config has no PtwUIDFormatOptions key, the dictionary indexer throws. If the
            // value is not a JObject, the result is null and the check below throws
            // InvalidOperationException.
            var ptwUIDFormatOptions = (config["PtwUIDFormatOptions"] as JObject)?.ToObject<PtwUIDFormatOptionsDBO>();
            if (ptwUIDFormatOptions == null || ptwUIDFormatOptions.Attributes == null || !ptwUIDFormatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid permit to work UID format configuration.");
            }

            var separator = ptwUIDFormatOptions.Separator ?? "/";
            var optional = ptwUIDFormatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            foreach (var attr in ptwUIDFormatOptions.Attributes)
            {
                // Only SiteShortCode can be skipped, and only when it is listed as optional and
                // its code is empty. Every other optional attribute is still added.
                if (optional.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                switch (attr)
                {
                    // Adds nothing here. The serial is always added after the loop, as the last
                    // part, wherever this attribute sits in the list.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "JobTypeShortCode":
                        // Adds every job type short code, each as its own part joined by the
                        // separator.
                        parts.AddRange(shortCodes.JobTypesShortCodes);
                        break;
                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "P_SSC":
                        parts.Add("P");
                        break;
                    case "CompanyShortCode":
                        parts.Add(shortCodes.CompanyShortCode);
                        break;
                    default:
                        // An attribute name outside this list stops UID generation with an
                        // exception rather than being skipped.
                        throw new InvalidOperationException($"Unknown permit to work UID attribute: {attr}");
                }
            }

            string basePrefix = string.Join(separator, parts);

            var existingUids = await _repo.GetExistingPtwUids(orgId);
            var serialNumbers = new List<int>();

            foreach (var uid in existingUids)
            {
                // A UID counts only when it starts with the exact prefix plus separator and the
                // whole remainder parses as an integer. So "ABC/S1/HW/X/00003" is not counted for
                // the prefix "ABC/S1/HW".
                if (uid.StartsWith(basePrefix + separator) && int.TryParse(uid.Substring((basePrefix + separator).Length), out int number))
                {
                    serialNumbers.Add(number);
                }
            }
            int start = 1;
            // The serial is the highest matching serial plus one, or 1 when none match. Gaps left
            // by missing numbers are not reused.
            int nextSerial = serialNumbers.Any() ? serialNumbers.Max() + 1 : start;
            // Pads to five digits, so 13 becomes "00013". Serials above 99999 print with more
            // digits.
            parts.Add(nextSerial.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Records an audit entry through the audit helper, with the current user's id and name. It
        /// then turns that entry into a comment and, only when the comment is not blank, writes it
        /// as a history row. WorkPermit audits become WORK_PERMIT history with ptwStatusId cast to
        /// a WorkPermitStatus. Every other entity type becomes WORK_PERMIT_COMMENT with no status.
        /// </summary>
        public async Task LogAuditAsync(
             int entityId,
             AuditLogEntityType entityType,
             AuditLogChangeType changeType,
             object oldValue,
             object newValue,
             int? ptwStatusId = null)
        {
            int userId = _currentUserDetails.CurentUserId;
            // The user name is looked up through a new UsersRepo opened on the connection string.
            var user = new Models.AuditLogUser(userId, new UsersRepo(_connectionString).GetUserNameById(userId));

            var audit = await _auditLogHelper.LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, user);
            string? comment = _auditLogHelper.GenerateAuditComment(audit);

            if (!string.IsNullOrWhiteSpace(comment))
            {
                var auditLog = new PermitToWorkHistoryDBO
                {
                    EntityId = entityId,
                    Comments = comment,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    EntityType = entityType == AuditLogEntityType.WorkPermit ? PtwEntityType.WORK_PERMIT : PtwEntityType.WORK_PERMIT_COMMENT,
                    PtwStatus = entityType == AuditLogEntityType.WorkPermit ? (WorkPermitStatus?)ptwStatusId : null
                };
                _repo.CreateWorkPermitHistory(auditLog);
            }
        }
    }
}
