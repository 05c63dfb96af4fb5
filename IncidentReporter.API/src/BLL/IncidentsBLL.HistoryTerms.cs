/*
 * Builds the incident-history and incident-detail responses for the current user's organisation.
 * Each public method loads the organisation and its cached preferences first, and those
 * preferences decide the path. Audit logging swaps stored history for audit-log entries,
 * pending-with-users adds status data, and masking rewrites sensitive text with a regex pattern.
 * AddIncidentHistoryWithHistoryTerms validates, sanitises and masks an incoming comment before
 * passing it to AddIncidentHistory, then returns the filtered history. FetchIncidentHistoryTerms
 * returns the same history read-only, and FetchIncidentDetailsInternal grants or refuses detail
 * access. Small helpers parse ids, e-mail lists, JSON history items and status counts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using NLog;
using OfficeOpenXml;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Web;
using RestSharp;
using Amazon.S3.Util;
using System.Drawing;
using System.Drawing.Imaging;
using WebApiThrottle;
using System.Web.Http;
using System.Data.SqlTypes;
using Newtonsoft.Json;
using System.Xml.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business Logic class for Incidents repository
    /// </summary>
    public partial class IncidentsBLL : BaseBLL
    {
        #region Update status
        /// <summary>
        /// This method updates the status of a document.
        /// </summary>
        /// <param name="documentId">Document Id which needs to be updated</param>
        /// <param name="orgKey">org key against which the status needs to be updated</param>
        /// <param name="peopleId">person updating the document</param>
        /// <returns></returns>
        private string UpdateDocumentStatus(int documentId, string orgKey, int? peopleId)
        {
            // The document is looked up first so the status update runs only for a document found
            // under this organisation key; otherwise the method returns an empty string.
            var doc = _incidentsRepo.GetDocsNamesById(documentId, orgKey);
            string delDoc = string.Empty;
            if (doc != null)
            {
                delDoc = _incidentsRepo.UpdateIncidentDocStatus(documentId, orgKey, (int)Modules.Incidents, peopleId);
            }
            return delDoc;
        }
        #endregion
        #region AddIncidentHistoryWithHistoryTerms

        /// <summary>
        /// Method to save the incident history
        /// </summary>
        /// <param name="incidentId">incident id</param>
        /// <param name="incidentHistory">Incident History DB Object</param>
        /// <returns></returns>

        public async Task<BaseResponse> AddIncidentHistoryWithHistoryTerms(int incidentId, IncidentHistoryDBO incidentHistory)
        {
            // The organisation and its preferences are loaded before the try block, so a failure
            // here is not logged by the catch below. Preferences come from CacheManager keyed by
            // the organisation's OrgPreferences value and fall back to the repository.
            var IncidentValidation = new IncidentsValidationsBLL(this);
            var response = new BaseResponse();
            var currentUser = CurrentUser;
            var permissions = new MySitePermissions(this);
            var organisationsDbo = await _orgRepo.GetById(currentUser.CurrentOrgKey);
            var organisationPreference = await CacheManager.GetOrFetchAsync(organisationsDbo.OrgPreferences, async () => await _orgRepo.GetOrganisationPreferences(organisationsDbo.OrganisationId));
            try
            {
                _logger.Debug("Fetching Incidents");

                // When audit logging is on, the stored history is discarded and rebuilt from
                // audit-log entries. Only id, comment, creation time and creator fields are
                // carried over, so those entries have no attachments.
                var history = _incidentsRepo.GetIncidentHistory(incidentId, currentUser.CurrentOrgKey);
                List<AuditLogHistoryDbo> auditLogs = null;
                if (organisationPreference.IsAuditLoggingEnabled)
                {
                    auditLogs = await new AuditLoggingBLL(this).GetAuditLogById(incidentId, EntityType.Incident.GetDescription(), currentUser.CurrentOrgKey);
                    history = auditLogs.Select(c => new IncidentHistoryDBO() { Id = c.Id, IncidentId = incidentId, IncidentUpdateComments = c.Comments, Created = c.CreatedOn, CreatedBy = c.CommentedByName, CreatedById = c.CreatedBy, CreatedByPicture = c.CreatedByPicture }).ToList();
                }
                // Only the Comments property is cleaned here. HTML mail fragments and script
                // blocks are removed before the remaining HTML is stripped; IncidentUpdateComments
                // is left as loaded.
                history.ForEach(x => x.Comments = _htmlStripper.StripHTML(((x.Comments ?? string.Empty).RemoveHtmlMails()).RemoveScriptsWithBody()));

                IncidentHistoryDBO olddbo = null;
                if (incidentHistory != null)
                {
                    _logger.Debug("New Comment: " + incidentHistory.IncidentUpdateComments);

                    // A match by Id means the caller is editing an entry already in the history;
                    // no match means a new comment.
                    olddbo = history.FirstOrDefault(x => x.Id == incidentHistory.Id);
                    // Without audit logging the history list is changed in place. Edited text is
                    // validated and sanitised, and the previous text is kept in OldData. A new
                    // entry gets this incident id and the current user as creator before it is
                    // appended. Blocked pasted content throws with the validator's reason, which
                    // the catch logs and rethrows.
                    if (organisationPreference.IsAuditLoggingEnabled == false)
                    {
                        if (olddbo != null)
                        {
                            bool isBlocked = IncidentValidation.ValidateIncidentPasteContent(incidentHistory.IncidentUpdateComments, out string reason);
                            if (isBlocked)
                            {
                                throw new Exception(reason);
                            }
                            olddbo.OldData = olddbo.IncidentUpdateComments;
                            olddbo.IncidentUpdateComments = _htmlStripper.Sanitize(((incidentHistory.IncidentUpdateComments ?? string.Empty).RemoveHtmlMails()));
                            olddbo.Attachments = incidentHistory?.Attachments;
                        }
                        else
                        {
                            incidentHistory.IncidentId = incidentId;
                            bool isBlocked = IncidentValidation.ValidateIncidentPasteContent(incidentHistory.IncidentUpdateComments, out string reason);
                            if (isBlocked)
                            {
                                throw new Exception(reason);
                            }
                            incidentHistory.IncidentUpdateComments = _htmlStripper.Sanitize(((incidentHistory.IncidentUpdateComments ?? string.Empty).RemoveHtmlMails()));
                            incidentHistory.CreatedById = appUser.UserId;
                            history.Add(incidentHistory);
                        }
                    }
                    else if (olddbo != null && incidentHistory.Attachments.Count != auditLogs.FirstOrDefault(c => c.Id == incidentHistory.Id)?.Attachments?.Count)// In case if any attachment deletion is there
                    {
                        olddbo.Attachments = incidentHistory?.Attachments;
                    }

                    // An uploaded picture is stored under the Incidents module folder and, on
                    // success, becomes the current user's profile picture. The upload and user
                    // load block on .Result.
                    if (incidentHistory.Picture != null)
                    {
                        var cp = incidentHistory.Picture;
                        var res = Portals.DocManager.GetUploadPath(new Portals.FileUpload() { Base64Data = cp.Base64Data, OriginalFileName = cp.FileName, UploadRootPath = currentUser.ApiUploadPath, RelativePath = ((int)Modules.Incidents).ToString() }, true);
                        if (res.Result.Success)
                        {
                            var user = _userRepo.Get(appUser.UserId).Result;
                            user.Picture = res.Result.DirectResult;
                            _userRepo.Update(user);
                        }
                    }
                }

                ////ignore user pictures
                history.Where(c => c.CreatedByPicture != null).ORun(c => c.CreatedByPicture = null);

                var unreadIds = new List<int>();
                // Last-status data is filled in only when pending-with-users is enabled and the
                // organisation has incident statuses. The unread ids then come from the incoming
                // item's invited users, or stay an empty list.
                var igstatus = organisationPreference.EnablePendingWithUsers;
                if (igstatus)
                {
                    var orgStatuses = organisationPreference.IncidentStatus;
                    if (orgStatuses != null)  //If pendingwithusers is enabled then we need to sent unread list and last status and we need to sent isIncidentResolvedorClosed 
                    {
                        unreadIds = incidentHistory?.lstpreference ?? unreadIds;
                        // Enum names are split before each inner capital, so a name like "AbC"
                        // becomes "Ab C", and the value for the key "Incident" is taken. If no
                        // member maps to exactly "Incident", FirstOrDefault yields a default pair
                        // and the value is 0.
                        var incidentEntityType = Enum.GetValues(typeof(EntityType)).Cast<EntityType>().ToDictionary(k => Regex.Replace(Enum.GetName(typeof(EntityType), k), "(\\B[A-Z])", " $1"), e => (int)e).FirstOrDefault(x => x.Key == "Incident").Value;
                        response.Data.LastStatus = _incidentsRepo.GetLocationStatus(incidentEntityType, incidentId, organisationsDbo.OrganisationId); // get last status 
                        response.Data.LastStatusName = history.FirstOrDefault()?.IncidentUpdateComments;
                        response.Data.IsIncidentResolvedorClosed = _incidentsRepo.GetisIncidentResolvedorClosed(incidentEntityType, incidentId);
                    }
                }

                // A history record is written only when the incoming item has comment text, at
                // least one attachment or a picture. With a null incidentHistory every operand is
                // null, so this block is skipped.
                if (incidentHistory?.IncidentUpdateComments != null || incidentHistory?.Attachments.Count > 0 || incidentHistory?.Picture != null)
                {
                    if (incidentHistory.IncidentUpdateComments != null)
                    {
                        // The incoming comment is validated and sanitised again here, because in
                        // the audit-logging path it was not handled above.
                        bool isBlockedComment = IncidentValidation.ValidateIncidentPasteContent(incidentHistory.IncidentUpdateComments, out string blockedReason);
                        if (isBlockedComment)
                        {
                            throw new Exception(blockedReason);
                        }
                        incidentHistory.IncidentUpdateComments = _htmlStripper.Sanitize(incidentHistory.IncidentUpdateComments.RemoveHtmlMails());
                    }
                    string readComments;
                    // maskedcomments starts as the unmasked comment. The pattern replaces matches
                    // only when the Incidents module is among the organisation's masked modules;
                    // the loop stops at the first such entry. The masked or plain text then goes
                    // through the history-terms filter before it is saved.
                    if (organisationPreference?.IsMaskingEnabled == true)
                    {
                        var MaskingSetting = await CacheManager.GetOrFetchAsync(organisationsDbo.OrgMaskingSettings, async () => await _orgRepo.GetOrganisationMaskingSettings(organisationsDbo.OrganisationId));
                        string maskingPattern = await CacheManager.GetMaskingPattern(MaskingSetting, _caseMgmtRepo);

                        Regex reg = new Regex(maskingPattern, RegexOptions.IgnoreCase);
                        string maskedcomments = incidentHistory?.IncidentUpdateComments ?? "";

                        foreach (var intModule in MaskingSetting.IncidentMaskedModules)
                        {
                            if (intModule == (int)Modules.Incidents && incidentHistory?.IncidentUpdateComments != null)
                            {
                                maskedcomments = reg.Replace(incidentHistory?.IncidentUpdateComments, MaskingSetting.Pattern);
                                break;
                            }
                        }

                        readComments = IncidentValidation.GetFilteredIncidentHistoryTerms(maskedcomments);
                    }
                    else
                    {
                        readComments = IncidentValidation.GetFilteredIncidentHistoryTerms(incidentHistory?.IncidentUpdateComments);
                    }
                    // The new-entry flag is true only when the incoming item has no Id, so an edit
                    // is saved as an update.
                    var res = await AddIncidentHistory(organisationsDbo.BaseURL, organisationsDbo.OrganisationId, organisationsDbo.OrgKey, incidentId, readComments, incidentHistory?.LocationId, incidentHistory?.Attachments, currentUser, appUser.UserId, currentUser.IpAddress, organisationPreference, incidentHistory.Id == null, appUser.PriorityId, true, unreadId: unreadIds, incidentHistory.TimeZoneOffset);
                    // IsIncidentResolvedorClosed is assigned above only in the pending-with-users
                    // branch. Unused files are cleaned up only for a resolved or closed incident
                    // whose permissions do not have DeleteFilesAlways set.
                    if (response.Data != null && response.Data.IsIncidentResolvedorClosed && permissions.DeleteFilesAlways == false) //status configurations with Allow deletion always
                    {
                        var maximumFileSize = ConfigurationManager.AppSettings["MaximumFileSizeAfterCompression"];
                        var iscompressionenabled = ConfigurationManager.AppSettings["IsImageauditAttachmentsCompressionEnabled"];
                        // Compression counts as enabled only when the setting parses to an integer
                        // above zero; a missing setting means disabled.
                        var iscompressionenabledforauditattachments = !string.IsNullOrWhiteSpace(iscompressionenabled) ? (Convert.ToInt32(iscompressionenabled) > 0) : false;
                        var SiteTokenServiceBLL = new SiteTokenServiceBLL(this);
                        var siteTokenService = await SiteTokenServiceBLL.GetSiteTokenData(new SiteTokenService() { TokenId = 1 });
                        siteTokenService.SiteTokenServiceParams = siteTokenService.SiteTokenServiceParam;
                        // A missing or zero size setting falls back to 500 * 1024 = 512000 bytes.
                        // A non-numeric setting makes Convert.ToInt32 throw.
                        var size = !string.IsNullOrWhiteSpace(maximumFileSize) ? Convert.ToInt32(maximumFileSize) : 500 * 1024;
                        int filesize = size == 0 ? 500 * 1024 : size;
                        UnusedFilesDeletion(organisationPreference.IsMaskingEnabled, (int)Modules.Incidents, iscompressionenabledforauditattachments, filesize, string.Empty, siteTokenService, organisationsDbo.OrganisationId, organisationsDbo.OrgKey, currentUser.IpAddress, _logger, appUser.UserId);
                    }
                }
                // When the incoming item matched an existing entry with text, that entry's current
                // text is masked and filtered the same way. It is then written with the new-entry
                // flag false.
                if (olddbo != null && !string.IsNullOrEmpty(olddbo.IncidentUpdateComments))
                {
                    string readComments;
                    if (organisationPreference?.IsMaskingEnabled == true)
                    {
                        var MaskingSetting = await CacheManager.GetOrFetchAsync(organisationsDbo.OrgMaskingSettings, async () => await _orgRepo.GetOrganisationMaskingSettings(organisationsDbo.OrganisationId));
                        string maskingPattern = await CacheManager.GetMaskingPattern(MaskingSetting, _caseMgmtRepo);
                        Regex reg = new Regex(maskingPattern, RegexOptions.IgnoreCase);
                        string maskedcomments = olddbo.IncidentUpdateComments;

                        foreach (var intModule in MaskingSetting.IncidentMaskedModules)
                        {
                            if (intModule == (int)Modules.Incidents)
                            {
                                maskedcomments = reg.Replace(olddbo.IncidentUpdateComments, MaskingSetting.Pattern);
                                break;
                            }
                        }

                        readComments = IncidentValidation.GetFilteredIncidentHistoryTerms(maskedcomments);
                    }
                    else
                    {
                        readComments = IncidentValidation.GetFilteredIncidentHistoryTerms(olddbo.IncidentUpdateComments);
                    }
                    var res = await AddIncidentHistory(organisationsDbo.BaseURL, organisationsDbo.OrganisationId, organisationsDbo.OrgKey, incidentId, readComments, incidentHistory.LocationId, incidentHistory?.Attachments, currentUser, appUser.UserId, currentUser.IpAddress, organisationPreference, false, appUser.PriorityId, true, unreadId: unreadIds, incidentHistory.TimeZoneOffset);
                }
                // The returned history is newest first by Id and keeps only entries with comment
                // text or attachments.
                var finalHistory = history.OrderByDescending(x => x.Id).Where(x => (x.IncidentUpdateComments != null && x.IncidentUpdateComments.Length > 0) || (x.Attachments != null && x.Attachments.Count > 0)).ToList();
                // Creation times are converted with the caller's time-zone offset; a null incoming
                // item passes a null offset.
                finalHistory?.ORun(x => x.Created = x.Created != null ? (DateTime?)((DateTime)x.Created).ToTimeZoneDateTime(incidentHistory?.TimeZoneOffset, true) : null);
                response.Data.IncidentHistory = finalHistory;
                // Edit is placed in DeniedModules before the permissions are mapped into the
                // response model.
                permissions.DeniedModules = new List<int> { (int)Permission.Edit };              //permissons for edit the comment
                permissions.UserProfile = appUser.UserProfile;
                permissions.Id = permissions.CurrentUserId;
                permissions.ModuleId = (int)Modules.Incidents;
                var retval = Mapper<MySitePermissions, MySitePermissionModel>.Map(permissions);
                response.Data.Permissions = retval;
                response.Data.EnableMultiImageUploader = organisationPreference.EnableMultiImageUploader;
                response.Success = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetIncidentHistory failed");
                throw;
            }
            return response;
        }
        /// <summary>
        /// Read-only counterpart of AddIncidentHistoryWithHistoryTerms: it loads, cleans, filters
        /// and optionally masks the history without writing anything.
        /// </summary>
        public async Task<BaseResponse> FetchIncidentHistoryTerms(int incidentId)
        {
            var response = new BaseResponse();
            var currentUser = CurrentUser;
            var permissions = new MySitePermissions(this);
            var organisationsDbo = await _orgRepo.GetById(currentUser.CurrentOrgKey);
            var organisationPreference = await CacheManager.GetOrFetchAsync(organisationsDbo.OrgPreferences, async () => await _orgRepo.GetOrganisationPreferences(organisationsDbo.OrganisationId));
            try
            {
                _logger.Debug("Fetching Incidents");

                var history = _incidentsRepo.GetIncidentHistory(incidentId, currentUser.CurrentOrgKey);
                if (organisationPreference.IsAuditLoggingEnabled)
                {
                    var auditLogs = await new AuditLoggingBLL(this).GetAuditLogById(incidentId, EntityType.Incident.GetDescription(), currentUser.CurrentOrgKey);
                    history = auditLogs.Select(c => new IncidentHistoryDBO() { Id = c.Id, IncidentId = incidentId, IncidentUpdateComments = c.Comments, Created = c.CreatedOn, CreatedBy = c.CommentedByName, CreatedById = c.CreatedBy, CreatedByPicture = c.CreatedByPicture }).ToList();
                }
                history.ForEach(x => x.Comments = _htmlStripper.StripHTML(((x.Comments ?? string.Empty).RemoveHtmlMails()).RemoveScriptsWithBody()));

                //ignore user pictures
                history.Where(c => c.CreatedByPicture != null).ORun(c => c.CreatedByPicture = null);
                // Same ordering and filtering as the write path, but no time-zone conversion is
                // applied here.
                var finalHistory = history.OrderByDescending(x => x.Id).Where(x => (x.IncidentUpdateComments != null && x.IncidentUpdateComments.Length > 0) || (x.Attachments != null && x.Attachments.Count > 0)).ToList();
                var incidentCreatedDate = _incidentsRepo.GetIncidentBasicInfo(incidentId, organisationsDbo.OrgKey)?.CreatedOn;
                // finalHistory is assigned before masking, and masking changes its entries in
                // place, so the response still holds the masked text.
                response.Data.IncidentHistory = finalHistory;

                if (organisationPreference?.IsMaskingEnabled == true)
                {
                    var MaskingSetting = await CacheManager.GetOrFetchAsync(organisationsDbo.OrgMaskingSettings, async () => await _orgRepo.GetOrganisationMaskingSettings(organisationsDbo.OrganisationId));
                    string maskingPattern = await CacheManager.GetMaskingPattern(MaskingSetting, _caseMgmtRepo);
                    // ToList forces the side-effecting Select, so each non-null comment is
                    // rewritten. Unlike the write path, masking here does not check the
                    // masked-module list.
                    finalHistory.Where(f => f.IncidentUpdateComments != null).Select(f => f.IncidentUpdateComments = new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(f.IncidentUpdateComments, MaskingSetting.Pattern)).ToList();
                }

                response.Data.IsIncidentResolvedorClosed = _incidentsRepo.GetisIncidentResolvedorClosed((int)EntityType.Incident, incidentId);
                response.Data.EnableMultiImageUploader = organisationPreference.EnableMultiImageUploader;
                response.Data.IncidentCreatedDate = incidentCreatedDate;
                response.Success = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetIncidentHistory failed");
                throw;
            }
            return response;
        }
        /// <summary>
        /// Maps one JSON history item to the DB object. Each attachment's "Id" fills both DocId and
        /// Id, "TypeId" is read as a non-nullable int, and "InvitedUsers" becomes lstpreference.
        /// TimeZoneOffset comes from the current user, not from the JSON.
        /// </summary>
        private IncidentHistoryDBO DeserializeIncidentHistory(JToken d)
        {
            return new IncidentHistoryDBO()
            {
                Id = d.Value<int?>("Id"),
                IncidentId = d.Value<int?>("IncidentId"),
                IncidentUpdateComments = d.Value<string>("IncidentUpdateComments"),
                LocationId = d.Value<int?>("LocationId"),
                IncidentReEnteredOn = d.Value<DateTime?>("IncidentReEnteredOn"),
                Attachments = d.Value<JArray>("AttachmentDocs")?.Select(a => new IncidentHistoryAttachmentDBO() { DocId = a.Value<int?>("Id"), Id = a.Value<int?>("Id"), EntityId = a.Value<int?>("EntityId"), UniqueId = a.Value<string>("UniqueId"), Name = a.Value<string>("Name"), RelativePath = a.Value<string>("RelativePath"), ThumbnailRelativePath = a.Value<string>("ThumbnailRelativePath"), Size = a.Value<long?>("Size"), DocumentTypeId = a.Value<int>("TypeId"), AWSFileKey = a.Value<string>("AWSFileKey") }).ToList(),
                lstpreference = d.Value<JArray>("InvitedUsers")?.Select(x => Convert.ToInt32(x)).ToList(),
                TimeZoneOffset = CurrentUser.ClientOffset
            };
        }

        #endregion Update status
        #region Helpers
        /// <summary>
        /// Converts DB email list formatted
        /// </summary>
        /// <param name="emailToShow">Formatted email list from DB</param>
        /// <returns></returns>
        private List<InvitedUserModel> ConvertEmailsListToObject(string emailToShow)
        {
            var arrayEmailList = new List<InvitedUserModel>();
            var usersList = emailToShow?.Split(';');

            // A null input, or a list whose first entry is exactly "X", returns null rather than
            // an empty list.
            if (usersList == null || usersList[0] == "X")
            {
                return null;
            }

            foreach (var user in usersList)
            {
                if (!string.IsNullOrWhiteSpace(user))
                {
                    // Only the first two colon-separated parts are used. A first part that is not
                    // an integer makes Convert.ToInt32 throw.
                    var userEmail = user.Split(':');
                    if (userEmail.Length > 1)
                    {
                        var item = new InvitedUserModel
                        {
                            Id = Convert.ToInt32(userEmail[0]),
                            Email = userEmail[1]
                        };

                        arrayEmailList.Add(item);
                    }
                    else if (userEmail.Length == 1)
                    {
                        var item = new InvitedUserModel
                        {
                            Id = 0,
                            Email = userEmail[0]
                        };

                        arrayEmailList.Add(item);
                    }
                }
            }

            return arrayEmailList;
        } 
        #endregion Helpers

        /// <summary>
        /// The organisation, anonymous-access check, share link and preferences are read before the
        /// try block, blocking on .Result, so their failures are not logged by the catch.
        /// </summary>
        private async Task<BaseResponse> FetchIncidentDetailsInternal(int incidentId)
        {
            var response = new BaseResponse();
            var currentUser = CurrentUser;
            var permissions = new MySitePermissions(this);
            var organisationsDbo = _orgRepo.GetById(currentUser.CurrentOrgKey).Result;
            var canAnonymousUserViewOrOverride = _incidentsRepo.CanAnonymousUserViewOrOverride(incidentId, currentUser.GetCacheKey(SessionKeys.CompanyLocationIds));
            var shareLink = _incidentsRepo.GetShareLinkLastestDetails(appUser.UserId, incidentId);
            var organisationPreference = _orgRepo.GetOrganisationPreferences(organisationsDbo.OrganisationId).Result;
            try
            {
                _logger.Debug("Fetching Incident Details");

                // The site token is extended with this incident's id and returned with the details
                // as IncidentToken.
                var incidentToken = Service.GetService<ISiteTokenServiceBLL>().GetSiteTokenData(new SiteTokenService { TokenId = 1 }).Result;
                incidentToken.SiteTokenServiceParam["IncidentId"] = incidentId;
                incidentToken.SiteTokenServiceParams = incidentToken.SiteTokenServiceParam;
                var incident = _incidentsRepo.FetchIncidentDetails(incidentId, currentUser.CurrentOrgKey);

                // A missing incident returns the new response untouched, with no message.
                if (incident == null) return response;

                // Masking runs only when the organisation enables it and the user's permissions
                // allow identity masking. It covers the history comment, pin code, incident
                // number, association ticket numbers and selected plugin fields.
                if (organisationPreference.IsMaskingEnabled == true && permissions.EnableIdentityMasking == true)
                {
                    var MaskingSetting = _orgRepo.GetOrganisationMaskingSettings(organisationsDbo.OrganisationId).Result;
                    string maskingPattern = _caseMgmtRepo.GetMaskingPattern(MaskingSetting);
                    incident.IncidentHistory.IncidentUpdateComments = Regex.Replace(incident.IncidentHistory.IncidentUpdateComments, maskingPattern, MaskingSetting.Pattern);

                    incident.PinCode = incident.PinCode != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(incident.PinCode, MaskingSetting.Pattern) : incident.PinCode;
                    incident.IncidentNo = incident.IncidentNo != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(incident.IncidentNo, MaskingSetting.Pattern) : incident.IncidentNo;
                    foreach (var n in incident.Associations)
                    {
                        // The ticket-number property is read by reflection through the name in
                        // IncidentModelPropertyConst. Associations without that property or with a
                        // null value are left as they are.
                        var j = n?.GetType()?.GetProperty(IncidentModelPropertyConst.JIRATicketNumbers)?.GetValue(n, null);
                        if (j != null)
                            n.GetType().GetProperty(IncidentModelPropertyConst.JIRATicketNumbers).SetValue(n, Regex.Replace(j.ToString(), maskingPattern, MaskingSetting.Pattern), null);
                    }
                    // Only plugin settings whose association name equals the description of that
                    // plugin type are masked. Each of the seven Data fields is replaced only when
                    // it is not null.
                    foreach (var n in incident.PluginSettings.ToList())
                    {
                        if (n.Assocnames.Name == (PluginType.CMSForIncidentReporter).ToDescription())
                        {
                            var season = n.Data.seasonName;
                            var episode = n.Data.EpisodeName;
                            var s7report = n.Data.S7ReportNumber;
                            var s41 = n.Data.S41NationalServiceNumber;
                            var allegedsubjectperson = n.Data.AllegedSubjectPerson;
                            var reportnumber = n.Data.IncidentScdbReportNumber;
                            var statePortalLink = n.Data.StatePortalLink;

                            n.Data.seasonName = season != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(season, MaskingSetting.Pattern) : season;
                            n.Data.EpisodeName = episode != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(episode, MaskingSetting.Pattern) : episode;
                            n.Data.S7ReportNumber = s7report != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(s7report, MaskingSetting.Pattern) : s7report;
                            n.Data.S41NationalServiceNumber = s41 != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(s41, MaskingSetting.Pattern) : s41;
                            n.Data.AllegedSubjectPerson = allegedsubjectperson != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(allegedsubjectperson, MaskingSetting.Pattern) : allegedsubjectperson;
                            n.Data.IncidentScdbReportNumber = reportnumber != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(reportnumber, MaskingSetting.Pattern) : reportnumber;
                            n.Data.StatePortalLink = statePortalLink != null ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(statePortalLink, MaskingSetting.Pattern) : statePortalLink;
                        }
                    }
                }

                // Storing the incident id on the current user makes the cast in the next condition
                // safe. That cast is evaluated only when anonymous access was granted, because &&
                // binds tighter than ||.
                if (canAnonymousUserViewOrOverride)
                {
                    currentUser.IncidentId = incidentId;
                }

                // anonymous user can view the details only fot the incident for which he came and also the common data of same organization(like category config , locations etc.)
                if (canAnonymousUserViewOrOverride == true && (int)currentUser.IncidentId == incident.IncidentId || (shareLink != null && shareLink.IsValid == true)
                    || (appUser.UserProfile == UserProfile.SiteUser && currentUser.IsNeedToSaveIPAddressToSession && incident?.CreatedById == appUser.UserId))// associated/Invovled user can view incident When Need to Save IP Address To Session is enabled
                {
                    // The incident number is masked here whenever masking is enabled, even if the
                    // identity-masking permission skipped the block above.
                    if (incident.IncidentNo != null && organisationPreference.IsMaskingEnabled == true) // applying the masking for incident status email notify log 
                    {
                        var MaskingSetting = _orgRepo.GetOrganisationMaskingSettings(organisationsDbo.OrganisationId).Result;
                        string maskingPattern = _caseMgmtRepo.GetMaskingPattern(MaskingSetting);
                        incident.IncidentNo = new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(incident.IncidentNo, MaskingSetting.Pattern);
                    }
                    response.Data.Location = GetOrganisationLocations(currentUser.CurrentOrgKey, currentUser.GetCacheKey(SessionKeys.CompanyLocationIds));

                    permissions.SiteUserInfo = Mapper<SiteUsersDetailsDbo, SiteUserModel>.Map(response.Data.Location.SiteUserInfo);
                    // Edit, Delete, Assign and Pull are denied, so a viewer admitted here can only
                    // read.
                    permissions.DeniedModules = new List<int> { (int)Permission.Edit, (int)Permission.Delete, (int)Permission.Assign, (int)Permission.Pull };//Removing the user permissons here, since he cannot access this module
                    permissions.UserProfile = appUser.UserProfile;
                    permissions.Id = permissions.CurrentUserId;
                    permissions.ModuleId = (int)Modules.Incidents;
                    var retval = Mapper<MySitePermissions, MySitePermissionModel>.Map(permissions);
                    // The visit is recorded only while the incident's status position is at most
                    // 1.
                    if (incident.StatusPosition <= 1)
                    {
                        _userRepo.UpdateLastVisited(currentUser.CurrentOrgKey, appUser.UserId, incidentId, 2, true);
                    }

                    response.Data.IsIncidentResolvedorClosed = _incidentsRepo.GetisIncidentResolvedorClosed((int)EntityType.Incident, incidentId);

                    // For a resolved or closed incident, a user whose permissions do not already
                    // restrict site access gets the mapped model marked as restricted and locked.
                    if (response.Data.IsIncidentResolvedorClosed && permissions.IsRestrictSiteaccess == false)
                    {
                        retval.IsRestrictSiteaccess = true;
                        retval.IsRecordLockedForSiteUser = true;
                    }
                    response.Data.Permissions = retval;
                    // The client gets an encrypted reference instead of the raw incident id.
                    incident.ReferenceId = _cryptic.EncryptPersonId(incidentId);
                    response.Data.Incident = incident;
                    response.Data.IsCaseManagementTermEnabled = organisationPreference.IsCaseManagementTermEnabled;
                    response.Data.IsQRCodeOptionEnabled = organisationPreference.IsQRCodeOptionEnabled;
                    response.Data.IsUBEGFramework = organisationPreference.IsUBEGFramework;
                    response.Data.IsBarcodeOptionEnabled = organisationPreference.IsBarcodeOptionEnabled;
                    response.Data.EnableSiteSecure = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableSiteSecure"]);
                    // Portals are enabled only when the base URL contains one of three fixed host
                    // fragments and the EnablePortals setting is true.
                    response.Data.EnablePortals = BaseUrl.ToLower().Contains("tto.portal.example") || BaseUrl.ToLower().Contains("anz.portal.example") || BaseUrl.Contains("dev.portal.example") ? Convert.ToBoolean(ConfigurationManager.AppSettings["EnablePortals"]) : false;
                    response.Data.EnableEscalatedRedFlag = organisationPreference.EnableEscalatedRedFlag;
                    response.Data.EnablePotentialCategories = organisationPreference.EnablePotentialCategories;
                    response.Data.EnableMultiImageUploader = organisationPreference.EnableMultiImageUploader;
                    response.Data.StatusConfig = organisationPreference.StatusConfig;
                    response.Data.IsIdentifierEnabled = organisationPreference.IsIdentifierEnabled;
                    response.Data.IsShowTicketInfoToEndUser = organisationPreference.IsShowTicketInfoToEndUser;
                    response.Data.IsAuditLoggingEnabled = organisationPreference.IsAuditLoggingEnabled;
                    response.Data.IsMaskingEnabled = organisationPreference.IsMaskingEnabled;
                    response.Data.HideUserInfo = organisationPreference.HideUserInfo;
                    response.Data.IncidentToken = incidentToken;
                    response.Data.OrgShortName = organisationsDbo.ShortName;
                    response.Success = true;
                }
                else
                {
                    // Refused access returns a message and leaves Success unset.
                    response.Message = "UnAuthorized Access.";
                }

                return response;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "FetchIncidentDetail failed");
                throw;
            }
        }

        public string HandleMaskingPattern(string incidentsNo, string maskingPattern)
        {
            // Replaces every case-insensitive match with "@". A null or whitespace input is
            // returned unchanged.
            return !string.IsNullOrWhiteSpace(incidentsNo) ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(incidentsNo, "@") : incidentsNo;
        }

        public string HandleMaskingPattern(string incidentsNo, string maskingPattern, bool flag)
        {
            // Same as the overload above, but each match is replaced with the current organisation
            // key.
            return !string.IsNullOrWhiteSpace(incidentsNo) ? new Regex(maskingPattern, RegexOptions.IgnoreCase).Replace(incidentsNo, CurrentUser.CurrentOrgKey) : incidentsNo;
        }

        private int ParseIdOrZero(string id)
        {
            // Surrounding whitespace is ignored, so " 42 " gives 42, while "abc" or an
            // out-of-range number gives 0.
            return int.TryParse(id.Trim(), out var value) ? value : 0;
        }

        /// <summary>
        /// Returns null for a null or empty frequent list. Otherwise it adds the counts of the
        /// frequent statuses to the counts of statuses at position 0. For example, with frequent
        /// ids {3, 5}, id 3 (position 2, count 4) and id 5 (position 0, count 2), the total is 6 +
        /// 2 = 8. Status 5 is counted in both sums.
        /// </summary>
        private object SumFrequentAndFirstStatusCounts(List<int> userFrequent, List<IncidentStatusCountDTO> myCountResult)
        {
            if (userFrequent == null || userFrequent.Count == 0)
            {
                return null;
            }
            var frequentStatusCount = myCountResult.Where(x => userFrequent.Contains(x.IncidentStatusId)).Sum(x => x.StatusCount);
            var firstStatusCount = myCountResult.Where(x => x.IncidentStatusPosition == 0).Sum(x => x.StatusCount);
            return frequentStatusCount + firstStatusCount;
        }
    }
}
