/*
 * Backs a set of organisation endpoints that write files into per-organisation folders under the
 * web root, merge or store JSON held in the database, and check values before they are saved. The
 * handlers that take uploads read them from the current ASP.NET request, so they need a live
 * HttpContext. Each public handler catches its own exceptions, logs them and reports the outcome
 * through a BaseResponse rather than throwing. The privilege sync and the time-window check are
 * private helpers that keep no state between calls. The partial class shares its repositories,
 * connection and logger with the class's other files.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentService;
using IncidentReporter.DAL.Models.DTOs.Organisations;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        /// <summary>
        /// Read once from application configuration when the type is first used, and shared by
        /// every instance of the class.
        /// </summary>
        static readonly string _googleMapsApiKey = AppConfig.Get("GOOGLE_MAPS_API_KEY");
        /// <summary>
        /// Anchored at both ends, so a name matches only if the whole string is 1 to 64 ASCII
        /// letters, digits or underscores. For example, "audit_log_2" matches, while "audit-log"
        /// and a 65-character name do not. Compiled because the one static instance can be reused
        /// many times.
        /// </summary>
        private static readonly Regex _transitionHistoryTableNamePattern = new Regex(@"^[A-Za-z0-9_]{1,64}$", RegexOptions.Compiled);

        /// <summary>
        /// The response starts as Fail, so each early return below reports Fail with its own
        /// message. Only a completed save sets Success, and any exception sets Error.
        /// </summary>
        public IncidentReporter.API.Models.BaseResponse UpdateOrganisationLabels(int orgId)
        {
            IncidentReporter.API.Models.BaseResponse baseResponse = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);

            try
            {
                HttpRequest request = HttpContext.Current?.Request;
                // The null-conditional access lets a call made outside a request fail here with a
                // message, rather than throwing further down.
                if (request == null || request.ContentType == null || !request.ContentType.Contains("multipart/form-data"))
                {
                    baseResponse.Message = "Unsupported media type.";
                    return baseResponse;
                }

                if (request.Files.Count == 0)
                {
                    baseResponse.Message = "No files received.";
                    return baseResponse;
                }

                // Files go into a folder named after the organisation id, such as Resources/42 for
                // orgId 42. CreateDirectory is only reached when that folder is missing.
                string orgResourcesPath = Path.Combine(HttpContext.Current.Server.MapPath("~/Resources"), orgId.ToString());
                if (!Directory.Exists(orgResourcesPath))
                {
                    Directory.CreateDirectory(orgResourcesPath);
                }

                // Only the names of the JSON files already on disk are kept, compared without
                // regard to case, so "Labels.JSON" counts as a match for an existing
                // "labels.json".
                var existingFiles = new HashSet<string>(
                    Directory.GetFiles(orgResourcesPath, "*.json").Select(f => Path.GetFileName(f)),
                    StringComparer.OrdinalIgnoreCase);

                // Returns Success even if every upload was skipped for being empty or not ending
                // in .json, because ProcessFiles skips such files silently.
                ProcessFiles(request.Files, orgResourcesPath, existingFiles);
                baseResponse.Status = IncidentReporter.API.Models.ResponseStatus.Success;
                baseResponse.Message = "Organisation labels updated successfully.";
            }
            catch (Exception ex)
            {
                baseResponse.Status = IncidentReporter.API.Models.ResponseStatus.Error;
                baseResponse.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateOrganisationLabels");
            }
            return baseResponse;
        }

        /// <summary>
        /// Saves each non-empty upload whose name ends in .json into folderPath. An upload whose
        /// name matches a file listed in existingFiles replaces that file. Any other file is
        /// written under its own name.
        /// </summary>
        private static void ProcessFiles(HttpFileCollection files, string folderPath, HashSet<string> existingFiles)
        {
            // Worked out once, so the set lookup in the loop can be skipped when the folder held
            // no JSON files.
            var hasExistingFiles = existingFiles.Any();

            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                if (file == null || file.ContentLength == 0)
                {
                    continue;
                }

                // Path.GetFileName keeps only the last part of the client-supplied name. An upload
                // named "dir/en.json" is therefore saved as "en.json" directly inside folderPath.
                var fileName = Path.GetFileName(file.FileName);
                if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var filePath = Path.Combine(folderPath, fileName);
                // The delete happens only when the name was in the starting set and the file is
                // still on disk. If two uploads share a name, the second one reaches SaveAs with
                // the file already written by the first.
                if (hasExistingFiles && existingFiles.Contains(fileName) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                file.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Checks that the organisation and the module exist, checks every posted file against the
        /// organisation's size settings, and only then writes any file to disk. A failed check
        /// returns before the first write.
        /// </summary>
        public async Task<IncidentReporter.API.Models.BaseResponse>
    UploadFiles(int orgId, int moduleId, HttpRequest request)
        {
            var response = new BaseResponse(Models.ResponseStatus.Fail);

            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);

                var org = await organisationRepo.GetOrgById(orgId);

                if (org == null)
                {
                    response.Status = Models.ResponseStatus.Error;

                    response.Message = "No Organisation found for given orgId";

                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;

                    return response;
                }

                // Module lookup uses TaltetorRepo with the connection string, while the
                // organisation lookup uses OrganisationRepo with the shared connection.
                ModuleDTO module = await new TaltetorRepo(_connectionString).GetModuleById(moduleId);

                if (module == null)
                {
                    response.Status = Models.ResponseStatus.Error;

                    response.Message = "No module found for given moduleId";

                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;

                    return response;
                }

                var organisationSettings = await organisationRepo.GetOrganisationSettings(orgId);

                // Files are checked by their index in the current request. A null conversion
                // result, or one without an AttachmentType, stops the upload with Fail status.
                for (var i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {

                    var currentFile = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);

                    if (currentFile?.AttachmentType is null)
                    {

                        response.Message = "Upload request contains invalid attachment.";

                        return response;
                    }

                    if (!AttachmentsHelper.ValidateFileSize(currentFile.AttachmentType.Value, currentFile.FileSize, organisationSettings))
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

                // The relative path is used both to find the folder on disk and as the prefix of
                // the URLs collected in newFilesAddedList. For orgId 3 and moduleId 8 this gives
                // attachments/module_record_attachments/3/8.
                var filePathStr = $"attachments/module_record_attachments/{orgId}/{moduleId}";

                var serverFilePath = Path.Combine(HttpContext.Current.Server.MapPath("~/" + filePathStr));

                // CreateDirectory does nothing when the folder already exists, so repeated uploads
                // into the same module share one folder.
                Directory.CreateDirectory(serverFilePath);

                var newFilesAddedList = new List<object>();

                // Both helpers append to the same list, so the returned AttachmentsURL holds the
                // multipart files first and then the base64 files.
                AttachmentsHelper.ProcessUploadedFiles(request, serverFilePath, filePathStr, newFilesAddedList, null);

                AttachmentsHelper.ProcessBase64Files(request, serverFilePath, filePathStr, newFilesAddedList);

                response.Status = Models.ResponseStatus.Success;

                response.Data =
                   new
                   {
                       Message = "Files uploaded successfully",
                       AttachmentsURL = newFilesAddedList
                   };
            }
            catch (Exception ex)
            {
                // The status stays Fail here, and the exception text is passed to the caller
                // unchanged.
                response.Message = ex.Message;

                LogError(ex, null, "UploadFiles");
            }

            return response;
        }

        /// <summary>
        /// Builds one flag-to-description map from every module's JSON. The organisation id is used
        /// only to check that the organisation exists.
        /// </summary>
        public async Task<IncidentReporter.API.Models.BaseResponse> GetModuleFlagDescription(int orgId)
        {
            IncidentReporter.API.Models.BaseResponse response = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);

            try
            {
                OrganisationDBO org = await _repo.GetOrgById(orgId);

                if (org == null)
                {
                    response.Status = Models.ResponseStatus.Error;

                    response.Message = "No Organisation found for given orgId";

                    response.HttpStatusCode = (int)System.Net.HttpStatusCode.BadRequest;

                    return response;
                }

                List<ModuleFlagDescriptionDBO> modulesDescriptions = await _repo.GetAllModuleFlagDescriptions();

                Dictionary<string, string> flagDescriptions = new Dictionary<string, string>();

                foreach (var modulesDescription in modulesDescriptions)
                {
                    if (string.IsNullOrWhiteSpace(modulesDescription.ModuleFlagDescriptionJson))
                    {
                        continue;
                    }

                    // A row with malformed JSON throws and sends the whole request to the catch
                    // block. Blank or null JSON is skipped instead.
                    var deserializedDescriptions = JsonConvert.DeserializeObject<Dictionary<string, string>>(modulesDescription.ModuleFlagDescriptionJson);

                    if (deserializedDescriptions == null)
                    {
                        continue;
                    }

                    foreach (var kvp in deserializedDescriptions)
                    {
                        // Later rows overwrite earlier ones on the same key. Rows {"A":"x"} then
                        // {"A":"y","B":"z"} give {"A":"y","B":"z"}.
                        flagDescriptions[kvp.Key] = kvp.Value;
                    }
                }

                response.Status = Models.ResponseStatus.Success;

                response.Data = new ModuleFlagDescriptionResponse()
                {
                    FlagDescriptions = flagDescriptions
                };
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";

                LogError(ex, null, "GetModuleFlagDescription");
            }
            return response;
        }

        /// <summary>
        /// Reads the upload as plain text lines. The first non-blank line names the columns and
        /// each later line becomes a row. Every comma splits a field, with no quote handling.
        /// </summary>
        public static DataTable GetPageFlagsSheetData(HttpPostedFile file)
        {
            DataTable dtMembers = new DataTable();

            if (file == null || file.ContentLength == 0)
            {
                return dtMembers;
            }

            using (StreamReader sr = new StreamReader(file.InputStream))
            {
                bool isFirstRow = true;

                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    string[] values = line.Split(',');

                    if (isFirstRow)
                    {
                        foreach (string header in values)
                        {
                            // Repeating a header name makes DataTable throw a
                            // DuplicateNameException, which reaches the caller because this method
                            // has no catch.
                            dtMembers.Columns.Add(header.Trim());
                        }
                        isFirstRow = false;
                    }
                    else
                    {
                        var dr = dtMembers.NewRow();

                        // Only values that fit are copied. A row shorter than the header leaves
                        // its last columns as DBNull, and extra values on a longer row are
                        // dropped. With header "a,b,c", the line "1,2" leaves c empty.
                        for (int i = 0, l = dtMembers.Columns.Count; i < l && i < values.Length; i++)
                        {
                            dr[i] = values[i].Trim();
                        }

                        dtMembers.Rows.Add(dr);
                    }
                }
            }

            return dtMembers;
        }

        /// <summary>
        /// Same parsing as GetPageFlagsSheetData, except that each value has every double quote
        /// removed before trimming. A field "\"x\"" becomes x, but a quoted value that contains a
        /// comma is still split at that comma.
        /// </summary>
        public static DataTable GetCsvSheetData(HttpPostedFile file)
        {
            DataTable dtMembers = new DataTable();

            if (file == null || file.ContentLength == 0)
            {
                return dtMembers;
            }

            using (StreamReader sr = new StreamReader(file.InputStream))
            {
                bool isFirstRow = true;

                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    string[] values = line.Split(',');

                    if (isFirstRow)
                    {
                        foreach (string header in values)
                        {
                            dtMembers.Columns.Add(header.Trim());
                        }
                        isFirstRow = false;
                    }
                    else
                    {
                        var dr = dtMembers.NewRow();

                        for (int i = 0; i < dtMembers.Columns.Count && i < values.Length; i++)
                        {
                            dr[i] = values[i].Replace("\"", "").Trim();
                        }

                        dtMembers.Rows.Add(dr);
                    }
                }
            }

            return dtMembers;
        }



        /// <summary>
        /// Gives the organisation's Admin and Owner roles a privilege on each app module tied to a
        /// visible module. Pairs that already exist are left alone, so repeat calls add only what
        /// is missing.
        /// </summary>
        private void SyncEnabledModulesToAdminRoles(int orgId, List<Modules> modules)
        {
            var enabledModules = modules.Where(m => m.IsVisible == 1).ToList();

            if (!enabledModules.Any())
                return;

            var taltetorRepo = new TaltetorRepo(_conn);

            var roleNames = new List<string> { "Admin", "Owner" };
            var roleIds = new List<int>();

            foreach (var roleName in roleNames)
            {
                // A role missing from this organisation is skipped. The method returns early only
                // when neither role exists.
                var roleId = taltetorRepo.GetRoleIdByNameAndOrgId(roleName, orgId);
                if (roleId.HasValue)
                    roleIds.Add(roleId.Value);
            }

            if (!roleIds.Any())
                return;

            foreach (var module in enabledModules)
            {
                var appModuleIds = new List<int>();

                // A result of zero or less means no match by name, so only the module's own
                // AppModuleIds are used.
                var mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName(module.ModuleName);
                if (mimetoModuleId > 0)
                    appModuleIds.Add(mimetoModuleId);

                if (module.AppModuleIds != null && module.AppModuleIds.Any())
                    appModuleIds.AddRange(module.AppModuleIds);

                if (!appModuleIds.Any())
                    continue;

                // Every role is paired with every id. With two roles, a name match of 7 and
                // AppModuleIds [9], this makes four checks and at most four inserts.
                foreach (var roleId in roleIds)
                {
                    foreach (var appModuleId in appModuleIds)
                    {
                        if (!taltetorRepo.CheckIfRoleHasModulePrivileges(roleId, appModuleId))
                        {
                            taltetorRepo.InsertModulePrivilegesForRole(roleId, appModuleId, 2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null window counts as valid. The message is empty when the check passes and holds the
        /// first failed rule when it does not.
        /// </summary>
        private static bool ValidateNotificationTimeWindow(NotificationTimeWindow notificationTimeWindow, out string validationMessage)
        {
            validationMessage = string.Empty;

            if (notificationTimeWindow == null)
            {
                return true;
            }

            // Each time must fall in the range from zero up to, but not including, one day.
            if (notificationTimeWindow.StartTime < TimeSpan.Zero || notificationTimeWindow.StartTime >= TimeSpan.FromDays(1))
            {
                validationMessage = "Notification start time must be between 00:00:00 and 23:59:59.";
                return false;
            }

            if (notificationTimeWindow.EndTime < TimeSpan.Zero || notificationTimeWindow.EndTime >= TimeSpan.FromDays(1))
            {
                validationMessage = "Notification end time must be between 00:00:00 and 23:59:59.";
                return false;
            }

            // Equal start and end times pass. A window that wraps past midnight, such as 22:00 to
            // 06:00, fails because its start is later than its end.
            if (notificationTimeWindow.StartTime > notificationTimeWindow.EndTime)
            {
                validationMessage = "Notification end time must not be less than start time.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The response starts as Success and changes only in the catch block.
        /// </summary>
        public async Task<IncidentReporter.API.Models.BaseResponse> GetSideMenuPreferences(int orgId)
        {
            var response = new BaseResponse(IncidentReporter.API.Models.ResponseStatus.Success);

            try
            {
                var res = await _repo.GetOrganisationPreferences(orgId);

                var allGroupedRes = new List<Modules>();

                if (res != null)
                {
                    // A stored preferences row always wins. The mandatory module list is used only
                    // when the organisation has no row at all.
                    allGroupedRes = JsonConvert.DeserializeObject<List<Modules>>(res.Preferences);
                }
                else
                {
                    allGroupedRes = await _repo.GetOrganisationMandatoryModules();
                }

                response.Data = allGroupedRes;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);

                response.Message = ex.Message;

                response.Status = IncidentReporter.API.Models.ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Replaces the whole stored module list with the list in the request. It does not merge
        /// with the existing JSON.
        /// </summary>
        public async Task<IncidentReporter.API.Models.BaseResponse> UpdateSideMenuPreferences(int orgId, UpdateOrganisationPreferencesDTO request)
        {
            var response = new BaseResponse(IncidentReporter.API.Models.ResponseStatus.Success);

            try
            {
                if (request == null)
                {
                    response.Status = IncidentReporter.API.Models.ResponseStatus.Error;

                    response.Message = "Invalid request data";

                    return response;
                }

                if (request.ModulePreferences == null || !request.ModulePreferences.Any())
                {
                    response.Status = IncidentReporter.API.Models.ResponseStatus.Error;

                    response.Message = "Module preferences cannot be null or empty";

                    return response;
                }

                // This only updates an existing row, so an organisation with no preferences row
                // gets an error here and nothing is created.
                var orgPreferences = await _repo.GetOrganisationPreferences(orgId);

                if (orgPreferences == null)
                {
                    response.Status = IncidentReporter.API.Models.ResponseStatus.Error;

                    response.Message = "Organisation Preferences not found";
                    return response;
                }

                string preferencesJson = JsonConvert.SerializeObject(request.ModulePreferences);

                // Stored as the serialised list, in the same format that GetSideMenuPreferences
                // deserialises into List<Modules>.
                await _repo.UpdateOrganisationPreferences(orgId, preferencesJson);

                response.Message = "Preferences updated successfully.";
            }
            catch (Exception ex)
            {
                _logger.Error(ex);

                response.Message = ex.Message;

                response.Status = IncidentReporter.API.Models.ResponseStatus.Error;
            }

            return response;
        }
    }
}
