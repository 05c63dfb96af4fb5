/*
 * Manages per-organisation template configuration records keyed by module, category, section and
 * template usage, with add, update and filtered listing operations. Each public method validates
 * its input, checks that the organisation exists through OrganisationRepo, and then reads or
 * writes through OrgModuleJsReportTemplateRepo. Results are wrapped in a BaseResponse that starts
 * as Fail, becomes Success at the end of the happy path, and becomes Error with a logged exception
 * on any throw. The connection string and current user details are set once in the constructor and
 * shared by every call; the user id fills the audit columns. Two private helpers normalise
 * template usage and file extensions before values are stored or used as filters.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.JsReportTemplates;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public class JsReportTemplatesBll : BaseBLL
    {
        private readonly string _connectionString;
        /// <summary>
        /// Supplies CurentUserId, which is written to CreatedBy and ModifiedBy on add and to
        /// ModifiedBy on update.
        /// </summary>
        private readonly RequestParams _currentUserDetails;

        public JsReportTemplatesBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Returns null when the context is valid, otherwise an error message that AddTemplateAsync
        /// turns into a 404. The organisation lookup uses the connection string, while the module
        /// check runs on the connection opened here.
        /// </summary>
        private async Task<string> ValidateContextAsync(int orgId, int moduleId)
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                OrganisationRepo orgRepo = new OrganisationRepo(_connectionString);
                var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    return "No Organisation found for given orgId";
                }

                ModuleTriggerConfigsRepo moduleRepo = new ModuleTriggerConfigsRepo(conn);
                // A moduleId of 500 skips the module existence check, so it is accepted for any
                // organisation that exists.
                if (moduleId != 500)
                {
                    bool moduleExists = await moduleRepo.IsValidModuleIdAsync(moduleId, conn, null).ConfigureAwait(false);
                    if (!moduleExists)
                    {
                        return "No module found for given moduleId";
                    }
                }

                return null;
            }
        }

        public async Task<BaseResponse> AddTemplateAsync(int orgId, AddJsReportTemplateRequestDto request)
        {
            // Starting as Fail means each early return only has to set a message and, where
            // relevant, an HTTP status code.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // ModuleId must be positive, but CategoryId only has to be non-negative, so a
                // CategoryId of 0 passes this check.
                if (request == null || request.ModuleId <= 0 || request.CategoryId < 0)
                {
                    response.Message = "Invalid request. ModuleId and CategoryId are mandatory.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Usage ends up either null or a trimmed value. The ordinal comparison below is
                // case-sensitive, so " gate_pass_image " passes but "Gate_Pass_Image" is rejected
                // with a 400.
                string normalizedTemplateUsage = NormalizeTemplateUsage(request.TemplateUsage);

                if (normalizedTemplateUsage != null &&
                    !string.Equals(normalizedTemplateUsage, "gate_pass_image", StringComparison.Ordinal))
                {
                    response.Message = "Invalid request.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                string contextError = await ValidateContextAsync(orgId, request.ModuleId).ConfigureAwait(false);
                if (contextError != null)
                {
                    response.Message = contextError;
                    response.HttpStatusCode = 404;
                    return response;
                }

                OrgModuleJsReportTemplateRepo repo = new OrgModuleJsReportTemplateRepo(_connectionString);

                // The duplicate check uses all five key values, including the normalised usage,
                // and only considers active templates.
                var existingTemplate = await repo.GetActiveTemplateByOrgModuleAndCategoryAsync(
                    orgId,
                    request.ModuleId,
                    request.CategoryId,
                    request.SectionId,
                    normalizedTemplateUsage).ConfigureAwait(false);

                // A duplicate returns with Fail status and this message; no HTTP status code is
                // assigned at this point.
                if (existingTemplate != null)
                {
                    response.Message = "Duplicate template configuration. A template already exists for this Module and Category.";
                    return response;
                }

                // A single timestamp and user id are read once so that the created and modified
                // audit fields are identical on a new row.
                DateTime currentUtc = DateTime.UtcNow;
                int currentUserId = _currentUserDetails.CurentUserId;

                // The file extension is normalised with no fallback, so a blank value is stored as
                // ".pdf".
                var dbo = new IncidentReporter.DAL.Models.OrgModuleJsReportTemplateDbo
                {
                    OrganisationId = orgId,
                    ModuleId = request.ModuleId,
                    CategoryId = request.CategoryId,
                    SectionId = request.SectionId,
                    TemplateUsage = normalizedTemplateUsage,
                    TemplateName = request.TemplateName,
                    TemplateId = request.TemplateId,
                    TemplateVersion = request.TemplateVersion,
                    FileExtension = NormalizeFileExtension(request.FileExtension),
                    CreatedBy = currentUserId,
                    CreatedOn = currentUtc,
                    ModifiedBy = currentUserId,
                    ModifiedOn = currentUtc,
                    Status = request.Status
                };

                // The repository returns the new row id, which is handed back to the caller as
                // Data.Id.
                int templateId = await repo.AddTemplateAsync(dbo).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Template configuration added successfully.";
                response.Data = new { Id = templateId };
            }
            catch (Exception ex)
            {
                // Any exception is reported only as a generic Error message; the details go to
                // LogError alone.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "AddTemplateAsync");
            }
            return response;
        }

        public async Task<BaseResponse> UpdateTemplateAsync(int orgId, int templateId, UpdateJsReportTemplateRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only the request and id are validated here. ModuleId, CategoryId and
                // TemplateUsage are never changed by an update, so they need no checks.
                if (request == null || templateId <= 0)
                {
                    response.Message = "Invalid request.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                OrganisationRepo orgRepo = new OrganisationRepo(_connectionString);
                var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                OrgModuleJsReportTemplateRepo repo = new OrgModuleJsReportTemplateRepo(_connectionString);
                var dbo = await repo.GetTemplateByIdAsync(templateId).ConfigureAwait(false);

                // A template belonging to another organisation is reported exactly like a missing
                // one, so the caller cannot tell the two cases apart.
                if (dbo == null || dbo.OrganisationId != orgId)
                {
                    response.Message = "Template configuration not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The editable fields are overwritten with the request values as given.
                // OrganisationId, ModuleId, CategoryId, TemplateUsage and the Created fields keep
                // their stored values.
                dbo.TemplateName = request.TemplateName;
                dbo.TemplateId = request.TemplateId;
                dbo.TemplateVersion = request.TemplateVersion;
                dbo.SectionId = request.SectionId;
                // A blank extension in the request keeps the stored one. For example, a request
                // value of "" with a stored "docx" gives ".docx", and if both are blank the result
                // is ".pdf".
                dbo.FileExtension = NormalizeFileExtension(request.FileExtension, dbo.FileExtension);
                dbo.Status = request.Status;
                dbo.ModifiedBy = _currentUserDetails.CurentUserId;
                dbo.ModifiedOn = DateTime.UtcNow;

                await repo.UpdateTemplateByIdAsync(dbo).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Template configuration updated successfully.";
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the update write, ends as a generic Error
                // and is logged under this method's name.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateTemplateAsync");
            }
            return response;
        }

        public async Task<BaseResponse> GetTemplatesAsync(int orgId, GetJsReportTemplatesFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo orgRepo = new OrganisationRepo(_connectionString);
                var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                OrgModuleJsReportTemplateRepo repo = new OrgModuleJsReportTemplateRepo(_connectionString);
                // With a null filter, every criterion passed to the repository is null. A blank
                // TemplateUsage is also sent as null rather than as an empty string.
                var dboList = await repo.GetAllTemplatesAsync(
                    orgId,
                    filter?.ModuleId,
                    filter?.CategoryId,
                    filter?.SectionId,
                    filter?.Status,
                    NormalizeTemplateUsage(filter?.TemplateUsage)
                ).ConfigureAwait(false);

                // Rows stored with a blank extension are reported as ".pdf", which matches the
                // default that NormalizeFileExtension applies on write.
                var result = dboList.Select(r => new JsReportTemplateResponseDto
                {
                    Id = r.Id,
                    OrganisationId = r.OrganisationId,
                    ModuleId = r.ModuleId,
                    CategoryId = r.CategoryId,
                    SectionId = r.SectionId,
                    TemplateUsage = r.TemplateUsage,
                    TemplateName = r.TemplateName,
                    TemplateId = r.TemplateId,
                    TemplateVersion = r.TemplateVersion,
                    FileExtension = string.IsNullOrWhiteSpace(r.FileExtension) ? ".pdf" : r.FileExtension,
                    Status = r.Status,
                    CreatedBy = r.CreatedBy,
                    CreatedOn = r.CreatedOn,
                    ModifiedBy = r.ModifiedBy,
                    ModifiedOn = r.ModifiedOn
                }).ToList();

                response.Status = ResponseStatus.Success;
                response.Message = "Template configurations fetched successfully.";
                // The list is wrapped in an object with a Templates property, so an empty result
                // still returns Success with an empty array.
                response.Data = new { Templates = result };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetTemplatesAsync");
            }
            return response;
        }

        /// <summary>
        /// Blank or whitespace-only input gives null, so it never matches a stored usage. For
        /// example, "  gate_pass_image " becomes "gate_pass_image".
        /// </summary>
        private string NormalizeTemplateUsage(string templateUsage)
        {
            if (string.IsNullOrWhiteSpace(templateUsage))
                return null;

            return templateUsage.Trim();
        }

        /// <summary>
        /// The fallback is used only when the input is blank. Traces: "pdf" gives ".pdf", " .docx "
        /// gives ".docx", (null, "xlsx") gives ".xlsx", and (null, null) gives ".pdf".
        /// </summary>
        private string NormalizeFileExtension(string fileExtension, string fallback = null)
        {
            string normalized = string.IsNullOrWhiteSpace(fileExtension) ? fallback : fileExtension.Trim();

            if (string.IsNullOrWhiteSpace(normalized))
                return ".pdf";

            // The leading dot is added only when it is missing, so the result always starts with
            // exactly the dot the caller supplied or one added here.
            if (!normalized.StartsWith("."))
                return "." + normalized;

            return normalized;
        }
    }
}
