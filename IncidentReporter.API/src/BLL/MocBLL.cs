/*
 * Serves Management of Change (MOC) requests: it lists an organisation's MOC statuses, stores
 * files uploaded against a MOC history entry, builds the full detail payload for one MOC, and
 * validates submitted checks and create input against data held in the database. Each instance
 * creates one MySqlConnection and passes that same connection object to MocRepo and to every
 * OrganisationRepo, UsersRepo and InspectionsRepo a method creates. Most public methods return a
 * BaseResponse that starts as Fail. Failed lookups turn it into Error with a 404, the normal path
 * sets Success, and caught exceptions are logged through LogError and reported as Error.
 */
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL;

using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Configuration;
using NLog;
using AutoMapper;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.API.BLL
{
    public partial class MocBLL : BaseBLL
    {
        /// <summary>
        /// Built on the shared _conn in the constructor, so its queries run over the same
        /// connection object as the other repos created here.
        /// </summary>
        private readonly MocRepo _repo;
        /// <summary>
        /// Supplies the CreatedBy user id written on new attachment rows.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly MySqlConnection _conn;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly AuditLogHelper _auditLogHelper;

        private readonly string _connectionString;
        /// <summary>
        /// The connection string is consumed immediately to build the connection and repo, so one
        /// instance is tied to one database for its lifetime.
        /// </summary>
        public MocBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new MocRepo(_conn);
            _auditLogHelper = new AuditLogHelper();
        }

        #region Get MOC Metadata
        /// <summary>
        /// Fetches MOC statuses for the given organisation
        /// </summary>
        public async Task<BaseResponse> GetMocStatuses(int orgId)
        {
            // Stays Fail unless a later branch overrides it; the caller can tell a missing
            // organisation (Error plus 404) from a thrown exception (Error with no status code
            // set).
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The organisation is checked first so an unknown orgId gives a 404 rather than an
                // empty status list.
                var organisationExists = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisationExists == null)
                {
                    response.Message = "No organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                var statuses = await _repo.GetMocStatusesByOrgId(orgId);
                response.Data = new BaseResponseData { MocStatuses = statuses };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the log; the caller receives a generic
                // message.
                LogError(ex, null, "GetMocStatuses");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// The files come from the current HTTP request, not from parameters. Checks run in order:
        /// organisation, then MOC within that organisation, then history entry within that MOC.
        /// Every file is converted and size-checked before any is saved, so one bad file rejects
        /// the upload with nothing written. On success Data holds the saved relative paths.
        /// </summary>
        public async Task<BaseResponse> UploadMocHistoryAttachments(int orgId, int mocId,int mocHistoryId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<Attachment> attachments = new List<Attachment>();
            Attachment attachment = null;
            List<string> FilePaths = new List<string>();

            try
            {
                var organisationExists = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisationExists == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Synchronous call scoped by orgId, so a MOC id belonging to another organisation
                // is reported as not found.
                var mocExists = _repo.MocRequestExists(mocId, orgId);
                if (!mocExists)
                {
                    response.Message = "MOC Request not found";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The history entry must belong to mocId, not just exist.
                var historyExists = _repo.MocHistoryExists(mocHistoryId, mocId);
                if (!historyExists)
                {
                    response.Message = "MOC History not found";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Loaded once and reused for every file, since the size limit depends on each
                // attachment's type and these settings.
                var orgSettings = await new OrganisationRepo(_conn).GetOrganisationSettings(orgId);

                for (int i = 0; i < System.Web.HttpContext.Current.Request.Files.Count; i++)
                {
                    attachment = AttachmentsHelper.ConvertToAttachment(System.Web.HttpContext.Current.Request.Files[i]);
                    // Returns with status still Fail and no HTTP status code; no file has been
                    // saved at this point.
                    if (attachment == null || attachment.AttachmentType == null)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    // AttachmentType was checked non-null just above, so GetValueOrDefault always
                    // yields the real type here.
                    if (!AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.GetValueOrDefault(), attachment.FileSize, orgSettings))
                    {
                        response.Message = "File size exceeds the allowed limit";
                        return response;
                    }
                    attachments.Add(attachment);
                }

                var attachmentModels = new List<MocHistoryAttachmentDBO>();
                // With no files in the request this block is skipped. The insert below still runs
                // with an empty list, and the result is Success with an empty path list.
                if (attachments.Count > 0)
                {
                    // Target folder comes from the MOC_HISTORY_ATTACHMENTS_FOLDER app setting and
                    // is combined with orgId by SaveAttachment.
                    string folder = ConfigurationManager.AppSettings["MOC_HISTORY_ATTACHMENTS_FOLDER"];
                    for (int i = 0; i < attachments.Count; i++)
                    {
                        // Files are written one at a time. If, say, the third save returns an
                        // empty path, the first two remain on disk but no rows are inserted,
                        // because the insert runs only after this loop.
                        attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], folder, orgId);

                        if (string.IsNullOrWhiteSpace(attachments[i].RelativePath))
                        {
                            response.Message = "Attachment Path Cannot be null.";
                            return response;
                        }

                        // Each row links the file to the history entry through
                        // EntityType.MocHistory and the mocHistoryId.
                        attachmentModels.Add(new MocHistoryAttachmentDBO
                        {
                            AttachmentTypeName = attachments[i].AttachmentType.ToString(),
                            Path = attachments[i].RelativePath,
                            EntityType = EntityType.MocHistory,
                            EntityId = Convert.ToInt32(mocHistoryId),
                            Created = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            FileName = attachments[i].FileName
   
                        });
                        FilePaths.Add(attachments[i].RelativePath);

                    }

                }
                // All rows are inserted in one call after every file has been saved successfully.
                _repo.InsertMocHistoryAttachments(attachmentModels);

                response.Status = ResponseStatus.Success;
                response.Data = FilePaths;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UploadMocHistoryAttachments");
            }

            return response;
        }
        #endregion

        /// <summary>
        /// Fetches MOC by id 
        /// </summary>


        public async Task<BaseResponse> GetMocById(int orgId, int mocId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The lookup is scoped by both orgId and mocId, so a MOC from another organisation
                // yields null and the 404 below.
                var mocData = await _repo.GetMocRequestById(orgId, mocId);


                if (mocData == null)
                {
                    response.Message = "No MOC found for the given ID.";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Uses the organisation id stored on the MOC to resolve the status name.
                var statusName = _repo.GetStatusName(mocData.OrganisationId, mocData.MocStatusId);

                var approvers = await _repo.GetMocApproversWithStatusById(mocId);
                foreach (var approver in approvers)
                {
                    // Approval takes precedence: an approver who has approved is Approved even if
                    // clarifications are still pending.
                    if (approver.IsApproved)
                    {
                        approver.ApproverStatus = MocApproverStatus.Approved;
                    }
                    else if (approver.TotalClarifications > 0)
                    {
                        // An approver who has not approved but has clarifications is SeekClarification
                        // while any clarification is still pending, and NotApproved once all are
                        // answered. For example, 3 total with 1 pending gives SeekClarification, and 3
                        // total with 0 pending gives NotApproved.
                        approver.ApproverStatus = approver.PendingClarifications > 0
                            ? MocApproverStatus.SeekClarification
                            : MocApproverStatus.NotApproved;
                    }
                    else
                    {
                        // An approver with no approval and no clarifications is also reported as
                        // NotApproved, the same as one whose clarifications are all answered.
                        approver.ApproverStatus = MocApproverStatus.NotApproved;
                    }
                }

                // The related lists are fetched one after another on the shared connection;
                // reminders and the user name are synchronous calls.
                var mocChecks = await _repo.GetMocChecksByMocId(mocId);
                var reminderConfigs = _repo.GetMocRemindersByMocId(mocId);
                var userName = new UsersRepo(_conn).GetUserNameById(mocData.InitiatedBy);

                // ConfigureAwait(false) lets the rest of the method run off the request context,
                // which is fine because nothing after this reads HttpContext.
                var detailedClarifications = await _repo.GetClarificationsByMocId(mocId)
                    .ConfigureAwait(false);
                // Final response payload
                var result = new GetMocResponseDTO
                {
                    Id = mocData.Id,
                    Uid = mocData.Uid,
                    OrganisationId = mocData.OrganisationId,
                    SiteId = mocData.SiteId.Value,
                    SiteName = mocData.SiteName,
                    Location = mocData.Location ?? string.Empty,
                    DepartmentId = mocData.DepartmentId,
                    DepartmentName = mocData.DepartmentName,
                    CategoryId = mocData.CategoryId,
                    CategoryName = mocData.CategoryName,
                    InitiatedBy = mocData.InitiatedBy,
                    InitiatedByName = mocData.InitiatedByName,
                    MocStatusId = mocData.MocStatusId,
                    MocStatusName = statusName,
                    CreatedOn = mocData.CreatedOn,
                    Checks = mocChecks,
                    Approvers = approvers,
                    DueDate = mocData.DueDate,
                    MocReminders = reminderConfigs,
                    MocClarifications = detailedClarifications,
                    Description = mocData.Description,
                    AssociatedPssrId = mocData.AssociatedPssrId
                };

                response.Status = ResponseStatus.Success;
                response.Data = result;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // Unlike the other methods here, the raw exception message is returned to the
                // caller. For example, a null SiteId makes .Value throw, and that error text ends
                // up in the response.
                response.Message = ex.Message;
                LogError(ex, null, "GetMocById");
            }
            return response;
        }
        /// <summary>
        /// Returns null when the value fits the expected type, otherwise an error message. A blank
        /// expectedType or "string" accepts anything, and matching ignores case, so "Number" with
        /// "-3.5" passes. "1e5", ".5" and a null value (treated as "") all fail the number test.
        /// "TRUE" passes boolean, and an unknown type such as "date" returns an unsupported-type
        /// message.
        /// </summary>
        private string ValidateValueType(string expectedType, string actualValue)
        {
            if (string.IsNullOrWhiteSpace(expectedType))
            {
                return null;
            }

            switch (expectedType.ToLower())
            {
                case "string":
                    return null;

                case "boolean":
                    return System.Text.RegularExpressions.Regex.IsMatch(actualValue ?? "", @"^(true|false)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                        ? null
                        : "Value must be a boolean ('true' or 'false').";

                case "number":
                    return System.Text.RegularExpressions.Regex.IsMatch(actualValue ?? "", @"^-?\d+(\.\d+)?$")
                        ? null
                        : "Value must be numeric.";

                default:
                    return $"Unsupported value type '{expectedType}' in schema.";
            }
        }


        /// <summary>
        /// Collects every problem rather than stopping at the first; an empty list means the checks
        /// are valid. All check types are loaded and their JSON schemas parsed first, so a broken
        /// schema is reported even when no submitted check uses that type.
        /// </summary>
        public async Task<List<string>> ValidateMocChecksAsync(MocChecksRequestDTO checksData)
        {
            var errors = new List<string>();
            InspectionsRepo _inspectionRepo = new InspectionsRepo(_conn);

            var checkTypes = await _repo.GetAllCheckTypes();

            // Deserialize configSchemaString into object
            foreach (var ct in checkTypes)
            {
                // A type with no schema text keeps ConfigSchema null, and any check using it later
                // gets the "No schema defined" error.
                if (!string.IsNullOrWhiteSpace(ct.ConfigSchemaString))
                {
                    try
                    {
                        // A parse failure also leaves ConfigSchema null, so a check of that type
                        // adds a second error beyond the invalid-JSON one.
                        ct.ConfigSchema = Newtonsoft.Json.JsonConvert.DeserializeObject<CheckTypeConfigSchema>(ct.ConfigSchemaString);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Invalid config JSON for check type '{ct.Name}': {ex.Message}");
                    }
                }
            }


            foreach (var section in checksData.Sections)
            {
                foreach (var check in section.Checks)
                {
                    // Find check type
                    var resolvedCheckType = checkTypes.FirstOrDefault(ct =>
                        ct.Name.Equals(check.Type, StringComparison.OrdinalIgnoreCase));

                    if (resolvedCheckType == null)
                    {
                        errors.Add($"Unknown check type '{check.Type}' for check '{check.Check}'.");
                        continue;
                    }

                    if (resolvedCheckType.ConfigSchema == null)
                    {
                        errors.Add($"No schema defined for check type '{check.Type}'.");
                        continue;
                    }

                    // Use schema directly from DB
                    var schema = resolvedCheckType.ConfigSchema;

                    // The check was resolved by name, so this compares the type recorded inside
                    // the schema JSON with that name.
                    if (!string.Equals(schema.Type, check.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add($"'{check.Check}': Type mismatch with schema: '{check.Type}' vs '{schema.Type}'.");
                    }

                    // The schema's Value field names the expected value type; the check's value is
                    // stringified, and null becomes null, which ValidateValueType treats as "".
                    var valueError = ValidateValueType(schema.Value, check.Value?.ToString());
                    if (!string.IsNullOrEmpty(valueError))
                    {
                        errors.Add($"'{check.Check}': {valueError}");
                    }

                    // A single check can produce several errors, because none of these checks
                    // skips the rest; for example, a bad value plus IsMandatory 2 gives two
                    // entries.
                    if (check.IsMandatory != 0 && check.IsMandatory != 1)
                    {
                        errors.Add($"'{check.Check}': IsMandatory must be 0 or 1.");
                    }

                   
                }
            }

            return errors;
        }


        #region Private Methods
        /// <summary>
        /// Checks run in order: organisation, then category, then status, and the first failure is
        /// returned. Category and status are looked up within the request's organisation, so ids
        /// from another organisation fail. On success the resolved names are returned so callers
        /// need not query them again.
        /// </summary>
        private async Task<MocInputValidation> ValidateMocInput(CreateMocRequestDTO request)
        {
            var organisationExists = await new OrganisationRepo(_conn).GetOrgById(request.OrganisationId);
            if (organisationExists == null)
            {
                return new MocInputValidation { IsValid = false, Message = "No Organisation found for given orgId" };
            }


            var categoryName = _repo.GetCategoryName(request.OrganisationId, request.CategoryId);
            if (string.IsNullOrEmpty(categoryName))
            {
                return new MocInputValidation { IsValid = false, Message = "Invalid CategoryId for this organisation" };
            }

            var statusName = _repo.GetStatusName(request.OrganisationId, request.MocStatusId);
            if (string.IsNullOrEmpty(statusName))
            {
                return new MocInputValidation { IsValid = false, Message = "Invalid MocStatusId for this organisation" };
            }

            return new MocInputValidation { IsValid = true, CategoryName = categoryName, StatusName = statusName };
        }
        #endregion
    }
}
