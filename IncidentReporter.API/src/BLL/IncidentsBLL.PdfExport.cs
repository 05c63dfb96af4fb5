/*
 * Builds a PDF report for one incident and returns the relative path under which the file is
 * stored. It loads the incident and checks that the current user belongs to its organisation. It
 * then shifts every timestamp into that organisation's time zone and merges history entries and
 * audit-log comments into one timeline, newest first. Organisation preferences, the banner and the
 * assignee names feed into the PDF helper. That helper is handed a local disk path, and the same
 * file is then passed to the S3 upload helper. Any exception along the way becomes an Error
 * response instead of propagating.
 */
using AutoMapper;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Produces a BaseResponse whose Data holds the export path only on success; early exits
        /// and failures carry a status and message instead.
        /// </summary>
        public async Task<BaseResponse> ExportIncidentsPDF(int incidentId)
        {
            // Starting as Fail means the two early returns below need to set only their codes and
            // messages.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // get the associated organisations
                OrganisationRepo orgsRepo = new OrganisationRepo(_conn);
                // These organisation ids are the only access check: the incident's organisation
                // must be among them.
                var userOrgIds = orgsRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId);
                IncidentDBO incident = _repo.GetIncidentById(incidentId);

                if (incident == null)
                {
                    response.ErrorCode = ErrorCode.NotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Non-members also get 404, with a message but no ErrorCode. A null OrganisationId
                // makes .Value throw here, and the catch turns that into an Error response.
                if (!userOrgIds.Contains(incident.OrganisationId.Value))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var timeZone = orgsRepo.GetTimeZoneByOrgId(incident.OrganisationId.Value);

                // DueDate and ResolvedOn may stay null. CreatedOn, IncidentCreatedOn and
                // ModifiedOn are read with .Value, so a null in any of them lands in the catch.
                incident.DueDate = incident.DueDate == null ? incident.DueDate : TimeConverter.LocalTime(incident.DueDate.Value, timeZone);
                incident.CreatedOn = TimeConverter.LocalTime(incident.CreatedOn.Value, timeZone);
                incident.IncidentCreatedOn = TimeConverter.LocalTime(incident.IncidentCreatedOn.Value, timeZone);
                incident.ModifiedOn = TimeConverter.LocalTime(incident.ModifiedOn.Value, timeZone);
                if (incident.ResolvedOn != null)
                {
                    incident.ResolvedOn = TimeConverter.LocalTime(incident.ResolvedOn.Value, timeZone);
                }

                List<CheckListDetails> checklistDetails = _repo.GetCheckListsByIncidentId(incidentId);

                List<IncidentHistoryDBO> incidentHistory = _repo.GetIncidentHistory(incidentId);

                // Checklist data is set only when rows exist, so an empty result leaves the
                // incident's existing value untouched.
                if (checklistDetails != null && checklistDetails.Any())
                {
                    incident.CheckListData = checklistDetails;
                }

                if (incidentHistory != null && incidentHistory.Any())
                {
                    // Attachments are fetched once for the whole incident and split per entry by
                    // EntityId matching the history entry's Id. An entry gets null when the
                    // incident has no attachments at all, and an empty list when only other
                    // entries have them.
                    var attachments = _repo.GetIncidentHistroyAttachments((int)incident.Id);
                    foreach (var incidentHistoryObj in incidentHistory)
                    {
                        incidentHistoryObj.Attachments = attachments != null && attachments.Any() ? attachments.Where(x => x.EntityId == incidentHistoryObj.Id).ToList() : null;
                        incidentHistoryObj.Created = incidentHistoryObj.Created != null ? TimeConverter.LocalTime(incidentHistoryObj.Created.Value, timeZone) : incidentHistoryObj.Created;
                        incidentHistoryObj.Modified = incidentHistoryObj.Modified != null ? TimeConverter.LocalTime(incidentHistoryObj.Modified.Value, timeZone) : incidentHistoryObj.Modified;
                    }
                    incident.IncidentHistory = incidentHistory;
                }

                // Get Incident Comments
                AuditLogBLL auditLog = new AuditLogBLL(_connectionString, _currentUserDetails);
                // Comments are reshaped into history entries so the report renders both in one
                // timeline.
                var comments = (await auditLog.GetEntityComments(incident.OrganisationId.Value, null, incidentId, AuditLogEntityType.Incident.ToString())).Select(
                    x => new IncidentHistoryDBO
                    {
                        Created = x.CreatedOn,
                        Id = x.Id,
                        IncidentId = incidentId,
                        IncidentUpdateComments = x.Comments,
                        CreatedBy = x.CommentedByName,
                        CreatedById = x.CreatedBy,
                        CreatedByPicture = x.CreatedByPicture,
                        Modified = null,
                        ModifiedBy = null,
                        Attachments = x.Attachments?.Select(att => new IncidentHistoryAttachmentDBO()
                            {
                                Id = att.Id,
                                EntityId = Convert.ToInt32(att.EntityId),
                                FileName = att.FileName,
                            }).ToList()
                    }
                    ).ToList();

                // With no history rows, the comments alone form the timeline.
                if (incidentHistory == null)
                {
                    incidentHistory = new List<IncidentHistoryDBO>();
                }

                incidentHistory = incidentHistory.Concat(comments).ToList();

                // Descending order puts the newest entry first; entries with a null Created sort
                // after all dated ones.
                incidentHistory = incidentHistory.OrderByDescending(x => x.Created).ToList();

                // This overwrites the history assigned above, so the PDF always gets the merged
                // list, even when it is empty.
                incident.IncidentHistory = incidentHistory;

                incident.IncidentAttachments = _repo.GetIncidentAttachments((int)incident.Id);

                TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
                // An organisation can rename the module. A blank name falls back to "Ticket", and
                // a name like "Service Request" gives the prefix TELMEVO_Service_Request_.
                string ticketModuleName = taltetorRepo.GetCustomNameForModuleByModuleName(incident.OrganisationId.Value, "Tickets");

                ticketModuleName = string.IsNullOrWhiteSpace(ticketModuleName) ? "Ticket" : ticketModuleName;

                var exportFolder = ConfigurationManager.AppSettings["INCIDENTS_EXPORTS_FOLDER"];
                // Slashes in the uid would create subfolders in the path, so "AB/12" becomes
                // "AB_12".
                var incidentUid = incident.IncidentUid.Replace('/', '_');
                string filenameFormat = "TELMEVO_" + ticketModuleName.Trim().Replace(" ", "_") + string.Empty + "_";

                // The result looks like TELMEVO_Ticket_AB_12_<timestamp>.pdf. The timestamp is
                // taken in the organisation's zone so repeated exports get distinct names.
                var fileName = filenameFormat + incidentUid + "_" + JsReportPdfExportHelper.GetExportTimestamp(timeZone) + ".pdf";
                // filePath is relative to the app root and serves as the upload key and the
                // returned value, while fullPath is the same location on the server's disk.
                var filePath = Path.Combine(exportFolder, fileName);
                var fullPath = HttpContext.Current.Server.MapPath(Path.Combine("~", filePath));

                OrganisationDBO organisation = await orgsRepo.GetOrgById(incident.OrganisationId.Value);

                // A missing organisation yields an empty banner rather than an error.
                var orgBanner = organisation != null ? organisation.OrganisationBanner : string.Empty;

                OrganisationPreferences orgpreferences = await orgsRepo.GetOrganisationPreferences(incident.OrganisationId.Value);
                // PageFlags holds a JSON array of objects, and the first one with an
                // EnableReportedByType key decides the flag. Its value is parsed from ToString, so
                // both a JSON true and the string "True" enable it. A missing, null or unparsable
                // value leaves it false.
                var jObjarr = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgpreferences.PageFlags);

                var ReportedBytype = false;
                var filerObj = jObjarr.FirstOrDefault(p => p.ContainsKey("EnableReportedByType"));
                if (filerObj is { } && filerObj["EnableReportedByType"] is { } && bool.TryParse(filerObj["EnableReportedByType"].ToString(), out var isEnableReportedByType))
                {
                    ReportedBytype = isEnableReportedByType;
                }

                var users = _repo.GetIncidentAssignees(incidentId);
                // Duplicate assignee ids are dropped before the names are looked up. The names are
                // joined as "A, B", or "NA" when there are no assignees.
                incident.AssignedToUsers = users.Select(user => user.AssignedTo).Distinct().ToList();
                var usersRepo = new UsersRepo(_conn);
                incident.AssignedToName = incident.AssignedToUsers != null && incident.AssignedToUsers.Any() ? string.Join(", ", usersRepo.GetUserNameByIds(incident.AssignedToUsers)) : "NA";

                // The helper receives the local fullPath; the upload call on the next line reads
                // that same path and sends it under the relative filePath.
                ExportIncidentPDFHelper.ExportIncidentPDF(incident, orgBanner, fullPath, ticketModuleName, ReportedBytype);

                AttachmentsHelper.UploadFileToS3(fullPath, filePath);

                // Callers get back only the relative path, never the server's local one.
                response.Data = new BaseResponseData()
                {
                    ExportResponse = new ExportResponse()
                    {
                        FilePath = filePath
                    }
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Every exception is logged under this method's name and reduced to a generic
                // message. No HttpStatusCode is set here.
                LogError(ex, callerName: "ExportIncidentsPDF");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}
