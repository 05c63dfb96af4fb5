/*
 * Sends WhatsApp messages, app push notifications and completion emails with a PDF certificate to
 * the participants of a course batch. Each method first loads the batch, then the course by the
 * batch's CourseId, then the faculty display names. It then walks the participants, loads each
 * user and sends only through the channels that user has data for. The methods share no state of
 * their own. They read inherited members such as connectionString, _objLogger, PortalLink and
 * organisationEmailFromMappings. The batch must be fetched before anything that needs its CourseId
 * or OrganisationId.
 */
namespace IncidentReporter.NotificationSender.DAL.Events
{
    using IncidentReporter.DAL.Models;
    using IncidentReporter.DAL.Repositories;
    using IncidentReporter.NotificationSender.Helpers;
    using IncidentReporter.NotificationSender.Models;
    using Newtonsoft.Json;
    using NLog;
    using OsmMailer;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Linq;
    using MySql.Data.MySqlClient;
    using MySql.Data;
    using IncidentReporter.API.Helpers;

    public partial class Notifier : PelrivoHelper
    {


        /// <summary>
        /// Sends WhatsApp only, to a chosen subset of a batch's participants given as a JSON array
        /// of ids. The template for each participant is picked from that participant's own
        /// BatchStatus, not the batch's. A participant without both a WhatsApp number and a country
        /// code gets nothing from this method, and no push or email is sent here.
        /// </summary>
        public void SendNotificationToBatchParticipants(string stringBatchParticipantIds, long batchId)
        {

            // Parses the id list, so "[3,7]" yields 3 and 7. These are handed to
            // GetBatchParticipantsById, and user ids are read afterwards from each returned
            // record's UserId.
            List<int> batchParticipantIds = JsonConvert.DeserializeObject<List<int>>(stringBatchParticipantIds); ;
            CoursesRepo repo = new CoursesRepo(connectionString);
            // The long batchId is cast to int. In the default unchecked context a value beyond int
            // range wraps rather than throws.
            CourseBatchesDBO batch = repo.GetBatchDetailsByBatchId((int)batchId);
            CoursesDBO course = repo.GetCourseById(batch.CourseId);
            List<BatchParticipantsDBO> batchParticipants = repo.GetBatchParticipantsById(batchParticipantIds);
            List<BatchFacultiesDBO> listfaculty = repo.GetBatchFacultiesDisplayNameByBatchId((int)batchId);

            UsersRepo userRepo = new UsersRepo(connectionString);
            // Joins the faculty names with a comma and a space, so A and B give "A, B". An empty
            // list gives "", which each message later replaces with "No faculty".
            List<string> batchfaculty = listfaculty.Select(faculty => faculty.DisplayName).ToList();
            string facultyNames = string.Join(", ", batchfaculty);
            // Shifts the stored batch start forward by five hours thirty minutes before
            // formatting, so 10:00 becomes 15:30. Only the non-completed branch below uses this
            // value.
            DateTime startDate = batch.StartDate.AddHours(5.0).AddMinutes(30.0);

            foreach (var batchParticipant in batchParticipants)
            {

                UserDBO user = userRepo.GetUserById((int)batchParticipant.UserId);
                // The name falls back in steps. DisplayName is used if it is not blank. Otherwise
                // first and last name are joined with a space if either is not blank, so a first
                // name alone leaves a trailing space. If all are blank, the literal "User" is
                // used.
                string userDisplayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : ((!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)) ? (user.FirstName + " " + user.LastName) : "User");
                _objLogger.Debug("Executing completed course notification function to batch participants");
                // Compares the participant's stored status as an int against the COMPLETED enum
                // member cast to int.
                if(batchParticipant.BatchStatus == (int)CourseBatchStatus.COMPLETED)
                {
                    if (!string.IsNullOrWhiteSpace(user.WhatsAppNumber) && !string.IsNullOrWhiteSpace(user.CountryCode))
                    {
                        // Joins the country code and the number, then strips every "+". A code of
                        // "+1" and a number of "5550100" give "15550100".
                        string userwhatsappnumber = (user.CountryCode + user.WhatsAppNumber).Replace("+", "");

                        // SendWhatsAppMessage receives this anonymous object as it is, so renaming
                        // a property changes what the helper sees. Here startDate is the
                        // participant's ModifiedOn shifted by five hours thirty minutes, not the
                        // batch start. The format gives the full month name, a two-digit day, a
                        // four-digit year, two spaces, and then 12-hour time with an AM/PM
                        // designator.
                        var messageParams = new
                        {
                            username = userDisplayName,
                            batchname = batch.BatchName,
                            coursename = batch.CourseName,
                            organisationname = batch.OrganisationName,
                            coursedurationinfo = string.Format("{0} Week(s) {1} Day(s) {2} Hour(s)", course.CourseWeeks, course.CourseDays, course.CourseHrs),
                            faculties = !string.IsNullOrWhiteSpace(facultyNames) ? facultyNames : "No faculty",
                            startDate = (batchParticipant.ModifiedOn.AddHours(5.0).AddMinutes(30.0)).ToString("MMMM dd, yyyy  hh:mm:ss tt"),
                            batchparticipanturl = string.Format("{0}{1}/{2}/{3}?dlType=viewBatch", PortalLink("BATCH_VIEW_LINK", batch.OrganisationId), batch.OrganisationId, batch.CourseId, batchId)
                        };
                        _objLogger.Debug("Sending notification to batch participant for completing course" + batchParticipant.UserId);
                        // The template name is the enum member's name, produced by ToString.
                        WhatsappHelper.SendWhatsAppMessage(Models.WhatsAppEvents.completed_course_confirmation_v3.ToString(), messageParams, userwhatsappnumber);
                    }
                }
                else
                {
                    // Every participant status other than completed lands here, including planned
                    // and in-progress.
                    _objLogger.Debug("Executing planned/Inprogress notification function to batch participants");
                    if (!string.IsNullOrWhiteSpace(user.WhatsAppNumber) && !string.IsNullOrWhiteSpace(user.CountryCode))
                    {
                        string userwhatsappnumber = (user.CountryCode + user.WhatsAppNumber).Replace("+", "");
                        // Unlike the completed payload, this one adds batchstatus, which is the
                        // name of the batch's enum member. Its startDate comes from the shifted
                        // batch StartDate computed before the loop.
                        var messageParams = new
                        {
                            username = userDisplayName,
                            batchname = batch.BatchName,
                            coursename = batch.CourseName,
                            organisationname = batch.OrganisationName,
                            coursedurationinfo = string.Format("{0} Week(s) {1} Day(s) {2} Hour(s)", course.CourseWeeks, course.CourseDays, course.CourseHrs),
                            faculties = !string.IsNullOrWhiteSpace(facultyNames) ? facultyNames : "No faculty",
                            startDate = startDate.ToString("MMMM dd, yyyy  hh:mm:ss tt"),
                            batchstatus = batch.BatchStatus.ToString(),
                            batchparticipanturl = string.Format("{0}{1}/{2}/{3}?dlType=viewBatch", PortalLink("BATCH_VIEW_LINK", batch.OrganisationId), batch.OrganisationId, batch.CourseId, batchId)
                        };

                        _objLogger.Debug("Sending notification to batch participant for planned and in progress status" + batchParticipant.UserId);
                        // A different template from the completed branch, again named by the enum
                        // member.
                        WhatsappHelper.SendWhatsAppMessage(Models.WhatsAppEvents.telmevo_planned_batch_latest_v1.ToString(), messageParams, userwhatsappnumber);

                    }

                }

            }

        }
        /// <summary>
        /// Notifies every participant of a batch that has been stopped. Each user gets WhatsApp
        /// when a number is on file, plus a push notification to each targeted device. If the
        /// batch's status is not STOPPED, nothing is sent, although the database lookups above the
        /// guard still run.
        /// </summary>
        public void SendNotificationToBatchParticipantsForStoppedStatus(string eventName, long batchId)
        {
            CoursesRepo repo = new CoursesRepo(connectionString);
            UsersRepo batchParticipantRepo = new UsersRepo(connectionString);
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            CourseBatchesDBO batch = repo.GetBatchDetailsByBatchId((int)batchId);
            // Loads all participants of the batch, unlike the id subset used by
            // SendNotificationToBatchParticipants.
            List<BatchParticipantsDBO> batchParticipants = repo.GetbatchParticipantsBybatchId((int)batchId);
            List<BatchFacultiesDBO> listfaculty = repo.GetBatchFacultiesDisplayNameByBatchId((int)batchId);
            CoursesDBO course = repo.GetCourseById(batch.CourseId);
            List<string> batchfaculty = listfaculty.Select(faculty => faculty.DisplayName).ToList();
            string facultyNames = string.Join(", ", batchfaculty);
            // The value called startDate here is the batch's ModifiedOn shifted by five hours
            // thirty minutes, so 08:15 becomes 13:45.
            DateTime startDate = batch.ModifiedOn.AddHours(5.0).AddMinutes(30.0);
            // Built once and reused for WhatsApp and push. With organisation 4, course 12 and
            // batch 30 it reads PortalLink output followed by "4/12/30?dlType=viewBatch".
            string partnerUrl = string.Format("{0}{1}/{2}/{3}?dlType=viewBatch", PortalLink("BATCH_VIEW_LINK", batch.OrganisationId), batch.OrganisationId, batch.CourseId, batchId);
            _objLogger.Debug("Executing stopped notification function to batch participants");
            // The guard sits after the lookups, so a batch with another status still costs the
            // queries but sends nothing.
            if (batch.BatchStatus == CourseBatchStatus.STOPPED)
            {
                foreach (var batchParticipant in batchParticipants)
                {

                    // The nullable or wider UserId is cast to int for the lookup.
                    UserDBO user = batchParticipantRepo.GetUserById((int)batchParticipant.UserId);
                    string userDisplayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : ((!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)) ? (user.FirstName + " " + user.LastName) : "User");

                    // WhatsApp is optional per user. The push section below runs whether or not
                    // this block sent anything.
                    if (!string.IsNullOrWhiteSpace(user.WhatsAppNumber) && !string.IsNullOrWhiteSpace(user.CountryCode))
                    {
                        string userwhatsappnumber = (user.CountryCode + user.WhatsAppNumber).Replace("+", "");
                        var messageParams = new
                        {
                            username = userDisplayName,
                            batchname = batch.BatchName,
                            coursename = batch.CourseName,
                            organisationname = batch.OrganisationName,
                            coursedurationinfo = string.Format("{0} Week(s) {1} Day(s) {2} Hour(s)", course.CourseWeeks, course.CourseDays, course.CourseHrs),
                            faculties = !string.IsNullOrWhiteSpace(facultyNames) ? facultyNames : "No faculty",
                            startDate = startDate.ToString("MMMM dd, yyyy  hh:mm:ss tt"),
                            batchparticipanturl = partnerUrl
                        };
                        _objLogger.Debug("Sending stopped notification to batch participant" + batchParticipant.UserId);
                        WhatsappHelper.SendWhatsAppMessage(Models.WhatsAppEvents.telmevo_stopped_batch_latest_v1.ToString(), messageParams, userwhatsappnumber);

                    }

                    //Push notification
                    NotificationDBO notification = new NotificationDBO();
                    // Both values come from app settings. The body is used as a format string with
                    // {0} set to the batch name. A missing key yields null, and string.Format then
                    // throws ArgumentNullException.
                    string notificationTitle = ConfigurationManager.AppSettings["BATCH_STOP_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                    string notificationDescription = ConfigurationManager.AppSettings["BATCH_STOP_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                    LogInfo("# Preparing notification body #", null, nameof(SendNotificationToBatchParticipantsForStoppedStatus));
                    notificationDescription = string.Format(notificationDescription, batch.BatchName);
                    notification.Description = notificationDescription;
                    notification.LinkUrl = partnerUrl;
                    // The braces that follow form a plain statement block, not an object
                    // initializer. The assignments simply run in order after construction.
                    PushNotificationProperties properties = new PushNotificationProperties();
                    {
                        properties.NotificationType = NotificationType.BATCH_NOTIFICATION;
                        properties.OrganisationId = batch.OrganisationId;
                        properties.CourseId = batch.CourseId;
                        properties.BatchId = batch.BatchId;
                        // The title from configuration overrides whatever title the push helper
                        // would otherwise use.
                        properties.TitleOverride = notificationTitle;
                    };
                    // Devices are chosen by eventName, organisation and user. Casting a null
                    // nullable OrganisationId to int throws InvalidOperationException.
                    var userDevices = GetTargetedUserDevices(eventName, (int)batch.OrganisationId, (int)batchParticipant.UserId);
                    foreach (var userDevice in userDevices)
                    {
                        LogInfo("# Checking for device existence #", null, nameof(SendNotificationToBatchParticipantsForStoppedStatus));
                        // Null entries in the device list are logged and skipped rather than sent.
                        if (userDevice != null)
                        {
                            LogInfo("# User device exists #", null, nameof(SendNotificationToBatchParticipantsForStoppedStatus));
                            _objLogger.Debug("Sending Batch Stopped Notification for Batch Id:" + batch.BatchId);
                            // The result is a success flag. A false only logs, and the loop moves
                            // on to the remaining devices and participants.
                            bool appNotificationSent = AwsHelper.SendAppNotification(userDevice, notification, batch.OrganisationName, connectionString, properties);
                            if (!appNotificationSent)
                            {
                                LogInfo("# Push notification did not send #", null, nameof(SendNotificationToBatchParticipantsForStoppedStatus));
                                continue;
                            }
                            else
                            {
                                LogInfo("# Push notification sent #", null, nameof(SendNotificationToBatchParticipantsForStoppedStatus));
                            }
                        }
                        else
                        {
                            LogInfo("# No device exists #", null, nameof(SendNotificationToBatchParticipantsForStoppedStatus));
                        }
                    }

                }
            }

        }
        /// <summary>
        /// Notifies every participant of a completed batch through WhatsApp, email with a
        /// certificate PDF, and push. It follows the same load-then-guard shape as the stopped
        /// method. If the batch's status is not COMPLETED, nothing is generated or sent.
        /// </summary>
        public void SendNotificationToBatchParticipantsForCompletedStatus(string eventName, long batchId)
        {
            CoursesRepo repo = new CoursesRepo(connectionString);
            UsersRepo participantRepo = new UsersRepo(connectionString);
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            CourseBatchesDBO batch = repo.GetBatchDetailsByBatchId((int)batchId);
            List<BatchParticipantsDBO> batchParticipants = repo.GetbatchParticipantsBybatchId((int)batchId);
            List<BatchFacultiesDBO> listfaculty = repo.GetBatchFacultiesDisplayNameByBatchId((int)batchId);
            CoursesDBO course = repo.GetCourseById(batch.CourseId);
            List<string> batchfaculty = listfaculty.Select(faculty => faculty.DisplayName).ToList();
            string facultyNames = string.Join(", ", batchfaculty);
            DateTime startDate = batch.ModifiedOn.AddHours(5.0).AddMinutes(30.0);
            string partnerUrl = string.Format("{0}{1}/{2}/{3}?dlType=viewBatch", PortalLink("BATCH_VIEW_LINK", batch.OrganisationId), batch.OrganisationId, batch.CourseId, batchId);
            _objLogger.Debug("Executing completed notification function to batch participants");
            // The guard comes after the lookups. Another status returns without building any
            // certificate or message.
            if (batch.BatchStatus == CourseBatchStatus.COMPLETED)
            {
                foreach (var batchParticipant in batchParticipants)
                {

                    UserDBO user = participantRepo.GetUserById((int)batchParticipant.UserId);
                    string userDisplayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : ((!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName)) ? (user.FirstName + " " + user.LastName) : "User");

                    if (!string.IsNullOrWhiteSpace(user.WhatsAppNumber) && !string.IsNullOrWhiteSpace(user.CountryCode))
                    {
                        string userwhatsappnumber = (user.CountryCode + user.WhatsAppNumber).Replace("+", "");
                        var messageParams = new
                        {
                            username = userDisplayName,
                            batchname = batch.BatchName,
                            coursename = batch.CourseName,
                            organisationname = batch.OrganisationName,
                            coursedurationinfo = string.Format("{0} Week(s) {1} Day(s) {2} Hour(s)", course.CourseWeeks, course.CourseDays, course.CourseHrs),
                            faculties = !string.IsNullOrWhiteSpace(facultyNames) ? facultyNames : "No faculty",
                            startDate = startDate.ToString("MMMM dd, yyyy  hh:mm:ss tt"),
                            batchparticipanturl = partnerUrl
                        };
                        _objLogger.Debug("Sending completed batch notification to batch participant" + batchParticipant.UserId);
                        // This completed-batch template differs from the one used for completed
                        // participants in SendNotificationToBatchParticipants.
                        WhatsappHelper.SendWhatsAppMessage(Models.WhatsAppEvents.telmevo_completed_batch_v5.ToString(), messageParams, userwhatsappnumber);

                    }

                    _objLogger.Debug("Generating certificate.");
                    // This repository is built from _conn, while the others in this method take
                    // connectionString.
                    OrganisationRepo organisationRepo = new OrganisationRepo(this._conn);
                    // Blocks on the asynchronous lookup with GetAwaiter().GetResult(), so the
                    // thread waits for the organisation row.
                    OrganisationDBO organisation = organisationRepo.GetOrgById((Int32)batch.OrganisationId).GetAwaiter().GetResult();
                    // A missing organisation passes null settings on, and the "emailFooter" lookup
                    // receives null.
                    var organisationFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                    // The certificate data and PDF are produced for every participant, before and
                    // regardless of the email check below.
                    var certificateResponse = repo.GetTrainingCertificateDetails((int)batchId, (int)batchParticipant.UserId);
                    Byte[] pdfContent = ExportTrainingCertificateHelper.ExportCertificatePDFAsByteArray(certificateResponse, (int)batch.OrganisationId, (int)batchId, (int)batchParticipant.UserId);
                    // Uses the participant record's Id, not UserId. Batch 30 with participant
                    // record 5 gives "Certificate_Batch30_User5.pdf".
                    string attachmentName = String.Format("Certificate_Batch{0}_User{1}.pdf", batchId, batchParticipant.Id);
                    // The PDF is the only report attachment, paired with its file name. The
                    // file-path attachment list stays empty.
                    List<KeyValuePair<string, byte[]>> kvp = new List<KeyValuePair<string, byte[]>>() { new KeyValuePair<string, byte[]>(attachmentName, pdfContent), };
                    List<string> wordAttachments = new List<string>();

                    var batchPartnerUrl = string.Format("{0}{1}/{2}/{3}?dlType=viewBatch", PortalLink("BATCH_VIEW_LINK", batch.OrganisationId), batch.OrganisationId, batch.CourseId, batchId);

                    // Only a null Email skips sending, so whitespace or empty addresses still
                    // reach SendEmail.
                    if (user.Email != null)
                    {
                        // BatchPartnerUrl is wrapped in an HTML anchor, so the template gets
                        // markup rather than a bare link. EmailFooter is whatever the
                        // organisation's settings returned, possibly null.
                        BatchParticipantTemplate emailBody = new BatchParticipantTemplate
                        {
                            ParticipantName = userDisplayName,
                            BatchName = batch.BatchName,
                            CourseName = batch.CourseName,
                            OrganisationName = batch.OrganisationName,
                            CourseDuration = string.Format("{0} Week(s) {1} Day(s) {2} Hour(s)", course.CourseWeeks, course.CourseDays, course.CourseHrs),
                            Faculties = !string.IsNullOrWhiteSpace(facultyNames) ? facultyNames : "No faculty",
                            StartDate = startDate.ToString("MMMM dd, yyyy  hh:mm:ss tt"),
                            BatchPartnerUrl = "<a href = \"" + batchPartnerUrl + "\">Click to open</a>",
                            EmailFooter = organisationFooter
                        };

                        string batchParticiapntEmailTemplateFile = ConfigurationManager.AppSettings["BATCH_COMPLETE_EMAIL_TEMPLATE"];
                        // The directory setting and the file name are concatenated with no
                        // separator. DIRECTORY_PATH therefore has to end with one.
                        string batchParticiapntEmailTemplateFilePath = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + batchParticiapntEmailTemplateFile;
                        // The subject setting is a format string with {0} for the course name and
                        // {1} for the batch name. A missing setting makes string.Format throw.
                        string emailTempSubject = string.Format(ConfigurationManager.AppSettings["BATCH_COMPLETE_EMAIL_TEMPLATE_SUBJECT"], batch.CourseName, batch.BatchName);
                        // The sender address is looked up by OrganisationId.Value, which throws
                        // InvalidOperationException when OrganisationId is null. The cc address is
                        // empty.
                        IncidentReporter.NotificationSender.EmailHelper.SendEmail(template: batchParticiapntEmailTemplateFile, subject: emailTempSubject,
                                              args: emailBody, toAddress: user.Email, ccAddress: "", reportAttachments: kvp, additionalAttachmentsFilePath: wordAttachments, rootEmailTemplatePath: batchParticiapntEmailTemplateFilePath,
                                              organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(batch.OrganisationId.Value)
                                             );
                        PelrivoHelper.LogInfo("## Email Sent to " + userDisplayName + "##", null, nameof(SendNotificationToBatchParticipantsForCompletedStatus));
                    }

                    //Push notification
                    NotificationDBO notification = new NotificationDBO();
                    // Same push flow as the stopped method, but it reads the BATCH_COMPLETE keys.
                    // The body's {0} is replaced by the batch name.
                    string notificationTitle = ConfigurationManager.AppSettings["BATCH_COMPLETE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                    string notificationDescription = ConfigurationManager.AppSettings["BATCH_COMPLETE_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                    LogInfo("# Preparing notification body #", null, nameof(SendNotificationToBatchParticipantsForCompletedStatus));
                    notificationDescription = string.Format(notificationDescription, batch.BatchName);
                    notification.Description = notificationDescription;
                    notification.LinkUrl = partnerUrl;
                    PushNotificationProperties properties = new PushNotificationProperties();
                    {
                        properties.NotificationType = NotificationType.BATCH_NOTIFICATION;
                        properties.OrganisationId = batch.OrganisationId;
                        properties.CourseId = batch.CourseId;
                        properties.BatchId = batch.BatchId;
                        properties.TitleOverride = notificationTitle;
                    };
                    // Devices are chosen by eventName, organisation and user, with the same
                    // null-organisation cast rule as above.
                    var userDevices = GetTargetedUserDevices(eventName, (int)batch.OrganisationId, (int)batchParticipant.UserId);
                    foreach (var userDevice in userDevices)
                    {
                        LogInfo("# Checking for device existence #", null, nameof(SendNotificationToBatchParticipantsForCompletedStatus));
                        if (userDevice != null)
                        {
                            LogInfo("# User device exists #", null, nameof(SendNotificationToBatchParticipantsForCompletedStatus));
                            _objLogger.Debug("Sending Completion Notification for Batch Id:" + batch.BatchId);
                            // A false result only logs. The remaining devices and participants are
                            // still processed.
                            bool appNotificationSent = AwsHelper.SendAppNotification(userDevice, notification, batch.OrganisationName, connectionString, properties);
                            if (!appNotificationSent)
                            {
                                LogInfo("# Push notification did not send #", null, nameof(SendNotificationToBatchParticipantsForCompletedStatus));
                                continue;
                            }
                            else
                            {
                                LogInfo("# Push notification sent #", null, nameof(SendNotificationToBatchParticipantsForCompletedStatus));
                            }
                        }
                        else
                        {
                            LogInfo("# No device exists #", null, nameof(SendNotificationToBatchParticipantsForCompletedStatus));
                        }
                    }
                }
            }
        }
    }
    
}
