/*
 * Manages an organisation's employee recognition records and their image uploads, and turns every
 * call into a BaseResponse that starts as a failure and becomes a success only once the work
 * completes. Create checks that each item has a path, then inserts the items one by one through
 * the repository and returns the new ids. Update syncs the stored set with the request: the ids it
 * keeps go to the repository's soft-delete step first, then each item is updated or inserted.
 * Uploads check every posted file and base64 form file against the organisation settings before
 * any file is written to a per-organisation folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;

namespace IncidentReporter.API.BLL
{
    public class EmployeeRecognitionBll : BaseBLL
    {
        /// <summary>
        /// Supplies the user id stamped as CreatedBy or ModifiedBy and the organisation id used to
        /// load upload settings.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// One connection serves this instance's repository and the OrganisationRepo built for each
        /// upload.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly EmployeeRecognitionRepo _repo;

        public EmployeeRecognitionBll(string connectionString , RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new EmployeeRecognitionRepo(_conn);
        }

        // CREATE
        public async Task<BaseResponse> CreateEmployeeRecognition(int orgId ,CreateEmployeeRecognitionRequestDto request)
        {
            // Starting as Fail means any early return or caught exception still leaves a failure
            // status.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Only a validation failure sets HttpStatusCode to 400; an exception caught below
                // leaves it unchanged.
                if (!ValidateCreateRequest(request, response))
                {
                    response.HttpStatusCode=400;
                    return response;
                }

                // Items are inserted one at a time with no rollback here, so if the third of five
                // inserts throws, the first two rows stay and their ids are not returned.
                var insertedIds = await InsertRecognitions(orgId, request);

                SetSuccessResponse(response, "Records Created Successfully", new { insertedIds });
            }
            catch (Exception ex)
            {
                HandleException(response, ex);
            }

            return response;
        }


        // GET
        public async Task<BaseResponse> GetEmployeeRecognitions(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var data = await _repo.GetEmployeeRecognitions(orgId);

                response.Status = ResponseStatus.Success;
                response.Data = data;
            }
            catch (Exception ex)
            {
                HandleException(response, ex);
            }

            return response;
        }


        // Update
        public async Task<BaseResponse> UpdateEmployeeRecognition(int orgId , UpdateEmployeeRecognitionRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // An absent or empty list is not an error: the soft-delete step still runs, with
                // null in place of an id list, and the response is a success with no message or
                // data.
                if (request?.Recognitions == null || !request.Recognitions.Any())
                {
                    await SoftDeleteMissingRecords(orgId, null);
                    response.Status = ResponseStatus.Success;
                    return response;
                }

                var processedIds = await ProcessRecognitionUpdates(orgId, request);

                SetSuccessResponse(response, "Records Updated Successfully", new { processedIds });
            }
            catch (Exception ex)
            {
                HandleException(response, ex);
            }

            return response;
        }


        #region Image Upload

        public async Task<BaseResponse> UploadFiles(int orgId, HttpRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Settings are read for the organisation in _currentUserDetails, while the orgId
                // parameter picks the target folder.
                var orgSettings = await GetOrganisationSettings();

                // All checks finish before anything is written, so one bad file rejects the whole
                // batch with 400.
                if (!ValidateUploadedFiles(orgSettings, response))
                {
                    response.HttpStatusCode = 400;
                    return response;
                }

                var uploadedFiles = ProcessFileUploads(request, orgId);

                SetSuccessResponse(response, "Files uploaded successfully", new { uploadedFiles });
            }
            catch (Exception ex)
            {
                HandleException(response, ex);
            }

            return response;
        }

        #endregion

        #region Private Methods

        private static bool ValidateCreateRequest(CreateEmployeeRecognitionRequestDto request, BaseResponse response)
        {
            if (request?.Recognitions == null || !request.Recognitions.Any())
            {
                response.Message = "An unexpected error occurred while processing the request.";
                return false;
            }

            // One blank path rejects the whole request, and nothing is inserted because validation
            // runs first.
            if (request.Recognitions.Any(item => string.IsNullOrWhiteSpace(item.Path)))
            {
                response.Message = "No image path was provided for the request.";
                return false;
            }

            return true;
        }


        private async Task<List<int>> InsertRecognitions(int orgId, CreateEmployeeRecognitionRequestDto request)
        {
            var insertedIds = new List<int>();

            foreach (var item in request.Recognitions)
            {
                var recognition = CreateRecognitionDbo(orgId, item.Description, item.Path);
                var id = await _repo.InsertEmployeeRecognition(recognition);
                insertedIds.Add(id);
            }

            return insertedIds;
        }


        private async Task<List<int>> ProcessRecognitionUpdates(int orgId, UpdateEmployeeRecognitionRequestDto request)
        {
            // Only positive ids count as existing rows; for request ids [5, null, 9] this gives
            // [5, 9].
            var requestedIds = request.Recognitions
                .Where(r => r.Id.HasValue && r.Id.Value > 0)
                .Select(r => r.Id.Value)
                .ToList();

            // This runs before the loop, so it sees only rows that existed before this call; rows
            // inserted below get ids that are not in requestedIds.
            await SoftDeleteMissingRecords(orgId, requestedIds);

            var processedIds = new List<int>();

            // processedIds follows the request order, so [5, null, 9] yields [5, newId, 9].
            foreach (var item in request.Recognitions)
            {
                var id = await ProcessSingleUpdate(orgId, item);
                processedIds.Add(id);
            }

            return processedIds;
        }


        private async Task<int> ProcessSingleUpdate(int orgId, UpdateEmployeeRecognitionItemDto item)
        {
            // This is the same positive-id test as the filter above, so every id passed as kept is
            // the one updated here.
            if (item.Id.HasValue && item.Id.Value > 0)
            {
                await UpdateExistingRecognition(orgId, item);
                return item.Id.Value;
            }
            else
            {
                return await InsertNewRecognition(orgId, item);
            }
        }


        private async Task SoftDeleteMissingRecords(int orgId, List<int> requestedIds)
        {
            await _repo.SoftDeleteMissingRecords(orgId, requestedIds ,_currentUserDetails.CurentUserId);
        }


        private async Task UpdateExistingRecognition(int orgId, UpdateEmployeeRecognitionItemDto item)
        {
            // An update stamps ModifiedBy rather than CreatedBy and sets Status back to Active.
            var recognition = new EmployeeRecognitionDbo
            {
                Id = item.Id.Value,
                Description = item.Description,
                Path = item.Path,
                OrganisationId = orgId,
                ModifiedBy = _currentUserDetails.CurentUserId,
                Status = RecordStatus.Active
            };

            await _repo.UpdateEmployeeRecognition(recognition);
        }

        private async Task<int> InsertNewRecognition(int orgId, UpdateEmployeeRecognitionItemDto item)
        {
            var recognition = CreateRecognitionDbo(orgId, item.Description, item.Path);
            return await _repo.InsertEmployeeRecognition(recognition);
        }



        /// <summary>
        /// Both the create path and update-time inserts use this, so every new row carries the
        /// current user as CreatedBy and starts Active.
        /// </summary>
        private EmployeeRecognitionDbo CreateRecognitionDbo(int orgId, string description, string path)
        {
            return new EmployeeRecognitionDbo
            {
                Description = description,
                Path = path,
                OrganisationId = orgId,
                CreatedBy = _currentUserDetails.CurentUserId,
                Status = RecordStatus.Active
            };
        }


        private async Task<OrganisationSettings> GetOrganisationSettings()
        {
            var orgRepo = new OrganisationRepo(_conn);
            return await orgRepo.GetOrganisationSettings(_currentUserDetails.OrgId);
        }


        private static bool ValidateUploadedFiles(OrganisationSettings orgSettings, BaseResponse response)
        {
            // Files are read from HttpContext.Current.Request, not from the request passed to
            // UploadFiles.
            var fileCount = HttpContext.Current.Request.Files.Count;

            for (int i = 0; i < fileCount; i++)
            {
                if (!ValidateSingleFile(i, orgSettings, response))
                {
                    return false;
                }
            }

            // The base64 files of the form are written too, so they take the same checks.
            var base64Error = AttachmentsHelper.ValidateBase64Files(HttpContext.Current.Request, orgSettings);
            // A non-null result is the error message shown to the caller.
            if (base64Error != null)
            {
                response.Message = base64Error;
                return false;
            }

            return true;
        }


        private static bool ValidateSingleFile(int index, OrganisationSettings orgSettings, BaseResponse response)
        {
            var attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[index]);

            if (!IsValidAttachment(attachment))
            {
                response.Message = "Upload request contains invalid attachment.";
                return false;
            }

            if (!IsValidFileSize(attachment, orgSettings))
            {
                response.Message = "File size exceeds the allowed limit";
                return false;
            }

            return true;
        }


        private static bool IsValidAttachment(Attachment attachment)
        {
            // This check also guards IsValidFileSize, which reads AttachmentType.Value without
            // testing it.
            return attachment != null && attachment.AttachmentType.HasValue;
        }


        private static bool IsValidFileSize(Attachment attachment, OrganisationSettings orgSettings)
        {
            // The size limit depends on the attachment type and the organisation settings.
            return AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, orgSettings);
        }


        private static List<object> ProcessFileUploads(HttpRequest request, int orgId)
        {
            // The configured value is a format string whose {0} becomes orgId; a setting of
            // uploads/{0} with orgId 42 gives uploads/42.
            var basePath = GetBasePath(orgId);
            var targetFolder = GetTargetFolder(basePath);

            // CreateDirectory creates any missing parent folders and does nothing if the folder
            // already exists.
            Directory.CreateDirectory(targetFolder);

            var uploadedFiles = new List<object>();

            // Both helpers append to the same list, so posted files come first, followed by the
            // base64 files.
            AttachmentsHelper.ProcessUploadedFiles(request, targetFolder, basePath, uploadedFiles, null);
            AttachmentsHelper.ProcessBase64Files(request, targetFolder, basePath, uploadedFiles);

            return uploadedFiles;
        }


        private static string GetBasePath(int orgId)
        {
            return string.Format(
                ConfigurationManager.AppSettings["RECOGNITION_ATTACHMENTS_FOLDER"],
                orgId);
        }


        private static string GetTargetFolder(string basePath)
        {
            // MapPath turns the app-relative path into a physical path on the server.
            return Path.Combine(
                HttpContext.Current.Server.MapPath("~/" + basePath));
        }


        private static void SetSuccessResponse(BaseResponse response, string message, object data)
        {
            response.Status = ResponseStatus.Success;
            response.Message = message;
            response.Data = data;
        }


        private void HandleException(BaseResponse response, Exception ex)
        {
            // The caller gets only a generic message, and the exception goes to the log.
            response.Message = "An unexpected error occurred.";
            LogError(ex, null, "HandleException");
        }

        #endregion
    }
}
