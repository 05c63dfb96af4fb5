/*
 * Runs the business rules for safety kaizen records and their categories. It checks that the
 * organisation, category, status and sites exist, compares submitted check JSON with the
 * category's configured schema, and writes records, checks, site mappings, history comments and
 * attachment rows through SafetyKaizenRepo and several helper repositories. Every repository
 * receives the one MySqlConnection built in the constructor, and a few methods open and close it
 * explicitly, mainly around transactions. The kaizen create path validates, opens the connection,
 * writes inside a transaction and commits, and only then reloads the record for its audit entry
 * and notifications. Listing, export and dashboard methods first widen empty filters to the
 * caller's accessible sites and category types.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public class SafetyKaizenBLL : BaseBLL
    {
        /// <summary>
        /// Repository for kaizen requests, categories, checks, statuses, history and attachment
        /// rows, built on the shared connection below.
        /// </summary>
        private readonly SafetyKaizenRepo _repo;
        /// <summary>
        /// Caller identity for this instance. CurentUserId becomes CreatedBy, ModifiedBy,
        /// InitiatedBy and the audit user, and OrgId selects the settings whose size limits
        /// UploadFiles applies.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// The single connection handed to _repo, _usersRepo and every repository created inside
        /// the methods. Each method that calls Open also calls Close in a finally block, so the
        /// connection ends closed for all repositories that share it.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Used to build an AuditLogBLL for the same caller in GetSafetyKaizenHistory.
        /// </summary>
        private readonly string _connectionString;
        private readonly AuditLogHelper _auditLogHelper;
        /// <summary>
        /// Users repository on the shared connection. AddRoleFlowUsersAsync uses it to turn role
        /// ids into user ids, while other methods create their own UsersRepo instances.
        /// </summary>
        private readonly UsersRepo _usersRepo;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds the connection without opening it. Each repository receives the same object, so
        /// whether a query finds it open depends on which method last called Open or Close.
        /// </summary>
        public SafetyKaizenBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new SafetyKaizenRepo(_conn);
            _auditLogHelper = new AuditLogHelper();
            _usersRepo = new UsersRepo(_conn);
        }

        /// <summary>
        /// Returns the kaizen status list for an organisation. The org is looked up first, so an
        /// unknown orgId gives 404 and Error without reaching the status query.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenStatuses(int orgId)
        {
            // Responses start as Fail and become Success only at the last step, so an early return
            // that does not set Status reports Fail. Exceptions become Error with a generic
            // message and no HttpStatusCode.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var statuses = await _repo.GetSafetyKaizenStatusesByOrgId(orgId);

                response.Data = new BaseResponseData
                {
                    SafetyKaizenStatuses = statuses
                };

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(GetSafetyKaizenStatuses));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }




        /// <summary>
        /// Stores files posted with a history entry. The ids are checked as a chain: the org must
        /// exist, the kaizen must belong to that org, and the history row must belong to that
        /// kaizen, and any break gives 404. Files are read from HttpContext.Current.Request, so
        /// this needs an active ASP.NET request. With no files posted nothing is saved, the insert
        /// receives an empty list, and the response is Success with an empty FilePaths.
        /// </summary>
        public async Task<BaseResponse> UploadSafetyKaizenHistoryAttachments(int orgId, int safetyKaizenId,int safetyKaizenHistoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            var attachments = new List<Attachment>();
            Attachment attachment = null;
            List<string> FilePaths = new List<string>();
            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The check is scoped by orgId, so a kaizen id from another organisation is
                // reported as not found.
                if (!_repo.SafetyKaizenRequestExists(safetyKaizenId, orgId))
                {
                    response.Message = "Safety Kaizen record not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Ties the history row to this kaizen, so a valid history id under a different
                // kaizen is rejected.
                if (!_repo.SafetyKaizenHistoryExists(safetyKaizenHistoryId, safetyKaizenId))
                {
                    response.Message = "Safety Kaizen history record not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The org settings supply the per-type size limits that ValidateFileSize applies
                // below.
                var organisationSettings = await new OrganisationRepo(_conn).GetOrganisationSettings(orgId);
                // Every file is validated before any is saved, so a bad file rejects the whole
                // upload with nothing written.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    // A file that ConvertToAttachment cannot classify comes back null or without
                    // an AttachmentType. That fails the whole request with 400, and Status stays
                    // Fail rather than Error.
                    attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);

                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }
                    if (!AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, organisationSettings))
                    {
                        response.Message = "File size exceeds the allowed limit";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }
                    attachments.Add(attachment);
                }

                var safetyKaizenHistoryAttachment = new List<SafetyKaizenHistoryAttachmentDBO>();
                if (attachments.Count > 0)
                {
                    // Files go to the folder named by SAFETY_KAIZEN_HISTORY_ATTACHMENTS_FOLDER.
                    // SaveAttachment also receives orgId and returns the relative path that is
                    // stored in the row.
                    string safetyKaizenFolder = ConfigurationManager.AppSettings["SAFETY_KAIZEN_HISTORY_ATTACHMENTS_FOLDER"];
                    for (var j = 0; j < attachments.Count; j++)
                    {
                        attachments[j].RelativePath = AttachmentsHelper.SaveAttachment(attachments[j], safetyKaizenFolder, orgId);
                        // A save that returns no path stops the loop. Files saved earlier stay on
                        // disk, and no rows are inserted for them.
                        if (string.IsNullOrWhiteSpace(attachments[j].RelativePath))
                        {
                            response.Message = "Attachment Path Cannot be null.";
                            return response;
                        }

                        // Each row points at the history entry through EntityType
                        // SafetyKaizenHistory and EntityId set to the history id.
                        // GetSafetyKaizenHistory fetches attachments with this same pair, so
                        // changing either side breaks the link.
                        safetyKaizenHistoryAttachment.Add(new SafetyKaizenHistoryAttachmentDBO
                        {
                            AttachmentTypeName = attachments[j].AttachmentType.ToString(),
                            Path = attachments[j].RelativePath,
                            EntityType = EntityType.SafetyKaizenHistory,
                            EntityId = Convert.ToInt32(safetyKaizenHistoryId),
                            Created = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            FileName = attachments[j].FileName
                        });

                        FilePaths.Add(attachments[j].RelativePath);
                    }
                }

                // Rows are inserted only after every file has been saved, in one call with no
                // transaction argument.
                _repo.InsertSafetyKaizenHistoryAttachments(safetyKaizenHistoryAttachment);

                response.Status = ResponseStatus.Success;
                // FilePaths lists the relative paths in the order the files were posted.
                response.Data = new { FilePaths };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(UploadSafetyKaizenHistoryAttachments));
            }
            return response;
        }

        /// <summary>
        /// Loads one kaizen with its status name, checks and reminders. The record is fetched with
        /// orgId, so an id from another organisation returns 404. Unlike most methods here, an
        /// exception returns ex.Message to the caller.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenById(int orgId,int safetyKaizenId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var safetyKaizenData = await _repo.GetSafetyKaizenRequestById(orgId, safetyKaizenId);
                if (safetyKaizenData== null)
                {
                    response.Message = "No SafetyKaizen found for the given ID.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The status name is resolved against the record's own OrganisationId and status
                // id, and whatever comes back is passed through as SafetyKaizenStatusName.
                var statusName = _repo.GetStatusName(safetyKaizenData.OrganisationId, safetyKaizenData.SafetyKaizenStatusId);


                // Checks and reminders are fetched by kaizen id alone, after the org-scoped load
                // above has confirmed that the kaizen belongs to orgId.
                var checks = await _repo.GetSafetyKaizenChecksBySafetyKaizenId(safetyKaizenId);

                var reminders = _repo.GetSafetyKaizenRemindersBySafetyKaizenId(safetyKaizenId);
                var usersRepo = new UsersRepo(_conn);
                var InitiatedBy = usersRepo.GetUserNameById(safetyKaizenData.InitiatedBy);
                

                // A record without a site is returned with the default SiteId.
                var dto = new GetSafetyKaizenResponseDTO
                {
                    Id = safetyKaizenData.Id,
                    Uid = safetyKaizenData.Uid,
                    OrganisationId = safetyKaizenData.OrganisationId,
                    SiteId = safetyKaizenData.SiteId.GetValueOrDefault(),
                    SiteName = safetyKaizenData.SiteName,
                    Location = safetyKaizenData.Location ?? string.Empty,
                    DepartmentId = safetyKaizenData.DepartmentId,
                    DepartmentName = safetyKaizenData.DepartmentName,
                    CategoryId = safetyKaizenData.CategoryId,
                    CategoryName = safetyKaizenData.CategoryName,
                    InitiatedBy = safetyKaizenData.InitiatedBy,
                    InitiatedByName = safetyKaizenData.InitiatedByName,
                    SafetyKaizenStatusId = safetyKaizenData.SafetyKaizenStatusId,
                    SafetyKaizenStatusName = statusName,
                    CreatedOn = safetyKaizenData.CreatedOn,
                    Checks = checks,
                    DueDate = safetyKaizenData.DueDate,

                    SafetyKaizenReminders = reminders,
                    Description = safetyKaizenData.Description
                };
                response.Status = ResponseStatus.Success;
                response.Data = dto;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, callerName: nameof(GetSafetyKaizenById));
            }
            return response;
        }

        /// <summary>
        /// Checks one value against a schema type ("string", "boolean" or "number", in any case).
        /// Returns null when the value is valid or the type is blank, and an error text otherwise.
        /// Numbers allow an optional minus sign and a decimal part, with no exponent: "-1.5"
        /// passes, "1e3" fails. A null value is tested as an empty string and fails the boolean and
        /// number checks.
        /// </summary>
        private string ValidateValueType(string expectedType, string actualValue)
        {
            if (string.IsNullOrWhiteSpace(expectedType))
                return null; // Skip validation

            // ToLower makes the type name case-insensitive, so "Number" and "NUMBER" both use the
            // number rule. Any other name returns the unsupported-type error rather than null.
            switch (expectedType.ToLower())
            {
                case "string":
                    return null; // any input is fine

                case "boolean":
                    // IgnoreCase lets "TRUE" and "False" pass. "yes", "1" and " true" with a
                    // leading space fail, because the pattern is anchored at both ends.
                    if (!Regex.IsMatch(actualValue ?? "", @"^(true|false)$", RegexOptions.IgnoreCase))
                        return "Value must be a boolean ('true' or 'false').";
                    break;

                case "number":
                    // "007" and "-3.25" pass, while ".5", "1.", "+2" and "1,000" fail.
                    if (!Regex.IsMatch(actualValue ?? "", @"^-?\d+(\.\d+)?$"))
                        return "Value must be numeric.";
                    break;

                default:
                    return $"Unsupported value type '{expectedType}' in schema.";
            }

            return null; // Valid
        }

        /// <summary>
        /// Collects every error instead of stopping at the first. A check type whose schema JSON
        /// does not parse produces an error and then also "No schema defined" for each check that
        /// uses it.
        /// </summary>
        public async Task<List<string>> ValidateSafetyKaizenChecksAsync(SafetyKaizenChecksRequestDTO checksData)
        {
            var errors = new List<string>();
            var inspectionsRepo = new InspectionsRepo(_conn);

            // Fetch all check types
            var allCheckTypes = await _repo.GetAllCheckTypes();

            // Deserialize config schemas
            foreach (var type in allCheckTypes)
            {
                // A type with a blank ConfigSchemaString keeps a null ConfigSchema, so every check
                // that uses it is reported as having no schema.
                if (!string.IsNullOrWhiteSpace(type.ConfigSchemaString))
                {
                    try
                    {
                        // The parsed schema is stored on the loaded type object, and the lookup
                        // below reads it from there.
                        type.ConfigSchema = JsonConvert.DeserializeObject<CheckTypeConfigSchema>(type.ConfigSchemaString);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Invalid config JSON for check type '{type.Name}': {ex.Message}");
                    }
                }
            }

            // Validate checks in each section
            foreach (var section in checksData.Sections)
            {
                foreach (var check in section.Checks)
                {
                    // Types are matched by name, ignoring case. When two types share a name, the
                    // first in the repository's order wins.
                    var checkType = allCheckTypes.FirstOrDefault(ct =>
                        ct.Name.Equals(check.Type, StringComparison.OrdinalIgnoreCase));

                    if (checkType == null)
                    {
                        errors.Add($"Unknown check type '{check.Type}' for check '{check.Check}'.");
                        continue;
                    }

                    var schema = checkType.ConfigSchema;
                    if (schema == null)
                    {
                        errors.Add($"No schema defined for check type '{check.Type}'.");
                        continue;
                    }

                    // Type mismatch
                    if (!string.Equals(schema.Type, check.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add($"'{check.Check}': Type mismatch with schema: '{check.Type}' vs '{schema.Type}'.");
                    }

                    // Value type validation
                    var valueError = ValidateValueType(schema.Value, check.Value?.ToString());
                    if (!string.IsNullOrEmpty(valueError))
                    {
                        errors.Add($"'{check.Check}': {valueError}");
                    }

                    // IsMandatory check
                    if (check.IsMandatory != 0 && check.IsMandatory != 1)
                    {
                        errors.Add($"'{check.Check}': IsMandatory must be 0 or 1.");
                    }
                }
            }

            return errors;
        }


        /// <summary>
        /// Checks, in order, that the organisation exists, that the category belongs to it and that
        /// the status belongs to it, and returns the first failure with its message. On success the
        /// resolved category and status names are returned for CreateSafetyKaizen's use.
        /// </summary>
        private async Task<SafetyKaizenInputValidation> ValidateSafetyKaizenInput(CreateSafetyKaizenRequestDTO request)
        {
            var organisation = await new OrganisationRepo(_conn).GetOrgById(request.OrganisationId);
            if (organisation == null)
            {
                return new SafetyKaizenInputValidation
                {
                    IsValid = false,
                    Message = "No Organisation found for given orgId"
                };
            }

            // Both lookups take the organisation id, and an empty name is treated as an invalid id
            // for this organisation.
            string categoryName = _repo.GetCategoryName(request.OrganisationId, request.CategoryId);
            if (string.IsNullOrEmpty(categoryName))
            {
                return new SafetyKaizenInputValidation
                {
                    IsValid = false,
                    Message = "Invalid CategoryId for this organisation"
                };
            }

            string statusName = _repo.GetStatusName(request.OrganisationId, request.SafetyKaizenStatusId);
            if (string.IsNullOrEmpty(statusName))
            {
                return new SafetyKaizenInputValidation
                {
                    IsValid = false,
                    Message = "Invalid SafetyKaizenStatusId for this organisation"
                };
            }

            return new SafetyKaizenInputValidation
            {
                IsValid = true,
                CategoryName = categoryName,
                StatusName = statusName
            };
        }

        /// <summary>
        /// Creates a kaizen in this order: validate the org, category and status; check the
        /// submitted checks against the category's configuration; write the request row and its
        /// checks row in one transaction; then write the audit entry and send notifications after
        /// the commit.
        /// </summary>
        public async Task<BaseResponse> CreateSafetyKaizen(CreateSafetyKaizenRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // Validation failures return 400 with Error before this method opens the
                // connection.
                var validation = await ValidateSafetyKaizenInput(request);
                if (!validation.IsValid)
                {
                    response.Message = validation.Message;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var categoryName = validation.CategoryName;
                var statusName = validation.StatusName;

                // The full category row is loaded for its ConfigurationJson, which is the schema
                // the submitted checks are compared against.
                var category = await _repo.GetSafetyKaizenCategoryById(request.OrganisationId, request.CategoryId);

                // A category with no configuration is treated as "{}". That has no "Sections", so
                // every create under it is rejected by the check below.
                string config = category.ConfigurationJson ?? "{}";
                // The request's checks are serialised to text so that the same JSON can be parsed,
                // validated and compared. JObject.Parse needs an object, so checks that serialise
                // to an array or to null throw and end in the generic error.
                string jsonInput = JsonConvert.SerializeObject(request.SafetyKaizenChecks);


                // Both the category configuration and the submitted checks must contain a
                // top-level "Sections" token before any schema comparison runs.
                var configSections = JObject.Parse(config).SelectToken("Sections");
                var inputSections = JObject.Parse(jsonInput).SelectToken("Sections");


                // This branch sets no HTTP status code, unlike the validation failures that follow
                // it.
                if (configSections == null || inputSections == null)
                {
                    response.Message = "Missing Sections in config or input";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                // The submitted checks get the structural check in its default mode. Category
                // configurations are checked with the extra flag set to true.
                var resValid = JsonSanitizationHelper.ValidateJsonStructure(jsonInput);
                if (resValid.Status != ResponseStatus.Success)
                {
                    response.Message = resValid.Message;
                    response.Status = resValid.Status;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }
                // The submitted checks must match the category's configured structure;
                // CompareJsonSchema makes this decision.
                var resComp = JsonSanitizationHelper.CompareJsonSchema(config, jsonInput);
                if (resComp.Status != ResponseStatus.Success)
                {
                    response.Message = resComp.Message;
                    response.Status = resComp.Status;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // The connection is opened only after all read-only validation passes. The finally
                // block always closes it.
                _conn.Open();
                // Only CreateSafetyKaizenRequest and InsertSafetyKaizenChecks receive this
                // transaction. The lookups between them run on the same open connection without
                // it.
                transaction = _conn.BeginTransaction();

                var currentUserId = _currentUserDetails.CurentUserId;

                // Read by org and category id, this supplies SafetyKaizenTypeShortCode for the
                // UID.
                string safetyKaizenCategoryShortCode = await _repo.GetSafetyKaizenCategoryShortCodeById(request.OrganisationId, request.CategoryId);
                // Returning here leaves the open transaction uncommitted. Closing the connection
                // in the finally block ends it without writing anything.
                if (string.IsNullOrEmpty(safetyKaizenCategoryShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Safety Kaizen category short code not found.";
                    return response;
                }



                // The organisation is read again because ValidateSafetyKaizenInput does not return
                // it. Its OrganisationShortCode becomes one UID part.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(request.OrganisationId);

                // A missing location gives a null SiteShortCode. The UID builder can skip it when
                // it is configured as optional.
                var location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(request.OrganisationId, request.SiteId);
                // The property names of this DTO double as UID attribute names, because
                // GenerateSafetyKaizenUidAsync matches them with nameof. Renaming a property
                // changes which configured attribute it answers to.
                var shortCods = new SafetyKaizenShortCodesDTO()
                {
                   OrganisationShortCode = organisation.OrganisationShortCode,
                   SiteShortCode = location?.SiteShortCode,
                   SafetyKaizenTypeShortCode = safetyKaizenCategoryShortCode
                };
                // The UID is computed before the insert, inside the transaction, so its uniqueness
                // depends on the prefix scan in GenerateSafetyKaizenUidAsync.
                var uid = await GenerateSafetyKaizenUidAsync(request.OrganisationId,
                                                    shortCods);

                // The current user is stored as initiator, creator and modifier. CreatedOn is UTC,
                // and DueDate is stored as sent.
                var safetyKaizenRequest = new SafetyKaizenRequestDBO
                {
                    Uid = uid,
                    OrganisationId = request.OrganisationId,
                    SiteId = request.SiteId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    CategoryId = request.CategoryId,
                    InitiatedBy = currentUserId,
                    SafetyKaizenStatusId = request.SafetyKaizenStatusId,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active,
                    DueDate = request.DueDate,
                    CreatedOn = DateTime.UtcNow,
                    Description = request.Description
                };
                // Returns the new kaizen id, which keys the checks row, the reload, the audit
                // entry and the notification.
                var safetyKaizenId = await _repo.CreateSafetyKaizenRequest(safetyKaizenRequest, transaction);

                // The checks row stores the request's checks as JSON text, in the same shape that
                // was compared against the category configuration.
                var safetyKaizenCheck = new SafetyKaizenCheckDBO
                {
                    SafetyKaizenId = safetyKaizenId,
                    Checks = JsonConvert.SerializeObject(request.SafetyKaizenChecks),
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };
                await _repo.InsertSafetyKaizenChecks(safetyKaizenCheck, transaction);

                // Parsing the category's Configuration throws on malformed JSON. That happens
                // before the commit, so the catch rolls back both inserts.
                if (!string.IsNullOrWhiteSpace(category.Configuration))
                {
                    var reminders = JToken.Parse(category.Configuration);
                   
                    
                }

                // The commit comes before the audit log and notifications. A failure after this
                // point cannot undo the created record, so the committed transaction is cleared
                // and the catch block does not roll it back.
                transaction.Commit();
                transaction = null;

                // The record is reloaded so that the audit entry carries joined display names
                // (site, category, department, initiator) rather than ids.
                var safetyKaizenDetails = await _repo.GetSafetyKaizenRequestById(request.OrganisationId,  safetyKaizenId).ConfigureAwait(false);
                // The audit status name comes from the reloaded record, while the response below
                // uses the name from validation.
                var statusNameForRes = _repo.GetStatusName(safetyKaizenDetails.OrganisationId, safetyKaizenDetails.SafetyKaizenStatusId);

                var auditLogSafetyKaizenDTO = new AuditLogSafetyKaizenDTO
                {
                    Uid = safetyKaizenDetails.Uid,
                    SiteName = safetyKaizenDetails.SiteName,
                    Location = safetyKaizenDetails.Location,
                    CategoryName = safetyKaizenDetails.CategoryName,
                    DepartmentName = safetyKaizenDetails.DepartmentName,
                    SafetyKaizenStatusName = statusNameForRes,
                    InitiatedByName = safetyKaizenDetails.InitiatedByName,
                    Description = safetyKaizenDetails.Description
                };

                // The old value is null because this is a creation. No extra comment is passed, so
                // the history entry holds only the generated summary, if there is one.
                await LogAuditAsync(
                    safetyKaizenId,
                    AuditLogEntityType.SafetyKaizen,
                    AuditLogChangeType.Created,
                    null,
                    auditLogSafetyKaizenDTO,
                    null
                );

                // The response echoes the request rather than the reloaded row. CreatedOn is a
                // fresh UtcNow, so it can differ slightly from the stored CreatedOn.
                var respDto = new CreateSafetyKaizenResponseDTO
                {
                    Id = safetyKaizenId,
                    Uid = safetyKaizenRequest.Uid,
                    OrganisationId = request.OrganisationId,
                    SiteId = request.SiteId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    CategoryId = request.CategoryId,
                    InitiatedBy = currentUserId,
                    SafetyKaizenStatusId = request.SafetyKaizenStatusId,
                    SafetyKaizenStatusName = statusName,
                    CreatedOn = DateTime.UtcNow,
                    Checks = request.SafetyKaizenChecks,
                    DueDate = request.DueDate
                };

                var organisationRepo = new OrganisationRepo(_conn);
                var timeZone = organisationRepo.GetTimeZoneByOrgId(request.OrganisationId);

                if (safetyKaizenDetails.DueDate.HasValue)
                {
                    var localDueDate = TimeConverter.LocalTime(safetyKaizenDetails.DueDate.Value, timeZone);
                    var formattedDate = localDueDate.ToString(ConfigurationManager.AppSettings["DATE_FORMAT"], CultureInfo.InvariantCulture);
                }

                // Looked up after the commit and the audit, so a missing status returns Error here
                // even though the kaizen already exists.
                var safetyKaizenStatus = _repo.GetSafetyKaizenStatusById(request.SafetyKaizenStatusId, request.OrganisationId);
                if (safetyKaizenStatus == null)
                {
                    response.Message = "Safety Kaizen status not found.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The submit notification goes out only when the chosen status's Position equals
                // the Submitted enum value. Drafts created in other statuses send nothing.
                if (safetyKaizenStatus.Position == (int)SafetyKaizenStatusEnum.Open)
                {
                    // The notification method reloads the kaizen and resolves RoleBasedFlow
                    // recipients itself, so only the id and org are passed.
                    await SendSafetyKaizenSubmitNotificationAsync(safetyKaizenId, request.OrganisationId);
                }
               

                response.Status = ResponseStatus.Success;
                response.Data = respDto;
            }
            catch (Exception ex)
            {
                // transaction is null once committed, so only failures before the commit roll
                // back. A failure during the audit or the notification leaves the kaizen saved but
                // reports Error.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(CreateSafetyKaizen));
            }
            finally
            {
                // Also reached on early returns before Open. Closing a connection that is not open
                // does nothing.
                _conn.Close();
            }
            return response;
        }




        /// <summary>
        /// Validates the name, duplicate name, sites and configuration, then inserts the category
        /// and its site mappings together. Only the commit is followed by the audit entry.
        /// </summary>
        public async Task<BaseResponse> CreateSafetyKaizenCategory(
       int orgId, CreateSafetyKaizenCategoryRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                


                // A missing org returns 404 but leaves Status as Fail, unlike the kaizen methods,
                // which also set Error.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var categoryName = request.CategoryName;
                var siteIds = request.SiteIds;
                // The configuration object from the request is converted to a JToken once. Null
                // means no configuration was sent.
                var configToken = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;
                
                // A blank or whitespace-only name is rejected with 400 before the name is looked
                // up in the database.
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    response.Message = "Safety Kaizen category name is required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }


                // Duplicate detection depends on the repository's comparison rule. The name is not
                // trimmed first.
                if (!string.IsNullOrWhiteSpace(categoryName))
                {
                    // A duplicate returns Error with no HttpStatusCode, unlike the 400 responses
                    // around it.
                    bool isDuplicate = await _repo.IsSafetyKaizenCategoryNameDuplicate(categoryName, orgId);
                    if (isDuplicate)
                    {
                        response.Message = "Duplicate Safety Kaizen category found.";
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                }
                // An empty or missing site list is rejected. Each id in the list becomes one
                // mapping row below.
                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // A missing configuration becomes "{}", which the mustHaveProperties check
                // rejects, so a category needs a configuration to be created.
                var configJson = configToken != null
    ? configToken.ToString(Newtonsoft.Json.Formatting.None)
    : "{}";

                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(configJson, true);
                if (validationResult.Status != ResponseStatus.Success)
                {
                    // The helper's response is returned as is, so its Status, Message and any
                    // status code reach the caller unchanged.
                    return validationResult;
                }

                var configJsonString = configToken != null
       ? configToken.ToString(Newtonsoft.Json.Formatting.None)
       : "{}"; // Store empty JSON if not provided

                var category = new SafetyKaizenCategoryDBO
                {
                    OrganisationId = orgId,
                    CategoryName = request.CategoryName,
                    ConfigurationJson = configJsonString,
                    Status = (int)RecordStatus.Active,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
         

                };
                // The short code is derived from the name. "Near Miss" splits into Near and Miss,
                // which gives "NM", padded to "NMM".
                category.ShortCode = GenerateSafetyKaizenShortCode(category.CategoryName);

                // Opened only after all validation has passed. The finally block closes it on
                // every path.
                _conn.Open();
                // The category and all its site mappings are written in this one transaction, so a
                // failed mapping insert also removes the new category row.
                using (var transaction = _conn.BeginTransaction())
                {
                    // An id of zero or less is treated as a failed insert.
                    int categoryId = _repo.InsertSafetyKaizenCategory(category, transaction);

                    if (categoryId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to create Safety Kaizen category.";
                        return response;
                    }

                    // One mapping row is built per listed site id, so a site id listed twice gives
                    // two rows.
                    var siteMappings = request.SiteIds.Select(siteId => new SafetyKaizenSiteCategoryDBO
                    {
                        CategoryId = categoryId,
                        SiteId = siteId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        Status = (int)RecordStatus.Active
                    }).ToList();


                    bool mappingSuccess = _repo.InsertSafetyKaizenSiteCategories(siteMappings, transaction);

                    if (!mappingSuccess)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to map sites for Safety Kaizen category.";
                        return response;
                    }

                    // Committed before the audit, so an audit failure returns the generic Error
                    // although the category is saved.
                    transaction.Commit();

                    // Audit log for creation 
                    JObject newConfig = null;
                    if (!string.IsNullOrWhiteSpace(configJson) && configJson != "null")
                    {
                        newConfig = JObject.Parse(configJson);
                    }

                    // The audit records only the name and the parsed configuration. Site ids are
                    // not part of the logged value.
                    var newValue = new AuditLogSafetyKaizenCategoryDTO 
                    { CategoryName = category.CategoryName, 
                        Config = newConfig };



                    // The audit is filed under the module named "Safety Kaizen". The same lookup
                    // drives type filtering in the list and export methods.
                    var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Kaizen");
                    var changedByName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);

                    var auditRequest = new IncidentReporter.DAL.Models.LogGenericAuditRequest
                    {
                        ModuleId = moduleId,
                        EntityId = categoryId,
                        EntityTypeEnum = AuditLogEntityType.SafetyKaizenCategory,
                        ChangeType = AuditLogChangeType.Created,
                        OldValue = null,
                        NewValue = newValue,
                        UserId = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        ChangedByName = changedByName
                    };
                    var auditHelper = new AuditLogHelper();
                    await auditHelper.LogGenericAuditAsync(auditRequest);

                    response.Status = ResponseStatus.Success;
                    response.Message = "SafetyKaizen Category created successfully.";
                    // Only the new category id is returned.
                    response.Data = new
                    {
                        SafetyKaizenCategoryId = categoryId
                    };
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(CreateSafetyKaizenCategory));
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }


        /// <summary>
        /// Checks that every requested site belongs to the organisation and that no category with
        /// the trimmed name exists there. It returns false with the message of the first rule that
        /// fails. request.SiteIds must not be null, because All is called on it directly. The
        /// trimmed lookup differs from IsSafetyKaizenCategoryNameDuplicate, which receives the name
        /// untrimmed.
        /// </summary>
        private bool IsValidSafetyKaizenCategoryInput(int orgId, CreateSafetyKaizenCategoryRequestDTO request, out string message)
        {
            message = string.Empty;


            var siteIds = new OrganisationRepo(_conn).GetSiteIdsByOrgId(orgId);
            if (!request.SiteIds.All(id => siteIds.Contains(id)))
            {
                message = "Invalid sites found for Safety Kaizen category.";
                return false;
            }

            if (_repo.GetSafetyKaizenCategoryIdByOrgIdAndName(orgId, request.CategoryName?.Trim()) != null)
            {
                message = "Duplicate Safety Kaizen category found.";
                return false;

            }


            return true;
        }

        /// <summary>
        /// Validates a category's check definitions against the check type schemas and returns
        /// every error found. It follows ValidateSafetyKaizenChecksAsync, but loads types through
        /// GetAllChecksType and also requires a string Check when the schema defines one. Null
        /// Sections or Checks throw to the caller.
        /// </summary>
        public async Task<List<string>> ValidateSafetyKaizenCategoryChecksAsync(SafetyKaizenChecksRequestDTO config)
        {
            var errors = new List<string>();

            // Fetch all check types from repo
            var allCheckTypes = await _repo.GetAllChecksType();

            // Deserialize schemas
            foreach (var type in allCheckTypes)
            {
                if (!string.IsNullOrWhiteSpace(type.ConfigSchemaString))
                {
                    try
                    {
                        type.ConfigSchema = JsonConvert.DeserializeObject<CheckTypeConfigSchema>(type.ConfigSchemaString);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Invalid config schema JSON for check type '{type.Name}': {ex.Message}");
                    }
                }
            }

            // Validate in sections
            foreach (var section in config.Sections)
            {
                foreach (var check in section.Checks)
                {
                   

                    var checkType = allCheckTypes.FirstOrDefault(ct => ct.Name.Equals(check.Type, StringComparison.OrdinalIgnoreCase));

                    if (checkType == null)
                    {
                        errors.Add($"Unknown check type '{check.Type}' for check '{check.Check}'.");
                        continue;
                    }

                    var schema = checkType.ConfigSchema;

                    if (schema == null)
                    {
                        errors.Add($"No config schema defined for check type '{check.Type}' used in '{check.Check}'.");
                        continue;
                    }

                    // Runs only when both the schema and the check define Check. A non-string
                    // Check, such as a number, adds an error, and the other rules still run.
                    if (schema.Check != null && check.Check != null)
                    {
                       
                        if(check.Check.GetType()!= typeof(string))
                            errors.Add($"'{check.Check}': 'Check' field must be a string.");
                    }

                    // Validate type match
                    if (!string.Equals(check.Type, schema.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add($"'{check.Check}': Check type '{check.Type}' does not match schema type '{schema.Type}'.");
                    }

                    // Validate Value based on schema's "value"
                    var valueError = ValidateValueType(schema.Value, check.Value?.ToString());
                    if (!string.IsNullOrEmpty(valueError))
                    {
                        errors.Add($"'{check.Check}': {valueError}");
                    }

                    // Validate IsMandatory is 0 or 1
                    var mandatoryError = ValidateBoolean(check.IsMandatory);
                    if (!string.IsNullOrEmpty(mandatoryError))
                    {
                        errors.Add($"'{check.Check}': {mandatoryError}");
                    }
                }
            }




            return errors;
        }

        /// <summary>
        /// Returns null for 0 or 1 and the IsMandatory error text for any other value, such as 2.
        /// </summary>
        private string ValidateBoolean(int value)
        {
            if (value != 0 && value != 1)
            {
                return $"IsMandatory must be either 0 or 1 (boolean).";
            }
            return null;
        }






        /// <summary>
        /// Returns one page of kaizens with PendingWith filled in. Empty site and category-type
        /// filters are replaced by what the caller can access, the repository pages the results,
        /// and the page then goes through GetAllSafetyKaizenPendingWithList. The filters object is
        /// changed in place.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenRequestsAsync(int orgId, SafetyKaizenFilterDTO filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Records whether Open succeeded, so the finally block closes only a connection that
            // this method opened.
            var opened = false;

            try
            {
                _conn.Open();
                opened = true;
                // An empty site or type filter is widened to everything the user may access, not
                // to everything in the org.
                if ((filters.SiteIds == null || !filters.SiteIds.Any()))
                {
                    filters.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                }
                // When the module id does not resolve to a positive number, the type filter stays
                // empty and is passed to the repository as it is.
                if (filters.SafetyKaizenTypeId == null || !filters.SafetyKaizenTypeId.Any())
                {
                    var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Kaizen");
                    if (moduleId > 0)
                    {
                        var accessibleTypeIds = new UsersRepo(_conn).ResolveAccessibleModuleTypeIds(
                            _currentUserDetails.CurentUserId, orgId, moduleId, false);
                        filters.SafetyKaizenTypeId = accessibleTypeIds;
                    }
                }
                // The repository applies orgId, the filters and paging.
                var pagedData = await _repo.GetSafetyKaizenRequestsPagedAsync(orgId, filters);

                var result = pagedData;

                List<int> safetyKaizenIds = result.SafetyKaizenRequestList
                    .Select(x => x.Id)
                    .ToList();

                // An empty page returns Success with an empty list and TotalRecords 0, and skips
                // the approver query.
                if (!safetyKaizenIds.Any())
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new SafetyKaizenRequestsListDTO
                    {
                        SafetyKaizenRequestList = new List<CreateSafetyKaizenResponseDTO>(),
                        TotalRecords = 0
                    };
                    return response;
                }


                // Pending-with-me uses filters.UserId as the caller supplies it, not CurentUserId.
                var safetyKaizenList =
                    await GetAllSafetyKaizenPendingWithList(result.SafetyKaizenRequestList, orgId, filters);
                // Filtering by pending-with-me happens after paging, so the total becomes the
                // count on this page only, not across all pages.
                if (filters.ShowPendingWithMe)
                {
                    pagedData.TotalRecords = safetyKaizenList.Count;
                }
                response.Status = ResponseStatus.Success;
                response.Data = new SafetyKaizenRequestsListDTO
                {
                    SafetyKaizenRequestList = safetyKaizenList,
                    TotalRecords = pagedData.TotalRecords
                };
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(GetSafetyKaizenRequestsAsync));

                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (opened)
                    _conn.Close();
            }

            return response;
        }


     


        /// <summary>
        /// Replaces the category's name, configuration and site mappings in one transaction. The
        /// old and new name and configuration are audited after the commit.
        /// </summary>
        public async Task<BaseResponse> UpdateSafetyKaizenCategory(int orgId, int categoryId, UpdateSafetyKaizenCategoryRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var organisation = await orgRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // Loaded by org and id, so a category of another organisation returns 404. This
                // row is then changed and written back.
                var existing = await _repo.GetSafetyKaizenCategoryById(orgId, categoryId);
                if (existing == null)
                {
                    response.Message = "Safety Kaizen category not found by the specified ID.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                var categoryName = request.CategoryName;
                var siteIds = request.SiteIds;
                var configToken = request.Configuration != null ? JToken.FromObject(request.Configuration) : null;

                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    response.Message = "Safety Kaizen category name is required.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }


                if (!string.IsNullOrWhiteSpace(categoryName))
                {
                    // The current category's id is passed so that its own name does not count as a
                    // duplicate, which lets an unchanged name pass.
                    bool isDuplicate = await _repo.IsSafetyKaizenCategoryNameDuplicate(categoryName, orgId, categoryId);
                    if (isDuplicate)
                    {
                        response.Message = "Duplicate Safety Kaizen category found.";
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                }
                // As on create, the ids become mapping rows, and below they replace the category's
                // old site set entirely.
                if (siteIds == null || siteIds.Count == 0)
                {
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                var configJson = configToken != null
    ? configToken.ToString(Newtonsoft.Json.Formatting.None)
    : "{}";

                var validationResult = JsonSanitizationHelper.ValidateJsonStructure(configJson, true);
                if (validationResult.Status != ResponseStatus.Success)
                {
                    // The helper's response is returned unchanged, exactly as on create.
                    return validationResult;
                }



                var existingSiteMappings = await _repo.GetSitesByCategoryId(categoryId);
                var oldSiteIds = existingSiteMappings.Select(s => s.SiteId).ToList();

                // Build Audit Log objects
                JObject oldConfig = null;
                JObject newConfig = null;

                // The stored configuration is parsed only when it is not blank and not the text
                // "null". Stored JSON that is not an object throws, and the catch returns
                // ex.Message.
                if (!string.IsNullOrWhiteSpace(existing.ConfigurationJson) && existing.ConfigurationJson != "null")
                {
                    oldConfig = JObject.Parse(existing.ConfigurationJson);
                }

                if (!string.IsNullOrWhiteSpace(configJson) && configJson != "null")
                {
                    newConfig = JObject.Parse(configJson);
                }

                // Both audit values are captured before existing is modified below, so the old
                // value keeps the stored name and configuration.
                var oldValue = new AuditLogSafetyKaizenCategoryDTO
                {
                    CategoryName = existing.CategoryName,
                    Config = oldConfig
                };

                var newValue = new AuditLogSafetyKaizenCategoryDTO
                {
                    CategoryName = categoryName,
                    Config = newConfig
                };

                // Update Category
                existing.CategoryName = categoryName;
                existing.ConfigurationJson = configJson;
                existing.ModifiedBy = _currentUserDetails.CurentUserId;
                existing.ModifiedOn = DateTime.UtcNow;
                // A blank ShortCode keeps the existing one. Unlike on create, it is never
                // regenerated from the name.
                if (!string.IsNullOrWhiteSpace(request.ShortCode))
                {
                    existing.ShortCode = request.ShortCode.Trim();
                }

                // Begin Transaction
                _conn.Open();
                // The update, the deletion of all existing mappings and the insertion of the new
                // set share this transaction. The site set is therefore either fully replaced or
                // left unchanged.
                using (var transaction = _conn.BeginTransaction())
                {
                    // Update Category
                    var categoryUpdated = _repo.UpdateSafetyKaizenCategory(existing, transaction);
                    if (!categoryUpdated)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to update Safety Kaizen category.";
                        return response;
                    }

                    // Remove old site mappings directly
                    var siteDeleted = _repo.DeleteSafetyKaizenSiteMappings(categoryId, transaction);
                    if (!siteDeleted)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to clear site mapping for Safety Kaizen category.";
                        return response;
                    }

                    // Prepare new site mappings
                    var now = DateTime.UtcNow;
                    var createdBy = _currentUserDetails.CurentUserId;

                    var siteMappings = siteIds.Select(siteId => new SafetyKaizenSiteCategoryDBO
                    {
                        CategoryId = categoryId,
                        SiteId = siteId,
                        CreatedBy = createdBy,
                        CreatedOn = now,
                        ModifiedBy = createdBy,
                        ModifiedOn = now,
                        Status = (int)RecordStatus.Active
                    }).ToList();

                    var siteInserted = _repo.InsertSafetyKaizenSiteCategories(siteMappings, transaction);
                    if (!siteInserted)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to map sites for Safety Kaizen category.";
                        return response;
                    }

                    // Commit Transaction
                    transaction.Commit();

                    // Audit Log

                    var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Kaizen");
                    var changedByName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId);

                    var auditRequest = new IncidentReporter.DAL.Models.LogGenericAuditRequest
                    {
                        ModuleId = moduleId,
                        EntityId = categoryId,
                        EntityTypeEnum = AuditLogEntityType.SafetyKaizenCategory,
                        ChangeType = AuditLogChangeType.Updated,
                        OldValue = oldValue,
                        NewValue = newValue,
                        UserId = _currentUserDetails.CurentUserId,
                        OrganisationId = orgId,
                        ChangedByName = changedByName
                    };
                    var auditHelper = new AuditLogHelper();
                    await auditHelper.LogGenericAuditAsync(auditRequest);

                    response.Status = ResponseStatus.Success;
                    response.Message = "SafetyKaizen Category updated successfully.";
                    response.Data = new
                    {
                        SafetyKaizenCategoryId = categoryId
                    };
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, callerName: nameof(UpdateSafetyKaizenCategory));
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }





        /// <summary>
        /// Checks the name, the site list, site ownership and name uniqueness, in that order, and
        /// returns false with the first failing rule's message. A name match is a duplicate unless
        /// its id equals categoryId. With categoryId 12, a match on 12 passes and a match on 15
        /// fails, and when categoryId is null any match fails. The name is trimmed before the
        /// lookup.
        /// </summary>
        private bool IsValidUpdateSafetyKaizenCategoryInput(int orgId, UpdateSafetyKaizenCategoryRequestDTO request, out string message, int? categoryId = null)
        {
            message = string.Empty;

            if (request == null || string.IsNullOrWhiteSpace(request.CategoryName))
            {
                message = "Safety Kaizen category name is required.";
                return false;
            }

            if (request.SiteIds == null || !request.SiteIds.Any())
            {
                message = "Site IDs are mandatory.";
                return false;
            }

            var orgSiteIds = new OrganisationRepo(_conn).GetSiteIdsByOrgId(orgId);
            if (!request.SiteIds.All(id => orgSiteIds.Contains(id)))
            {
                message = "Invalid sites found for Safety Kaizen category.";
                return false;
            }

            var existing = _repo.GetSafetyKaizenCategoryIdByOrgIdAndName(orgId, request.CategoryName?.Trim());

            if (existing != null && existing != categoryId)
            {
                message = "Duplicate Safety Kaizen category found.";
                return false;
            }


            return true;
        }




        /// <summary>
        /// Returns one category with its parsed configuration and the site ids from its mapping
        /// rows. Configuration text that is blank or "null" gives a null Config. Text that is not a
        /// JSON object throws, and the catch returns ex.Message.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenCategoryById(int orgId, int categoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var organisation = await orgRepo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                var category = await _repo.GetSafetyKaizenCategoryById(orgId, categoryId);

                if (category == null)
                {
                    response.Message = "Safety Kaizen category not found by the specified ID.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                JObject config = null;

                if (!string.IsNullOrWhiteSpace(category.ConfigurationJson) && category.ConfigurationJson != "null" )
                {
                    config = JObject.Parse(category.ConfigurationJson);
                }

                // Site ids come from the mapping rows, in the order the repository returns them.
                var siteMappings = await _repo.GetSitesByCategoryId(categoryId);

                var siteIds = siteMappings
                               .Select(s => s.SiteId)
                               .ToList();

                var responseData = new
                {
                    category.Id,
                    category.CategoryName,
                    category.OrganisationId,
                    category.CreatedOn,
                    category.CreatedBy,
                    category.ModifiedOn,
                    category.ModifiedBy,
                    category.Status,
                    category.ShortCode,
                    Config = config,
                    SiteIds = siteIds
                };

                response.Status = ResponseStatus.Success;
                response.Data = responseData;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, callerName: nameof(GetSafetyKaizenCategoryById));
            }

            return response;
        }



        /// <summary>
        /// Lists an organisation's categories with paging. An empty site filter becomes the
        /// caller's accessible sites, and the page number and size are echoed back from the filter.
        /// A null filter throws inside the try and returns the generic error.
        /// </summary>
        public async Task<BaseResponse> GetAllSafetyKaizenCategories(int orgId, SafetyKaizenCategoryFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var organisation = await orgRepo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                }

                var result = await _repo.GetAllSafetyKaizenCategories(orgId,filter);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Categories = result.Categories,
                    TotalCount = result.TotalCount,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(GetAllSafetyKaizenCategories));
            }

            return response;
        }

        /// <summary>
        /// Returns the stored history rows merged with audit comments, newest first. For kaizen
        /// entities, each row also gets its attachments.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenHistory(
       int orgId,
       int entityId,
       SafetyKaizenHistoryFilterDTO filter,
       SafetyKaizenCommentEntityType type)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
       
            int recordCount = 0;

            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // Existence is checked for the two known entity types. Any other type skips the
                // check and goes straight to the query.
                if (type == SafetyKaizenCommentEntityType.SafetyKaizen)
                {
                    if (!_repo.SafetyKaizenRequestExists(entityId, orgId))
                    {
                        response.Message = "Safety Kaizen record not found.";
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }
                }
                else if (type == SafetyKaizenCommentEntityType.SafetyKaizenCategory)
                {
                    var category = await _repo.GetSafetyKaizenCategoryById(orgId, entityId);
                    if (category == null)
                    {
                        response.Message = "Safety Kaizen category not found by the specified ID.";
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }
                }

                // The page size is capped at MAX_PAGE_LIMIT. PageNumber is then overwritten with a
                // row offset: page 3 of 20 becomes offset 40. A page number of 0 gives a negative
                // offset.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = filter.PageLimit > maxPageLimit ? maxPageLimit : filter.PageLimit;
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;

              
                // The repository receives the capped page size and the row offset computed above.
                var safetyKaizenHistoryDetails = _repo.GetSafetyKaizenHistoryByEntityIdAndType(filter, entityId, type, out recordCount);

            
                // Maps the history entity type to the audit entity type name, so that the matching
                // audit comments are fetched.
                string entityType = type == SafetyKaizenCommentEntityType.SafetyKaizen
                    ? AuditLogEntityType.SafetyKaizen.ToString()
                    : AuditLogEntityType.SafetyKaizenCategory.ToString();

                // A separate AuditLogBLL is built for the same caller from the stored connection
                // string.
                var auditBll = new AuditLogBLL(_connectionString, _currentUserDetails);

                // The second argument is null, so the audit comments are requested by org, entity
                // id and entity type name only.
                var allComments = await auditBll.GetEntityComments(orgId, null, entityId, entityType);

                // Audit comments are reshaped into history rows so that both sources can be sorted
                // together, and their ModifiedOn and ModifiedBy repeat the creation values.
                // GetEntityComments is not given the page filter, so every audit comment is merged
                // into the one page of history rows.
                var auditComments = allComments
                    .Select(c => new SafetyKaizenHistoryDBO
                    {
                        Id = c.Id,
                        EntityId = entityId,
                        EntityType = type,
                        Comments = c.Comments,
                        CreatedOn = c.CreatedOn,
                        CreatedBy = c.CreatedBy,
                        CreatedByName = c.CommentedByName,
                        CreatedByPicture = c.CreatedByPicture,
                        Status = (RecordStatus)c.Status,
                        ModifiedOn = c.CreatedOn,
                        ModifiedBy = c.CreatedBy
                    })
                    .ToList();
                if (safetyKaizenHistoryDetails == null)
                {
                    safetyKaizenHistoryDetails = new List<SafetyKaizenHistoryDBO>();
                }
                // Sorted newest first by CreatedOn across both sources. Rows with equal timestamps
                // keep their order, because OrderByDescending is stable.
                safetyKaizenHistoryDetails = safetyKaizenHistoryDetails.Concat(auditComments)
                         .OrderByDescending(x => x.CreatedOn)
                         .ToList();
                

                // The total is recounted after the merge, so it reflects the merged list and
                // replaces the count returned by the repository.
                recordCount = safetyKaizenHistoryDetails.Count;

               
                if (type == SafetyKaizenCommentEntityType.SafetyKaizen && safetyKaizenHistoryDetails != null)
                {



                    // Attachment lookups for all rows start at once and share the same
                    // MySqlConnection.
                    await Task.WhenAll(
                        safetyKaizenHistoryDetails.Select(async history =>
                        {
                            // Runs for every merged row, including audit comments, whose Id comes
                            // from the audit log. A null result becomes an empty list.
                            var attachments = await _repo.GetSafetyKaizenHistoryAttachments(history.Id, EntityType.SafetyKaizenHistory);
                            history.Attachments = attachments ?? new List<SafetyKaizenHistoryAttachmentDBO>();
                        })
                    );
                }


                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Id = entityId,
                    SafetyKaizenHistoryDetails = new
                    {
                        TotalRecordCount = recordCount,
                        Comments = safetyKaizenHistoryDetails
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(GetSafetyKaizenHistory));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }



        /// <summary>
        /// Adds a user comment as a history row tagged with the kaizen's current status. An empty
        /// comment succeeds and returns an empty list.
        /// </summary>
        public async Task<BaseResponse> AddSafetyKaizenCommentAsync(int orgId, int safetyKaizenId, CreateSafetyKaizenCommentRequestDTO createSafetyKaizenCommentRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Scoped by org, so a kaizen from another organisation returns 404 with Error.
                if (!_repo.SafetyKaizenRequestExists(safetyKaizenId, orgId))
                {
                    response.Message = "Safety Kaizen record not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                

                int currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;

                SafetyKaizenHistoryDBO commentHistory = null;

                // IsNullOrEmpty is used here, so a whitespace-only comment is still stored.
                bool hasComment = !string.IsNullOrEmpty(createSafetyKaizenCommentRequest.Comment);
               

            
               
               
                
                // Loads the kaizen summary whose Status drives the status lookup below.
                var safetyKaizenDetails = await _repo.GetSafetyKaizenInfo(orgId, safetyKaizenId).ConfigureAwait(false);
                // The status lookup uses the record's Status field as the status id. If it does
                // not resolve, statusId.Id throws and the generic error is returned.
                var statusId = _repo.GetSafetyKaizenStatusById(safetyKaizenDetails.Status, orgId);



                if (hasComment)
                {
                    commentHistory = new SafetyKaizenHistoryDBO
                    {
                        EntityId = safetyKaizenId,
                        EntityType = SafetyKaizenCommentEntityType.SafetyKaizen,
                        StatusId = statusId.Id,

                        Comment = createSafetyKaizenCommentRequest.Comment,
                       
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        CreatedOn = now,
                        ModifiedOn = now,
                        Status = RecordStatus.Active
                    };
                }

                
                var safetyKaizenHistoryDBOs = new List<SafetyKaizenHistoryDBO>();
              

                
                if (commentHistory != null)
                {
                    // Inserted on its own with no transaction. The returned id is written back so
                    // that the response carries it.
                    commentHistory.Id = _repo.InsertSafetyKaizenHistory(commentHistory);
                    safetyKaizenHistoryDBOs.Add(commentHistory);
                }

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Id = safetyKaizenId,
                    SafetyKaizenHistoryDetails = safetyKaizenHistoryDBOs
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(AddSafetyKaizenCommentAsync));
            }

            return response;
        }
        



        /// <summary>
        /// Only confirms that the organisation exists. It returns IsValid with no names, and
        /// UpdateSafetyKaizen resolves the statuses itself.
        /// </summary>
        private async Task<SafetyKaizenInputValidation> ValidateSafetyKaizenUpdateInput(int organisationId)
        {
            var organisation = await new OrganisationRepo(_conn).GetOrgById(organisationId);
            if (organisation == null)
            {
                return new SafetyKaizenInputValidation
                {
                    IsValid = false,
                    Message = "No Organisation found for given orgId"
                };
            }

            
            return new SafetyKaizenInputValidation
            {
                IsValid = true
            };
        }



        /// <summary>
        /// Updates a kaizen and its checks. The audit entry is written before the commit, and
        /// notifications are sent only after the commit and only when the status id actually
        /// changed.
        /// </summary>
        public async Task<BaseResponse> UpdateSafetyKaizen(int orgId, int safetyKaizenId, UpdateSafetyKaizenRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            MySqlTransaction transaction = null;

            try
            {
               
                // A missing organisation returns 400 here, while a missing kaizen below returns
                // 404.
                var validation = await ValidateSafetyKaizenUpdateInput(orgId);
                if (!validation.IsValid)
                {
                    response.Message = validation.Message;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
               

                // Loaded with orgId, so a kaizen from another organisation returns 404. This same
                // object is modified and written back below.
                var safetyKaizenDetails = await _repo.GetSafetyKaizenRequestById(orgId, safetyKaizenId);
                if (safetyKaizenDetails == null)
                {
                    response.Message = "Safety Kaizen record not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // Sections are taken from the incoming checks: either the "Sections" property of
                // an object, or the token itself when it is an array. Null means the request
                // carries no checks.
                var oldSections = ParseSectionsFromJToken(request.SafetyKaizenChecks);
                if (oldSections == null)
                {
                    response.Message = "Missing Sections in config or input";
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // Both names are read before any change: the old one from the stored status id and
                // the new one from the request.
                var oldStatusName = _repo.GetStatusName(orgId, safetyKaizenDetails.SafetyKaizenStatusId);
                var newStatusName = _repo.GetStatusName(orgId, request.SafetyKaizenStatusId);

                // The stored checks JSON is parsed for the audit's old Sections. Stored text that
                // is not a JSON object throws.
                var oldCheck = await _repo.GetChecksBySafetyKaizenId(safetyKaizenId);
                var oldChecks = ParseSectionsToList(oldCheck?.Checks);

                // A snapshot of the stored values before any change, used as the audit's old
                // value.
                var safetyKaizenDetailsForAudit = new AuditLogSafetyKaizenDTO
                {
                    Uid = safetyKaizenDetails.Uid,
                    SiteName = safetyKaizenDetails.SiteName,
                    Location = safetyKaizenDetails.Location,
                    CategoryName = safetyKaizenDetails.CategoryName,
                    DepartmentName = safetyKaizenDetails.DepartmentName,
                    Description = safetyKaizenDetails.Description,
                    DueDate = safetyKaizenDetails.DueDate,
                    SafetyKaizenStatusName = oldStatusName,
                    Sections = oldChecks
                };

                // The configuration comes from the category in the request, which may differ from
                // the stored category, so a category change is validated against the new
                // category's schema.
                var categoryDetails = await _repo.GetSafetyKaizenCategoryById(orgId, request.CategoryId);
                // If the category is not found for this org, reading ConfigurationJson throws and
                // the catch returns the generic error.
                var config = categoryDetails.ConfigurationJson ?? "{}";

                // The request checks are compacted to text. An array token passes the sections
                // check above but fails JObject.Parse here and ends in the generic error.
                var jsonInput = request.SafetyKaizenChecks != null
                ? request.SafetyKaizenChecks.ToString(Newtonsoft.Json.Formatting.None)
                : "{}";


                // Validate sections
                var configSections = JObject.Parse(config).SelectToken("Sections");
                var inputSections = JObject.Parse(jsonInput).SelectToken("Sections");

                if (configSections == null || inputSections == null)
                {
                    response.Message = "Missing Sections in config or input";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                // JSON structure validation
                var resValid = JsonSanitizationHelper.ValidateJsonStructure(jsonInput);
                if (resValid.Status != ResponseStatus.Success)
                {
                    response.Message = resValid.Message;
                    response.Status = resValid.Status;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // JSON schema comparison
                var resComp = JsonSanitizationHelper.CompareJsonSchema(config, jsonInput);
                if (resComp.Status != ResponseStatus.Success)
                {
                    response.Message = resComp.Message;
                    response.Status = resComp.Status;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // Notifications later depend on this flag, so only a change of status id sends
                // them. Editing other fields never notifies.
                bool isSafetyKaizenStatusChange = false;
                if (safetyKaizenDetails.SafetyKaizenStatusId != request.SafetyKaizenStatusId)
                {
                    isSafetyKaizenStatusChange = true;
                }

                // Start transaction
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Update SafetyKaizen entity
                safetyKaizenDetails.SiteId = request.SiteId;
                safetyKaizenDetails.Location = request.Location;
                safetyKaizenDetails.DepartmentId = request.DepartmentId;
                safetyKaizenDetails.CategoryId = request.CategoryId;
                safetyKaizenDetails.ModifiedBy = _currentUserDetails.CurentUserId;
                safetyKaizenDetails.ModifiedOn = DateTime.UtcNow;
                safetyKaizenDetails.DueDate = request.DueDate;
                safetyKaizenDetails.Description = request.Description;
                safetyKaizenDetails.SafetyKaizenStatusId = request.SafetyKaizenStatusId;

                // Written with the transaction. A false result rolls back and returns Fail.
                bool requestUpdated = _repo.UpdateSafetyKaizenRequest(safetyKaizenDetails, transaction);
                if (!requestUpdated)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Safety Kaizen.";
                    return response;
                }

                var safetyKaizenCheck = new SafetyKaizenCheckDBO
                {
                    SafetyKaizenId = safetyKaizenId,
                    Checks = jsonInput,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    Status = RecordStatus.Active
                };

                try
                {
                    // The checks update is not given the transaction. A rollback here or later may
                    // not undo a checks write that already happened.
                    await _repo.UpdateSafetyKaizenChecks(safetyKaizenId, jsonInput, _currentUserDetails.CurentUserId);

                }
                catch
                {
                    transaction.Rollback();

                    response.Message = "Failed to insert Safety Kaizen check record.";
                    return response;
                }



                // Re-read so that the audit's new value shows the joined names for the new site,
                // category and department.
                var safetyKaizenUpdatedDetails = await _repo.GetSafetyKaizenRequestById(orgId, safetyKaizenId);

                var safetyKaizenDetailsForLog = new AuditLogSafetyKaizenDTO
                {
                    Uid = safetyKaizenUpdatedDetails.Uid,
                    SiteName = safetyKaizenUpdatedDetails.SiteName,
                    Location = safetyKaizenUpdatedDetails.Location,
                    CategoryName = safetyKaizenUpdatedDetails.CategoryName,
                    DepartmentName = safetyKaizenUpdatedDetails.DepartmentName,
                    Description = safetyKaizenUpdatedDetails.Description,
                    DueDate = safetyKaizenUpdatedDetails.DueDate,
                    SafetyKaizenStatusName = newStatusName,
                    Sections = oldSections
                };

      

                // The audit compares the stored values from before the update with the re-read
                // values. The old checks come from the database, while the new sections are the
                // ones from the request.
                await LogAuditAsync(
                                safetyKaizenId,
                                AuditLogEntityType.SafetyKaizen,
                                AuditLogChangeType.Updated,
                                safetyKaizenDetailsForAudit,
                                safetyKaizenDetailsForLog,
                                request.CommentRequest?.Comment
                            );
              



                // Commit transaction
                transaction.Commit();
                transaction = null;


                var notifiedUserIds = new List<int>();
                // to trigger Notfications
                if (isSafetyKaizenStatusChange)
                {
                    // Status names are compared exactly against the enum names, so an org-specific
                    // status named differently (for example "validated") sends no notification.
                    if (newStatusName == SafetyKaizenStatusEnum.Validated.ToString())
                    {
                        // Validated and Rejected use the same call.
                        // SendSafetyKaizenUpdateNotificationAsync picks the event from the status
                        // name it receives.
                        await SendSafetyKaizenUpdateNotificationAsync(safetyKaizenId, request.SafetyKaizenStatusId, orgId, newStatusName, request.CommentRequest?.Comment);
                    }
                    else if (newStatusName == SafetyKaizenStatusEnum.Rejected.ToString())
                    {
                        await SendSafetyKaizenUpdateNotificationAsync(safetyKaizenId, request.SafetyKaizenStatusId, orgId, newStatusName, request.CommentRequest?.Comment);
                    }
                    else if (newStatusName == SafetyKaizenStatusEnum.Open.ToString())
                    {
                        // This uses request.OrganisationId, not the orgId from the route.
                        await SendSafetyKaizenSubmitNotificationAsync(safetyKaizenId, request.OrganisationId);
                    }
                }
                                




                response.Status = ResponseStatus.Success;
                response.Message = "SafetyKaizen updated successfully.";
            }
            catch (Exception ex)
            {
                // transaction is null after the commit, so a failing notification does not roll
                // back, and the caller sees Error for an update that is saved.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";

                LogError(ex, callerName: nameof(UpdateSafetyKaizen));
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Saves general kaizen attachments under a per-organisation folder and returns the stored
        /// file list. All posted files and base64 files are validated before anything is written.
        /// Posted files are read from HttpContext.Current.Request, while the base64 files and the
        /// final processing use the request parameter.
        /// </summary>
        public async Task<BaseResponse> UploadFiles(int orgId, HttpRequest request)
        {
            var response = new BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);
            try
            {
                // The size limits come from the caller's own org settings, not from the orgId in
                // the route.
                var organisationSettings = await new OrganisationRepo(_conn).GetOrganisationSettings(_currentUserDetails.OrgId);

                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    Attachment attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                    // Unlike the history upload, these failures set no HttpStatusCode and leave
                    // Status as Fail.
                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    if (!AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, organisationSettings))
                    {
                        response.Message = "File size exceeds the allowed limit";
                        return response;
                    }
                }
                // The base64 files of the form are written too, so they take the same checks.
                var base64Error = AttachmentsHelper.ValidateBase64Files(request, organisationSettings);
                if (base64Error != null)
                {
                    response.Message = base64Error;
                    return response;
                }

                // The setting is a format string, and orgId fills its placeholder, which gives one
                // folder per organisation.
                string folderPath = string.Format(ConfigurationManager.AppSettings["SAFETY_KAIZEN_ATTACHMENTS_FOLDER"], orgId);
                // MapPath resolves the folder under the application root. CreateDirectory does
                // nothing if the folder already exists.
                string root = System.Web.HttpContext.Current.Server.MapPath("~/" + folderPath);
                var assetDir = System.IO.Path.Combine(root);
                System.IO.Directory.CreateDirectory(assetDir);
                var filesList = new List<object>();
                // Posted files are processed first and base64 files second. Both append to
                // filesList, which is returned in that order.
                AttachmentsHelper.ProcessUploadedFiles(request, assetDir, folderPath, filesList);
                AttachmentsHelper.ProcessBase64Files(request, assetDir, folderPath, filesList);

                response.Status = IncidentReporter.API.Models.ResponseStatus.Success;
                response.Data = new { Message = "Files uploaded successfully", Files = filesList };
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(UploadFiles));
            }
            return response;
        }
        /// <summary>
        /// Builds the reference number from the org's "SafetyKaizenUIDFormatOptions" page flag: the
        /// listed attributes are joined with the separator (default "/"), then a five-digit serial
        /// is appended. With attributes [OrganisationShortCode, SiteShortCode,
        /// SafetyKaizenTypeShortCode, CurrentYear], codes ABC, S1, NMI and year 2025, the prefix is
        /// "ABC/S1/NMI/25" and the first number is "ABC/S1/NMI/25/00001". Throws
        /// InvalidOperationException when the flag is missing, has no attributes or names an
        /// unknown attribute.
        /// </summary>
        public async Task<string> GenerateSafetyKaizenUidAsync(int orgId,SafetyKaizenShortCodesDTO shortCodes)
        {
            var orgRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn);

            // 1. Get UID attribute configuration from org preferences (PageFlags JSON)
            var orgPreferences = await orgRepo.GetOrganisationPreferences(orgId);
            // Throws if PageFlags is null or not a JSON array of objects; the caller's catch turns
            // that into a generic error.
            var uidSettings = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);
            // The first page flag object with a SafetyKaizenUIDFormatOptions key is used, and any
            // later ones are ignored.
            var uidFormatSetting = uidSettings.FirstOrDefault(p => p.ContainsKey("SafetyKaizenUIDFormatOptions"));
            if (uidFormatSetting == null)
                throw new InvalidOperationException("Safety Kaizen UID format options not found.");

            // Json.NET gives nested objects inside a Dictionary<string, object> as JObject. A
            // value that is not an object makes uidOptions null and triggers the exception below.
            // The options reuse the inspection format type.
            var uidOptions = (uidFormatSetting["SafetyKaizenUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();

            if (uidOptions == null || uidOptions.Attributes == null || !uidOptions.Attributes.Any())
                throw new InvalidOperationException("Invalid Safety Kaizen UID format.");

            // A null separator falls back to "/". An empty string is kept, so the parts are joined
            // with nothing between them.
            string separator = uidOptions.Separator ?? "/";
            var optionalAttributes = uidOptions.OptionalAttributes ?? new List<string>();
            var attributeOrder = uidOptions.Attributes;

            var parts = new List<string>();
            // Parts follow the configured order. For example, [CurrentYear, OrganisationShortCode]
            // gives "25/ABC" before the serial.
            foreach (var attr in attributeOrder)
            {

                // SiteShortCode is dropped only when it is listed as optional and is empty. A
                // required but empty site code still adds an empty part, which gives two
                // separators in a row.
                if (optionalAttributes.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;

                switch (attr)
                {
                    
                    // The serial attribute adds nothing here, because the serial is always
                    // appended last, wherever it appears in the configured order.
                    case "FiveDigitSerialNumber":
                        break;

                    case nameof(SafetyKaizenShortCodesDTO.OrganisationShortCode):
                        // A null code joins as an empty part, because string.Join writes null as
                        // empty.
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case nameof(SafetyKaizenShortCodesDTO.SiteShortCode):
                      
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case nameof(SafetyKaizenShortCodesDTO.SafetyKaizenTypeShortCode):
                        parts.Add(shortCodes.SafetyKaizenTypeShortCode);
                        break;

                    case "CurrentYear":
                        // Two-digit UTC year, so 2025 gives "25". Near midnight on New Year's Eve
                        // the org's local year can differ from this.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    // The SK attribute adds the literal text "SK" as a part.
                    case "SK":
                        parts.Add("SK");
                        break;

                    default:
                        throw new InvalidOperationException($"Unknown Safety Kaizen UID attribute encountered.");
                }
            }

            // The part list without the serial. It is the key for the serial scan below.
            string basePrefix = string.Join(separator, parts);
            // The next serial is the highest existing serial under this exact prefix plus one.
            // Numbers with a different prefix, or whose tail does not parse as an int, are
            // ignored. Serials are counted per prefix, so a new year or a new category starts
            // again at 00001.
            var existingUids = await _repo.GetExistingSafetyKaizenUids(orgId);

            var serials = new List<int>();
            // Every UID of the organisation is scanned in memory.
            foreach (var uid in existingUids)
            {
                // The separator is added to the prefix so that a prefix like "ABC/S1" does not
                // match "ABC/S10/...".
                if (uid.StartsWith(basePrefix + separator) &&
                    int.TryParse(uid.Substring((basePrefix + separator).Length), out int serial))
                {
                    serials.Add(serial);
                }
            }

            // The first number under a prefix is 1. Max + 1 is computed without a lock, so two
            // creates running at once can read the same maximum and get the same number.
            int serialMax = 1;
            int newSerial = serials.Any() ? serials.Max() + 1 : serialMax;

            // "D5" pads to at least five digits (7 becomes "00007"). Serial 100000 gives six
            // digits, and the prefix scan still parses it.
            parts.Add(newSerial.ToString("D5"));
            // With the prefix "ABC/S1/NMI/25" and existing serials 1, 2 and 41, the result is
            // "ABC/S1/NMI/25/00042".
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Takes the upper-cased first letter of up to three space-separated words and pads to
        /// three characters by repeating the last letter. "near miss" gives "NMM", "Slip" gives
        /// "SSS" and "a b c d" gives "ABC". Blank input gives an empty string.
        /// </summary>
        private string GenerateSafetyKaizenShortCode(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // Split into words (by space)
            var words = input.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            StringBuilder shortCode = new StringBuilder();

            // Get first character of up to three words
            for (int i = 0; i < Math.Min(3, words.Length); i++)
            {
                // The first character is used as it is, so a name like "5S audit" gives "5A" and
                // then "5AA".
                shortCode.Append(char.ToUpperInvariant(words[i][0]));
            }

            // Pad by repeating the last letter to make it 3 characters
            while (shortCode.Length < 3 && shortCode.Length > 0)
            {
                shortCode.Append(shortCode[shortCode.Length - 1]);
            }

            return shortCode.ToString();
        }



        /// <summary>
        /// Writes the audit record and, when the generated summary or the extra comment is not
        /// blank, also inserts it as a history entry. The extra comment goes on a new line after
        /// the summary.
        /// </summary>
        private async Task LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue, string additionalComment = null)
        {
            var usersRepo = new UsersRepo(_conn);
            var userId = _currentUserDetails.CurentUserId;
            // The user's name is looked up on the shared connection and recorded with the audit
            // entry.
            string userName = usersRepo.GetUserNameById(userId);

            var user = new AuditLogUser(userId, userName);
            var auditHelper = new AuditLogHelper();
            // The helper's result feeds GenerateAuditComment, which turns the recorded change into
            // the summary text.
            var auditResult = await auditHelper.LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, user);
            var auditResponseDTO = auditResult;

            var comment = auditHelper.GenerateAuditComment(auditResponseDTO);

            if (!string.IsNullOrEmpty(additionalComment))
            {
                // With an empty summary and the extra comment "Checked", Trim removes the leading
                // line break and leaves "Checked".
                comment = $"{comment}\n{additionalComment}";
                comment = comment.Trim();
            }

            if (!string.IsNullOrWhiteSpace(comment))
            {
                var commentHistory = new SafetyKaizenHistoryDBO
                {
                    EntityId = entityId,
                    Comment = comment,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };

                // Any entity type other than SafetyKaizen is stored as a category history row.
                commentHistory.EntityType = entityType == AuditLogEntityType.SafetyKaizen
                    ? SafetyKaizenCommentEntityType.SafetyKaizen
                    : SafetyKaizenCommentEntityType.SafetyKaizenCategory;

                // Inserted without a transaction argument. In UpdateSafetyKaizen this runs before
                // that method commits.
                _repo.InsertSafetyKaizenHistory(commentHistory);
            }
        }


        /// <summary>
        /// Soft-deletes the approvers and checks before the request itself. The steps are not in
        /// one transaction, so a failure part-way leaves the earlier deletes in place. A request
        /// that was not found leaves the response as Fail.
        /// </summary>
        public async Task<BaseResponse> DeleteSafetyKaizenByIdAsync(int orgId, int safetyKaizenId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var pssrRepo = new PssrRepo(_conn);

                // A kaizen not found in this org returns Fail with no message or status code.
                if (!_repo.SafetyKaizenRequestExists(safetyKaizenId, orgId))
                {
                    return response;
                }

                // Approvers and checks are soft-deleted first, and their results are not checked,
                // so only the final delete decides Success.
                await _repo.SoftDeleteSafetyKaizenApprovers(safetyKaizenId);
                await _repo.SoftDeleteSafetyKaizenChecks(safetyKaizenId);


                // A false result leaves Fail even though the approvers and checks are already
                // soft-deleted.
                bool deleted = await _repo.SoftDeleteSafetyKaizenById(orgId, safetyKaizenId);
                if (deleted)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "SafetyKaizen Deleted Successfully";
                }

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(DeleteSafetyKaizenByIdAsync));
            }

            return response;
        }


        /// <summary>
        /// Soft-deletes every kaizen in the category, then the site mappings, then the category.
        /// These are separate calls with no shared transaction.
        /// </summary>
        public async Task<BaseResponse> DeleteSafetyKaizenCategoryAsync(int orgId, int safetyKaizenCategoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Loaded with orgId, so a category of another organisation is not found and the
                // response stays Fail with no message.
                var category = await _repo.GetSafetyKaizenCategoryById(orgId, safetyKaizenCategoryId);
                if (category == null)
                {
                    return response;
                }

                // The ids of the category's kaizens, which the next call soft-deletes together.
                var safetyKaizenIds = await _repo.GetAllSafetyKaizenBySafetyKaizenCategoryId(orgId, safetyKaizenCategoryId);

                await _repo.SoftDeleteSafetyKaizenByCategoryId(orgId, safetyKaizenIds);

                await _repo.SoftDeleteSiteCategoryId(safetyKaizenCategoryId);


                // Only this last call decides Success. The earlier calls' results are not checked.
                bool deleted = await _repo.SoftDeleteSafetyKaizenCategoryById(orgId, safetyKaizenCategoryId);
                if (deleted)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "SafetyKaizen Category deleted successfully";
                }

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(DeleteSafetyKaizenCategoryAsync));
            }

            return response;
        }


        /// <summary>
        /// Exports the filtered list (including PendingWith) to a CSV under
        /// SAFETY_KAIZEN_EXPORT_FOLDER, uploads it to S3 and returns the relative path. CreatedOn
        /// is converted to org-local time before the columns are written.
        /// </summary>
        public async Task<BaseResponse> ExportSafetyKaizenRequests(int orgId, SafetyKaizenExportFilter filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // Empty site and type filters are widened the same way as in
                // GetSafetyKaizenRequestsAsync, and the filter object is changed in place.
                if ((filters.SiteIds == null || !filters.SiteIds.Any()))
                    filters.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                if (filters.SafetyKaizenTypeId == null || !filters.SafetyKaizenTypeId.Any())
                {
                    var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Kaizen");
                    if (moduleId > 0)
                    {
                        var accessibleTypeIds = new UsersRepo(_conn).ResolveAccessibleModuleTypeIds(
                            _currentUserDetails.CurentUserId, orgId, moduleId, false);
                        filters.SafetyKaizenTypeId = accessibleTypeIds;
                    }
                }

                // Uses the same repository query as the list endpoint.
                var result = await _repo.GetSafetyKaizenRequestsPagedAsync(orgId, filters);
                // An empty result returns 404 without writing a file.
                if (result == null || result.SafetyKaizenRequestList == null || !result.SafetyKaizenRequestList.Any())
                {
                    response.Message = "Safety Kaizen record not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                var safetyKaizenIds = result.SafetyKaizenRequestList.Select(m => m.Id).ToList();

                // Approvers for all listed kaizens are fetched in one call and grouped by kaizen
                // id.
                var approvers = _repo.GetApproversBySafetyKaizenId(safetyKaizenIds);

                var approversBySafetyKaizenId = approvers
                    .GroupBy(a => a.SafetyKaizenId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(a => a.UserId).ToList()
                    );

                // Get all unique user IDs from approvers
                var allUserIds = approvers
                    .Select(a => a.UserId)
                    .Distinct()
                    .ToList();

                // Fetch user names for all user IDs
                Dictionary<int, string> userIdToNameMap = new Dictionary<int, string>();
                // With no approvers the name map stays empty, and every kaizen gets an empty name
                // list.
                if (allUserIds != null && allUserIds.Any())
                {
                    var usersWithNames = new UsersRepo(_conn).GetUserNamesWithIds(allUserIds);
                    userIdToNameMap = usersWithNames.ToDictionary(
                        x => x.Key,
                        x => x.Value
                    );
                }

                // Assign approver names to each safety kaizen record
                foreach (var safetyKaizen in result.SafetyKaizenRequestList)
                {
                    safetyKaizen.ApproverNamesList = new List<string>();
                    

                    if (approversBySafetyKaizenId.ContainsKey(safetyKaizen.Id))
                    {
                        // Approver ids with no name in the map are left out instead of causing a
                        // lookup error.
                        safetyKaizen.ApproverNamesList = approversBySafetyKaizenId[safetyKaizen.Id]
                            .Where(approverId => userIdToNameMap.ContainsKey(approverId))
                            .Select(approverId => userIdToNameMap[approverId])
                            .ToList();
                    }
                }

                string path = ConfigurationManager.AppSettings["SAFETY_KAIZEN_EXPORT_FOLDER"];
                string format = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The file name uses the org's local time, formatted with
                // EXPORTED_FILE_DATE_FORMAT.
                var currentLocalTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                // The file name includes only the time formatted by EXPORTED_FILE_DATE_FORMAT, so
                // two exports in the same time unit get the same name.
                string fileName = $"{"TELMEVO_Safety_Kaizen_"}{currentLocalTime.ToString(format)}";

                string relativePath = Path.Combine(path, $"{fileName}{".csv"}");
                // MapPath turns the relative path into a disk path under the application root, and
                // the folder is created when it is missing.
                string filePath = System.Web.HttpContext.Current.Server.MapPath("~/" + relativePath);
                string folderPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // CreatedOn is converted to org-local time in place before the table is built, so
                // the table writes local times.
                foreach (var kaizens in result.SafetyKaizenRequestList)
                {
                    kaizens.CreatedOn = TimeConverter.LocalTime(kaizens.CreatedOn, timeZone);
                }
                // Only ShowPendingWithMe and UserId are carried over. With ShowPendingWithMe set,
                // rows that are not pending with that user are dropped from the export.
                var filterForSafety = new SafetyKaizenFilterDTO
                {
                    ShowPendingWithMe = filters.ShowPendingWithMe,
                    UserId = filters.UserId
                };

                result.SafetyKaizenRequestList = await GetAllSafetyKaizenPendingWithList(result.SafetyKaizenRequestList,orgId, filterForSafety);


                DataTable kaizenData;
                // The page flags and the module id decide below whether the full column set is
                // used.
                OrganisationPreferences pageFlagsInformation = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                int safetyKaizenModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Kaizen");
                // The org flag decides whether to use the fixed column set or only the columns
                // named in filters.Column.
                if (Utils.GetExportAllColumnsByDefaultFlag(pageFlagsInformation, safetyKaizenModuleId))
                {
                    kaizenData = ConvertSafetyKaizensToDataTable(result.SafetyKaizenRequestList);
                }
                else
                {
                    kaizenData = ConvertSafetyKaizensToDataTableWithCustomColumns(result.SafetyKaizenRequestList, filters);
                }


                // Writes one sheet, named after the file and holding the table, with no extra
                // sheets.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, kaizenData),
                        new Dictionary<string, DataTable>(),
                        filePath);

                // The file written to disk is uploaded with its relative path, and the same
                // relative path is returned.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativePath }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(ExportSafetyKaizenRequests));
                response.Status = ResponseStatus.Error;
                // Errors here return ex.Message rather than the generic text.
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Builds the fixed-column export table. Dates use EXPORTS_DATE_FORMAT and are already
        /// org-local when this runs from the export. The status column takes the past-tense status
        /// name, and this layout has no Pending With column.
        /// </summary>
        private DataTable ConvertSafetyKaizensToDataTable(List<CreateSafetyKaizenResponseDTO> safetyKaizens)
        {
            DataTable table = new DataTable();
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];

            // Define the columns you want to export
            table.Columns.Add("Kaizen UID");
            table.Columns.Add("Site");
            table.Columns.Add("Category");
            table.Columns.Add("Department");
            table.Columns.Add("Initiated By");
            table.Columns.Add("Created On");
            table.Columns.Add("Status");
            table.Columns.Add("Kaizen Short Description");

            foreach (var item in safetyKaizens)
            {
                
                DataRow row = table.NewRow();
                row["Kaizen UID"] = item.Uid;
                row["Site"] = item.SiteName;
                row["Category"] = item.CategoryName;
                row["Department"] = item.DepartmentName;
                row["Initiated By"] = item.InitiatedByName;
                row["Created On"] = item.CreatedOn.ToString(dateFormat);
                row["Status"] = item.SafetyKaizenStatusPastTenseName;

                // A null description is written as an empty string.
                row["Kaizen Short Description"] = item.Description ?? string.Empty;

                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Builds only the columns whose keys appear in exportFilter.Column. Headers are added in a
        /// fixed order whatever the key order in the list. Each cell is written under the same key
        /// test as its header, so no row writes a missing column. Column must not be null.
        /// </summary>
        private DataTable ConvertSafetyKaizensToDataTableWithCustomColumns(List<CreateSafetyKaizenResponseDTO> safetyKaizens, SafetyKaizenExportFilter exportFilter)
        {
            DataTable table = new DataTable();
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];

            // Column keys are matched exactly. The full export uses the past-tense status name,
            // while this path uses SafetyKaizenStatusName.
            if (exportFilter.Column.Contains("Uid")) table.Columns.Add("Kaizen UID");
            if (exportFilter.Column.Contains("SiteName")) table.Columns.Add("Site");
            if (exportFilter.Column.Contains("CategoryName")) table.Columns.Add("Category");
            // The key for the department column is "Department", not "DepartmentName". All other
            // keys match the source property names.
            if (exportFilter.Column.Contains("Department")) table.Columns.Add("Department");
            if (exportFilter.Column.Contains("InitiatedByName")) table.Columns.Add("Initiated By");
            if (exportFilter.Column.Contains("PendingWith")) table.Columns.Add("Pending With");
            if (exportFilter.Column.Contains("CreatedOn")) table.Columns.Add("Created On");
            if (exportFilter.Column.Contains("SafetyKaizenStatusName")) table.Columns.Add("Status");
            if (exportFilter.Column.Contains("Description")) table.Columns.Add("Kaizen Short Description");

            foreach (var item in safetyKaizens)
            {
                DataRow row = table.NewRow();

                if (exportFilter.Column.Contains("Uid")) row["Kaizen UID"] = item.Uid;
                if (exportFilter.Column.Contains("SiteName")) row["Site"] = item.SiteName;
                if (exportFilter.Column.Contains("CategoryName")) row["Category"] = item.CategoryName;
                if (exportFilter.Column.Contains("Department")) row["Department"] = item.DepartmentName;
                if (exportFilter.Column.Contains("InitiatedByName")) row["Initiated By"] = item.InitiatedByName;
                if (exportFilter.Column.Contains("PendingWith")) row["Pending With"] = item.PendingWith;
                if (exportFilter.Column.Contains("CreatedOn")) row["Created On"] = item.CreatedOn.ToString(dateFormat);
                if (exportFilter.Column.Contains("SafetyKaizenStatusName")) row["Status"] = item.SafetyKaizenStatusName;
                if (exportFilter.Column.Contains("Description")) row["Kaizen Short Description"] = item.Description ?? string.Empty;

                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Queues a clarification-answer event addressed to one approver. It carries the kaizen
        /// UID, site, organisation, question and answer. The answeredOn value is the kaizen's
        /// ModifiedOn converted to the org's time zone, not the current time.
        /// </summary>
        private async Task SendNotificationToSafetyKaizenApproverForClarificationAnswer(
    int safetyKaizenId, int orgId, int approverId, string clarification, string answer)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var currentOrganisationDetails = await organisationRepo.GetOrgById(orgId);

            var safetyKaizenDetails = await _repo.GetSafetyKaizenRequestById(orgId, safetyKaizenId);
            var approverUserName = new UsersRepo(_conn).GetUserDisplayName(approverId);
            var creatorId = _currentUserDetails.CurentUserId;
            var creatorName = new UsersRepo(_conn).GetUserNameById(creatorId);

            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var notificationObject = new Event(Models.Events.SAFETY_KAIZEN_APPROVER_CLARIFICATION_ANSWER_NOTIFICATION.ToString());
            notificationObject.Add("UserId", approverId.ToString());
            notificationObject.Add("SafetyKaizenId", safetyKaizenDetails.Id.ToString());
            notificationObject.Add("SafetyKaizenUid", safetyKaizenDetails.Uid.ToString());       
            notificationObject.Add("SiteName", safetyKaizenDetails.SiteName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            // CreatorName is the kaizen's initiator name, not the acting user.
            notificationObject.Add("CreatorName", safetyKaizenDetails.InitiatedByName.ToString());
            notificationObject.Add("Clarification", clarification);
            notificationObject.Add("Answer", answer);
            notificationObject.Add("answeredOn", DateConversionHelper.ConvertDateTimeToLocalString(safetyKaizenDetails.ModifiedOn, timeZone));
            notificationObject.Add("OrgId", orgId);

            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Queues one approval-invitation event for a list of users. The ids travel as a JSON array
        /// string in UserIds, so [4,9] becomes the text "[4,9]".
        /// </summary>
        public async Task SendSafetyKaizenApprovalInvitationNotificationAsync(
    List<int> userIds,
    int safetyKaizenId,
    int orgId)
        {

            var notifiedUserIdsJson = JsonConvert.SerializeObject(userIds);
            var safetyKaizenDetails = await _repo.GetSafetyKaizenRequestById(orgId, safetyKaizenId)
                                             .ConfigureAwait(false);
            var currentOrganisationDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);
            var notificationObject = new Event(Models.Events.SAFETY_KAIZEN_APPROVAL_INVITATION_NOTIFICATION.ToString());
            notificationObject.Add("UserIds", notifiedUserIdsJson);
            notificationObject.Add("SafetyKaizenId", safetyKaizenDetails.Id.ToString());
            notificationObject.Add("SafetyKaizenUid", safetyKaizenDetails.Uid);
            notificationObject.Add("SiteName", safetyKaizenDetails.SiteName);
            notificationObject.Add("InitiatorName", safetyKaizenDetails.InitiatedByName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("OrgId", orgId);

            LogInfo("Pushing SafetyKaizen Approval Invitation Notification Event to NSQ");
            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Queues an event telling the kaizen's initiator that an approver approved it. The caller
        /// supplies the approval time, which is converted to the org's time zone.
        /// </summary>
        public async Task SendSafetyKaizenApprovedInformToCreatorNotificationAsync(
            int approverId,
            int safetyKaizenId,
            int orgId,
            DateTime approvedOn)
        {

            var safetyKaizenDetails = await _repo.GetSafetyKaizenRequestById(orgId, safetyKaizenId)
                                       .ConfigureAwait(false);

            var currentOrganisationDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);

            var approverName = new UsersRepo(_conn).GetUserDisplayName(approverId);


            var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

            var notificationObject = new Event(Models.Events.SAFETY_KAIZEN_APPROVED_INFORM_TO_CREATOR_NOTIFICATION.ToString());
            // The recipient is the stored initiator id, sent as text.
            notificationObject.Add("CreatorId", safetyKaizenDetails.InitiatedBy.ToString());
            notificationObject.Add("ApproverName", approverName);
            notificationObject.Add("SafetyKaizenId", safetyKaizenDetails.Id.ToString());
            notificationObject.Add("SafetyKaizenUid", safetyKaizenDetails.Uid.ToString());
            notificationObject.Add("SiteName", safetyKaizenDetails.SiteName);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("ApprovedOn", DateConversionHelper.ConvertDateTimeToLocalString(approvedOn, timeZone));
            notificationObject.Add("OrgId", orgId);

            LogInfo("Pushing SafetyKaizen Approved Inform to Creator Notification Event to NSQ");
            LogInfo("NotificationObject: {@Object}", notificationObject);
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }



        /// <summary>
        /// Sets PendingWith on each kaizen. Unapproved active main approvers (who work in parallel)
        /// take priority. When none remain, the lowest-Sequence unapproved active approver is used.
        /// When ShowPendingWithMe is set, only kaizens that wait on filter.UserId are returned.
        /// </summary>
        public async Task<List<CreateSafetyKaizenResponseDTO>> GetAllSafetyKaizenPendingWithList(List<CreateSafetyKaizenResponseDTO> safetyKaizenList, int orgId, SafetyKaizenFilterDTO safetyKaizenFilter)
        {
            // Null or empty input is returned unchanged, so callers may get null back.
            if (safetyKaizenList == null || !safetyKaizenList.Any())
            {
                return safetyKaizenList;
            }
            // A null filter is replaced with a new default one, so the property reads below do not
            // throw.
            if (safetyKaizenFilter == null)
            {
                safetyKaizenFilter = new SafetyKaizenFilterDTO();
            }
            var safetyKaizenIds = safetyKaizenList.Select(x => x.Id).ToList();

            // One query fetches approvers for every kaizen on the page, and each kaizen then
            // filters that list in memory.
            var allApprovers = await _repo.GetApproversBySafetyKaizenIds(safetyKaizenIds, orgId);

            var approversBySafetyKaizenId = allApprovers
                .ToList();

            var resultList = new List<CreateSafetyKaizenResponseDTO>();

            foreach (var safetyKaizen in safetyKaizenList)
            {
                // Get all approvers for this specific safety kaizen
                var approvers = approversBySafetyKaizenId
                    .Where(x => x.SafetyKaizenId == safetyKaizen.Id)
                    .ToList();

                var pendingWithNames = new List<string>();
                bool isUserPending = false;

                // First, try to find unapproved MainApprover (Level 0)
                var mainApproversParallel = approvers
                    .Where(x => x.SafetyKaizenApproverLevel == SafetyKaizenApproverLevel.LevelOne && x.Status == RecordStatus.Active && !x.IsApproved)
                    .ToList();

                if (mainApproversParallel.Any())
                {
                    // Has unapproved MainApprovers, use them for PendingWith
                    foreach (var parallelApprover in mainApproversParallel)
                    {
                        // A user id of 0 or less marks a role-based approver, whose role name is
                        // shown instead. Role entries never count as pending with the current
                        // user.
                        if (parallelApprover.UserId > 0)
                        {
                            pendingWithNames.Add(parallelApprover.UserName);
                            if (safetyKaizenFilter.ShowPendingWithMe && safetyKaizenFilter.UserId.HasValue && parallelApprover.UserId == safetyKaizenFilter.UserId.Value)
                            {
                                isUserPending = true;
                            }
                        }
                        else if (parallelApprover.MimetoRoleId.HasValue)
                        {
                            pendingWithNames.Add(parallelApprover.MimetoRoleName);
                        }
                    }
                }
                else
                {
                    // No unapproved MainApprovers, find unapproved Approver (Level 1)
                    var sequentialApprover = approvers
                        .Where(x => x.SafetyKaizenApproverLevel == SafetyKaizenApproverLevel.LevelTwo && x.Status == RecordStatus.Active)
                        .OrderBy(x => x.Sequence)
                        .FirstOrDefault(x => !x.IsApproved);

                    if (sequentialApprover != null)
                    {
                        if (sequentialApprover.UserId > 0)
                        {
                            pendingWithNames.Add(sequentialApprover.UserName);
                            if (safetyKaizenFilter.ShowPendingWithMe && safetyKaizenFilter.UserId.HasValue && sequentialApprover.UserId == safetyKaizenFilter.UserId.Value)
                            {
                                isUserPending = true;
                            }
                        }
                        else if (sequentialApprover.MimetoRoleId.HasValue)
                        {
                            pendingWithNames.Add(sequentialApprover.MimetoRoleName);
                        }
                    }
                }

                // Assign the names to the PendingWith field
                safetyKaizen.PendingWith = string.Join(", ", pendingWithNames);

                // Check if this safety kaizen is pending with the current user
                if (safetyKaizenFilter.ShowPendingWithMe && safetyKaizenFilter.UserId.HasValue && isUserPending)
                {
                    resultList.Add(safetyKaizen);
                }
                else if (!safetyKaizenFilter.ShowPendingWithMe)
                {
                    resultList.Add(safetyKaizen);
                }
            }

            return resultList;
        }


        /// <summary>
        /// Dashboard counts for one site. The org's time zone turns the filter's local dates into a
        /// UTC range, the repository counts kaizens, and CompletedPssr is then filled from a
        /// separate count with the same filter.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenCounts(int orgId, int siteId, DashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (filter == null)
                {
                    filter = new DashboardCountFilters();
                }
                var orgRepo = new OrganisationRepo(_conn);
                string timeZone = orgRepo.GetTimeZoneByOrgId(orgId);
                // Throws TimeZoneNotFoundException if the stored id is not a Windows time-zone id.
                TimeZoneInfo orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);

                ApplyDateFilters(filter, orgTimeZone);

                var counts = await _repo.GetDashboardSafetyKaizenCounts(orgId, siteId, filter);




                
                var completedPssr = await _repo.GetCompletedPssrCount(orgId, siteId, filter);
                counts.CompletedPssr = completedPssr;

                response.Status = ResponseStatus.Success;
                response.Data = new { Counts = counts };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(GetSafetyKaizenCounts));

            }

            return response;
        }

        /// <summary>
        /// Dashboard counts across sites. An empty site filter becomes the caller's accessible
        /// sites. With CurrentUserId set, only that user's counts are returned; otherwise the
        /// response holds per-site counts plus summed totals.
        /// </summary>
        public async Task<BaseResponse> GetMultiSiteSafetyKaizenCounts(int orgId, MultiDashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (filter == null)
                {
                    filter = new MultiDashboardCountFilters();
                }
                var orgRepo = new OrganisationRepo(_conn);
                string timeZone = orgRepo.GetTimeZoneByOrgId(orgId);
                TimeZoneInfo orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);

                // If no SiteIds provided, use all accessible sites
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // Dates are converted after the site filter is filled and before either query uses
                // the filter.
                ApplyDateFilters(filter, orgTimeZone);

                // In this branch Data holds only Counts, with no per-site list and no aggregates.
                if (filter.CurrentUserId != null)
                {
                    var counts = await _repo.GetDashboardSafetyKaizenCountsForUser(orgId, filter.CurrentUserId.Value, filter);
                    response.Data = new { Counts = counts };
                }
                else
                {
                    var sites = await _repo.GetMultiDashboardSafetyKaizenCounts(orgId, filter);

                    // The totals are sums over the per-site counts. A kaizen that is counted under
                    // more than one site would be counted more than once.
                    var totalSafetyKaizenAggregated = sites.Sum(x => x.Counts.TotalSafetyKaizen);
                    var completedSafetyKaizenAggregated = sites.Sum(x => x.Counts.CompletedSafetyKaizen);
                    var inProgressSafetyKaizenAggregated = sites.Sum(x => x.Counts.InProgressSafetyKaizen);
                    var completedPssrAggregated = sites.Sum(x => x.Counts.CompletedPssr);

                    response.Data = new MultiSiteSafetyKaizenDashboardCountsResponseDTO
                    {
                        Sites = sites,
                        TotalSafetyKaizenAggregated = totalSafetyKaizenAggregated,
                        CompletedSafetyKaizenAggregated = completedSafetyKaizenAggregated,
                        InProgressSafetyKaizenAggregated = inProgressSafetyKaizenAggregated,
                        CompletedPssrAggregated = completedPssrAggregated
                    };
                }


                response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: nameof(GetMultiSiteSafetyKaizenCounts));
            }

            return response;
        }

        /// <summary>
        /// Turns the org-local dates into a UTC range: FromDate becomes local 00:00 and ToDate
        /// becomes local 23:59:59.9999999. For example, 5 March in UTC+05:30 gives 4 March 18:30
        /// UTC to 5 March 18:29:59.9999999 UTC. The incoming values are read as local dates and
        /// their time part is dropped.
        /// </summary>
        private void ApplyDateFilters(DashboardCountFilters filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                var localFrom = filter.FromDate.Value.Date; // Start of org's day
                // ConvertTimeToUtc throws ArgumentException when the value's Kind is Utc and the
                // zone is not UTC, or when its Kind is Local and the zone is not the server's
                // local zone. .Date keeps the incoming Kind.
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(localFrom, orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                // A ToDate of 5 March becomes 5 March 23:59:59.9999999 local time, one tick before
                // the next day, so the whole day is included.
                var localTo = filter.ToDate.Value.Date.AddDays(1).AddTicks(-1); // End of org's day
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(localTo, orgTimeZone);
            }
        }




        /// <summary>
        /// Returns categories for a dropdown, optionally limited to one user. A missing, zero or
        /// negative UserId is passed as null, and a null filter is replaced with a default one.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenCategoriesDropDown(int orgId, SafetyKaizenCategoryFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var organisation = await orgRepo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                if (filter == null)
                {
                    filter = new SafetyKaizenCategoryFilterDTO();
                }

                int? userId = (filter.UserId.HasValue && filter.UserId.Value > 0)
                ? filter.UserId : null;

                var categories = await _repo.GetSafetyKaizenCategoriesDropDownAsync(orgId,userId);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    SafetyKaizenCategories = categories
                };
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: nameof(GetSafetyKaizenCategoriesDropDown));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Notifies the initiator, the acting user and every user in the org's RoleBasedFlow roles.
        /// Recipients are kept in a set, so duplicates are removed. Any status other than Rejected
        /// uses the Validated event.
        /// </summary>
        private async Task SendSafetyKaizenUpdateNotificationAsync(int safetyKaizenId, int statusId, int orgId, string statusName, string comment)
        {
            LogInfo($"Preparing to send SafetyKaizen '{statusName}' status change notification.");

            var safetyKaizenInfo = await _repo.GetSafetyKaizenRequestById(orgId, safetyKaizenId);
            var currentOrganisationDetails = await new OrganisationRepo(_conn).GetOrgById(orgId);
            var currentUserId = _currentUserDetails.CurentUserId;

            var userIds = new HashSet<int>();
            // A non-positive initiator id is skipped, but the acting user is always added.
            if (safetyKaizenInfo.InitiatedBy > 0)
                userIds.Add(safetyKaizenInfo.InitiatedBy);

            userIds.Add(currentUserId);

            // Role users are merged into the same set, so someone who is both the initiator and a
            // role member gets one entry.
            await AddRoleFlowUsersAsync(orgId, userIds);

            // Recipients go out as a JSON array string in RecipientIds, in set order rather than
            // sorted.
            var notifiedUserIdsJson = JsonConvert.SerializeObject(userIds.ToList());

            // The "Validated" text is used only when the status id no longer resolves.
            var statusForNotification = _repo.GetSafetyKaizenStatusById(statusId, orgId)?.Name ?? "Validated";
            var usersRepo = new UsersRepo(_conn);
            // CreatedByName is the initiator's name, even when the acting user is someone else.
            var userName = usersRepo.GetUserNameById(safetyKaizenInfo.InitiatedBy);

            string eventName;
            if (statusName == SafetyKaizenStatusEnum.Validated.ToString())
            {
                eventName = Models.Events.NOTIFICATION_FOR_SAFETY_KAIZEN_VALIDATED.ToString();
            }
            else if (statusName == SafetyKaizenStatusEnum.Rejected.ToString())
            {
                eventName = Models.Events.NOTIFICATION_FOR_SAFETY_KAIZEN_REJECTED.ToString();
            }
            else
            {
                eventName = Models.Events.NOTIFICATION_FOR_SAFETY_KAIZEN_VALIDATED.ToString();
            }

            var notificationObject = new Event(eventName);
            notificationObject.Add("SafetyKaizenId", safetyKaizenId.ToString());
            notificationObject.Add("RecipientIds", notifiedUserIdsJson);
            notificationObject.Add("SiteName", safetyKaizenInfo.SiteName);
            notificationObject.Add("SafetyKaizenUid", safetyKaizenInfo.Uid);
            notificationObject.Add("OrgId", orgId);
            notificationObject.Add("OrganisationName", currentOrganisationDetails.OrganisationName);
            notificationObject.Add("CreatedByName", userName);
            notificationObject.Add("Status", statusForNotification);
            // Comment may be null when the update request carries no comment.
            notificationObject.Add("Comment", comment);

            LogInfo($"NotificationObject: {JsonConvert.SerializeObject(notificationObject)}");
            LogInfo($"Pushing SafetyKaizen '{statusForNotification}' notification to NSQ for SafetyKaizenId: {safetyKaizenId}");

            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }
        /// <summary>
        /// Recipients come only from RoleBasedFlow roles. With no roles configured, the event is
        /// still queued with an empty recipient list.
        /// </summary>
        private async Task SendSafetyKaizenSubmitNotificationAsync(int safetyKaizenId, int orgId)
        {
            LogInfo($"Preparing to send SafetyKaizen 'Created' notification.");

            var safetyKaizen = await _repo.GetSafetyKaizenRequestById(orgId, safetyKaizenId);

            var usersRepo = new UsersRepo(_conn);
            // CreatedByName is the initiator's name.
            var createdByName = usersRepo.GetUserNameById(safetyKaizen.InitiatedBy);
            var org = await new OrganisationRepo(_conn).GetOrgById(orgId);

            var userIds = new HashSet<int>();
            // Only RoleBasedFlow users are recipients. Neither the initiator nor the acting user
            // is added here.
            await AddRoleFlowUsersAsync(orgId, userIds);

            var notificationUserList = userIds.ToList();
            var notifiedUserIdsJson = JsonConvert.SerializeObject(notificationUserList);

            var notificationObject = new Event(Models.Events.NOTIFICATION_FOR_SAFETY_KAIZEN_CREATED.ToString());
            notificationObject.Add("SafetyKaizenId", safetyKaizenId.ToString());
            notificationObject.Add("RecipientIds", notifiedUserIdsJson);
            notificationObject.Add("SiteName", safetyKaizen.SiteName);
            notificationObject.Add("SafetyKaizenUid", safetyKaizen.Uid);
            notificationObject.Add("OrgId", orgId);
            // A missing organisation sends a null name instead of throwing.
            notificationObject.Add("OrganisationName", org?.OrganisationName);
            notificationObject.Add("CreatedByName", createdByName);
            LogInfo($"NotificationObject: {JsonConvert.SerializeObject(notificationObject)}");

            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }


        /// <summary>
        /// Adds users from the role ids in the "RoleBasedFlow" page flag. Missing preferences, a
        /// missing flag or an empty role list add no one; malformed JSON throws.
        /// </summary>
        private async Task AddRoleFlowUsersAsync(int orgId, HashSet<int> userIds)
        {
            var orgRepo = new OrganisationRepo(_conn);
            var organisationPreferences = await orgRepo.GetOrganisationPreferences(orgId);

            if (organisationPreferences != null && !string.IsNullOrWhiteSpace(organisationPreferences.PageFlags))
            {

                // PageFlags is read as a JSON array of objects, and the first object with a
                // RoleBasedFlow key is used.
                var pageFlagsSettings = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);
                var roleBasedFlowSetting = pageFlagsSettings.FirstOrDefault(p => p.ContainsKey("RoleBasedFlow"));

                if (roleBasedFlowSetting?["RoleBasedFlow"] != null)
                {
                    // The flag value is re-serialised and read as integers, so [3,7] gives role
                    // ids 3 and 7. Entries that are not integers throw.
                    var roles = JsonConvert.DeserializeObject<List<int>>(roleBasedFlowSetting["RoleBasedFlow"].ToString());
                    if (roles != null && roles.Count > 0)
                    {
                        // UnionWith adds only ids that are not already in the set.
                        var roleBasedUsers = new HashSet<int>(_usersRepo.GetUsersIdByRoleIds(orgId, roles));
                        userIds.UnionWith(roleBasedUsers);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the children of the "Sections" token of stored checks JSON, or null when the
        /// text is blank or has no Sections. Invalid JSON throws.
        /// </summary>
        private static List<JToken> ParseSectionsToList(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            var sectionsToken = JObject.Parse(json).SelectToken("Sections");
            if (sectionsToken == null) return null;

            // The children of a Sections array are its section objects. If Sections is an object,
            // they are its properties instead.
            return sectionsToken.Children().ToList();
        }
        /// <summary>
        /// Extracts section tokens from the request checks. An object yields the children of its
        /// Sections, and any other token yields its own children. {"Sections":[a,b]} and [a,b] both
        /// give [a,b]. An object without Sections gives null, while a plain value such as a string
        /// gives an empty list, which is not null.
        /// </summary>
        private static List<JToken> ParseSectionsFromJToken(JToken token)
        {
            if (token == null) return null;

            var sectionsToken = token.Type == JTokenType.Object ? token.SelectToken("Sections") : token;
            if (sectionsToken == null) return null;

            return sectionsToken.Children().ToList();
        }

    }
}
