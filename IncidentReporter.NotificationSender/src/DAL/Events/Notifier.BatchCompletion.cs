/*
 * Sends the two role-based notification emails for a completed training batch. It loads the
 * organisation, batch and attendance export, counts attendance and renders the employee and
 * contractor rows as HTML table strings once. It then finds users whose role preferences ask to be
 * told of "BatchComplete" in the "Training register" module and keeps those with an email address.
 * Each user who shares a department with at least one employee participant gets the full report,
 * and also an absentees report when anyone was absent. Any early exit is silent, and any exception
 * is logged instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using MySql.Data.MySqlClient;
using NLog;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Both ids are cast to int for every repository call; the method returns nothing and
        /// reports results only through the log.
        /// </summary>
        public void SendBatchCompletionRoleNotification(long orgId, long batchId)
        {
            try
            {
                // Every repository here is built on the same shared _conn, so all lookups run on
                // one connection.
                var orgRepo = new OrganisationRepo(_conn);
                var courseRepo = new CoursesRepo(_conn);
                // Blocks on the task with .Result; the null-conditional yields a null org only
                // when the repository returns no task at all.
                var org = orgRepo.GetOrgById((int)orgId)?.Result;
                // The "emailFooter" additional setting is passed to both templates as
                // AdminPortalUrl.
                var adminPortalUrl = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
                // Organisations with no sender mapping get the default value, which is passed
                // unchanged to every SendEmail call.
                var orgEmailSettings = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                // Fetch batch details
                var batch = courseRepo.GetBatchDetailsByBatchId((int)batchId);

                // A missing batch, missing export data or empty batch ends the method without
                // logging anything.
                if (batch == null)
                    return;
                
                // Fetch batch export data for body report
                var exportData = courseRepo.GetBatchExportData((int)orgId, batch.CourseId, (int)batchId);
                if (exportData == null)
                {
                    return;
                }                

                // Null lists become empty ones so the counts, loops and Any() calls below need no
                // null checks.
                var participants = exportData.Participants ?? new List<BatchExportParticipantDTO>();
                var contractors = exportData.Contractors ?? new List<BatchExportContractorDTO>();

                if (!participants.Any() && !contractors.Any())
                    return;

                // Get organization timezone
                var timeZoneStr = orgRepo.GetTimeZoneByOrgId((int)orgId) ?? "India Standard Time";
                // The id falls back to a fixed zone only when the repository returns null; an id
                // the system does not know makes FindSystemTimeZoneById throw, which the outer
                // catch logs.
                var istTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneStr);

                // Format dates
                var courseTargetDate = "TBD";
                // DateTime.MinValue is treated as "no start date", so the template shows "TBD"
                // instead of a converted date.
                if (batch.StartDate != DateTime.MinValue)
                {
                    // The stored value is marked as UTC before conversion, so it is read as UTC
                    // whatever Kind it came with.
                    var startIst = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(batch.StartDate, DateTimeKind.Utc), istTimeZone);
                    courseTargetDate = startIst.ToString("dd-MMM-yyyy");
                }

                // Calculate attendance count
                int totalAttendanceTaken = participants.Count + contractors.Count;
                // Attendance is nullable and matched through its string form, ignoring case; any
                // value other than Present or Absent counts only toward the total.
                int presentCount = participants.Count(e => e.Attendance.HasValue && e.Attendance.ToString().Equals("Present", StringComparison.OrdinalIgnoreCase)) + 
                                   contractors.Count(c => c.Attendance.HasValue && c.Attendance.ToString().Equals("Present", StringComparison.OrdinalIgnoreCase));
                int absenteesCount = participants.Count(e => e.Attendance.HasValue && e.Attendance.ToString().Equals("Absent", StringComparison.OrdinalIgnoreCase)) + 
                                     contractors.Count(c => c.Attendance.HasValue && c.Attendance.ToString().Equals("Absent", StringComparison.OrdinalIgnoreCase));

                // Resolve Module ID for 'Training register'
                var moduleRepo = new TaltetorRepo(_conn);
                // The module id is resolved by its display name, so the recipient lookup depends
                // on that exact name existing.
                int trainingModuleId = moduleRepo.GetModuleIdByName("Training register"); // getting module ID by name

                // Fetch record-view target role users
                var targetUserIds = courseRepo.FetchInformToUserIdsBasedOnRolesFromPreference((int)orgId, trainingModuleId, "BatchComplete")?.Result;
                // No recipients configured for this module and event means no emails.
                if (targetUserIds == null || !targetUserIds.Any())
                    return;

                // Fetch all users by userId in one go
                var users = new UsersRepo(_conn)
                    .GetUserByUserIdList(targetUserIds.Cast<int?>().ToList())
                    .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                    .ToList();

                // Users with a blank email were removed above, so this exit fires when none of the
                // targets can be mailed.
                if (!users.Any())
                    return;
                
                // Only users with an id are passed to the department lookup.
                var targetUserIntIds = users
                    .Where(u => u.Id != null)
                    .Select(u => u.Id.Value)
                    .ToList();

                // Blocks on the async lookup; the resulting map from user id to department names
                // drives the per-recipient overlap check in the send loop.
                var userDepartmentMap = courseRepo.GetDepartmentNamesByUserIdsAsync(targetUserIntIds, (int)orgId)?.Result;
                
                // Build HashSet of participant department names to check overlap
                var participantDepartments = new HashSet<string>(
                    participants
                        .Where(e => !string.IsNullOrWhiteSpace(e.DepartmentName))
                        .Select(e => e.DepartmentName), 
                    StringComparer.OrdinalIgnoreCase);

                // Build employees and contractors html tables
                var trBuilder = new StringBuilder();
                
                // The serial number starts at 1 and is still 1 after the loop only when there were
                // no employee participants, which the check below relies on.
                int employeeSrNo = 1;
                foreach (var emp in participants)
                {
                    trBuilder.Append("<tr>");
                    trBuilder.Append(string.Format("<td class='center-text'>{0}</td>", employeeSrNo++));
                    // Text cells are HTML-encoded because the row strings are inserted into the
                    // email templates as markup.
                    trBuilder.Append("<td>" + WebUtility.HtmlEncode(emp.EmpCode) + "</td>");
                    trBuilder.Append("<td>" + WebUtility.HtmlEncode(emp.ParticipantName) + "</td>");
                    trBuilder.Append("<td>" + WebUtility.HtmlEncode(emp.Designation) + "</td>");
                    trBuilder.Append("<td>" + WebUtility.HtmlEncode(emp.DepartmentName) + "</td>");
                    trBuilder.Append("<td>" + WebUtility.HtmlEncode(emp.SectionName) + "</td>");
                    trBuilder.Append("<td>" + WebUtility.HtmlEncode(emp.CompanyName ?? org.OrganisationName) + "</td>");
                    trBuilder.Append("<td class='center-text'>" + (emp.Attendance?.ToString() ?? "-") + "</td>");
                    trBuilder.Append("</tr>");
                }
                
                // The placeholder row spans 8 columns, matching the eight cells of each employee
                // row.
                if (employeeSrNo == 1)
                {
                    trBuilder.Append("<tr><td colspan='8' class='center-text'>No employee participants found.</td></tr>");
                }

                // Contractor rows have six cells and no placeholder row; when there are no
                // contractors, displayContractorsSection hides the whole section instead.
                var contractorTrBuilder = new StringBuilder();
                int contractorSrNo = 1;
                foreach (var contractor in contractors)
                {
                    contractorTrBuilder.Append("<tr>");
                    contractorTrBuilder.Append(string.Format("<td class='center-text'>{0}</td>", contractorSrNo++));
                    contractorTrBuilder.Append("<td>" + WebUtility.HtmlEncode(contractor.EmpCode ?? "-") + "</td>");
                    contractorTrBuilder.Append("<td>" + WebUtility.HtmlEncode(contractor.WorkerName ?? "-") + "</td>");
                    contractorTrBuilder.Append("<td>" + WebUtility.HtmlEncode(contractor.Role ?? "-") + "</td>");
                    contractorTrBuilder.Append("<td>" + WebUtility.HtmlEncode(contractor.CompanyName ?? "-") + "</td>");
                    contractorTrBuilder.Append("<td class='center-text'>" + (contractor.Attendance?.ToString() ?? "-") + "</td>");
                    contractorTrBuilder.Append("</tr>");
                }

                // Fetch absentees
                var absenteesTrBuilder = new StringBuilder();
                var absentContractorsTrBuilder = new StringBuilder();
                bool hasContractorsAbsent = false;

                // When nobody is absent, both absentee builders stay empty and no absentee email
                // is sent below.
                if (absenteesCount > 0)
                {
                    var absenteesList = participants
                        .Where(e => e.Attendance.HasValue && e.Attendance.ToString().Equals("Absent", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    
                    int absenteesSr = 1;
                    foreach (var e in absenteesList)
                    {
                        absenteesTrBuilder.Append("<tr>");
                        absenteesTrBuilder.Append(string.Format("<td class='center-text'>{0}</td>", absenteesSr++));
                        absenteesTrBuilder.Append("<td>" + WebUtility.HtmlEncode(e.EmpCode) + "</td>");
                        absenteesTrBuilder.Append("<td>" + WebUtility.HtmlEncode(e.ParticipantName) + "</td>");
                        absenteesTrBuilder.Append("<td>" + WebUtility.HtmlEncode(e.Designation) + "</td>");
                        absenteesTrBuilder.Append("<td>" + WebUtility.HtmlEncode(e.DepartmentName) + "</td>");
                        absenteesTrBuilder.Append("<td>" + WebUtility.HtmlEncode(e.SectionName) + "</td>");
                        absenteesTrBuilder.Append("<td>" + WebUtility.HtmlEncode(e.CompanyName ?? org.OrganisationName) + "</td>");
                        absenteesTrBuilder.Append(string.Format("<td class='center-text' style='color: red;'>{0}</td>", e.Attendance));
                        absenteesTrBuilder.Append("</tr>");
                    }
                    
                    // This holds when every absentee is a contractor, so the employee absentee
                    // table still shows a message.
                    if (absenteesSr == 1)
                    {
                        absenteesTrBuilder.Append("<tr><td colspan='8' class='center-text'>No employee absentees found.</td></tr>");
                    }

                    var absentContractorsList = contractors
                        .Where(c => c.Attendance.HasValue && c.Attendance.ToString().Equals("Absent", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    
                    // Controls displayAbsentContractorsSection, so the contractor absentee table
                    // appears only when it has rows.
                    hasContractorsAbsent = absentContractorsList.Any();

                    int absentContractorSr = 1;
                    foreach (var c in absentContractorsList)
                    {
                        absentContractorsTrBuilder.Append("<tr>");
                        absentContractorsTrBuilder.Append(string.Format("<td class='center-text'>{0}</td>", absentContractorSr++));
                        absentContractorsTrBuilder.Append("<td>" + WebUtility.HtmlEncode(c.EmpCode ?? "-") + "</td>");
                        absentContractorsTrBuilder.Append("<td>" + WebUtility.HtmlEncode(c.WorkerName ?? "-") + "</td>");
                        absentContractorsTrBuilder.Append("<td>" + WebUtility.HtmlEncode(c.Role ?? "-") + "</td>");
                        absentContractorsTrBuilder.Append("<td>" + WebUtility.HtmlEncode(c.CompanyName ?? "-") + "</td>");
                        absentContractorsTrBuilder.Append(string.Format("<td class='center-text' style='color: red;'>{0}</td>", c.Attendance));
                        absentContractorsTrBuilder.Append("</tr>");
                    }
                }

                // Dispatch target completion emails
                string portalBaseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                // The configured format receives organisation id, course id and batch id as {0},
                // {1} and {2}; the result is appended to the portal base URL. If the setting is
                // missing, string.Format throws and the outer catch logs it.
                var relativeViewLink = string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_LINK"], orgId, batch.CourseId, batchId);
                string viewLink = portalBaseUrl + relativeViewLink;
                
                // Default template file names apply only when the app setting is absent;
                // GetOrgSpecificTemplatePath then resolves the file per organisation.
                var completionTemplateName = ConfigurationManager.AppSettings["BATCH_COMPLETION_ROLE_EMAIL_TEMPLATE"] ?? "BatchCompleteRoleTemplate.html";
                var completionTemplatePath = GetOrgSpecificTemplatePath((int)orgId, completionTemplateName);
                var completionSubject = "Training Batch Completed - " + batch.CourseName;

                var absenteesTemplateName = ConfigurationManager.AppSettings["BATCH_ABSENTEES_ROLE_EMAIL_TEMPLATE"] ?? "BatchAbsenteesRoleTemplate.html";
                var absenteesTemplatePath = GetOrgSpecificTemplatePath((int)orgId, absenteesTemplateName);
                var absenteesSubject = "Training Batch Absentees - " + batch.CourseName;

                // The two counters only feed the summary log lines after the loop.
                int targetCount = 0;
                int absenteesCountSent = 0;

                foreach (var target in users)
                {
                    // Check overlap
                    userDepartmentMap.TryGetValue(target.Id.Value, out var targetDepartmentNames);
                    // Recipients are skipped unless one of their departments matches an employee
                    // participant's department, ignoring case. For example, participants in
                    // "Stores" match a recipient in "stores", while a recipient only in "Finance"
                    // is skipped. Contractors add no departments, so a batch with only contractors
                    // reaches no one.
                    if (targetDepartmentNames == null || !targetDepartmentNames.Any(d => participantDepartments.Contains(d)))
                        continue;

                    // DisplayName wins; otherwise first and last name are joined and trimmed, so a
                    // missing part leaves no stray space.
                    var targetName = !string.IsNullOrWhiteSpace(target.DisplayName) ? target.DisplayName : (target.FirstName + " " + target.LastName).Trim();

                    // Send batch full report
                    var dataModel = new
                    {
                        targetName,
                        orgName = org.OrganisationName,
                        courseName = batch.CourseName,
                        batchName = batch.BatchName,
                        targetDate = courseTargetDate,
                        totalAttendanceTaken = totalAttendanceTaken.ToString(),
                        presentCount = presentCount.ToString(),
                        absenteesCount = absenteesCount.ToString(),
                        trBuilder = trBuilder.ToString(),
                        contractorTrBuilder = contractorTrBuilder.ToString(),
                        displayContractorsSection = contractors.Any() ? "block" : "none",
                        viewLink,
                        AdminPortalUrl = adminPortalUrl
                    };

                    // The table markup is built once and reused for every recipient. If SendEmail
                    // throws, the remaining recipients and the summary logs are skipped and the
                    // catch block runs.
                    EmailHelper.SendEmail(completionTemplatePath, completionSubject, dataModel, target.Email, "", null, null, null, orgEmailSettings);
                    // Counts a recipient only after its send call returns.
                    targetCount++;

                    // Send absentees if present
                    if (absenteesCount > 0)
                    {
                        // Same header fields as the full report, but only absentee rows; the
                        // employee absentee table is always shown, while the contractor one
                        // depends on hasContractorsAbsent.
                        var absenteeDataModel = new
                        {
                            targetName,
                            orgName = org.OrganisationName,
                            courseName = batch.CourseName,
                            batchName = batch.BatchName,
                            targetDate = courseTargetDate,
                            absenteesCount = absenteesCount.ToString(),
                            absenteesTrBuilder = absenteesTrBuilder.ToString(),
                            absentContractorsTrBuilder = absentContractorsTrBuilder.ToString(),
                            displayAbsentContractorsSection = hasContractorsAbsent ? "block" : "none", 
                            viewLink,
                            AdminPortalUrl = adminPortalUrl
                        };

                        EmailHelper.SendEmail(absenteesTemplatePath, absenteesSubject, absenteeDataModel, target.Email, "", null, null, null, orgEmailSettings);
                        absenteesCountSent++;
                    }
                }
                
                // The main count is always logged; the absentee line appears only when absentees
                // existed, even if no recipient passed the department check.
                LogInfo($"## Batch Completion Main Emails Sent to {targetCount} Target Role Users ##", null, "SendBatchCompletionRoleNotification");
                if (absenteesCount > 0)
                {
                    LogInfo($"## Batch Absentees Emails Sent to {absenteesCountSent} Target Role Users ##", null, "SendBatchCompletionRoleNotification");
                }
            }
            catch (Exception ex)
            {
                // The original exception is wrapped as the inner exception, keeping its details
                // under a fixed message.
                this._exceptionLogger.Error(new Exception("Failed to send Batch Completion/Absentee notification to Role Users.", ex));
            }
        }
    }
}
