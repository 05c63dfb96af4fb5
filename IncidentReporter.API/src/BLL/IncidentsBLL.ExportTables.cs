/*
 * Builds DataTable exports from lists of incidents and loads incidents for a user or by id into a
 * BaseResponse. Three export builders share one pattern: add every header first, then fill one row
 * per incident by column name. They share the same rules for reporter masking, date formatting
 * with the EXPORTS_DATE_FORMAT setting, map links and attachment URL lists. The first builder
 * picks columns from the export filter, the second always uses a fixed layout, and the third adds
 * one column per distinct checklist question. The two loaders fill in status, checklists and
 * related data, and catch every exception into an Error response that is logged.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.BLL
{
    public partial class IncidentsBLL : BaseBLL
    {
        /// <summary>
        /// Builds the table in two passes. Headers are added for each key found in
        /// exportFilter.Column, then every incident becomes one row written by header name. Column
        /// order in the output is the header order below, not the order in which row cells are
        /// written. A cell whose header exists but is never written stays DBNull.
        /// </summary>
        public DataTable ConvertIncidentsToDataTableWithCustomColumns(List<IncidentDBO> incidents, ExportIncidentsFiltler exportFilter, string ticketModuleCustomName, string departmentColumnName, string taskModuleCustomName, Dictionary<string, string> propertyNames, bool enableReportedByType = false)
        {
            // Each row write below is guarded by the same condition that added its header. Writing
            // to a DataRow under a header name the table lacks throws ArgumentException, so a new
            // key needs both a header here and a matching guarded write.
            DataTable table = new DataTable();
            if (exportFilter.Column.Contains("IncidentUid"))
                table.Columns.Add(string.Format("{0} UID", ticketModuleCustomName));
            if (exportFilter.Column.Contains("CreatedOn"))
                table.Columns.Add("Created");
            if (exportFilter.Column.Contains("OrganisationName"))
                table.Columns.Add("Organisation");
            if (exportFilter.Column.Contains("LocationName"))
                table.Columns.Add("Site");
            if (exportFilter.Column.Contains("AreaName"))
                table.Columns.Add("Area");
            if (exportFilter.Column.Contains("DivisionName"))
                table.Columns.Add("Category");
            if (exportFilter.Column.Contains("Severity"))
                table.Columns.Add("Severity");
            // The "Location" key gives a map link column named after the ticket module.
            // "LocationName" gives the separate "Site" column.
            if (exportFilter.Column.Contains("Location"))
                table.Columns.Add(string.Format("{0} Location", ticketModuleCustomName));
            if (exportFilter.Column.Contains("DepartmentName"))
                table.Columns.Add(string.Format("{0}", departmentColumnName));
            if (exportFilter.Column.Contains("ModifiedOn"))
                table.Columns.Add("Modified");
            if (exportFilter.Column.Contains("ReportedBy"))
                table.Columns.Add("Reported by");
            // These three reporter columns come from the flag alone, not from the filter, so they
            // appear whenever enableReportedByType is true.
            if (enableReportedByType)
            {
                table.Columns.Add("User Type");
                table.Columns.Add("Company");
                table.Columns.Add("Person Name");
            }
            // Either description key creates the single "Description" column. Adding a second
            // column with the same name would throw DuplicateNameException.
            if (exportFilter.Column.Contains("IncidentChecklistDescription") || exportFilter.Column.Contains("Description"))
                table.Columns.Add("Description");
            if (exportFilter.Column.Contains("ResolvedOn"))
                table.Columns.Add("Resolved On");
            if (exportFilter.Column.Contains("ResolvedBy"))
                table.Columns.Add("Resolved By");
            if (exportFilter.Column.Contains("TaskCount"))
                table.Columns.Add(string.Format("{0} associated", taskModuleCustomName));
            if (exportFilter.Column.Contains("MobileNumber"))
                table.Columns.Add("Phone number");
            if (exportFilter.Column.Contains("AssignedToName"))
                table.Columns.Add("Assigned To");
            if (exportFilter.Column.Contains("OthersInvolved"))
                table.Columns.Add("Others Involved");
            if (exportFilter.Column.Contains("Comments"))
                table.Columns.Add("Comments/ Closure Remarks");
            if (exportFilter.Column.Contains("DueDate"))
                table.Columns.Add("Due Date");
            if (exportFilter.Column.Contains("IncidentStatus"))
                table.Columns.Add(string.Format("{0} Status", ticketModuleCustomName));
            if (exportFilter.Column.Contains("PendingWith"))
                table.Columns.Add("Pending With");
            if (exportFilter.Column.Contains("OverDueDays"))
                table.Columns.Add("OverDue");
            if (exportFilter.Column.Contains("HistoryAttachments"))
                table.Columns.Add("Comment Attachments");
            // One filter key creates four columns, one for each attachment type handled in the row
            // loop.
            if (exportFilter.Column.Contains("IncidentAttachments"))
            {
                table.Columns.Add("Image");
                table.Columns.Add("Audio");
                table.Columns.Add("Video");
                table.Columns.Add("File");
            }
            // Each dictionary key becomes a header, and its value is the AdditionalData key read
            // later. A key that matches an existing header, such as "Site", is not added again.
            // The dynamic write further down then overwrites that fixed column's cell, because it
            // runs after the fixed writes.
            if (exportFilter.Column.Contains("DynamicColumns") && propertyNames != null && propertyNames.Any())
            {
                foreach (KeyValuePair<string, string> property in propertyNames)
                {
                    if (!table.Columns.Contains(property.Key))
                        table.Columns.Add(property.Key);
                }
            }

            // Read once and used for the Created, Modified and Resolved On cells. Due Date reads
            // the same setting again inline.
            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            DataRow row = null;
            // Rows follow the order of incidents. An empty list returns a table with headers and
            // no rows.
            for (int i = 0; i < incidents.Count; i++)
            {
                IncidentDBO incident = incidents[i];
                row = table.NewRow();
                if (exportFilter.Column.Contains("IncidentUid"))
                    row[string.Format("{0} UID", ticketModuleCustomName)] = incident.IncidentUid;
                if (exportFilter.Column.Contains("DivisionName"))
                    row["Category"] = incident.DivisionName;
                if (exportFilter.Column.Contains("OrganisationName"))
                    row["Organisation"] = incident.OrganisationName;
                // Only an AnonymouslyReported value equal to false shows the reporter's name. Any
                // other value writes "Anonymous". Phone number follows the same rule below.
                if (exportFilter.Column.Contains("ReportedBy"))
                    row["Reported by"] = incident.AnonymouslyReported == false ? incident.ReportedBy : "Anonymous";
                if (enableReportedByType)
                {
                    row["User Type"] = incident.ReportedByType;
                    row["Company"] = incident.CompanyName;
                    row["Person Name"] = incident.ContactName;
                }
                if (exportFilter.Column.Contains("IncidentChecklistDescription"))
                    row["Description"] = incident.Description;
                if (exportFilter.Column.Contains("TaskCount"))
                    row[string.Format("{0} associated", taskModuleCustomName)] = incident.TaskCount;
                if (exportFilter.Column.Contains("MobileNumber"))
                    row["Phone number"] = incident.AnonymouslyReported == false ? incident.MobileNumber : "Anonymous";
                // Builds a Google Maps place link from latitude and longitude. For example, 51.5
                // and -0.12 give a link ending in "place/51.5,-0.12".
                if (exportFilter.Column.Contains("Location"))
                    row[string.Format("{0} Location", ticketModuleCustomName)] = string.Format("https://www.google.com/maps/place/{0},{1}", incident.Latitude, incident.Longitude);
                // A missing due date becomes the text "N/A", while the other missing dates in this
                // method write null.
                if (exportFilter.Column.Contains("DueDate"))
                    row["Due Date"] = incident.DueDate.HasValue ? incident.DueDate.Value.ToString(ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"]) : "N/A";
                if (exportFilter.Column.Contains("IncidentStatus"))
                    row[string.Format("{0} Status", ticketModuleCustomName)] = incident.IncidentStatusName;
                if (exportFilter.Column.Contains("Comments"))
                    row["Comments/ Closure Remarks"] = incident.Comments;
                if (exportFilter.Column.Contains("HistoryAttachments"))
                    row["Comment Attachments"] = incident.HistoryAttachments;
                if (exportFilter.Column.Contains("LocationName"))
                    row["Site"] = incident.LocationName;
                if (exportFilter.Column.Contains("DepartmentName"))
                    row[string.Format("{0}", departmentColumnName)] = incident.DepartmentName;
                if (exportFilter.Column.Contains("Severity"))
                    row["Severity"] = incident.Severity;
                // Names are joined with ", ", so ["first", "second"] gives "first, second". A null
                // list writes an empty string.
                if (exportFilter.Column.Contains("AssignedToName"))
                    row["Assigned To"] = incident.AssignedToUserNames != null ? string.Join(", ", incident.AssignedToUserNames) : string.Empty;
                if (exportFilter.Column.Contains("OthersInvolved"))
                    row["Others Involved"] = incident.OthersInvolved;
                if (exportFilter.Column.Contains("CreatedOn"))
                    row["Created"] = incident.CreatedOn.HasValue ? Utils.FormatDateTime(incident.CreatedOn, dateFormat) : null;
                if (exportFilter.Column.Contains("ModifiedOn"))
                    row["Modified"] = incident.ModifiedOn.HasValue ? Utils.FormatDateTime(incident.ModifiedOn, dateFormat) : null;
                if (exportFilter.Column.Contains("ResolvedOn"))
                    row["Resolved On"] = incident.ResolvedOn.HasValue ? Utils.FormatDateTime(incident.ResolvedOn, dateFormat) : null;
                if (exportFilter.Column.Contains("ResolvedBy"))
                    row["Resolved By"] = incident.ResolvedBy;
                // The filter keys "Description" and "IncidentChecklistDescription" both create and
                // write the "Description" column.
                if (exportFilter.Column.Contains("Description"))
                    row["Description"] = incident.Description;
                if (exportFilter.Column.Contains("PendingWith"))
                    row["Pending With"] = incident.PendingWith;
                if (exportFilter.Column.Contains("OverDueDays"))
                    row["OverDue"] = incident.OverDueDays;
                if (exportFilter.Column.Contains("AreaName"))
                    row["Area"] = incident.AreaName;
                // Sorts the incident's attachments into four newline-separated URL lists by type.
                // Each URL is the media server prefix followed by the attachment's MediaUrl.
                if (exportFilter.Column.Contains("IncidentAttachments"))
                {
                    List<IncidentAttachmentDBO> attachments = incident.IncidentAttachments;
                    string images = "";
                    string audios = "";
                    string videos = "";
                    string files = "";
                    // If the setting is absent, string.Format treats null as empty, so each URL is
                    // just the MediaUrl.
                    string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                    if (attachments != null)
                    {
                        for (int j = 0; j < attachments.Count; j++)
                        {
                            string url = string.Format("{0}{1}", mediaServerUrl, attachments[j].MediaUrl);
                            // The switch matches type names exactly and is case-sensitive.
                            // Attachments of any other type appear in none of the four columns.
                            switch (attachments[j].Type)
                            {
                                case "Image":
                                    // A newline goes only between entries. Two images "a.jpg" and
                                    // "b.jpg" with prefix P give "Pa.jpg\nPb.jpg".
                                    if (images.Length > 0)
                                        images += "\n";
                                    images += url;
                                    break;
                                case "Audio":
                                    if (audios.Length > 0)
                                        audios += "\n";
                                    audios += url;
                                    break;
                                case "Video":
                                    if (videos.Length > 0)
                                        videos += "\n";
                                    videos += url;
                                    break;
                                case "File":
                                    if (files.Length > 0)
                                        files += "\n";
                                    files += url;
                                    break;
                            }
                        }
                    }
                    // All four cells are written even when their lists are empty, so these cells
                    // hold empty strings rather than DBNull.
                    row["Image"] = images;
                    row["Audio"] = audios;
                    row["Video"] = videos;
                    row["File"] = files;
                }
                // This condition matches the header guard: Any() and Count > 0 agree on a non-null
                // dictionary. So every column written here was created above.
                if (exportFilter.Column.Contains("DynamicColumns") && propertyNames != null && propertyNames.Count > 0)
                {
                    // The explicit cast needs AdditionalData to be a Dictionary<string, object> or
                    // null at runtime. Any other type throws InvalidCastException.
                    Dictionary<string, object> additionalData = (Dictionary<string, object>)incident.AdditionalData;
                    if (additionalData != null)
                    {
                        foreach (KeyValuePair<string, string> property in propertyNames)
                        {
                            string columnName = property.Key;
                            string dataKey = property.Value;
                            object value;
                            // A missing key and a null value both produce an empty string, so
                            // every dynamic cell gets a value. A property {"Cost": "cost"} with
                            // AdditionalData {"cost": 12} writes 12 under "Cost".
                            if (additionalData.TryGetValue(dataKey, out value))
                                row[columnName] = value ?? string.Empty;
                            else
                                row[columnName] = string.Empty;
                        }
                    }
                    else
                    {
                        // With no AdditionalData at all, every dynamic column gets an empty string
                        // for this incident.
                        foreach (KeyValuePair<string, string> property in propertyNames)
                            row[property.Key] = string.Empty;
                    }
                }
                // The row is added only after all of its cells are written.
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Builds the full export with a fixed column layout, including the "Similar" column. It is
        /// not driven by any filter, so every cell named below always exists. Only the three
        /// reporter-type columns depend on a flag.
        /// </summary>
        public DataTable ConvertIncidentsToDataTable(List<IncidentDBO> incidents, int orgId, string ticketModuleCustomName, string departmentColumnName, string taskModuleCustomName, bool enableReportedByType = false)
        {
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            DataTable table = new DataTable();
            table.Columns.Add(string.Format("{0} UID", ticketModuleCustomName));
            table.Columns.Add("Organisation");
            table.Columns.Add("Created");
            table.Columns.Add("Site");
            table.Columns.Add("Area");
            table.Columns.Add("Category");
            table.Columns.Add("Severity");
            table.Columns.Add(string.Format("{0} Location", ticketModuleCustomName));
            table.Columns.Add(string.Format("{0}", departmentColumnName));
            table.Columns.Add("Modified");
            table.Columns.Add("Reported by");
            // The three reporter columns exist only when the flag is set, and the row loop writes
            // them under the same check.
            if (enableReportedByType)
            {
                table.Columns.Add("User Type");
                table.Columns.Add("Company");
                table.Columns.Add("Person Name");
            }
            table.Columns.Add("Description");
            table.Columns.Add("Resolved On");
            table.Columns.Add("Resolved By");
            table.Columns.Add(string.Format("{0} associated", taskModuleCustomName));
            table.Columns.Add("Phone number");
            // This header is "Assigned to" with a lower-case t. The other two builders use
            // "Assigned To", and row writes must use this exact spelling.
            table.Columns.Add("Assigned to");
            table.Columns.Add("Others Involved");
            table.Columns.Add("Comments/ Closure Remarks");
            // The column holding SimilarIncidents appears only in this layout.
            table.Columns.Add(string.Format("Similar {0}", ticketModuleCustomName));
            table.Columns.Add("Due Date");
            table.Columns.Add("OverDue");
            table.Columns.Add(string.Format("{0} Status", ticketModuleCustomName));
            table.Columns.Add("Pending With");
            table.Columns.Add("Comment Attachments");
            table.Columns.Add("Image");
            table.Columns.Add("Audio");
            table.Columns.Add("Video");
            table.Columns.Add("File");

            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            orgRepo.GetTimeZoneByOrgId(orgId);
            DataRow row = null;
            // One row per incident, in list order. An empty list returns headers only.
            for (int i = 0; i < incidents.Count; i++)
            {
                IncidentDBO incident = incidents[i];
                row = table.NewRow();
                row[string.Format("{0} UID", ticketModuleCustomName)] = incident.IncidentUid;
                row["Category"] = incident.DivisionName;
                row["Organisation"] = incident.OrganisationName;
                // Written unmasked here. The anonymity check further down overwrites this cell and
                // Phone number, so that check must stay after these writes.
                row["Reported by"] = incident.ReportedBy;
                if (enableReportedByType)
                {
                    row["User Type"] = incident.ReportedByType;
                    row["Company"] = incident.CompanyName;
                    row["Person Name"] = incident.ContactName;
                }
                row["Description"] = incident.Description;
                row[string.Format("{0} associated", taskModuleCustomName)] = incident.TaskCount;
                row[string.Format("Similar {0}", ticketModuleCustomName)] = incident.SimilarIncidents;
                row["Phone number"] = incident.MobileNumber;
                row[string.Format("{0} Location", ticketModuleCustomName)] = string.Format("https://www.google.com/maps/place/{0},{1}", incident.Latitude, incident.Longitude);
                row[string.Format("{0}", departmentColumnName)] = incident.DepartmentName;
                // Due dates here are formatted with the PTW_START_DATE_FORMAT setting, not
                // EXPORTS_DATE_FORMAT. A missing due date writes "N/A".
                row["Due Date"] = incident.DueDate.HasValue ? incident.DueDate.Value.ToString(ConfigurationManager.AppSettings["PTW_START_DATE_FORMAT"]) : "N/A";
                row[string.Format("{0} Status", ticketModuleCustomName)] = incident.IncidentStatusName;
                row["Comments/ Closure Remarks"] = incident.Comments;
                row["Comment Attachments"] = incident.HistoryAttachments;
                row["Site"] = incident.LocationName;
                row["Area"] = incident.AreaName;
                row["Severity"] = incident.Severity;
                row["Assigned to"] = incident.AssignedToUserNames != null ? string.Join(", ", incident.AssignedToUserNames) : string.Empty;
                row["Others Involved"] = incident.OthersInvolved;
                row["Created"] = incident.CreatedOn.HasValue ? string.Format("{0}", Utils.FormatDateTime(incident.CreatedOn, dateFormat)) : null;
                row["Modified"] = incident.ModifiedOn.HasValue ? string.Format("{0}", Utils.FormatDateTime(incident.ModifiedOn, dateFormat)) : null;
                row["Resolved By"] = incident.ResolvedBy;
                row["OverDue"] = incident.OverDueDays;
                row["Resolved On"] = incident.ResolvedOn.HasValue ? string.Format("{0}", Utils.FormatDateTime(incident.ResolvedOn, dateFormat)) : null;
                // Masking here applies only when AnonymouslyReported equals true. Any other value
                // leaves the name and number written above.
                if (incident.AnonymouslyReported == true)
                {
                    row["Reported by"] = "Anonymous";
                    row["Phone number"] = "Anonymous";
                }
                row["Pending With"] = incident.PendingWith;

                // Uses the same attachment grouping as the filtered export: exact type match,
                // newline between URLs, and the media server prefix on each URL.
                List<IncidentAttachmentDBO> attachments = incident.IncidentAttachments;
                string images = "";
                string audios = "";
                string videos = "";
                string files = "";
                string mediaServerUrl = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"];
                if (attachments != null)
                {
                    for (int j = 0; j < attachments.Count; j++)
                    {
                        string url = string.Format("{0}{1}", mediaServerUrl, attachments[j].MediaUrl);
                        switch (attachments[j].Type)
                        {
                            case "Image":
                                if (images.Length > 0)
                                    images += "\n";
                                images += url;
                                break;
                            case "Audio":
                                if (audios.Length > 0)
                                    audios += "\n";
                                audios += url;
                                break;
                            case "Video":
                                if (videos.Length > 0)
                                    videos += "\n";
                                videos += url;
                                break;
                            case "File":
                                if (files.Length > 0)
                                    files += "\n";
                                files += url;
                                break;
                        }
                    }
                }
                // Written for every row, so attachment cells are empty strings rather than DBNull
                // when an incident has no attachments.
                row["Image"] = images;
                row["Audio"] = audios;
                row["Video"] = videos;
                row["File"] = files;
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Returns the user's incidents, each with its checklist rows attached. A repository
        /// failure yields an Error response with a generic message instead of throwing.
        /// </summary>
        public BaseResponse GetIncidentsByUser(int userId)
        {
            // Starts as Success, and only the catch block changes it. An empty incident list is
            // still a successful response.
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<IncidentDBO> lstIncidents = new List<IncidentDBO>();
                List<CheckListDetails> checkLists = new List<CheckListDetails>();
                // The checklist list is passed by ref so this one repository call can also supply
                // the checklist rows that are matched to incidents below.
                lstIncidents = _repo.GetIncidentsByUserId(userId, ref checkLists);
                if (lstIncidents.Count > 0)
                {
                    List<CheckListDetails> incidentCheckLists = new List<CheckListDetails>();
                    for (int i = 0; i < lstIncidents.Count; i++)
                    {
                        IncidentDBO incident = lstIncidents[i];
                        // Fills a missing status from its position, but only when that position is
                        // a defined IncidentStatus member. Otherwise the status stays empty.
                        if (!incident.IncidentStatus.HasValue && Enum.IsDefined(typeof(IncidentStatus), incident.IncidentStatusPosition))
                            incident.IncidentStatus = (IncidentStatus)incident.IncidentStatusPosition;

                        // Picks this incident's checklist rows by IncidentId. This grouping has to
                        // happen before the ids are cleared below.
                        incidentCheckLists = checkLists.Where(x => x.IncidentId == incident.Id).ToList();
                        if (incidentCheckLists.Count > 0)
                        {
                            incident.CheckListData = incidentCheckLists;
                            // Clears IncidentId on the attached checklist rows once they sit under
                            // their incident.
                            for (int j = 0; j < incident.CheckListData.Count; j++)
                                incident.CheckListData[j].IncidentId = null;
                        }
                    }
                }
                // Data is set even when no incidents were found, so callers get an empty list
                // rather than no data.
                response.Data = new BaseResponseData { Incidents = lstIncidents };
            }
            catch (Exception ex)
            {
                // Logs the exception, then hides its details behind a generic message and Error
                // status.
                LogError(ex, null, "GetIncidentsByUser");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Loads one incident and then attaches users, assets, checklists with split answers,
        /// division field staff, attachments and appointments. A missing incident returns 404 with
        /// IncidentNotFound.
        /// </summary>
        public BaseResponse GetIncidentById(int incidentId)
        {
            // Starts as Fail and becomes Success only after every related lookup has finished
            // without throwing.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                List<CheckListDetails> checkLists = new List<CheckListDetails>();
                IncidentDBO incident = _repo.GetIncidentById(incidentId);
                // The not-found response keeps the Fail status and carries no data.
                if (incident == null)
                {
                    response.ErrorCode = ErrorCode.IncidentNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }
                if (!string.IsNullOrEmpty(incident.UsersInvolved))
                {
                    // Turns a comma list such as "3,5,8" into [3, 5, 8] and clears the raw text. A
                    // piece that is not an integer, such as an empty one in "3,,5", throws
                    // FormatException, which the catch turns into an Error response.
                    incident.Users = incident.UsersInvolved.Split(',').Select(int.Parse).ToList();
                    incident.UsersInvolved = null;
                }
                incident.Assets = _repo.GetAssetIdsByIncidentId(incidentId);
                checkLists = _repo.GetCheckListsByIncidentId(incidentId);
                foreach (CheckListDetails checkList in checkLists)
                {
                    // Splits the stored answer on commas, so "Yes,No" becomes ["Yes", "No"]. Empty
                    // answers leave ChecklistAnswers unset.
                    if (!string.IsNullOrEmpty(checkList.Answer))
                        checkList.ChecklistAnswers = checkList.Answer.Split(',').ToList();
                }
                // Checklists are attached only when some exist, and their IncidentId is cleared
                // once they are under the incident.
                if (checkLists.Count > 0)
                {
                    incident.CheckListData = checkLists;
                    for (int i = 0; i < incident.CheckListData.Count; i++)
                        incident.CheckListData[i].IncidentId = null;
                }
                // Field staff come from the incident's division through a separate repository on
                // the connection string.
                incident.FieldStaff = new DivisionsRepo(_connectionString).GetDivisionFieldStaffData(incident.DivisionId, 3);
                if (incident != null)
                {
                    // Attachments and appointments are loaded last, and only then is the response
                    // marked Success with the incident as its data.
                    incident.IncidentAttachments = _repo.GetIncidentAttachments(incidentId);
                    incident.Appointments = new AppointmentsRepo(_conn).GetAppointmentsByIncident(incidentId);
                    response.Data = new BaseResponseData { Incident = incident };
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the lookups above ends here as a logged Error response with a
                // generic message.
                LogError(ex, null, "GetIncidentById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Builds a category export: fixed incident columns plus one column per distinct checklist
        /// question found across all incidents. Each checklist answer is placed under its
        /// question's column.
        /// </summary>
        public DataTable ConvertIncidentsByTicketCategoryToDataTable(int divisionId, List<IncidentDBO> incidents, int orgId, string ticketModuleCustomName)
        {
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            DataTable table = new DataTable();
            table.Columns.Add(string.Format("{0} UID", ticketModuleCustomName));
            table.Columns.Add("Organisation");
            table.Columns.Add("Category");
            table.Columns.Add("Site");
            table.Columns.Add("Severity");
            table.Columns.Add(string.Format("{0} Status", ticketModuleCustomName));
            table.Columns.Add(string.Format("{0} Location", ticketModuleCustomName));
            table.Columns.Add("Created");
            table.Columns.Add("Modified");
            table.Columns.Add("Reported by");
            table.Columns.Add("Phone number");
            table.Columns.Add("Assigned To");
            table.Columns.Add("Others Involved");
            table.Columns.Add("Resolved By");
            table.Columns.Add("Resolved On");
            table.Columns.Add("Comments/ Closure Remarks");
            table.Columns.Add("Comment Attachments");
            table.Columns.Add("Image");
            table.Columns.Add("Audio");
            table.Columns.Add("Video");
            table.Columns.Add("File");

            // All questions are gathered before any row is built, because every header must exist
            // before cells can be written by name. The HashSet keeps one entry per distinct
            // question text.
            HashSet<string> questions = new HashSet<string>();
            foreach (IncidentDBO incident in incidents)
            {
                if (incident.CheckListData != null)
                {
                    foreach (CheckListDetails checkList in incident.CheckListData)
                        questions.Add(checkList.Question);
                }
            }

            Dictionary<string, string> questionColumns = new Dictionary<string, string>();
            foreach (string question in questions)
            {
                // The header is the question with double quotes removed, and the map keeps the
                // original text for row lookups. If two questions become equal after removal, or a
                // question equals a fixed header such as "Site", Columns.Add throws
                // DuplicateNameException.
                string columnName = question.Replace("\"", "");
                questionColumns[question] = columnName;
                table.Columns.Add(columnName);
            }

            string dateFormat = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            orgRepo.GetTimeZoneByOrgId(orgId);
            DataRow row = null;
            // One row per incident, in list order. Its question cells are filled from its own
            // checklist only.
            for (int i = 0; i < incidents.Count; i++)
            {
                IncidentDBO incident = incidents[i];
                row = table.NewRow();
                row[string.Format("{0} UID", ticketModuleCustomName)] = incident.IncidentUid;
                row["Organisation"] = incident.OrganisationName;
                row["Category"] = incident.DivisionName;
                row["Site"] = incident.LocationName;
                row["Severity"] = incident.Severity;
                row["Reported by"] = incident.ReportedBy;
                row["Phone number"] = incident.MobileNumber;
                row[string.Format("{0} Location", ticketModuleCustomName)] = string.Format("https://www.google.com/maps/place/{0},{1}", incident.Latitude, incident.Longitude);
                row[string.Format("{0} Status", ticketModuleCustomName)] = incident.IncidentStatusName;
                row["Comments/ Closure Remarks"] = incident.Comments;
                row["Comment Attachments"] = incident.HistoryAttachments;
                // This export uses the single AssignedToName value rather than joining the list of
                // assignee names.
                row["Assigned To"] = incident.AssignedToName;
                row["Others Involved"] = incident.OthersInvolved;
                row["Created"] = incident.CreatedOn.HasValue ? Utils.FormatDateTime(incident.CreatedOn, dateFormat) : null;
                row["Modified"] = incident.ModifiedOn.HasValue ? Utils.FormatDateTime(incident.ModifiedOn, dateFormat) : null;
                row["Resolved By"] = incident.ResolvedBy;
                row["Resolved On"] = incident.ResolvedOn.HasValue ? Utils.FormatDateTime(incident.ResolvedOn, dateFormat) : null;
                // Masking overwrites the reporter and phone cells written above, and only when
                // AnonymouslyReported equals true.
                if (incident.AnonymouslyReported == true)
                {
                    row["Reported by"] = "Anonymous";
                    row["Phone number"] = "Anonymous";
                }
                // Questions this incident lacks leave their cells DBNull. If the same question
                // appears twice in one checklist, the later answer replaces the earlier one.
                if (incident.CheckListData != null)
                {
                    foreach (CheckListDetails checkList in incident.CheckListData)
                    {
                        string columnName = questionColumns[checkList.Question];
                        // A null answer is written as an empty string.
                        row[columnName] = checkList.Answer ?? "";
                    }
                }
                // The row joins the table only after its fixed and question cells are written.
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
