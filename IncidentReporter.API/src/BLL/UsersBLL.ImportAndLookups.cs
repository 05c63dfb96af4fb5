/*
 * Bulk-imports users from uploaded CSV sheets and answers several user lookups for one
 * organisation, all through the same BaseResponse pattern. The response starts as Fail and becomes
 * Success only after the work completes; any exception turns it into Error with a generic message
 * and a log entry. An import runs through five steps: each upload is saved, its sheet is parsed
 * into a DataTable, ReadImportRow maps each row, ValidateImportUserRequest checks it, and AddUser
 * creates it, while rejected rows are gathered into an error CSV. The import and the picture
 * upload read HttpContext.Current.Request.Files, and the import and QR-code PDF depend on
 * Server.MapPath, so these members need a live request context.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Members UsersController calls, over the user repository methods: the user import, the user lists by company, site, role, job
    /// type and training access, the user's QR code as a PDF, and several pictures of a user at once.
    /// </summary>
    public sealed partial class UsersBLL
    {
        /// <summary>
        /// Imports the users of the uploaded CSV files (the columns of the import error sheet). Each row is
        /// checked (ValidateImportUserRequest); a valid row becomes a user of the organisation (AddUser), the
        /// others are written with their errors to a CSV file under EXPORTS_FOLDER, whose path is answered.
        /// </summary>
        public async Task<BaseResponse> ImportUsers(int orgId)
        {
            // Because the response starts as Fail, each early return below (no file, invalid
            // attachment) answers Fail with its 400 code, and nothing has to reset the status.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var files = HttpContext.Current.Request.Files;
                // An empty upload is refused with 400 before anything is written to disk.
                if (files.Count == 0)
                {
                    response.Message = "Upload request contains no file.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                var attachments = new List<Attachment>();
                // Every file is checked and saved before any row is imported. One non-file
                // attachment, such as an image among three CSVs, refuses the whole request, and
                // files saved earlier in this loop remain in EXPORTS_FOLDER.
                for (int i = 0; i < files.Count; i++)
                {
                    var file = AttachmentsHelper.ConvertToAttachment(files[i]);
                    if (file == null || file.AttachmentType != AttachmentType.File)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }
                    // The uploaded sheet is stored under EXPORTS_FOLDER, and the returned relative
                    // path is what the reading loop below maps back to a physical path.
                    file.RelativePath = AttachmentsHelper.SaveAttachment(file, ConfigurationManager.AppSettings["EXPORTS_FOLDER"]);
                    attachments.Add(file);
                }

                var importedUserIds = new List<int>();
                var invalidUsers = new List<ImportDBO>();
                foreach (var attachment in attachments)
                {
                    // Combining "~" with the saved relative path and running MapPath turns it into
                    // a server file path that the CSV reader can open.
                    var fileLocation = HttpContext.Current.Server.MapPath(Path.Combine("~", attachment.RelativePath));
                    DataTable usersToImport = ExcelHelper.ReadCSV(fileLocation, ImportFileType.Users);
                    // Rows are handled one at a time and each valid row is added at once, so users
                    // created from earlier rows stay created even if a later row or file fails.
                    foreach (DataRow row in usersToImport.Rows)
                    {
                        var import = ReadImportRow(row);
                        // A row that fails validation never reaches AddUser. Its messages are
                        // joined with commas into the row's Errors text, and countryId is used
                        // only for rows that pass.
                        if (!ValidateImportUserRequest(import, orgId, out List<string> errors, out int countryId, out int userId))
                        {
                            import.Errors = string.Join(",", errors);
                            invalidUsers.Add(import);
                            continue;
                        }

                        // DisplayName is the first and last name joined with a space and then
                        // trimmed, so a row with only "Ann" gives "Ann". Each site name is turned
                        // into an id through a separate repository lookup for this organisation,
                        // and a missing site list gives no sites.
                        var added = await AddUser(orgId, new AddUserRequest
                        {
                            FirstName = import.FirstName,
                            LastName = import.LastName,
                            DisplayName = (import.FirstName + " " + import.LastName).Trim(),
                            Email = import.Email,
                            CountryCode = import.CountryCode,
                            CountryId = countryId,
                            MobileNumber = import.MobileNumber,
                            WhatsAppNumber = import.WhatsAppNumber,
                            Address = import.Address,
                            IncidentSites = (import.IncidentSites ?? new string[0])
                                .Select(site => new IncidentSitesDBO { Id = _repo.GetIncidentSitesIdByIncidentSites(site, orgId) }).ToList()
                        });
                        // A row that passes validation can still be refused by AddUser. In that
                        // case its message, or its error code when there is no message, becomes
                        // the row's Errors and the row joins the error sheet.
                        if (added.Status == ResponseStatus.Success)
                        {
                            // The new id is read from the response's UserLoginDetails. When that
                            // is absent the id recorded is 0, but the row still counts as
                            // imported.
                            importedUserIds.Add(Convert.ToInt32((added.Data as BaseResponseData)?.UserLoginDetails?.UserId ?? 0));
                        }
                        else
                        {
                            import.Errors = added.Message ?? added.ErrorCode?.ToString();
                            invalidUsers.Add(import);
                        }
                    }
                }

                string errorFile = null;
                // The error sheet is written only when at least one row was rejected. Otherwise
                // ExportResponse stays null.
                if (invalidUsers.Any())
                {
                    // The name carries the organisation id and a UTC timestamp to the second. The
                    // path stays relative to the site root, and that relative form is what the
                    // response returns.
                    errorFile = Path.Combine(ConfigurationManager.AppSettings["EXPORTS_FOLDER"], $"Users_Import_Errors_{orgId}_{DateTime.UtcNow:yyyyMMddHHmmss}.csv");
                    string errorFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", errorFile));
                    // The folder is created if it is missing; CreateDirectory does nothing when
                    // the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(errorFilePath));
                    ExcelHelper.WriteDataToCSV(ConvertUsersWithErrorsToDataTable(invalidUsers), errorFilePath);
                }

                // Success is reported even when every row failed, so callers must read the counts
                // in Message and the error file path to learn the outcome.
                response.Status = ResponseStatus.Success;
                response.Message = $"{importedUserIds.Count} user(s) imported, {invalidUsers.Count} with errors.";
                response.Data = new BaseResponseData
                {
                    UserIds = importedUserIds,
                    ExportResponse = errorFile == null ? null : new ExportResponse { FilePath = errorFile }
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ImportUsers));
            }
            return response;
        }

        /// <summary>One row of the import sheet, under the column names of ConvertUsersWithErrorsToDataTable.</summary>
        private ImportDBO ReadImportRow(DataRow row)
        {
            // A column missing from the sheet yields an empty string rather than an exception, so
            // sheets with fewer columns still parse. Values that are present pass through
            // FormatString.
            Func<string, string> cell = column => row.Table.Columns.Contains(column) ? FormatString(row[column].ToString()) : string.Empty;
            // An empty or unparsable date becomes null instead of failing the row.
            Func<string, DateTime?> date = column => DateTime.TryParse(cell(column), out DateTime value) ? value : (DateTime?)null;
            // Multi-value cells accept commas or semicolons as separators. Empty entries are
            // dropped and each entry is trimmed, so "A; ;B," gives ["A","B"].
            Func<string, string[]> list = column => cell(column).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();

            // Each role entry has its spaces removed and is matched to the Role enum ignoring
            // case, so "Field staff" is looked up as "Fieldstaff". A plain number is also
            // accepted, anything unmatched becomes 0, ids of 0 or below are discarded, and
            // duplicates collapse.
            var roleIds = list("Role(s)")
                .Select(name => Enum.TryParse(name.Replace(" ", string.Empty), true, out Role role) ? (int)role : (int.TryParse(name, out int id) ? id : 0))
                .Where(id => id > 0).Distinct().ToArray();
            // The raw Roles and Sites text is kept next to the parsed RoleIds and IncidentSites.
            // MIMETO Role(s) accepts only positive numeric ids, so names in that column are
            // dropped.
            return new ImportDBO
            {
                FirstName = cell("First Name"),
                LastName = cell("Last Name"),
                Email = cell("Email ID"),
                CountryCode = cell("Country Code"),
                CompanyName = cell("Company Name"),
                Address = cell("Address"),
                WhatsAppNumber = cell("WhatsApp number"),
                MobileNumber = cell("Mobile number"),
                Roles = cell("Role(s)"),
                RoleIds = roleIds,
                Appuser = cell("App User Category(s)"),
                FieldStaff = cell("Field Staff Category(s)"),
                Sites = cell("Ticket Sites"),
                IncidentSites = list("Ticket Sites"),
                UserType = cell("User Type"),
                ContractStartedOn = date("Contract Started On"),
                ContractEndsOn = date("Contract Ends On"),
                MimetoRoleId = list("MIMETO Role(s)").Select(x => int.TryParse(x, out int id) ? id : 0).Where(id => id > 0).ToArray()
            };
        }

        /// <summary>The organisation's field staff and app users, narrowed by company, sites and role.</summary>
        public Task<BaseResponse> GetFieldStaffAndAppUsers(int orgId, int? companyId, List<int> siteIds, int? role)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null site list is replaced by an empty one so the repository always receives a
                // list, while company and role stay nullable.
                response.Data = _repo.GetFieldStaffAndAppUsers(orgId, siteIds ?? new List<int>(), companyId, role);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetFieldStaffAndAppUsers));
            }
            // The work here is synchronous, and Task.FromResult only wraps the finished response
            // to fit the Task signature.
            return Task.FromResult(response);
        }

        /// <summary>The organisation's users whose roles reach the Training module, narrowed by the filter.</summary>
        public BaseResponse GetTrainingUsers(int orgId, UserDropDownFilter usersDropDownFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Module ids are looked up by the single name "Training". The user query then
                // keeps users whose roles reach those modules, and a null filter is replaced by a
                // default UserDropDownFilter.
                var trainingModuleIds = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleNames(new List<string> { "Training" });
                response.Data = _repo.GetUsersHavingAccessToTrainingModule(orgId, trainingModuleIds, usersDropDownFilter ?? new UserDropDownFilter());
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetTrainingUsers));
            }
            return response;
        }

        /// <summary>The users of a permit company who hold one of the job types.</summary>
        public async Task<BaseResponse> GetUsersByJobTypesAndCompany(int orgId, int companyId, List<int> jobTypeIds)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null job type list is passed to the repository as an empty list.
                response.Data = await _repo.GetUsersByJobTypesAndCompany(orgId, companyId, jobTypeIds ?? new List<int>());
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetUsersByJobTypesAndCompany));
            }
            return response;
        }

        /// <summary>The user's active job types in the organisation.</summary>
        public async Task<BaseResponse> GetActiveJobTypesByUserId(int orgId, int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = new BaseResponseData { JobTypeList = await _repo.GetActiveJobTypesByUserId(orgId, userId) };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetActiveJobTypesByUserId));
            }
            return response;
        }

        /// <summary>
        /// The user's QR code (GenerateUserQrCode) laid out in a PDF from USER_QR_CODE_PDF_TEMPLATE, with the
        /// organisation's name and the user's; answers the PDF's path.
        /// </summary>
        public async Task<BaseResponse> GetUserQrCodePdf(int orgId, int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var user = await _repo.GetUserDetailsAsync(userId, orgId);
                // An unknown user answers 404 with UserNotFound, before any QR image or PDF is
                // produced.
                if (user == null)
                {
                    response.ErrorCode = ErrorCode.UserNotFound;
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // The QR image is generated first. Its returned path is later joined to
                // MEDIA_SERVER_URL so the template can load the image by URL.
                string qrImagePath = GenerateUserQrCode(userId, orgId);
                var organisationRepo = new OrganisationRepo(_conn);
                string organisationName = organisationRepo.GetOrganisationName(orgId);
                // The organisation's time zone is used only by GetExportTimestamp for the stamp in
                // the PDF file name.
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

                string pdfFile = Path.Combine(ConfigurationManager.AppSettings["USER_QR_CODE_FOLDER"],
                    $"User_QrCode_{userId}_{JsReportPdfExportHelper.GetExportTimestamp(timeZone)}.pdf");
                string pdfFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", pdfFile));
                string apiBaseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                string qrImageUrl = (ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + qrImagePath).Replace("\\", "/");
                // Each text placeholder is HTML-encoded so names containing < or & cannot break
                // the template markup. The image URL is encoded as well before it is placed in the
                // img tag.
                PdfDocumentGenerator.GeneratePdfByTemplate(
                    Path.Combine(apiBaseFolder, ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"]),
                    HttpContext.Current.Server.MapPath(Path.Combine("~", ConfigurationManager.AppSettings["USER_QR_CODE_PDF_TEMPLATE"])),
                    new List<ContentMetaData>
                    {
                        new ContentMetaData { Placeholder = "OrganisationName", Content = WebUtility.HtmlEncode(organisationName) },
                        new ContentMetaData { Placeholder = "UserName", Content = WebUtility.HtmlEncode(user.DisplayName) },
                        new ContentMetaData { Placeholder = "UserUid", Content = WebUtility.HtmlEncode(user.UserUid) },
                        new ContentMetaData { Placeholder = "QrCode", Content = $"<img src='{WebUtility.HtmlEncode(qrImageUrl)}' alt='QR Code' />" }
                    },
                    pdfFilePath);
                // The PDF is written locally first and then uploaded under pdfFile, the same
                // relative path that the response returns.
                AttachmentsHelper.UploadFileToS3(pdfFilePath, pdfFile);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = pdfFile } };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetUserQrCodePdf));
            }
            return response;
        }

        /// <summary>The organisation's portal users.</summary>
        public async Task<BaseResponse> GetAllPortalUsers(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetAllPortalUsersByOrgId(orgId);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetAllPortalUsers));
            }
            return response;
        }

        /// <summary>The organisation's users who hold one of the access-control roles, each once.</summary>
        public Task<BaseResponse> GetUsersByOrganisationRoleId(int orgId, List<int> roleIds)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var taltetorRepo = new TaltetorRepo(_conn);
                // Users are fetched once per role and merged. A user holding two of the roles
                // appears once, keeping the record from the first role in roleIds order, and a
                // null roleIds gives an empty list.
                response.Data = (roleIds ?? new List<int>())
                    .SelectMany(roleId => taltetorRepo.GetUsersData(orgId, roleId))
                    .GroupBy(user => user.Id)
                    .Select(group => group.First())
                    .ToList();
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetUsersByOrganisationRoleId));
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Saves every uploaded picture under USERS_ATTACHMENTS_FOLDER and records each as a photo of the
        /// user (user_photos); answers the saved pictures.
        /// </summary>
        public BaseResponse AddUserMultiplePictures(int userId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var files = HttpContext.Current.Request.Files;
                if (files.Count == 0)
                {
                    response.Message = "Upload request contains no picture.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                var photos = new List<UserPhotos>();
                // Each picture is checked, saved and inserted before the next one is read. A
                // non-image later in the upload therefore returns 400 after earlier pictures are
                // already stored and recorded.
                for (int i = 0; i < files.Count; i++)
                {
                    var attachment = AttachmentsHelper.ConvertToAttachment(files[i]);
                    if (attachment == null || attachment.AttachmentType != AttachmentType.Image)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                    }
                    var photo = new UserPhotos
                    {
                        UserId = userId,
                        MediaUrl = AttachmentsHelper.SaveAttachment(attachment, ConfigurationManager.AppSettings["USERS_ATTACHMENTS_FOLDER"])
                    };
                    // The id returned by the insert is set on the photo, so the answered list
                    // carries the new row ids.
                    photo.Id = _repo.InsertIntoUserPhotos(photo);
                    photos.Add(photo);
                }

                response.Status = ResponseStatus.Success;
                response.Data = photos;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(AddUserMultiplePictures));
            }
            return response;
        }
    }
}
