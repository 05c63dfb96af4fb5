/*
 * Sends an incident status-update email with a PDF export of the incident attached, and creates a
 * site for an organisation from a multipart HTTP form inside a database transaction. Both methods
 * use the shared repository `_repo` and connection `_conn`. Site creation also uses
 * `_currentUserDetails` to record who made the change. In `CreateLocations` the transaction is
 * begun before any check, so each early return can roll back. The steps then run in a set order:
 * uniqueness checks, the site insert, QR codes, user, company and role links, an audit entry,
 * image validation and saving, and module associations. The commit comes last.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Loads the incident with its attachments and checklist answers, chooses recipients from
        /// the division's escalation rows, builds the email data and sends it with a PDF export of
        /// the incident.
        /// </summary>
        private async void SendStatusUpdateNotification(int incidentId)
        {
            IncidentDBO incident = _repo.GetIncidentById(incidentId);
            incident.IncidentAttachments = _repo.GetIncidentAttachments(Convert.ToInt32(incident.Id));
            var checkLists = _repo.GetCheckListsByIncidentId(incidentId);

            if (checkLists != null && checkLists.Any())
            {
                incident.CheckListData = checkLists;
            }
            // Runs on the incident before any of its fields are copied into the email data or
            // passed to the PDF export.
            GetConvertedTimeZone(incident);
            var orgRepo = new OrganisationRepo(_conn);

            List<EscalateDBO> userWithCreatedatIncident = _repo.GetEscalationLevelsfromEscalateMaster(incident.DivisionId.Value);
            int totalMins = 0;
            string users = "";
            string incidentStatus = "";
            if (userWithCreatedatIncident != null && userWithCreatedatIncident.Count != 0)
            {
                // The first row's `TotalMins` sets the level, and only rows with that same value
                // become recipients. For example, rows with 0, 0 and 30 minutes select the two
                // 0-minute rows.
                totalMins = userWithCreatedatIncident[0].TotalMins;
            }
            List<EscalateDBO> requiredUser = new List<EscalateDBO>();

            foreach (EscalateDBO p in userWithCreatedatIncident)
            {
                if (p.TotalMins == totalMins)
                {

                    requiredUser.Add(p);

                }
            }

            // The first row always matches its own `TotalMins`, so an email is sent whenever the
            // division has any escalation rows.
            if (requiredUser != null && requiredUser.Count > 0)
            {
                // Positions 2 and 3 map to Resolved and Closed; any other position leaves the
                // status text empty.
                if (incident.IncidentStatusPosition == 2)
                {
                    incidentStatus = "Resolved";
                }
                else if (incident.IncidentStatusPosition == 3)
                {
                    incidentStatus = "Closed";
                }
                // Joins every selected row's user ids into one comma-separated string. For
                // example, rows [4,7] and [9] give "4,7,9"; an id found in two rows stays twice.
                for (int i = 0; i < requiredUser.Count; i++)
                {
                    users = string.IsNullOrEmpty(users) ? string.Join(",", requiredUser[i].UserIds) : users + "," + string.Join(",", requiredUser[i].UserIds);

                }
                UserDBO user = null;
                var email = string.Empty;
                var userNames = string.Empty;
                // Each id is parsed back to an int and its user loaded one at a time. Names are
                // joined with commas and emails with semicolons, each leaving a trailing
                // separator.
                foreach (var userid in users.Split(',').Select(int.Parse).ToList())
                {

                    user = new UsersRepo(_conn).GetUserById(userid);
                    userNames = userNames + user.DisplayName + ",";
                    email = email + user.Email + ";";
                }
                // Drops the trailing separator, so "A,B," becomes "A,B".
                userNames = userNames.Substring(0, userNames.Length - 1);
                email = email.Substring(0, email.Length - 1);
                var recipientName = "User";

                string checkList = string.Empty;
                // Questions and answers are HTML-encoded before going into the list items, so
                // markup typed into answers shows as text in the email body.
                if (incident.CheckListData != null && incident.CheckListData.Any())
                {
                    checkList = "Checklist:<ul>";
                    foreach (var item in incident.CheckListData)
                    {
                        checkList += string.Format("<li>{0} - {1}</li>", HttpUtility.HtmlEncode(item.Question), HttpUtility.HtmlEncode(item.Answer));
                    }
                    checkList += "</ul>";
                }
                // The properties of this object are handed to `EmailHelper` along with the
                // template. `PortalLink` fills the organisation's view-link format with the
                // organisation id as {0} and the incident id as {1}.
                var data = new
                {
                    IncidentStatus = incidentStatus,
                    IncidentUid = incident.IncidentUid,
                    IncidentId = incident.Id,
                    OrganisationName = incident.OrganisationName,
                    CheckList = checkList,
                    LocationName = incident.LocationName,
                    Latitude = incident.Latitude,
                    Longitude = incident.Longitude,
                    OrganisationId = incident.OrganisationId,
                    RecipientName = recipientName,
                    DivisionName = incident.DivisionName,
                    PortalLink = string.Format(PortalLinkHelper.PortalLink("INCIDENT_VIEW_LINK", incident.OrganisationId), incident.OrganisationId, incident.Id)
                };

                var template = ConfigurationManager.AppSettings["INCIDENT_STATUS_UPDATE_EMAIL_TEMPLATE"];
                // Looks for an organisation-specific template under Tickets/<orgId>/ below
                // `DIRECTORY_PATH`; if that file is missing, the bare configured template name is
                // used. The check joins the two paths by plain concatenation, so the setting needs
                // its own trailing separator.
                string templatePath = Path.Combine("Tickets", incident.OrganisationId.ToString(), template);
                if (!File.Exists(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + templatePath))
                {
                    templatePath = ConfigurationManager.AppSettings["INCIDENT_STATUS_UPDATE_EMAIL_TEMPLATE"];
                }
                var emailSubject = string.Empty;
                string emailSubjectTemplate = ConfigurationManager.AppSettings["INCIDENT_STATUS_UPDATE_EMAIL_SUBJECT"];
                // The subject setting is a format string whose {0} receives the incident UID.
                emailSubject = string.Format(emailSubjectTemplate, incident.IncidentUid);
                var org = await orgRepo.GetOrgById(incident.OrganisationId.Value);
                // A missing organisation gives an empty banner for the PDF instead of a null.
                var banner = org?.OrganisationBanner ?? string.Empty;
                var preference = await orgRepo.GetOrganisationPreferences(incident.OrganisationId.Value);
                // `PageFlags` holds a JSON array of objects, and the first object with an
                // `EnableReportedByType` key decides the flag. A missing key, a null value or text
                // that is not a boolean leaves it false.
                var jsonPreferences = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preference.PageFlags);
                var enableReportedByType = false;
                var reportedByType = jsonPreferences.FirstOrDefault(p => p.ContainsKey("EnableReportedByType"));
                if (reportedByType != null && reportedByType["EnableReportedByType"] != null &&
                    bool.TryParse(reportedByType["EnableReportedByType"].ToString(), out var result))
                {
                    enableReportedByType = result;
                }
                var newRepo = new TaltetorRepo(_conn);
                var customName = newRepo.GetCustomNameForModuleByModuleName(incident.OrganisationId.Value, "Tickets");
                // A blank custom name for the Tickets module falls back to "Ticket", and this
                // label is what the PDF export receives.
                if (string.IsNullOrWhiteSpace(customName))
                {
                    customName = "Ticket";
                }
                var ticketPdfBytes = ExportIncidentPDFHelper.ExportIncidentPDFAsByteArray(incident, banner, customName, enableReportedByType);
                // Slashes in the UID are replaced so the UID can sit inside a file name.
                var IncidentUD = incident.IncidentUid.Replace('/', '_');
                var timeZoneId = orgRepo.GetTimeZoneByOrgId(incident.OrganisationId.Value);
                // For example, UID "TK/12" gives "TELMEVO_Ticket_TK_12_" followed by the
                // organisation-local export timestamp and ".pdf".
                var reportFileName = string.Format("{0}{1}_{2}{3}", "TELMEVO_Ticket_", IncidentUD, JsReportPdfExportHelper.GetExportTimestamp(timeZoneId), ".pdf");

                // The PDF is the only attachment; each key is a file name and each value that
                // file's bytes.
                var attachments = new List<KeyValuePair<string, byte[]>>() {
                 new KeyValuePair<string, byte[]>(reportFileName, ticketPdfBytes)
                };

                // Recipients are the semicolon-separated address list built above.
                EmailHelper.SendEmail(templatePath, emailSubject, data, email, "", attachments);
            }
        }

        /// <summary>
        /// Creates a site for `orgId` from the current request's form. The "Request" field carries
        /// the location JSON, and the posted files become site images. Failures come back as a Fail
        /// or Error response rather than an exception.
        /// </summary>
        public async Task<BaseResponse> CreateLocations(int orgId)
        {
            // Starts as Fail so every early return reports failure; only the path that reaches the
            // commit switches it to Success.
            var response = new BaseResponse(ResponseStatus.Fail);
            var attachments = new List<Attachment>();
            var siteImages = new List<SiteImageDBO>();
            Attachment attachment = null;
            var attachmentType = new List<AttachmentTypeDBO?>();
            MySqlTransaction trans = null;
            try
            {
                // The connection is opened and the transaction begun before any check, so each
                // early exit below can roll back. `trans` is passed explicitly only to the
                // role-assignment and module-association inserts.
                _conn.Open();
                trans = _conn.BeginTransaction();
                var request = HttpContext.Current.Request.Form.Get("Request");
                LocationDBO location1 = new LocationDBO();
                // A missing or blank Request field leaves an empty `LocationDBO`, so every copied
                // field takes its default.
                if (!string.IsNullOrWhiteSpace(request))
                {
                    location1 = JsonConvert.DeserializeObject<LocationDBO>(request);
                }
                // Copies the request into a new object so the organisation comes from the method
                // argument, not the JSON. Null `ZoomLevel` and `AllowSiteAllCompanies` become 0,
                // and the geo-fence, centre and calendar config are converted to text forms for
                // storage.
                var data = new LocationDBO
                {
                    OrganisationId = orgId,
                    SiteShortCode = location1.SiteShortCode,
                    Address = location1.Address,
                    Longitude = location1.Longitude,
                    Latitude = location1.Latitude,
                    LocationName = location1.LocationName,
                    ZoomLevel = location1.ZoomLevel ?? 0,
                    GeoFenceText = Utils.ConvertPolygonToText(location1.GeoFence),
                    CenterText = Utils.ConvertPointToText(location1.Center),
                    AllowSiteAllUsers = location1.AllowSiteAllUsers,
                    AllowSiteAllCompanies = location1.AllowSiteAllCompanies ?? 0,
                    SiteImages = location1.SiteImages,
                    PPEReturnExpectedByInDays = location1.PPEReturnExpectedByInDays,
                    MimetoRoleIds = location1.MimetoRoleIds,
                    IsActive = location1.IsActive,
                    CalendarConfig = location1.CalendarConfig,
                    CalendarConfigString = SerializeCalendarConfig(location1.CalendarConfig),
                };
                var locationname = data.LocationName;

                // Short-code uniqueness is checked only when a short code is supplied; both
                // duplicate checks are scoped to `orgId`.
                if (data.SiteShortCode != null && _repo.GetSiteShortCode(data.SiteShortCode, orgId) != null)
                {
                    response.Message = "Short code with the same name already exists. Please create a new short code";
                    trans.Rollback();
                    return response;
                }

                // A name clash reports an error code, whereas a short-code clash reports a
                // message.
                if (_repo.GetLocationbyorgIdandLocationName(orgId, locationname) != null)
                {
                    response.ErrorCode = ErrorCode.SiteNameAlreadyExists;
                    trans.Rollback();
                    return response;
                }

                if (data.Id == null && !string.IsNullOrWhiteSpace(data.LocationName))
                {
                    // The row id returned here becomes the site id that the QR codes, links,
                    // images and associations below are keyed on.
                    int result = _repo.CreateLocation(data);
                    data.Id = result;
                }

                // Both QR images need the new id, so they are generated after the insert and
                // stored with a separate update.
                data.QrCodeImage = GenerateSiteQrCodeImage((int)data.Id, orgId);
                data.AttendanceQrCodeImage = GenerateSiteAttendanceQrCodeImage((int)data.Id, orgId);
                _repo.UpdateSiteForQrCode(data);

                //Update site association table Whether this site can be accessed by all user.

                if (data.AllowSiteAllUsers == 1)
                {
                    // An `AllowSiteAllUsers` value of 1 links the site to every user of the
                    // organisation; any other value links it only to the requesting user.
                    AddSiteToAllUsers(orgId, (int)data.Id);
                }
                else
                {
                    AddSiteToCurrentUser((int)data.Id, _currentUserDetails.CurentUserId);
                }

                // TO update all active companies association for all case
                if (data.AllowSiteAllCompanies == 1)
                {
                    // Only a flag of 1 links all active companies; a missing value was set to 0
                    // above, so it links none.
                    ContractorRepo consRepo = new ContractorRepo(_connectionString);
                    consRepo.InsertActiveCompanyAssociationsForSite((int)data.Id, orgId);
                }

                // Insert role assignments for acms first time
                if (location1.MimetoRoleIds != null && location1.MimetoRoleIds.Any())
                {
                    var mimetoRoleAssignments = new List<SiteRoleAssignmentDBO>();
                    // Builds one assignment row per MIMETO role id. All rows are inserted together
                    // within the transaction.
                    foreach (var id in location1.MimetoRoleIds)
                    {
                        var mimetoRoleAssignment = new SiteRoleAssignmentDBO
                        {
                            SiteId = (int)data.Id,
                            MimetoRoleId = id,
                            CreatedOn = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active
                        };

                        mimetoRoleAssignments.Add(mimetoRoleAssignment);
                    }
                    _repo.InsertSiteRoleAssignments(mimetoRoleAssignments, trans);
                }

                // The audit entry is written as a Created change with no previous state, after the
                // site and its links exist but before any image is handled.
                var saveAuditLog = SetSiteAuditLogData(data);
                await LogAuditAsync((int)data.Id, AuditLogEntityType.Site, AuditLogChangeType.Created, null, saveAuditLog);

                // Add site image 
                for (var f = 0; f < HttpContext.Current.Request.Files.Count; f++)
                {
                    // This first pass only validates. A file whose conversion fails, or whose
                    // extension maps to no attachment type, rolls back and returns
                    // `InvalidAttachmentType` before any file is saved.
                    var file = HttpContext.Current.Request.Files[f];
                    attachment = AttachmentsHelper.ConvertToAttachment(file);
                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.ErrorCode = ErrorCode.InvalidAttachmentType;
                        trans.Rollback();
                        return response;
                    }
                    var type = AttachmentsHelper.GetFileAttachmentType(
                       AttachmentsHelper.GetFileExtension(attachment.FileName));
                    if (type == null)
                    {
                        response.ErrorCode = ErrorCode.InvalidAttachmentType;
                        trans.Rollback();
                        return response;
                    }
                    attachmentType.Add(type);
                    attachments.Add(attachment);
                }

                for (var i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    // The second pass saves the files. Empty files are skipped but still use up
                    // their index, so Order is the upload position (i + 1) rather than a running
                    // count. Width and height come from the request's `SiteImages` entry at the
                    // same index, or 0.
                    HttpPostedFile file = HttpContext.Current.Request.Files[i];
                    if (file != null && file.ContentLength > 0)
                    {
                        string path = AttachmentsHelper.SaveAttachment(
                            AttachmentsHelper.ConvertToAttachment(file),
                            ConfigurationManager.AppSettings["INCIDENTS_LOCATION_ATTACHMENTS_FOLDER"],
                            orgId);
                        siteImages.Add(new SiteImageDBO()
                        {
                            SiteId = (int)data.Id,
                            Order = i + 1,
                            FilePath = path,
                            Width = data.SiteImages != null && data.SiteImages[i] != null ? data.SiteImages[i].Width : 0,
                            Height = data.SiteImages != null && data.SiteImages[i] != null ? data.SiteImages[i].Height : 0,
                            Created = DateTime.UtcNow,
                            CreatedBy = _currentUserDetails.CurentUserId,
                        });
                    }
                }

                for (int i = 0; i < siteImages.Count; i++)
                {
                    var model = siteImages[i];
                    // Each insert returns the new image row id, which is stored back so the
                    // response carries the ids.
                    siteImages[i].Id = _repo.InsertSiteImages(model);
                }
                // The response's `SiteImages` become the saved rows, with their paths and ids, in
                // place of the request's entries.
                data.SiteImages = siteImages;

                if (location1.ModuleCategoryMappings != null && location1.ModuleCategoryMappings.Any())
                {
                    var siteModuleAssociations = new List<SiteModuleAssociationDbo>();
                    // Each key is a module id and each value its list of module type ids. One row
                    // is made per pair, so {5: [1, 2]} gives two rows for module 5.
                    foreach (var mapping in location1.ModuleCategoryMappings)
                    {
                        var moduleId = mapping.Key;
                        var moduleTypeIds = mapping.Value;
                        foreach (var moduleTypeId in moduleTypeIds)
                        {
                            siteModuleAssociations.Add(new SiteModuleAssociationDbo
                            {
                                OrganisationId = orgId,
                                SiteId = (int)data.Id,
                                ModuleId = moduleId,
                                ModuleTypeId = moduleTypeId,
                                Status = (int)RecordStatus.Active,
                                CreatedOn = DateTime.UtcNow,
                            });
                        }
                    }
                    if (siteModuleAssociations.Any())
                    {
                        _repo.InsertSiteAssociations(siteModuleAssociations, trans);
                    }
                }

                // Reached only after every step above succeeded, which makes this the single point
                // where the site's database writes are committed.
                trans.Commit();

                // Prevent sending geo-fence data in the site POST responses and location POST responses - these get really large.
                data.GeoFenceText = null;

                response.Status = ResponseStatus.Success;
                response.Data = data;
            }
            catch (Exception ex)
            {
                // `trans` is still null if opening the connection or beginning the transaction
                // threw, hence the null-conditional rollback. The caller gets only a generic
                // message and Error status, while the exception itself is logged.
                trans?.Rollback();
                LogError(ex, null, callerName: nameof(CreateLocations));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}
