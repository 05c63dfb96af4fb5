/*
 * Builds a permit-to-work PDF export and sends validation notices for a permit. ExportPtwPDF loads
 * the permit through the shared repository, fills in its users, checks, job types, history,
 * extensions and role display names, and converts timestamps to the organisation's time zone. It
 * then has ExportPtwPDFHelper write the PDF under the configured exports folder and uploads that
 * file to S3, returning the relative path. GetSectionsGroupedByJobType regroups the parsed check
 * sections by job type for the template. ValidatePermitToWorkAsync fills an HTML template and, for
 * each business user, sends an email plus SMS or push notices depending on the
 * ValidatePermitNotificationMethod app setting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using IncidentReporter.API.Models;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Helpers;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using System.Linq;
using System.Web;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Web.UI;
using Microsoft.Reporting.WebForms;

namespace IncidentReporter.API.BLL
{
    public sealed partial class PtwBLL : BaseBLL
    {
        public async Task<BaseResponse> ExportPtwPDF(int ptwId, int orgId, int? ptwStatusId = null)
        {
            // The response starts as Fail and only becomes Success after the PDF has been written
            // and uploaded, so every early return reports failure.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                PermitToWorkExportDBO ptw = _repo.GetWorkPermitDetailsById(ptwId, orgId);
                // A missing permit is the only case here that sets an HTTP status code (404); the
                // other failures leave it unset.
                if (ptw == null)
                {
                    response.Message = "Permit to work not found for the given permit to work id";
                    response.HttpStatusCode = 404;
                    return response;
                }
                ptw.PtwUsersInvolved = _repo.GetUsersInvolvedByPtwId(ptwId);
                ptw.PtwOtherUsersInvolved = _repo.GetOtherUsersInvolvedByPtwId(ptwId);
                // Closure checks are stored as a JSON string, so a blank or whitespace value
                // leaves the list null instead of an empty list.
                ptw.PtwClosureChecks = !string.IsNullOrWhiteSpace(ptw.StringPtwClosureChecks) ? JsonConvert.DeserializeObject<List<PtwClosureChecksDBO>>(ptw.StringPtwClosureChecks) : null;


                ptw.JobTypes = _repo.GetJobTypesByPtwId(ptwId)
                           .Select(jt => new PermitToWorkJobType
                           {
                               JobTypeId = jt.JobTypeId,
                               JobTypeName = jt.JobTypeName,
                               DocumentNumber=jt.DocumentNumber
                           })
                           .ToList();
                // Names are joined in repository order, so job types "Hot Work" and "Confined
                // Space" give "Hot Work, Confined Space".
                ptw.JobTypeNames = string.Join(", ", ptw.JobTypes.Select(jt => jt.JobTypeName));


                // An export needs at least one job type, because sections are grouped by job type
                // below. With none, the method returns Fail with a message.
                if (ptw.JobTypes == null || !ptw.JobTypes.Any())
                {
                    response.Message = "Jobs Types not found";
                    return response;
                }
                if (ptw != null && !string.IsNullOrEmpty(ptw.PermitToWorkChecksString))
                {
                    ptw.PermitToWorkChecks = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(ptw.PermitToWorkChecksString);
                }
                // The raw JSON is cleared once parsed, so from here on the checks travel with ptw
                // only as the PermitToWorkChecks list.
                ptw.PermitToWorkChecksString = null;
                // This is called after PermitToWorkChecks is filled from PermitToWorkChecksString
                // above, so it sees the stored checks.
                var sectionsGroupedByJobType = GetSectionsGroupedByJobType(ptw);

                // ptwStatusId is optional and is passed through to the repository to narrow the
                // history. Attachments are then loaded with one query per history entry, and an
                // entry with a null Id throws, which the catch turns into an Error response.
                ptw.WorkPermitHistory = _repo.GetWorkPermitHistoryByPermitId(ptwId: ptwId, organisationId: orgId, ptwStatusId: ptwStatusId);
                foreach (var item in ptw.WorkPermitHistory)
                {
                    item.PtwHistoryAttachments = _repo.GetAttachmentsByHistoryId(item.Id.Value);
                }

                // Tertiary status rows are grouped by ExtensionUid, so each extension becomes one
                // entry whose stages keep the row order within that group. Created is formatted
                // without a zone offset, and a null ExtensionChecks value becomes an empty list
                // rather than null.
                ptw.Extensions = _repo.GetPermitToWorkTertiaryStatus(ptwId)
                    .GroupBy(x => x.ExtensionUid)
                    .Select(group => new TertiaryStatusesDTO
                    {
                        ExtensionUid = group.Key,
                        Stages = group.Select(x => new TertiaryStageDTO
                        {
                            UserId = x.UserId,
                            UserName = x.UserName,
                            MobileNumber = x.MobileNumber,
                            Status = x.Status.ToString(),
                            Created = x.Created.ToString("yyyy-MM-ddTHH:mm:ss"),
                            Duration = x.Duration,
                            ExtensionChecks = x.ExtensionChecks != null ? JsonConvert.DeserializeObject<List<PtwExtensionChecks>>(x.ExtensionChecks) : new List<PtwExtensionChecks>()
                        }).ToList()
                    }).ToList();
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

                // Both timestamps must be present, because .Value on a null one throws
                // InvalidOperationException, which ends in the generic error response.
                ptw.CreatedOn = TimeConverter.LocalTime(ptw.CreatedOn.Value, timeZone);
                ptw.ModifiedOn = TimeConverter.LocalTime(ptw.ModifiedOn.Value, timeZone);
                if (ptw == null)
                {
                    response.ErrorCode = ErrorCode.EXPORT_FAILED;
                    return response;
                }
                string directory = ConfigurationManager.AppSettings["PTW_EXPORTS_FOLDER"];
                // Slashes in the UID are replaced so the UID cannot add directory levels to the
                // file name. For example, with a folder setting of "exports" and UID "A/B/7",
                // relativePath becomes exports\Permit_To_Work_A_B_7_<timestamp>.pdf.
                string ptwUID = ptw.PermitToWorkUId.Replace("/", "_");
                string relativePath = Path.Combine(directory, $"{"Permit_To_Work_"}{ptwUID}_{JsReportPdfExportHelper.GetExportTimestamp(timeZone)}{".pdf"}");
                // The "~" prefix makes MapPath resolve the relative path under the web
                // application's root. The PDF is written to that physical path, while relativePath
                // serves as the S3 key and is returned to the caller.
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));

                var org = await organisationRepo.GetOrgById(orgId);
                string banner = org != null ? org.OrganisationBanner : string.Empty;
                string organisationName = org.OrganisationName;
                // Display preferences come from the organisation's own PtwPreferencesJson, while
                // the template file name is read from the separate preferences returned by
                // GetPtwOrganisationPreferences.
                PtwPreferences deserializedPtwPreferences = JsonConvert.DeserializeObject<PtwPreferences>(org.PtwPreferencesJson);
                string templateFile = JsonConvert.DeserializeObject<dynamic>(_repo.GetPtwOrganisationPreferences(orgId)).templateFile;
                var ptwUserDetails = new UserExistsInSiteAndCompanyDBO();

                // A role that already has a user recorded on the permit is treated as existing
                // without a lookup. When all three roles are set, no query runs at all. Otherwise
                // UserExistsInSiteAndCompany fills the flags, and the roles that are present are
                // then forced to true. For example, with IssuedBy and ReviewedBy set but
                // ApprovedBy null, only ApproverExists comes from the lookup.
                if(ptw.IssuedBy is not null && ptw.ApprovedBy is not null && ptw.ReviewedBy is not null)
                {
                    ptwUserDetails.IssuerExists = true; 
                    ptwUserDetails.ApproverExists = true;
                    ptwUserDetails.ReviewerExists = true;
                }
                else if (ptw.IssuedBy is not null && ptw.ReviewedBy is not null)
                {
                    ptwUserDetails = _repo.UserExistsInSiteAndCompany(ptw.SiteId.Value, ptw.CompanyId.Value, ptw.OrganisationId.Value, ptwUserDetails);
                    ptwUserDetails.IssuerExists = true;
                    ptwUserDetails.ReviewerExists = true;
                }
                else if ( ptw.ApprovedBy is not null && ptw.ReviewedBy is not null)
                {
                   ptwUserDetails = _repo.UserExistsInSiteAndCompany(ptw.SiteId.Value, ptw.CompanyId.Value, ptw.OrganisationId.Value, ptwUserDetails);
                    ptwUserDetails.ApproverExists = true;
                    ptwUserDetails.ReviewerExists = true;
                }
                else if (ptw.IssuedBy is not null && ptw.ApprovedBy is not null)
                {
                    ptwUserDetails = _repo.UserExistsInSiteAndCompany(ptw.SiteId.Value, ptw.CompanyId.Value, ptw.OrganisationId.Value, ptwUserDetails);
                    ptwUserDetails.IssuerExists = true;
                    ptwUserDetails.ApproverExists = true;
                }
                else if (ptw.IssuedBy is not null)
                {
                    ptwUserDetails = _repo.UserExistsInSiteAndCompany(ptw.SiteId.Value, ptw.CompanyId.Value, ptw.OrganisationId.Value, ptwUserDetails);
                    ptwUserDetails.IssuerExists = true;
                }
                else if (ptw.ApprovedBy is not null)
                {
                    ptwUserDetails = _repo.UserExistsInSiteAndCompany(ptw.SiteId.Value, ptw.CompanyId.Value, ptw.OrganisationId.Value, ptwUserDetails);
                    ptwUserDetails.ApproverExists = true;
                }
                else if (ptw.ReviewedBy is not null)
                {
                    ptwUserDetails = _repo.UserExistsInSiteAndCompany(ptw.SiteId.Value, ptw.CompanyId.Value, ptw.OrganisationId.Value, ptwUserDetails);
                    ptwUserDetails.ReviewerExists = true;
                }
                else
                {
                    ptwUserDetails = _repo.UserExistsInSiteAndCompany(ptw.SiteId.Value, ptw.CompanyId.Value, ptw.OrganisationId.Value, ptwUserDetails);
                }

                // Role ids 1 to 4 map to requester, issuer, approver and reviewer. First throws if
                // any of them is missing from the preferences, so a permit whose organisation
                // lacks one of these roles cannot be exported and gets the Error response.
                List<PtwPreferencesRoleDTO> exportDisplayNames = ((PtwPreferences)JsonConvert
                    .DeserializeObject<PtwPreferences>(_repo.GetPtwOrganisationPreferences(orgId))).PtwRoleNames;

                ptw.RequesterDisplayName = exportDisplayNames
                            .First(role => role.RoleId == 1).DisplayName;
                ptw.IssuerDisplayName = exportDisplayNames
                    .First(role => role.RoleId == 2).DisplayName;
                ptw.ApproverDisplayName = exportDisplayNames
                    .First(role => role.RoleId == 3).DisplayName;
                ptw.ReviewerDisplayName = exportDisplayNames
                    .First(role => role.RoleId == 4).DisplayName;

                // The PDF must be on disk before the upload, because UploadFileToS3 reads the file
                // from filePath.
                ExportPtwPDFHelper.ExportPtwPDF(ptw, banner, organisationName, filePath, templateFile, timeZone, ptwUserDetails, sectionsGroupedByJobType, deserializedPtwPreferences);
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception exception)
            {
                // Every exception in the export is logged under this method's name, and the caller
                // receives only a generic message with Error status.
                LogError(exception, null, "ExportPtwPDF");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// For each job type, this keeps only the sections whose JobTypeId matches it, so sections
        /// that match no job type are left out of the result. Null sections and checks are dropped,
        /// and null attachment flags, file lists, checks and options become false or empty
        /// collections, so the template can iterate them directly. A null JobTypes list yields an
        /// empty result.
        /// </summary>
        private List<JobTypeSectionsDTO> GetSectionsGroupedByJobType(PermitToWorkExportDBO ptw)
        {
            return ptw.JobTypes?.Select(jobType => new JobTypeSectionsDTO
            {
                JobType = jobType,
                Sections = (ptw.PermitToWorkChecks ?? new List<PermitToWorkSection>())
                    .Where(section => section != null && section.JobTypeId == jobType.JobTypeId)
                    .Select(section => new SectionDTO
                    {
                        SectionId = section.SectionId,
                        SectionName = section.SectionName,
                        SectionType = section.SectionType,
                        AllowAttachments = section.AllowAttachments ?? false,
                        FileUploadControl = section.FileUploadControl ?? new Dictionary<string, bool>(),
                        SectionFiles = section.SectionFiles ?? new List<FileDetail>(),
                        Checks = (section.Checks ?? new List<PermitToWorkCheck>())
                            .Where(check => check != null)  // Ensure no null checks
                            .Select(check => new CheckDTO
                            {
                                Id = check.Id,
                                Check = check.Check,
                                Type = check.Type,
                                Value = check.Value,
                                IsMandatory = check.IsMandatory,
                                SignatureConfiguration = check.SignatureConfiguration,
                                CheckConfiguration = check.CheckConfiguration,
                                CheckOptions = check.CheckOptions?.Select(o => new CheckOptionDTO
                                {
                                    OptionId = o.OptionId,
                                    OptionText = o.OptionText
                                }).ToList() ?? new List<CheckOptionDTO>() // Handle null CheckOptions
                            })
                            .ToList()
                    })
                    .ToList()
            }).ToList() ?? new List<JobTypeSectionsDTO>();
        }

        /// <summary>
        /// Nothing in this method is awaited, so all the work runs synchronously before the task
        /// completes. One body is built from the template and reused for every business user.
        /// </summary>
        public async Task<BaseResponse> ValidatePermitToWorkAsync(PermitToWorkValidationDBO permitToWork, int orgId, int permitId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            var repo = new PtwRepo(_conn);
            ;
            #region send email
            // When email is disabled, no SMS or push notices are sent either, because both are
            // issued only inside the per-user email loop.
            if (_helper.IsEmailEnabled())
            {
                (bool status, string error) result;
                string subject = "Notification to validate a Work Permit";

                string path = HttpContext.Current.Server.MapPath("~/Assets/HTMLtemplates/ValidateWorkPermitTemplate.html");
                IPtwHelper ptwHelper = PtwHelperFactory.BuildHelper();
                PtwExportDisplayNames ptwExportDisplayNames = ptwHelper.GetPtwDisplayNames(repo, orgId);
                string body = File.ReadAllText(path);
                string baseUrl = ConfigurationManager.AppSettings["BaseUrl"];
                PtwOrgSettings ptwOrgSettings = repo.GetPtwOrgSettingsByUserEmail(permitToWork.Validator);
                string title = ptwOrgSettings is not null ? ptwOrgSettings.OrgTitle : null;
                // The organisation name comes from the validator's org settings title, falling
                // back to the FromName app setting and then to a fixed literal.
                body = body
                    .Replace("@BaseUrl@", baseUrl)
                    .Replace("@PermitUID@", permitToWork.PermitToWorkUID)
                    .Replace("@OrgName@", title ?? ConfigurationManager.AppSettings["FromName"] ?? "Bellalia");
                var util = new ParserUtil();
                foreach (var busUser in permitToWork.BusinessUsers)
                {
                    if (busUser != null)
                    {
                        var to = busUser.UserEmail;
                        string mobNo = busUser.MobileNumber;
                        // The manual link uses the validator's WebURL, with shortcodes expanded
                        // through the org settings when those settings were found.
                        var validatingUser = repo.GetPermitValidatorByPermitId(permitId);
                        if (validatingUser != default)
                        {
                            body = body.Replace("@ManualURL@", ptwOrgSettings is not null ? _textReplacements.ReplaceShortcodes(validatingUser.WebURL, ptwOrgSettings.StrShortCodes) : validatingUser.WebURL);
                        }
                        // Escape sequences are replaced on a copy, so body itself keeps its
                        // unescaped text for the next user.
                        var bodyWithReplacements = util.ReplaceEscapeSequences(body);
                        result = _helper.SendEmail(to, "", "", bodyWithReplacements, subject, false);
                        // The setting is compared in upper case, so "sms", "push" or "both" match
                        // in any casing, and "BOTH" sends both SMS and push on top of the email.
                        if (ConfigurationManager.AppSettings["ValidatePermitNotificationMethod"].ToUpper() == "SMS" || ConfigurationManager.AppSettings["ValidatePermitNotificationMethod"].ToUpper() == "BOTH")
                        {
                            ptwHelper.NotifyPermitToWorkValidatorBySMS(ptwOrgSettings, repo, orgId, permitId, mobNo);
                        }
                        if (ConfigurationManager.AppSettings["ValidatePermitNotificationMethod"].ToUpper() == "PUSH" || ConfigurationManager.AppSettings["ValidatePermitNotificationMethod"].ToUpper() == "BOTH")
                        {

                            // Each push alert targets only the current business user, and uses the
                            // push template for validating a work permit.
                            NotificationHelper.PtwNotificationAlert notificationPayload = new NotificationHelper.PtwNotificationAlert
                            {
                                NotificationTemplateType = (int)NotificationTemplate.ValidateWorkPermitPush,
                                EntityType = (int)NotificationEntity.wpermit,
                                ToUserIds = busUser.UserId,
                                OrgId = orgId,
                                PermitToWorkUID = permitToWork.PermitToWorkUID,

                            };
                            string notifyResponse = ptwHelper.NotifyPermitToWorkParticipents(notificationPayload);

                        }
                        // Only the email result affects the response; SMS and push outcomes are
                        // not checked. Each user overwrites the error code or status, so the
                        // result reflects the later users in the list.
                        if (!result.status)
                        {
                            response.ErrorCode = ErrorCode.VALIDATE_BY_EMAIL_FAILED;
                        }
                        else
                        {
                            response.Status = ResponseStatus.Success;
                        }

                    }
                    else
                    {
                        // A null entry in BusinessUsers is logged and marked with NO_USER_EMAIL,
                        // and the loop moves on to the remaining users.
                        var errorMessage = $"Validate Work Permit: User With Id {busUser?.UserId} not found ";
                        defaultLogger.Error(errorMessage);
                        response.ErrorCode = ErrorCode.NO_USER_EMAIL;
                    }
                }

            }
            else
            {
                response.ErrorCode = ErrorCode.VALIDATE_BY_EMAIL_DISABLED;
            }
            #endregion


            response.Status = ResponseStatus.Success;

            return response;
        }
    }
}
