/*
 * Handles asset and asset-type operations for one organisation. It creates and updates assets from
 * a multipart form request and creates and renames asset types whose JSON configuration is
 * validated before storage. It also deletes assets, makes a QR code image and a QR PDF per asset,
 * stores associated documents, and lists maintenance records, usage units and assets. State shared
 * across calls is the AssetsRepo, the single MySqlConnection used for transactions and for the
 * organisation, user and audit lookups, the current user's request details, and the IoT devices
 * BLL. Create and update flows read the asset JSON from the form field named data and save
 * uploaded files to the configured attachments folder, recording each as an attachment row. They
 * then write location links and feature attribute values. Asset-type creation and asset and
 * asset-type updates are written to the audit log through AuditLogHelper.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using NLog;
using QRCoder;
using RestSharp;
using ResponseStatus = IncidentReporter.API.Models.ResponseStatus;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using static QRCoder.QRCodeGenerator;

namespace IncidentReporter.API.BLL
{
    public partial class AssetsBLL : BaseBLL
    {
        /// <summary>
        /// Repository behind most asset reads and writes in this class; it is built in the
        /// constructor from the same connection string as everything else.
        /// </summary>
        AssetsRepo _repo = null;
        /// <summary>
        /// Details of the calling user; CurentUserId is stamped as CreatedBy on attachment rows, as
        /// UserId on audit entries, and is used to find the user's accessible sites.
        /// </summary>
        RequestParams _currentUserDetails = null;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        string _connectionString;
        Dictionary<string, string> AssetErrors = new Dictionary<string, string>
                {
                    { "MISSING_MANDATORY_VALUES", "Sites/ AssetId/ Name are mandatory values" },
                    { "INVALID_SITES", "Please enter correct sites" },
                    { "INVALID_ASSET_ID", "Please enter valid ASSET ID " }
                };
        /// <summary>
        /// One connection object per instance. UpdateAsset and UpdateAssetType open it and close it
        /// in finally, so it should be closed when either starts. It is also handed to the
        /// organisation, user, company and audit-module repos.
        /// </summary>
        MySqlConnection _conn;
        /// <summary>
        /// Fetches devices linked to an asset and removes device mappings when an asset is deleted.
        /// </summary>
        private IotDevicesBLL _iotDevicesBll;
        private readonly AuditLogHelper _auditLogHelper;
        /// <summary>
        /// Builds the connection without opening it, along with the repository and the IoT devices
        /// BLL, all from one connection string so they address the same database.
        /// </summary>
        public AssetsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _conn = new MySqlConnection(connectionString);
            _repo = new AssetsRepo(connectionString);
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _iotDevicesBll = new IotDevicesBLL(connectionString, currentUserDetails);
            _auditLogHelper = new AuditLogHelper();
        }

        /// <summary>
        /// Takes everything from the current HTTP request rather than from parameters: the
        /// organisation id through RequestParamsHelper, the asset JSON from form field data, and
        /// any uploaded files. The steps run in a fixed order: validate, insert the asset row, save
        /// files, add locations and site links, make the QR code with the new id, insert attribute
        /// values, then reload the asset. With an empty form nothing is inserted, assetId stays 0,
        /// and the response is Success with the result of GetAssetById(0).
        /// </summary>
        public async Task<BaseResponse> CreateAssets()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Set by the insert below and used as the entity id for files, locations, QR code and
            // attribute values, and for the final reload.
            int assetId = 0;

            // Attachment rows are written through the incidents repository with EntityType Assets;
            // asset-to-location site links go through the organisation-sites repository.
            IncidentsRepo _incidentsRepo = new IncidentsRepo(_connectionString);
            Organisation_SitesRepo _orgSiteRepo = new Organisation_SitesRepo(_connectionString);
            try
            {
                int organisationId;
                Attachment file;
                int locationId;
                List<IncidentReporter.DAL.Models.IncidentHistoryAttachmentDBO>_supportDocuments;
                HttpRequest httpRequest = HttpContext.Current.Request;
                // An empty form skips validation and every insert but still falls through to the
                // Success response below.
                if (httpRequest.Form.Count !=0) 
                {

                    organisationId = RequestParamsHelper.GetOrganisationIdFromRequest(HttpContext.Current.Request);

                    OrganisationDBO org = await GetOrganisation(organisationId);

                    if (org == null)
                    {
                        response.Message = "No Organisation found for given org Id";
                        response.HttpStatusCode = 404;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    #region Validate Asset Request
                    string assetOptions = HttpContext.Current.Request.Form["data"];
                    // A missing or malformed data field makes JObject.Parse throw, and the catch
                    // turns that into a generic Error rather than one of the 400 responses below.
                    AssetDTO assetData = JObject.Parse(assetOptions).ToObject<AssetDTO>();
                    if (assetData == null)
                    {
                        response.Message = "Invalid Input Data";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    if (string.IsNullOrWhiteSpace(assetData.UniqueAssetId))
                    {
                        response.Message = "Asset ID is mandatory";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    if (string.IsNullOrWhiteSpace(assetData.Name))
                    {
                        response.Message = "Name is mandatory";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    // Dates are compared only when both are present, so either one alone passes; a
                    // start equal to the end also passes because only a strictly later start is
                    // rejected.
                    bool startDateProvided = assetData.StartDate.HasValue;
                    bool endDateProvided = assetData.EndDate.HasValue;

                    if (startDateProvided && endDateProvided && assetData.StartDate > assetData.EndDate)
                    {
                        response.Message = "Start Date cannot be greater than End Date.";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    // Feature ids and attribute values are parallel lists matched by index. Both
                    // absent passes and one without the other fails. Both present must have equal
                    // counts: 3 ids with 2 values is rejected, because the insert loop reads
                    // AttributeValues[i] for every i of FeatureIds.
                    if (assetData.FeatureIds != null && assetData.AttributeValues != null)
                    {
                        if (assetData.FeatureIds.Count != assetData.AttributeValues.Count)
                        {
                            response.Message = "Feature IDs and Attribute Values should be arrays of the same length";
                            response.HttpStatusCode = 400;
                            response.Status = ResponseStatus.Error;
                            return response;
                        }
                    }
                    else if ((assetData.FeatureIds == null && assetData.AttributeValues != null) ||
                             (assetData.FeatureIds != null && assetData.AttributeValues == null))
                    {
                        response.Message = "Please sure both the Feature IDs and Attribute Values are provided";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    #endregion

                    #region Save Asset and Document
                    // The id returned by InsertAsset is the new asset id that every later step
                    // uses.
                    assetId = _repo.InsertAsset(GetAssetDetails(assetData, organisationId));
                    
                    // Each file is converted, then saved under the organisation's attachments
                    // folder, whose setting is a format string taking the organisation id. It is
                    // then recorded in its own single-item insert, so files are stored one at a
                    // time in request order.
                    if (httpRequest.Files.Count > 0)
                    {
                        for(int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                        {
                            file = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                            string attachmentPath = string.Format(ConfigurationManager.AppSettings["ASSETS_ATTACHMENTS_FOLDER"], organisationId);
                            file.RelativePath = string.Empty;
                            file.RelativePath = AttachmentsHelper.SaveAttachment(file, attachmentPath);
                            _supportDocuments = new List<IncidentHistoryAttachmentDBO>();
                            _supportDocuments.Add(new IncidentHistoryAttachmentDBO()
                            {
                                AttachmentTypeName = file.AttachmentType.ToString(),
                                Path = file.RelativePath,
                                EntityType = IncidentReporter.DAL.Models.EntityType.Assets,
                                EntityId = Convert.ToInt32(assetId),
                                Created = DateTime.UtcNow,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                FileName = file.FileName
                            });
                            _incidentsRepo.InsertIncidentHistoryAttachments(_supportDocuments);
                        }
                    }

                    #endregion

                    #region Save Asset Locations
                    // Each requested location is inserted as an asset location, and the returned
                    // id is linked to the asset with SetSites using the same constant 7 that
                    // UpdateAsset passes.
                    if (assetData.IncidentLocations != null)
                    {
                        foreach (var location in assetData.IncidentLocations)
                        {
                            locationId = _repo.InsertIncidentLocationForAsset(location, assetId);
                            _orgSiteRepo.SetSites(Convert.ToInt32(assetId), locationId, 7);
                        }
                    }
                    // The QR code is made after the locations so its link can carry each location
                    // id. Null locations become an empty list, a null asset type becomes 0, and
                    // the returned relative image path is stored on the asset.
                    _repo.UpdateAssetQrCodeImagePath(assetId, QrCodeImageGenration(assetId, assetData.IncidentLocations ?? new List<int>(), organisationId, assetData.AssetTypeId ?? 0));
                    #endregion

                    #region Save Asset Attribute values
                    // Counts were checked equal during validation, so index i is valid in both
                    // lists here.
                    if (assetData.FeatureIds != null && assetData.AttributeValues != null)
                    {
                        for (int i = 0; i < assetData.FeatureIds.Count; i++)
                        {
                            _repo.InsertAssetAttributeValues(assetId, assetData.FeatureIds[i], assetData.AttributeValues[i], organisationId);
                        }
                    }
                    #endregion
                }
                response.Status = ResponseStatus.Success;
                List<AssetDBO> assetDetails = new List<AssetDBO>(); 
                // The asset is read back by id so the response reflects the stored row, and it is
                // wrapped in a one-item Assets list.
                assetDetails.Add(_repo.GetAssetById(assetId));
                response.Data = new BaseResponseData
                {
                    Assets = assetDetails
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes a generic Error with details only in the log, including
                // JSON parse errors and file, QR or upload failures after the insert.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateAssets");
            }
            return response;
        }
        /// <summary>
        /// Validates the input and the organisation and rejects a name that already exists in the
        /// organisation. The configuration is serialised compactly, or as {} when absent, and
        /// validated before insert, and the new row is reloaded for the response. The audit entry
        /// is written after the try block, and only on Success with a positive id, so an audit
        /// failure is not caught here and reaches the caller.
        /// </summary>
        public async Task<BaseResponse> CreateAssetType(int orgId, CreateAssetTypeDTO assetType)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            int assetTypeId = 0;

            try
            {
                if (assetType == null)
                {
                    response.Message = "Invalid Input Data";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Duplicate detection looks up the trimmed name; CreateAssetType below receives
                // the name exactly as sent.
                int? existingAssetTypeId = _repo.GetAssetTypeIdByOrgIdAssetType(orgId, assetType.AssetType?.Trim());

                if (existingAssetTypeId.HasValue)
                {
                    response.Message = "An asset type with the same name already exists for this organisation.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // An absent configuration is stored as the empty object {}, so both the validator
                // and the stored row always receive JSON text.
                string configJson = assetType.Configuration != null
                                    ? assetType.Configuration.ToString(Newtonsoft.Json.Formatting.None)
                                    : "{}";

                // On a validation failure the helper's own response is returned unchanged, so its
                // status and message reach the caller in place of this method's.
                BaseResponse validationResponse = JsonSanitizationHelper.ValidateJsonStructure(configJson, true);
                if (validationResponse.Status != ResponseStatus.Success)
                {
                    return validationResponse;
                }

                assetTypeId = _repo.CreateAssetType( assetType.AssetType, orgId, configJson);
                // A non-positive id from the insert is treated as a failed creation.
                if (assetTypeId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to create asset type.";
                    return response;
                }

                // The created type is read back so the response carries the row as stored,
                // including its assigned id.
                AssetTypesDBO createdAssetType = _repo.GetAssetTypeByOrgAndAssetTypeId(orgId, assetTypeId);
                response.Data = createdAssetType;
                response.Status = ResponseStatus.Success;
                response.Message = "Asset type created successfully";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateAssetType");
            }
            if (response.Status == ResponseStatus.Success && assetTypeId > 0)
            {
                // The module id for the audit entry is looked up by the module name Assets.
                TaltetorRepo _alratecRepo = new TaltetorRepo(_conn);
                var moduleId = _alratecRepo.GetMimetoModuleIdByModuleName("Assets");
                var auditRequest = new LogGenericAuditRequest
                {
                    ModuleId = moduleId,
                    EntityId = assetTypeId,
                    EntityTypeEnum = AuditLogEntityType.AssetType,
                    ChangeType = AuditLogChangeType.Created,
                    OldValue = null,
                    NewValue = new AuditLogAssetTypeDto
                    {
                        AssetType = assetType.AssetType,
                        Configuration = assetType.Configuration != null ? JObject.Parse(assetType.Configuration.ToString()) : new JObject()
                    },
                    UserId = _currentUserDetails.CurentUserId,
                    OrganisationId = orgId,
                    ChangedByName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId)
                };

                // NewValue carries the name as sent and the configuration reparsed as a JObject,
                // or an empty JObject when none was given; OldValue is null because the type is
                // new.
                await _auditLogHelper.LogGenericAuditAsync(auditRequest, null);
            }
            return response;
        }
        #region Assets QR Code methods
        /// <summary>
        /// Builds a deep link to the asset's edit page on the organisation's subdomain and encodes
        /// it as a QR code PNG. The image is written under the configured QR folder on the web
        /// server and uploaded to S3 under the same relative path, which is returned for storage on
        /// the asset. Example: org 5, asset 42, locations [3, 8] and type 2 give a link ending
        /// /#/assets/edit/5/42?dlType=asset&amp;incidentLocationId=3&amp;incidentLocationId=8&amp;assetTypeId=2.
        /// </summary>
        public string QrCodeImageGenration(int assetId, List<int> locationIds, int orgId, int assetType)
        {
            // Blocks on the async organisation lookup because this method is synchronous; a
            // missing organisation or a null subdomain falls back to portal.
            var  orgData = new OrganisationRepo(_conn).GetOrgById(orgId).GetAwaiter().GetResult();
            string subdomain = orgData?.SubDomain ?? "portal";

            // The base link setting is a format string that takes the subdomain as its only
            // argument.
            var assetUrl = new StringBuilder(string.Format(ConfigurationManager.AppSettings["TELMEVO_BASE_LINK_DOMAIN"], subdomain));
            assetUrl.Append(string.Format("/#/assets/edit/{0}/{1}?dlType=asset", orgId, assetId));
            foreach (int locationId in locationIds)
            {
                assetUrl.Append(string.Format("&incidentLocationId={0}", locationId));
            }

            assetUrl.Append(string.Format("&assetTypeId={0}", assetType));
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            // ECC level L is the lowest QR error-correction level, giving the smallest code for a
            // link that grows with each location id.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(assetUrl.ToString(), ECCLevel.L);
            QRCode qrCode = new QRCode(qrCodeData);

            // 20 is the pixel size of each QR module, so the image side is 20 times the module
            // count, quiet zone included.
            Bitmap qrCodeImage = qrCode.GetGraphic(20);
            // The GUID in the file name keeps a regenerated code for the same asset from
            // overwriting an earlier file.
            string qrFileName = "QrCode_" + assetId + "_" + Guid.NewGuid() + ".png";
            string relativePath = System.IO.Path.Combine(System.Configuration.ConfigurationManager.AppSettings["ASSETS_QR_CODE_FOLDER"], qrFileName);
            // MapPath turns the app-relative path into a physical path, so this method needs an
            // active HttpContext.
            string savedFilePath = HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", relativePath));

            // Ensure directory exists
            string directory = System.IO.Path.GetDirectoryName(savedFilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            qrCodeImage.Save(savedFilePath, ImageFormat.Png);
           AttachmentsHelper.UploadFileToS3( savedFilePath, relativePath);
            return relativePath;
        }

        /// <summary>
        /// Needs the asset to belong to the organisation and to already have a stored QR image
        /// path; otherwise it returns Fail with 404. It builds a PDF from the configured template
        /// using the QR image, the organisation banner and name, and the asset. The PDF is uploaded
        /// to S3 and its relative path is returned as the export file path.
        /// </summary>
        public async Task<BaseResponse> GetQrCodePDF(int orgId, int assetId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var assetData = _repo.GetAssetByOrgIdAssetId(orgId, assetId);
                if (assetData == null)
                {
                    response.Message = "No asset found for the given Id";
                    response.HttpStatusCode = 404;
                    return response;
                }
                string realativeQrImagePath = await _repo.GetAssetQrCodeImagePath(assetId);
                if (string.IsNullOrWhiteSpace(realativeQrImagePath))
                {
                    response.Message = "Qr Code not found";
                    response.HttpStatusCode = 404;
                    return response;
                }
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId);
                // A missing organisation gives an empty banner instead of a failure; the name and
                // time zone are read through separate lookups.
                string organisationBannerUrlString = org != null ? org.OrganisationBanner : string.Empty;
                string organisationName = organisationRepo.GetOrganisationName(orgId);
                string timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId);
                const string reportName = "TELMEVO_Asset_";
                // The file name is the report prefix, the asset id, an export timestamp formatted
                // for the organisation's time zone, and .pdf, placed in the configured PDF folder.
                string exportRelativePath = Path.Combine(ConfigurationManager.AppSettings["ASSETS_QR_CODE_PDF_FOLDER"],$"{reportName}{assetId}_{JsReportPdfExportHelper.GetExportTimestamp(timeZoneId)}{".pdf"}");
                string exportSavedFilePath = HttpContext.Current.Server.MapPath(Path.Combine("~", exportRelativePath));
                string pdfTemplatePath = ConfigurationManager.AppSettings["ASSETS_QR_PDF_TEMPLATE"];
                ExportAssetPDFHelper.ExportAssetPDF(realativeQrImagePath, organisationBannerUrlString, organisationName, exportSavedFilePath, pdfTemplatePath, assetData);
                AttachmentsHelper.UploadFileToS3(exportSavedFilePath, exportRelativePath);
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = exportRelativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetQrCodePDF");
                return response;
            }
        }
        #endregion

        #region Asset Associated Files
        /// <summary>
        /// Converts every uploaded file first and returns Fail before saving anything if any file
        /// is null or has no attachment type, so one bad file blocks the whole batch. Each file is
        /// then saved under the asset's organisation folder, and all rows are inserted in one call
        /// with EntityType AssetAssociatedDocuments. The response returns the saved relative paths.
        /// </summary>
        public BaseResponse InsertAssetAssociatedDocuments(int assetId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<Attachment> attachments = new List<Attachment>();
            Attachment attachment = null;
            List<string> files = new List<string>();
            try
            {
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }
                    attachments.Add(attachment);
                }
                var incidentHistoryAttachments = new List<IncidentHistoryAttachmentDBO>();
                // The folder is derived from the organisation that owns the asset, not from
                // anything in the request.
                int orgId = _repo.GetAssetOrgId(assetId);
                if (attachments.Count > 0)
                {
                    string attachmentPath = string.Format(ConfigurationManager.AppSettings["ASSETS_ATTACHMENTS_FOLDER"], orgId);
                    for (int i = 0; i < attachments.Count; i++)
                    {
                        attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], attachmentPath);
                        // A save that returns no path ends the method with Fail; the row insert
                        // after the loop is then not reached, so no row from this batch is
                        // recorded.
                        if (string.IsNullOrWhiteSpace(attachments[i].RelativePath))
                        {
                            response.Message = "Attachment Path Cannot be null.";
                            return response;
                        }
                        incidentHistoryAttachments.Add(new IncidentHistoryAttachmentDBO()
                        {
                            AttachmentTypeName = attachments[i].AttachmentType.ToString(),
                            Path = attachments[i].RelativePath,
                            EntityType = IncidentReporter.DAL.Models.EntityType.AssetAssociatedDocuments,
                            EntityId = Convert.ToInt32(assetId),
                            Created = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            FileName = attachments[i].FileName
                        });
                        files.Add(attachments[i].RelativePath);
                    }
                }
                var incidentsRepo = new IncidentsRepo(_connectionString);
                // With no uploaded files the empty list is still passed to the insert, and the
                // response is Success with an empty files list.
                incidentsRepo.InsertIncidentHistoryAttachments(incidentHistoryAttachments);
                response.Status = ResponseStatus.Success;
                // Data is an anonymous object, serialised as a files property holding the saved
                // relative paths.
                response.Data = new { files = files };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "InsertAssetAssociatedDocuments");
            }
            return response;
        }
        #endregion

        #region Delete Asset
        /// <summary>
        /// Checks that the asset belongs to the organisation, removes its location links, deletes
        /// the asset row, and removes its IoT device mappings only if a row was deleted. A missing
        /// asset returns Fail with no message; a delete affecting no rows also leaves Fail.
        /// </summary>
        public BaseResponse DeleteAsset(int orgId, int id)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Only Id and OrganisationId are set on the object passed to DeleteAsset; its
                // other fields keep their defaults.
                AssetDBO asset = new AssetDBO();
                if (_repo.GetAssetByOrgIdAssetId(orgId, id) == null)
                {
                    return response;
                }
                // Location links are removed first, before the asset row itself.
                _repo.DeleteLocationIdByAssetId(id);
                asset.Id = id;
                asset.OrganisationId = orgId;
                if (_repo.DeleteAsset(asset) > 0)
                {
                    _iotDevicesBll.DeleteAssetDeviceMappingByAssetId(orgId, id);
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteAsset");
            }
            return response;
        }
        #endregion

        #region UpdateAsset
        /// <summary>
        /// Opens the shared connection, starts a transaction on it, and validates the form field
        /// data like CreateAssets but without the date or organisation checks. It then updates the
        /// asset row, saves new files and commits. Locations and attribute values are written after
        /// that branch whether or not the update affected a row. Only on Success is an audit entry
        /// written comparing the rows read before and after, and the after row is returned.
        /// </summary>
        public async Task<BaseResponse> UpdateAsset(int orgId, int id)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            IncidentsRepo _incidentsRepo = new IncidentsRepo(_connectionString);
            Organisation_SitesRepo _orgSiteRepo = new Organisation_SitesRepo(_connectionString);
            try
            {
                _conn.Open();
                // The transaction belongs to _conn; the incidents and sites repositories above are
                // built from the connection string instead.
                transaction = _conn.BeginTransaction();
                HttpRequest httpRequest = HttpContext.Current.Request;
                if (httpRequest.Form.Count != 0)
                {
                    string assetOptions = HttpContext.Current.Request.Form["data"];
                    AssetDTO assetData = JObject.Parse(assetOptions).ToObject<AssetDTO>();
                    if (assetData == null)
                    {
                        response.Message = "Invalid Input Data";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    if (string.IsNullOrWhiteSpace(assetData.UniqueAssetId))
                    {
                        response.Message = "Asset ID is mandatory";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    if (string.IsNullOrWhiteSpace(assetData.Name))
                    {
                        response.Message = "Name is mandatory";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    if (assetData.FeatureIds != null && assetData.AttributeValues != null)
                    {
                        if (assetData.FeatureIds.Count != assetData.AttributeValues.Count)
                        {
                            response.Message = "Feature IDs and Attribute Values should be arrays of the same length";
                            response.HttpStatusCode = 400;
                            response.Status = ResponseStatus.Error;
                            return response;
                        }
                    }
                    else if ((assetData.FeatureIds == null && assetData.AttributeValues != null) ||
                             (assetData.FeatureIds != null && assetData.AttributeValues == null))
                    {
                        response.Message = "Please sure both the Feature IDs and Attribute Values are provided";
                        response.HttpStatusCode = 400;
                        response.Status = ResponseStatus.Error;
                        return response;
                    }
                    #region Update Asset and Documents
                    // Read before the update so that the audit entry can record the old values.
                    var existingAsset = _repo.GetAssetById(id);

                    // Commit happens only inside this branch; when no row is affected the status
                    // stays Fail and the transaction is disposed without commit in finally.
                    if (_repo.UpdateAsset(GetAssetDetails(assetData, orgId)) > 0)
                    {
                        if (httpRequest.Files.Count > 0)
                        {
                            for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                            {
                                Attachment file = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                                string attachmentPath = string.Format(ConfigurationManager.AppSettings["ASSETS_ATTACHMENTS_FOLDER"], orgId);
                                file.RelativePath = string.Empty;
                                file.RelativePath = AttachmentsHelper.SaveAttachment(file, attachmentPath);
                                var _supportDocuments = new List<IncidentHistoryAttachmentDBO>();
                                _supportDocuments.Add(new IncidentHistoryAttachmentDBO()
                                {
                                    AttachmentTypeName = file.AttachmentType.ToString(),
                                    Path = file.RelativePath,
                                    EntityType = IncidentReporter.DAL.Models.EntityType.Assets,
                                    EntityId = id,
                                    Created = DateTime.UtcNow,
                                    CreatedBy = _currentUserDetails.CurentUserId,
                                    FileName = file.FileName
                                });
                                _incidentsRepo.InsertIncidentHistoryAttachments(_supportDocuments);
                            }
                        }
                        // Commit comes after the file rows, so the location and attribute steps
                        // below run after it.
                        transaction.Commit();
                        response.Status = ResponseStatus.Success;
                        response.Message = "Asset updation successful";
                    }
                    #endregion

                    #region Update Asset Locations
                    if (assetData.IncidentLocations != null)
                    {
                        // RemoveSites receives the payload's Id and only the first location id,
                        // which is 0 when the list is empty, along with the same constant 7 used
                        // by SetSites.
                        _orgSiteRepo.RemoveSites(assetData.Id, assetData.IncidentLocations.FirstOrDefault(), 7);
                        foreach (var location in assetData.IncidentLocations)
                        {
                            // Each location is inserted again and linked under the route id.
                            int locationId = _repo.InsertIncidentLocationForAsset(location, id);
                            _orgSiteRepo.SetSites(Convert.ToInt32(id), locationId, 7);
                        }
                    }
                    #endregion

                    #region Update Asset Attribute values
                    if (assetData.FeatureIds != null && assetData.AttributeValues != null)
                    {
                        for (int i = 0; i < assetData.FeatureIds.Count; i++)
                        {
                            // Attribute values are updated by index using the payload's Id and the
                            // organisation id.
                            _repo.UpdateAssetAttributeValues(assetData.Id, assetData.FeatureIds[i], assetData.AttributeValues[i], orgId);
                        }
                    }
                    #endregion
                    if (response.Status == ResponseStatus.Success)
                    {
                        TaltetorRepo _alratecRepo = new TaltetorRepo(_conn);
                        var moduleId = _alratecRepo.GetMimetoModuleIdByModuleName("Assets");
                        var updatedAsset = _repo.GetAssetById(id);
                        var auditRequest = new LogGenericAuditRequest
                        {
                            ModuleId = moduleId,
                            EntityId = id,
                            EntityTypeEnum = AuditLogEntityType.Asset,
                            ChangeType = AuditLogChangeType.Updated,
                            OldValue = existingAsset,
                            NewValue = updatedAsset,
                            UserId = _currentUserDetails.CurentUserId,
                            OrganisationId = orgId,
                            ChangedByName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId)
                        };
                        // The audit call is awaited inside the try, so if it throws the response
                        // becomes a generic Error after the update has already been committed.
                        await _auditLogHelper.LogGenericAuditAsync(auditRequest, null);
                        response.Data = new BaseResponseData
                        {
                            Assets = new List<AssetDBO> { updatedAsset }
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateAsset");
            }
            finally
            {
                // Disposing an uncommitted MySqlTransaction rolls it back, and closing in finally
                // leaves _conn closed for the next call on this instance.
                transaction?.Dispose();
                _conn.Close();
            }
            
            return response;
        }

        /// <summary>
        /// Runs in a transaction on _conn. It loads the existing type (404 Fail if absent), rejects
        /// a name owned by another type in the organisation, serialises and validates the
        /// configuration, and commits when the update changes a row. The old name and configuration
        /// are captured first for the audit entry. The audit is written whenever execution gets
        /// past the update, whether or not a row changed.
        /// </summary>
        public async Task<BaseResponse> UpdateAssetType(int orgId, int assetTypeId, UpdateAssetTypeDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                _conn.Open();
                transaction = _conn.BeginTransaction();
                AssetTypesDBO existingAssetType = _repo.GetAssetTypeByOrgAndAssetTypeId(orgId, assetTypeId);
                if (existingAssetType == null)
                {
                    response.Message = "Asset type not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                string currentName = existingAssetType.AssetType;
                JObject currentConfig = existingAssetType.Configuration != null
                                        ? JObject.Parse(existingAssetType.Configuration.ToString())
                                        : new JObject();
                // A match on this type's own id is not treated as a duplicate, so saving a type
                // under its current name passes.
                int? duplicateId = _repo.GetAssetTypeIdByOrgIdAssetType(orgId, request.AssetType?.Trim());

                if (duplicateId.HasValue && assetTypeId != duplicateId.Value)
                {
                    response.Message = "An asset type with the same name already exists for this organisation.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // JToken.FromObject accepts any object shape for the configuration; a null
                // configuration is stored as {}.
                JToken exportTemplateToken = request.Configuration != null
                                              ? JToken.FromObject(request.Configuration)
                                              : null;
                string configJson = exportTemplateToken != null
                                   ? exportTemplateToken.ToString(Newtonsoft.Json.Formatting.None)
                                   : "{}";

                BaseResponse validationResponse = JsonSanitizationHelper.ValidateJsonStructure(configJson, true);
                if (validationResponse.Status != ResponseStatus.Success)
                {
                    return validationResponse;
                }
                // After commit the transaction is set to null so the rollback in catch and the
                // dispose in finally both skip it.
                if (_repo.UpdateAssetType(orgId, assetTypeId, request.AssetType, configJson) > 0)
                {
                    transaction.Commit();
                    transaction = null;
                    response.Status = ResponseStatus.Success;
                    response.Message = "Asset type updated successfully";
                }
                TaltetorRepo _alratecRepo = new TaltetorRepo(_conn);
                var moduleId = _alratecRepo.GetMimetoModuleIdByModuleName("Assets");
                var auditRequest = new LogGenericAuditRequest
                {
                    ModuleId = moduleId,
                    EntityId = assetTypeId,
                    EntityTypeEnum = AuditLogEntityType.AssetType,
                    ChangeType = AuditLogChangeType.Updated,
                    OldValue = new AuditLogAssetTypeDto
                    {
                        AssetType = currentName,
                        Configuration = currentConfig
                    },
                    NewValue = new AuditLogAssetTypeDto
                    {
                        AssetType = request.AssetType,
                        Configuration = request.Configuration != null ? JObject.Parse(request.Configuration.ToString()) : new JObject()
                    },
                    UserId = _currentUserDetails.CurentUserId,
                    OrganisationId = orgId,
                    ChangedByName = new UsersRepo(_conn).GetUserNameById(_currentUserDetails.CurentUserId)
                };

                await _auditLogHelper.LogGenericAuditAsync(auditRequest, null);

            }
            catch (Exception ex)
            {
                // Rollback only runs while the transaction is still uncommitted, that is, when the
                // exception happens before the commit or when the update changed no rows.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateAssetType");
            }
            finally
            {
                transaction?.Dispose();
                _conn.Close();
            }
            return response;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Resolves an asset type name to an id in the organisation. A non-blank name whose lookup
        /// returns 0 is created with a null configuration; otherwise the lookup result is used. A
        /// result of exactly 0 is then passed to CheckAssetTypeId. organisationId must have a
        /// value, since .Value throws InvalidOperationException on null.
        /// </summary>
        private int? GetAssetTypeId(string assetType, int? organisationId)
        {
            int? assetTypeId = null;

            if (!String.IsNullOrWhiteSpace(assetType) && _repo.GetAssetTypeIdByOrgIdandAssetType(organisationId.Value, assetType) == 0)
                assetTypeId = _repo.CreateAssetType(assetType, organisationId, (string)null);
            else
                assetTypeId = _repo.GetAssetTypeIdByOrgIdandAssetType(organisationId.Value, assetType);

            if (assetTypeId.HasValue && assetTypeId == 0)
                assetTypeId = _repo.CheckAssetTypeId(assetTypeId);

            return assetTypeId;
        }
        /// <summary>
        /// Saves each attachment under the organisation's folder and builds a row for each with
        /// EntityType Assets; the rows are only returned, not inserted. If any save yields no path,
        /// an empty list is returned in place of the rows built so far.
        /// </summary>
        private List<IncidentHistoryAttachmentDBO> SaveAssetAttachments(List<Attachment> attachments, int assetId, int orgId)
        {
            var incidentHistoryAttachments = new List<IncidentHistoryAttachmentDBO>();
            var attachmentsPath = string.Format(ConfigurationManager.AppSettings["ASSETS_ATTACHMENTS_FOLDER"], orgId);
            for (int i = 0; i < attachments.Count; i++)
            {
                attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], attachmentsPath);

                if (string.IsNullOrWhiteSpace(attachments[i].RelativePath))
                {
                    return new List<IncidentHistoryAttachmentDBO>();
                }

                incidentHistoryAttachments.Add(new IncidentHistoryAttachmentDBO()
                {
                    AttachmentTypeName = attachments[i].AttachmentType.ToString(),
                    Path = attachments[i].RelativePath,
                    EntityType = IncidentReporter.DAL.Models.EntityType.Assets,
                    EntityId = Convert.ToInt32(assetId),
                    Created = DateTime.UtcNow,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    FileName = attachments[i].FileName
                });
            }
            return incidentHistoryAttachments;
        }
        /// <summary>
        /// A null list gives an empty list; otherwise the repository resolves the ids for the
        /// organisation.
        /// </summary>
        private List<int> GetLocationsList(int organisationId, System.Collections.Generic.List<int> locationIds)
        {
            if (locationIds == null)
                return new System.Collections.Generic.List<int>();

            return _repo.GetIncidentLocationsByOrgIdandLocationId(organisationId, locationIds);
        }
        /// <summary>
        /// Parses a comma-separated string such as "4,7,9" into [4, 7, 9], and blank input gives an
        /// empty list. int.Parse runs at ToList, where a non-number or an empty item such as in
        /// "4,,9" throws FormatException. Spaces around a number are accepted.
        /// </summary>
        private List<int> GetListOfIntegers(string commaSeparatedNumbersList)
        {
            if (!String.IsNullOrWhiteSpace(commaSeparatedNumbersList))
            {
                string[] strList = commaSeparatedNumbersList.Split(',');

                if (strList == null)
                    return null;

                var ints = strList.Select(int.Parse);

                if (ints == null)
                    return null;

                return ints.ToList();
            }
            return new List<int>();
        }

        #endregion

        #region Asset Maintenance
        /// <summary>
        /// A null filter becomes an empty one, and when it names no sites it is filled with the
        /// sites the current user can access before the query. No records gives Fail, 404 and
        /// NO_RECORDS_FOUND; otherwise each record is formatted into the asset_maintenance list.
        /// </summary>
        public BaseResponse GetAssetMaintenance(int orgId, AssetMaintenanceFilter assetMaintenanceFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            if (assetMaintenanceFilter == null)
                assetMaintenanceFilter = new AssetMaintenanceFilter();

            try
            {
                if (assetMaintenanceFilter.SiteId == null || !assetMaintenanceFilter.SiteId.Any())
                {
                    IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
                    assetMaintenanceFilter.SiteId = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                List<AssetMaintenanceDTO> assetMaintenanceDTO = _repo.GetAssetDetailsByOrgId(orgId, assetMaintenanceFilter);
                if (assetMaintenanceDTO == null || assetMaintenanceDTO.Count == 0)
                {
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = 404;
                    response.ErrorCode = ErrorCode.NO_RECORDS_FOUND;
                    return response;
                }
                if (assetMaintenanceDTO != null)
                {
                    response.Status = ResponseStatus.Success;
                    List<object> formattedData = new List<object>();
                    foreach (var record in assetMaintenanceDTO)
                    {
                        formattedData.AddRange(GenerateMaintenanceRecords(record, assetMaintenanceFilter.StartDate));
                    }

                    response.Data = new { asset_maintenance = formattedData };
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAssetMaintenance");
            }
            return response;
        }

        /// <summary>
        /// Returns exactly one entry per record, and its property names become the JSON keys as
        /// written. A null ScheduledOn gives an empty date string; otherwise the date is written in
        /// the yyyy-MM-dd HH:mm:ss pattern.
        /// </summary>
        private List<object> GenerateMaintenanceRecords(AssetMaintenanceDTO maintenanceRecord, DateTime? start_date)
        {
            List<object> records = new List<object>();

            DateTime startDate = start_date.GetValueOrDefault();
            DateTime currentDate = startDate.Date;

            records.Add(new
            {

                asset_id = maintenanceRecord.AssetId,
                asset_number = maintenanceRecord.UniqueAssetId,
                asset_type = maintenanceRecord.AssetType,
                Asset_Name = maintenanceRecord.Name,
                Asset_Manufacturer = maintenanceRecord.Brand,
                maintenance_id = maintenanceRecord.Id,
                date = maintenanceRecord.ScheduledOn?.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty,
                output = maintenanceRecord.Comment
            });
            return records;
        }

        #endregion

        #region Usage Units
        /// <summary>
        /// Returns Fail with 404 and ORGANISATION_NOTFOUND when the organisation does not exist,
        /// else Success with its usage units. There is no catch here, so repository exceptions
        /// reach the caller.
        /// </summary>
        public async Task<BaseResponse> GetUsageUnitsByOrgId(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            var organisationRepo = new OrganisationRepo(_connectionString);
            var org = await organisationRepo.GetOrgById(orgId);
            if (org == null)
            {
                response.Status = ResponseStatus.Fail;
                response.ErrorCode = ErrorCode.ORGANISATION_NOTFOUND;
                response.HttpStatusCode = 404;
                return response;
            }
            List<UsageUnitDBO> usageUnits = _repo.GetUsageUnitsByOrgId(orgId);
            response.Status = ResponseStatus.Success;
            response.Data = new BaseResponseData
            {
                UsageUnits = usageUnits
            };
            return response;
        }
        #endregion
        #region Asset management features List
        /// <summary>
        /// Loads every asset in the organisation and then, for each one, its incidents, both
        /// attachment kinds, location ids and asset type, so each asset costs several queries. Type
        /// id 1 gets the default type and any other value is looked up; a null AssetTypeId makes
        /// .Value throw. There is no catch, so exceptions reach the caller.
        /// </summary>
        public BaseResponse GetAssetsByOrgId(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<AssetDBO> assetData = _repo.GetAssetsByOrgId(orgId);
            foreach (AssetDBO asset in assetData)
            {
                asset.Incidents = _repo.GetIncidentsByAssetId(asset.Id.Value);
                asset.Attachments = _repo.GetAssetAttachments(asset.Id.Value, IncidentReporter.DAL.Models.EntityType.Assets);
                asset.AssociatedAttachments = _repo.GetAssetAttachments(asset.Id.Value, IncidentReporter.DAL.Models.EntityType.AssetAssociatedDocuments);
                asset.LocationIds = _repo.GetLocationsByAssetId(asset.Id.Value);
                if (asset.AssetTypeId != 1)
                    asset.AssetType = _repo.GetAssetTypeByOrgIdAndAssetTypeId(orgId, asset.AssetTypeId.Value);
                else
                    asset.AssetType = _repo.GetDefaultAssetType().AssetType;
            }
            response.Status = ResponseStatus.Success;
            response.Data = new BaseResponseData
            {
                Assets = assetData
            };
            return response;
        }
        #endregion
    }
}
