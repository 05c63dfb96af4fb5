/*
 * Serves the site screens: it updates a site, builds its QR code PDF, uploads documents linked to
 * a site, and lists sites. UpdateLocations reads a JSON LocationDBO from the form field "Request"
 * together with any uploaded files. Within one transaction on the shared connection it rewrites
 * the site, applies user, company and role access, deletes and adds images, syncs module category
 * links, and writes an audit entry. Documents saved by UploadSitesAssociatedMedia are stored with
 * the SitesAssociatedDocuments entity type. UpdateLocations deletes them by id through
 * DeleteAssociatedAttachments, and GetLocations returns them with each site. QR PDF paths cleared
 * by UpdateLocations are filled in again by GetQrCodePDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

using System.Configuration;

namespace IncidentReporter.API.BLL
{
    using IncidentReporter.DAL.Models;
    using System.Data;
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Applies a partial update to one site of an organisation; the site id and organisation id
        /// come from the route, and everything else comes from the form. A failed validation
        /// returns before Commit, and an exception rolls the transaction back and reports a generic
        /// Error.
        /// </summary>
        public async Task<BaseResponse> UpdateLocations(int orgId, int locationId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            List<Attachment> attachments = new List<Attachment>();
            List<SiteImageDBO> existingSiteImages = new List<SiteImageDBO>();
            Attachment attachment = null;

            MySqlTransaction transaction = null;
            SiteAuditLogDBO siteData = null;
            SiteAuditLogDBO updatedSiteData = null;
            try
            {
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // A missing or blank "Request" field yields an empty LocationDBO, so the update
                // then runs with all request values at their defaults.
                var locationReqStr = HttpContext.Current.Request.Form.Get("Request");
                LocationDBO request = (!String.IsNullOrWhiteSpace(locationReqStr)) ?
                    JsonConvert.DeserializeObject<LocationDBO>(locationReqStr) : new LocationDBO();

                // The site must exist under this organisation; otherwise the call ends with a 404.
                var currentSite = _repo.GetLocationByOrgIdAndId(orgId, locationId);
                if (currentSite == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Takes the before-image for the audit entry now, before any field is overwritten.
                siteData = SetSiteAuditLogData(currentSite);

                // Only SiteShortCode and AllowSiteAllCompanies fall back to the current values
                // when omitted; the other fields take the request value as is, so a missing
                // Address or LocationName is written as null. ZoomLevel falls back to 0. Geometry
                // and calendar settings are stored in their text or serialized forms.
                LocationDBO siteToUpdate = new LocationDBO
                {
                    Id = locationId,
                    OrganisationId = orgId,
                    SiteShortCode = request.SiteShortCode ?? currentSite.SiteShortCode,
                    Address = request.Address,
                    IsActive = request.IsActive,
                    ZoomLevel = request.ZoomLevel ?? 0,
                    Longitude = request.Longitude,
                    Latitude = request.Latitude,
                    LocationName = request.LocationName,
                    GeoFenceText = Utils.ConvertPolygonToText(request.GeoFence),
                    CenterText = Utils.ConvertPointToText(request.Center),
                    AllowSiteAllUsers = request.AllowSiteAllUsers,
                    AllowSiteAllCompanies = request.AllowSiteAllCompanies ?? currentSite.AllowSiteAllCompanies,
                    SiteImages = request.SiteImages,
                    PPEReturnExpectedByInDays = request.PPEReturnExpectedByInDays,
                    CalendarConfig = request.CalendarConfig,
                    CalendarConfigString = SerializeCalendarConfig(request.CalendarConfig)
                };

                // Supplying either a new name or a short code clears both stored QR PDF paths, so
                // GetQrCodePDF must run again to rebuild them.
                if (request.LocationName != null || request.SiteShortCode != null)
                {
                    siteToUpdate.QrCodePdf = null;
                    siteToUpdate.AttendanceQrCodePdf = null;
                }

                // Short codes must be unique within the organisation; the lookup excludes this
                // site, so the site can keep its own code.
                if (!String.IsNullOrWhiteSpace(request.SiteShortCode) && _repo.GetSiteShortCodeIds(request.SiteShortCode, orgId, locationId) != null)
                {
                    response.Message = "Short code with the same name already exists. Please create a new short code.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                if (!String.IsNullOrWhiteSpace(request.LocationName))
                {
                    var existingSite = _repo.GetLocationbyorgIdandLocationName(orgId, request.LocationName);
                    // The name clash test ignores case and skips this site, so "Depot A" and
                    // "depot a" count as the same name for two different sites.
                    if (existingSite != null && existingSite.Id != locationId &&
                        existingSite.LocationName.ToLower() == request.LocationName.ToLower())
                    {
                        // Only the error code is set here; the status stays Fail and no message is
                        // given.
                        response.ErrorCode = ErrorCode.DuplicateSiteName;
                        return response;
                    }
                }
                //case 1 : site was open to all users and no longer is - keep access for the current user
                if (currentSite.AllowSiteAllUsers == 1 && siteToUpdate.AllowSiteAllUsers == 0)
                {
                    AddSiteToCurrentUser(locationId, _currentUserDetails.CurentUserId);
                }
                //case 2 : site is now open to all users - give every user access
                else if (siteToUpdate.AllowSiteAllUsers == 1)
                {
                    AddSiteToAllUsers(orgId, locationId);
                }

                // Opening the site to all companies adds the active company links for it, but
                // setting the value to 0 leaves the existing links in place.
                if (siteToUpdate.AllowSiteAllCompanies == 1)
                {
                    var contractorRepo = new ContractorRepo(_connectionString);
                    contractorRepo.InsertActiveCompanyAssociationsForSite(locationId, orgId);
                }

                _repo.UpdateLocation(siteToUpdate);

                List<int> imageIdsToDelete = new List<int>();
                List<int> docIdsToDelete = new List<int>();

                if (!String.IsNullOrWhiteSpace(request.DeleteAttachments))
                {
                    // The ids arrive as a comma-separated string; for example "12,15" becomes [12,
                    // 15]. A value that is not a number makes int.Parse throw, which rolls back
                    // the whole update.
                    imageIdsToDelete = request.DeleteAttachments.Split(',')?.Select(int.Parse)?.ToList();
                }

                if (!String.IsNullOrWhiteSpace(request.DeleteAssociatedAttachments))
                {
                    docIdsToDelete = request.DeleteAssociatedAttachments.Split(',')?.Select(int.Parse)?.ToList();
                }

                if (imageIdsToDelete != null && imageIdsToDelete.Count > 0)
                {
                    // Keeps only the images that belong to this site, and then trims the id list
                    // to match, so ids of images from other sites are never deleted.
                    List<SiteImageDBO> siteImagesToDelete = _repo.GetSiteImageByIds(imageIdsToDelete)
                        .Where(img => img.SiteId == locationId)
                        .ToList();
                    imageIdsToDelete = imageIdsToDelete
                        .Where(id => siteImagesToDelete.Any(img => img.Id == id))
                        .ToList();

                    // Stored file paths are relative to the application root and are mapped to
                    // disk paths; a file that no longer exists on disk is skipped, and its row is
                    // still deleted.
                    List<string> deletefilePaths = siteImagesToDelete
                        .Where(img => !string.IsNullOrWhiteSpace(img.FilePath))
                        .Select(img => HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", img.FilePath)))
                        .ToList();

                    foreach (var filePath in deletefilePaths)
                    {
                        if (System.IO.File.Exists(filePath))
                        {
                            AttachmentsHelper.DeleteAttachment(filePath);
                        }
                    }
                    if (imageIdsToDelete.Count > 0)
                    {
                        _repo.DeleteSiteImagesByIds(imageIdsToDelete);
                    }
                }

                if (docIdsToDelete.Any())
                {
                    _repo.DeleteAttachmentsBulk(docIdsToDelete, siteToUpdate.Id.Value, EntityType.SitesAssociatedDocuments);
                }

                List<int> associatedRoleIds;
                List<int> requestedRoleIds;
                List<int> rolesToAdd;
                List<int> rolesToDelete;

                // A null role list leaves the role assignments untouched, while an empty list
                // removes them all. Example: current [2, 3] and requested [3, 3, 5] give distinct
                // [3, 5], so 5 is added and 2 is removed.
                if (request.MimetoRoleIds != null)
                {

                    associatedRoleIds = _repo.GetSiteRoleIdsByLocationId(locationId);
                    requestedRoleIds = request.MimetoRoleIds.Distinct().ToList();

                    rolesToAdd = requestedRoleIds.Except(associatedRoleIds).ToList();
                    rolesToDelete = associatedRoleIds.Except(requestedRoleIds).ToList();

                    if (rolesToAdd.Any())
                    {
                        var newRoleAssignments = rolesToAdd.Select(roleId => new SiteRoleAssignmentDBO
                        {
                            SiteId = locationId,
                            MimetoRoleId = roleId,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active
                        }).ToList();
                        _repo.InsertSiteRoleAssignments(newRoleAssignments, transaction);
                    }

                    if (rolesToDelete.Any())
                    {
                        _repo.DeleteSiteRoleAssignments(locationId, rolesToDelete, transaction);
                    }
                }

                // Every uploaded file is checked before any image is saved; one that cannot be
                // converted or has no attachment type ends the request with Fail.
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

                HashSet<int> usedOrderNumbers = new HashSet<int>();
                List<SiteImageDBO> imagesToUpdate = new List<SiteImageDBO>();
                List<SiteImageDBO> imagesToInsert = new List<SiteImageDBO>();

                // Builds two lists from the request images: ids above 0 are existing images whose
                // order and size are updated, and the rest are new images waiting for a file. Two
                // entries with the same Order throw, which rolls back the whole update.
                foreach (var image in request.SiteImages)
                {
                    if (!usedOrderNumbers.Add(image.Order))
                    {
                        throw new InvalidOperationException($"Duplicate order number {image.Order} is not allowed.");
                    }

                    if (image.Id > 0)
                    {
                        imagesToUpdate.Add(new SiteImageDBO
                        {
                            Id = image.Id,
                            SiteId = siteToUpdate.Id.Value,
                            Order = image.Order,
                            Width = image.Width,
                            Height = image.Height
                        });
                    }
                    else
                    {
                        imagesToInsert.Add(new SiteImageDBO
                        {
                            SiteId = siteToUpdate.Id.Value,
                            Order = image.Order,
                            Width = image.Width,
                            Height = image.Height
                        });
                    }

                    if (imagesToUpdate.Any())
                    {
                        _repo.UpdateSiteImagesBulk(imagesToUpdate);
                    }
                }

                // Call bulk insert
                List<SiteImageDBO> finalImagesToInsert = new List<SiteImageDBO>();

                // The i-th uploaded file is paired with the i-th new image in request order. With
                // two new entries and three files, the third file throws a mismatch error. Empty
                // file slots are skipped, so their entries are not inserted.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    var postedFile = HttpContext.Current.Request.Files[i];

                    if (postedFile != null && postedFile.ContentLength > 0)
                    {
                        if (i >= imagesToInsert.Count)
                        {
                            throw new InvalidOperationException("Mismatch between new images and uploaded files.");
                        }

                        string locationAttachmentsDirectory = ConfigurationManager.AppSettings["INCIDENTS_LOCATION_ATTACHMENTS_FOLDER"];
                        // The folder setting and the organisation id are both passed to
                        // SaveAttachment, which returns the stored path kept on the image row.
                        string savedImagePath = AttachmentsHelper.SaveAttachment(AttachmentsHelper.ConvertToAttachment(postedFile), locationAttachmentsDirectory, orgId);

                        imagesToInsert[i].FilePath = savedImagePath;
                        imagesToInsert[i].Created = DateTime.UtcNow;
                        imagesToInsert[i].CreatedBy = _currentUserDetails.CurentUserId;

                        finalImagesToInsert.Add(imagesToInsert[i]);
                    }
                }

                if (finalImagesToInsert.Any())
                {
                    _repo.InsertSiteImagesBulk(finalImagesToInsert);
                }

                siteToUpdate.SiteImages = existingSiteImages;

                var currentSiteAssociations = _repo.GetSiteAssociations(orgId, locationId);

                // Safe dictionary
                Dictionary<int, List<int>> siteModuleCategoryMappings =
                    request.ModuleCategoryMappings ?? new Dictionary<int, List<int>>();

                //initialize assosiation lists
                var associationsToInsert = new List<SiteModuleAssociationDbo>();
                var associationsToActivate = new List<SiteModuleAssociationDbo>();
                var associationsToDeactivate = new List<SiteModuleAssociationDbo>();

                //group existing association
                var groupedExistingAssociations = currentSiteAssociations
                        .GroupBy(x => x.ModuleId)
                        .ToDictionary(g => g.Key, g => g.ToList());


                foreach (var moduleMapping in siteModuleCategoryMappings)
                {
                    int moduleId = moduleMapping.Key;
                    var requestedCategoryIds = moduleMapping.Value ?? new List<int>();
                    var existingAssociations = groupedExistingAssociations.ContainsKey(moduleId)
                                    ? groupedExistingAssociations[moduleId]
                                    : new List<SiteModuleAssociationDbo>();

                    // Only active links with a category count as present. Example: for module 4
                    // with categories 7 and 9 active and a request of [7, 8], category 8 is
                    // inserted, 9 is deactivated, and 7 stays as it is.
                    var existingCategoryIds = existingAssociations
                                    .Where(x => x.Status == 1 && x.ModuleTypeId.HasValue)
                                    .Select(x => x.ModuleTypeId.Value)
                                    .ToList();
                    //a. if not exists, insert
                    var missingCategoryIds = requestedCategoryIds.Except(existingCategoryIds).ToList();
                    foreach (var categoryId in missingCategoryIds)
                    {
                        associationsToInsert.Add(new SiteModuleAssociationDbo
                        {
                            OrganisationId = orgId,
                            SiteId = locationId,
                            ModuleId = moduleId,
                            ModuleTypeId = categoryId,
                            Status = (short)1, // mark active
                            CreatedOn = DateTime.UtcNow
                        });
                    }

                    //b. if exists but inactive, activate
                    foreach (var association in existingAssociations)
                    {
                        // A stored link for a requested category that is inactive is switched back
                        // on, with its change time updated.
                        if (association.ModuleTypeId.HasValue &&
                            requestedCategoryIds.Contains(association.ModuleTypeId.Value) &&
                            association.Status == 0)
                        {
                            association.Status = (short)1;
                            association.UpdatedOn = DateTime.UtcNow;
                            associationsToActivate.Add(association);
                        }
                    }

                    //c. if exists but active not required, deactivate
                    foreach (var association in existingAssociations)
                    {
                        // An active link whose category was not requested is switched off, not
                        // deleted, so it can be turned on again later.
                        if (association.ModuleTypeId.HasValue &&
                            !requestedCategoryIds.Contains(association.ModuleTypeId.Value) &&
                            association.Status == 1)
                        {
                            association.Status = (short)0;
                            association.UpdatedOn = DateTime.UtcNow;
                            associationsToDeactivate.Add(association);
                        }
                    }
                }

                // Execute Bulk Inserts and Updates
                if (associationsToInsert.Any())
                    _repo.InsertSiteAssociations(associationsToInsert, transaction);

                if (associationsToActivate.Any())
                    _repo.UpdateSiteAssociationsStatus(associationsToActivate, transaction);

                if (associationsToDeactivate.Any())
                    _repo.UpdateSiteAssociationsStatus(associationsToDeactivate, transaction);

                // The after-image for the audit is taken from the values just written, and the
                // audit entry is logged before Commit.
                updatedSiteData = SetSiteAuditLogData(siteToUpdate);
                await LogAuditAsync(locationId, AuditLogEntityType.Site, AuditLogChangeType.Updated, siteData, updatedSiteData);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, callerName: "UpdateLocations");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Builds the QR code PDF for a site and stores its path on the site. A type of exactly
        /// "Attendance" uses the attendance QR code, and any other value uses the standard one.
        /// Returns 400 for an unknown site and 404 when no QR image exists yet.
        /// </summary>
        public async Task<BaseResponse> GetQrCodePDF(int orgId, int incidentLocationId, string type)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                LocationDBO locationData = _repo.GetLocationByOrgIdAndId(orgId, incidentLocationId);
                if (locationData == null)
                {
                    response.Message = "Invalid Location Id.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Step 2: Fetch QR Code Image Path
                string relativeQrImagePath = string.Empty;
                if (type == "Attendance")
                    relativeQrImagePath = await _repo.GetSiteAttendanceQrCodeImagePath(incidentLocationId);
                else
                    relativeQrImagePath = await _repo.GetSiteQrCodeImagePath(incidentLocationId);

                if (string.IsNullOrWhiteSpace(relativeQrImagePath))
                {
                    response.Message = "Qr Code not found";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var organisationRepo = new OrganisationRepo(_conn);

                var org = await organisationRepo.GetOrgById(orgId);
                // startTime here holds the organisation banner, or an empty string when the
                // organisation is not found.
                var startTime = org != null ? org.OrganisationBanner : string.Empty;
                string organisationName = organisationRepo.GetOrganisationName(orgId);
                string organisationTimeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

                // The folder setting is formatted with the organisation id, and the file name
                // combines a fixed prefix, the location id and an export timestamp in the
                // organisation's time zone. The result stays relative, so it can serve both as the
                // storage key and as the stored path.
                string tempPdfFileName = System.IO.Path.Combine(string.Format(ConfigurationManager.AppSettings["INCIDENTS_LOCATION_ATTACHMENTS_FOLDER"], orgId), $"{"TELMEVO_Site_"}{incidentLocationId}_{JsReportPdfExportHelper.GetExportTimestamp(organisationTimeZone)}{".pdf"}");
                // The relative name is mapped under the application root to get the local path
                // where the PDF is written before upload.
                string tempPdfFilePath = HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", tempPdfFileName));

                string qrTemplate = ConfigurationManager.AppSettings["EXPORT_SITE_PDF_TEMPLATE"];

                ExportSitePDFHelper.ExportSitePDF(relativeQrImagePath, startTime, organisationName, tempPdfFilePath, qrTemplate, locationData, type);

                // The file is uploaded under the same relative name that is then saved on the site
                // and returned to the caller.
                AttachmentsHelper.UploadFileToS3(tempPdfFilePath, tempPdfFileName);

                // Only the PDF field that matches the requested type is changed, so building one
                // kind of PDF keeps the other kind's stored path.
                if (type == "Attendance")
                {
                    locationData.AttendanceQrCodePdf = tempPdfFileName;
                }
                else
                {
                    locationData.QrCodePdf = tempPdfFileName;
                }
                _repo.UpdateSiteForQrPdfPath(locationData);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = tempPdfFileName
                    }
                };

                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";

                LogError(ex, callerName: "GetQrCodePDF");
            }

            return response;
        }
        /// <summary>
        /// Saves uploaded documents for a site and records each one as a SitesAssociatedDocuments
        /// attachment, then returns their relative paths. All files are validated before any is
        /// saved, so one bad file rejects the whole upload without writing anything.
        /// </summary>
        public BaseResponse UploadSitesAssociatedMedia(int incidentLocationId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            List<Attachment> attachments = new List<Attachment>();
            Attachment attachment = null;
            List<string> paths = new List<string>();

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

                // The organisation is taken from the site itself, and it picks the folder the
                // documents are stored in.
                int orgId = _repo.GetIncidentLocationOrgId(incidentLocationId);

                List<IncidentHistoryAttachmentDBO> dbAttachments = new List<IncidentHistoryAttachmentDBO>();
                if (attachments.Count > 0)
                {
                    string locationAttachmentsAbsoluteFolder = string.Format(ConfigurationManager.AppSettings["INCIDENTS_LOCATION_ATTACHMENTS_FOLDER"], orgId);
                    for (int i = 0; i < attachments.Count; i++)
                    {
                        attachments[i].RelativePath = AttachmentsHelper.SaveAttachment(attachments[i], locationAttachmentsAbsoluteFolder);

                        // A save that gives back no path stops the loop with Fail before any rows
                        // are inserted.
                        if(string.IsNullOrWhiteSpace(attachments[i].RelativePath))
                        {
                            response.Message = "Attachment Path Cannot be null.";
                            return response;
                        }

                        // The attachment type is stored by its enum name, together with the
                        // original file name, so lists can show both.
                        dbAttachments.Add(new IncidentHistoryAttachmentDBO
                        {                            
                            AttachmentTypeName = attachments[i].AttachmentType.ToString(),
                            Path = attachments[i].RelativePath,
                            EntityType = EntityType.SitesAssociatedDocuments,
                            EntityId = Convert.ToInt32(incidentLocationId),
                            Created = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            FileName = attachments[i].FileName
                        });
                       

                        paths.Add(attachments[i].RelativePath);
                    }
                }

                var incidentRepo = new IncidentsRepo(_connectionString);
                incidentRepo.InsertIncidentHistoryAttachments(dbAttachments);                

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData<List<string>>(paths);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: "UploadSitesAssociatedMedia");
            }

            return response;
        }
        /// <summary>
        /// Returns one page of sites with the total count. Geometry text is turned back into point
        /// and polygon objects, and the text fields are cleared so that only one form is sent back.
        /// </summary>
        public BaseResponse GetLocations(int orgId, SitesFilterParam sitesFilterParam, int? userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                int totalRecords;

                // The total count comes back through an out parameter; userId is passed with the
                // filter and may be null.
                var locations = _repo.GetLocation(orgId, sitesFilterParam, userId, out totalRecords);
                foreach (var location in locations)
                {
                    if (!String.IsNullOrWhiteSpace(location.CenterText))
                    {
                        location.Center = Utils.ConvertTextToPoint(location.CenterText);
                        location.CenterText = null;
                    }
                    if (!String.IsNullOrWhiteSpace(location.GeoFenceText))
                    {
                        location.GeoFence = Utils.ConvertTextToPolygon(location.GeoFenceText);
                        location.GeoFenceText = null;
                    }

                    DeserializeCalendarConfig(location);
                    // Each site costs three more repository calls: one for its images, one for its
                    // linked documents, and one for its role ids.
                    location.Attachments = _repo.GetLocationAttachments(location.Id.Value, EntityType.IncidentLocations);
                    location.SitesAssociatedDocuments = _repo.GetLocationAttachments(location.Id.Value, EntityType.SitesAssociatedDocuments);
                    location.MimetoRoleIds = _repo.GetSiteRoleIdsByLocationId(location.Id.Value);
                }

                response.Data = new BaseResponseData { Locations = locations, TotalNumberOfRecords = totalRecords };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: "GetLocations");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}
