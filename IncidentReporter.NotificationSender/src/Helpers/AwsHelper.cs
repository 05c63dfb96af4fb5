/*
 * Builds per-device push notifications and hands them to Amazon SNS through an HTTP relay server.
 * A sender first maps the device type to an SNS platform name taken from configuration and parses
 * it into AWSSNSDevicePlatfrom. It then builds an APNS payload for iOS or an FCM payload otherwise
 * and passes it to PushNotification. PushNotification calls GetFormattedMessage to wrap the
 * payload under its platform key, then posts it and reports whether the relay accepted it.
 * SendAppNotification is the fullest path: it adds type-specific keys, applies display properties
 * and, on success, records one history row per user. The only shared state is the static fields,
 * which are initialized once when the type is first used.
 */
using Amazon;
using Amazon.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using System.Net;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Models;
using RestSharp;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.NotificationSender.Helpers
{
    /// <summary>
    /// Static helper that builds platform-specific push payloads (FCM for Android, APNS for iOS)
    /// and posts them to the relay server, which forwards them to Amazon SNS. Every member is
    /// static, so it holds no per-call state.
    /// </summary>
    public class AwsHelper : PelrivoHelper
    {
        /// <summary>
        /// Both credentials are read once, when the static fields are first initialized, and are
        /// passed with a fixed US West 2 region into the connector on the next lines.
        /// </summary>
        static string strAccesskey = AppConfig.Get("AWS_ACCESS_KEY");
        static string strSecretKey = AppConfig.Get("AWS_SECRET_KEY");
        static AWSConnector connector = new AWSConnector(strAccesskey, strSecretKey, RegionEndpoint.USWest2);

        /// <summary>
        /// Receives only the debug entries for records whose device type maps to no SNS platform.
        /// Other outcomes, successes and failures alike, go through the base class LogInfo and
        /// LogError calls.
        /// </summary>
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used only by PublishTopicNotification, which writes the exception here and then rethrows
        /// it. The per-device senders log their exceptions through LogError instead and do not
        /// rethrow.
        /// </summary>
        static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        #region Helper Methods Push Notifications

        /// <summary>
        /// The Android overload copies Priority, Color and ChannelId unconditionally, so a default
        /// value in the properties replaces whatever the payload already held. Icon is the only
        /// field that is guarded. Callers therefore have to put the final color and channel on the
        /// properties before calling this, because this copy is the only way those values reach the
        /// payload.
        /// </summary>
        private static void SetNotificationProperties(FcmPayload fcmPayload, PushNotificationProperties notificationProperties)
        {
            // Priority is copied as it stands, so the incident senders, which never set it, send
            // the default value of its type.
            fcmPayload.Priority = notificationProperties.Priority;
            fcmPayload.Notification.Color = notificationProperties.Color;
            fcmPayload.Notification.ChannelId = notificationProperties.ChannelId;
            // An empty Icon leaves any icon already on the payload in place instead of clearing
            // it.
            if (!string.IsNullOrEmpty(notificationProperties.Icon))
            {
                fcmPayload.Notification.Icon = notificationProperties.Icon;
            }
            // This writes through fcmPayload.Notification and Data without null checks, so both
            // must already exist. Every caller shown builds Notification before calling this.
            fcmPayload.Data["IsActionable"] = notificationProperties.IsActionable.ToString().ToLower();
        }

        /// <summary>
        /// The iOS overload returns without any change when either argument is null. The Android
        /// overload dereferences both arguments with no check. Only IsActionable and, in some
        /// cases, Category are written here; color, channel and priority are not copied into the
        /// APNS payload.
        /// </summary>
        private static void SetNotificationProperties(ApnsPayload apnsPayload, PushNotificationProperties notificationProperties)
        {
            if (apnsPayload == null || notificationProperties == null)
                return;
                
            // CustomData may be null on a payload built elsewhere, so it is created here before
            // the IsActionable key is written.
            apnsPayload.CustomData = apnsPayload.CustomData ?? new Dictionary<string, object>();
            // The value is stored as the lowercase text "true" or "false" rather than a JSON
            // boolean, matching the Android Data entry.
            apnsPayload.CustomData["IsActionable"] = notificationProperties.IsActionable.ToString().ToLower();
            
            // Example: IsActionable true with Category DEFAULT leaves Node.Category as it was
            // built, and IsActionable false with a non-DEFAULT Category leaves it too. The
            // category is applied only when both tests pass.
            if (notificationProperties.IsActionable && notificationProperties.Category != ApnsCategoryType.DEFAULT)
            {
                apnsPayload.Node.Category = notificationProperties.Category;
            }
        }

        /// <summary>
        /// Returns true once the relay accepts the push. It returns false when the relay rejects it
        /// or when any exception is thrown before the send. With null properties the device still
        /// gets the title, body, sound and any image, but no type keys, no display properties and
        /// no history row. On the Android path the properties object is modified in place. If one
        /// instance is reused for several devices, a type with no matching branch keeps the color
        /// left by the previous call.
        /// </summary>
        public static bool SendAppNotification(UserDeviceDBO userDevice, NotificationDBO notification, string organisationName, String conn, PushNotificationProperties notificationProperties = null)
        {
            bool bRetVal = false;

            // The repositories are created before the try block, so an exception from any of these
            // constructors reaches the caller instead of becoming a false return. All three are
            // used only after a successful push, for the module lookup, the first-device check and
            // the history insert.
            UserDeviceRepo udRepo = new UserDeviceRepo(conn);
            UsersRepo usersRepo = new UsersRepo(conn);
            NotificationsRepo nRepo = new NotificationsRepo(conn);

            try
            {
                // The description is passed as the subject argument of PushNotification. The
                // payloads carry their own copy of it in their body fields.
                string strMessage = notification.Description;

                // Example: DeviceType.Android yields the ANDRIOD_SNS_PLATFORM setting. If that
                // setting holds GCM, the Enum.Parse below gives AWSSNSDevicePlatfrom.GCM and the
                // message is later keyed under GCM. The setting text must match a member name
                // exactly, because this overload of Enum.Parse is case-sensitive.
                string deviceTypeInfo = ReturnDeviceTypeInfo(userDevice.DeviceType);
                PelrivoHelper.LogInfo("Inside SendAppNotification Device Type: " + deviceTypeInfo, null, "SendAppNotification");
                if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                {
                    PelrivoHelper.LogInfo(string.Format("Invalid device type for the record {0}.", userDevice.Id), null, "SendAppNotification");
                }
                // An empty deviceTypeInfo is only logged, not returned on, so Enum.Parse throws
                // here. The catch below logs the error and the method returns false.
                var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), deviceTypeInfo);
                // Both lookups use the names stored on the device record. The sound goes into the
                // aps node on iOS and onto the properties on Android. The channel is used only on
                // the Android path, where it replaces any channel the caller set.
                var sound = NotificationSoundMappings.GetSound(userDevice.NotificationSoundFileName);
                var channelId = NotificationSoundMappings.GetChannel(userDevice.NotificationSoundChannel);
                // A placeholder. Both branches below replace it, so PushNotification never
                // receives a bare object from this method.
                var message = new object();
                // Only Android and iOS get past the Enum.Parse above, because ReturnDeviceTypeInfo
                // returns an empty string for every other type. The else branch below is therefore
                // the Android path.
                if (userDevice.DeviceType == DeviceType.iOS)
                {
                    // The override wins whenever it is non-null. An empty TitleOverride is kept,
                    // which sends an empty title rather than the organisation name.
                    var title = notificationProperties?.TitleOverride ?? organisationName;
                    // Alert is an anonymous object, so its Title and Body are written as title and
                    // body by the camel-case resolver in GetFormattedMessage. CustomData starts
                    // empty here, which lets every branch below call Add without a null check.
                    var apnsPayload = new ApnsPayload
                    {
                        Node = new ApnsAps
                        {
                            Alert = new { Title = title, Body = notification.Description },
                            Sound = sound
                        },
                        CustomData = new Dictionary<string, object>()
                    };
                    // The iOS image is attached only for IMAGE files. MutableContent = 1 lets an
                    // iOS notification service extension fetch imageUrl before the notification is
                    // displayed. On Android, FileUrl is passed as Image whatever the file type.
                    if (
                       !string.IsNullOrEmpty(notification.FileUrl) &&
                       notification.FileType == PortalNotificationFileType.image)
                    {
                        apnsPayload.Node.MutableContent = 1;
                        apnsPayload.CustomData.Add("imageUrl", notification.FileUrl);
                    }
                    // When the type matches none of the branches below, such as a reminder type,
                    // no type-specific keys are added and only IsActionable is written afterwards.
                    // When the properties are null, CustomData holds at most the imageUrl entry.
                    if (notificationProperties != null)
                    {
                        // A NotificationType of 0, meaning unset, is treated as a new incident so
                        // that older callers that never set the type still get incident fields. On
                        // this path NotificationType is sent as the enum name for value 0.
                        if (notificationProperties.NotificationType == NotificationType.NEW_INCIDENT_REPORTED || (int)notificationProperties.NotificationType == 0)//notification is sent when a incident is created
                        {
                            // A missing id is sent as 0 and a missing name as an empty string, so
                            // every key of a branch is present in the payload whether or not the
                            // caller filled it. Every branch on both platforms defaults its values
                            // this way.
                            apnsPayload.CustomData.Add("DivisionName", notificationProperties.DivisionName ?? "");
                            apnsPayload.CustomData.Add("IncidentId", notificationProperties.IncidentId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.INVESTIGATION_IN_PROGRESS || notificationProperties.NotificationType == NotificationType.INVESTIGATION_STATUS_UPDATE) //notification is sent when a Investigation status is updated
                        {
                            apnsPayload.CustomData.Add("IncidentId", notificationProperties.IncidentId ?? 0);
                            apnsPayload.CustomData.Add("InvestigationId", notificationProperties.InvestigationId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("SiteName", notificationProperties.SiteName ?? "");
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.GENERAL_NOTIFICATION)
                        {
                            // OrganisationName comes from the properties, not from the
                            // organisationName argument used for the title, so the two can differ.
                            // CreatedOn is added as the raw value from the notification, with no
                            // default in front of it.
                            apnsPayload.CustomData.Add("OrganisationName", notificationProperties.OrganisationName ?? "");
                            apnsPayload.CustomData.Add("NotificationId", notification.Id ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("CreatedOn", notification.CreatedOn);
                            apnsPayload.CustomData.Add("NotificationType", NotificationType.GENERAL_NOTIFICATION.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.PTW_GENERAL_NOTIFICATION) //notification is sent when a Permit To Work is created
                        {
                            // Permit-to-work notifications carry PermitToWorkId. This key is
                            // separate from the WorkPermitId sent by the four work permit types in
                            // the next branch.
                            apnsPayload.CustomData.Add("PermitToWorkId", notificationProperties.PermitToWorkId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", NotificationType.PTW_GENERAL_NOTIFICATION.ToString());
                        }
                        else if (
                              notificationProperties.NotificationType == NotificationType.NEW_WORK_PERMIT_CREATED ||
                              notificationProperties.NotificationType == NotificationType.WORK_PERMIT_REASSIGN ||
                              notificationProperties.NotificationType == NotificationType.WORK_PERMIT_STATUS_UPDATE ||
                              notificationProperties.NotificationType == NotificationType.WORK_PERMIT_CLARIFICATION
                         ) //notification is sent when a WORK PERMIT status is updated or created
                        {
                            // The four work permit types share one key set. On the device they can
                            // be told apart only through the NotificationType text.
                            apnsPayload.CustomData.Add("WorkPermitId", notificationProperties.WorkPermitId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("SiteName", notificationProperties.SiteName ?? "");
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.NEW_INSPECTION_CREATED || notificationProperties.NotificationType == NotificationType.INSPECTION_COMPLETED) //notification is sent when a Inspection is created
                        {
                            // On iOS, creating and completing an inspection share one branch.
                            // Android splits them only to give completion a different color, and
                            // its keys are the same for both.
                            apnsPayload.CustomData.Add("InspectionId", notificationProperties.InspectionId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.HIRA_NOTIFICATION) //notification is sent when a HIRA is created or updated
                        {
                            apnsPayload.CustomData.Add("HiraId", notificationProperties.HiraId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("SiteName", notificationProperties.SiteName ?? "");
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.TASK_CLOSURE_NOTIFICATION || notificationProperties.NotificationType == NotificationType.TASK_STATUS_UPDATE) //notification is sent when a task is created or updated
                        {
                            // Both task types send TaskId and OrganisationId but no SiteName,
                            // unlike the HIRA, MOC and PSSR branches.
                            apnsPayload.CustomData.Add("TaskId", notificationProperties.TaskId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.AUDIT_NOTIFICATION) //notification is sent when an audit is created or updated
                        {
                            apnsPayload.CustomData.Add("AuditId", notificationProperties.AuditId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.MOC_NOTIFICATION) //notification is sent when a MOC is created or updated
                        {
                            apnsPayload.CustomData.Add("MocId", notificationProperties.MocId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("SiteName", notificationProperties.SiteName ?? "");
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.PSSR_NOTIFICATION) //notification is sent when a PSSR is created or updated
                        {
                            apnsPayload.CustomData.Add("PssrId", notificationProperties.PssrId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("SiteName", notificationProperties.SiteName ?? "");
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.BATCH_NOTIFICATION ||
                              notificationProperties.NotificationType == NotificationType.TRAINING_BATCH_ALLOCATION ||
                              notificationProperties.NotificationType == NotificationType.TRAINING_BATCH_REMINDER) //notification is sent when a new Batch is created or updated
                        {
                            apnsPayload.CustomData.Add("BatchId", notificationProperties.BatchId ?? 0);
                            apnsPayload.CustomData.Add("CourseId", notificationProperties.CourseId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.LIBRARY_NOTIFICATION) //notification is sent when a Library Document is created or updated
                        {
                            apnsPayload.CustomData.Add("DocumentId", notificationProperties.DocumentId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.KPI_MASTER_NOTIFICATION) //notification is sent when a KPI is created or updated
                        {
                            apnsPayload.CustomData.Add("KpiMasterId", notificationProperties.KpiMasterId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.SAFETY_KAIZEN_NOTIFICATION) //notification is sent when a Safety Kaizen is created or updated
                        {
                            apnsPayload.CustomData.Add("KaizenId", notificationProperties.KaizenId ?? 0);
                            apnsPayload.CustomData.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            apnsPayload.CustomData.Add("LinkUrl", notification.LinkUrl ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.UNAUTHORIZED_SITE_CHECK_IN) //notification is sent when an unauthorized gps check-in occurs
                        {
                            // Only SiteName and the type are sent, with no OrganisationId and no
                            // record id. The payload names the site but points to no record.
                            apnsPayload.CustomData.Add("SiteName", notificationProperties.SiteName ?? "");
                            apnsPayload.CustomData.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        // This runs after the type-specific keys, so a type branch cannot
                        // overwrite IsActionable. The Category is copied only for actionable,
                        // non-DEFAULT categories.
                        SetNotificationProperties(apnsPayload, notificationProperties);
                    }
                    message = apnsPayload;
                }
                else
                {
                    var title = notificationProperties?.TitleOverride ?? organisationName;
                    // Data is not created here. Every Add below, and the IsActionable write in
                    // SetNotificationProperties, rely on FcmPayload supplying its own Data
                    // dictionary when it is constructed.
                    var fcmPayload = new FcmPayload
                    {
                        Notification = new FcmBasicNotification
                        {
                            Title = title,
                            Body = notification.Description,
                            Image = notification.FileUrl
                        }
                    };

                    // Each branch below uses Dictionary.Add, so a key that is already present
                    // throws. Every key is written only once per branch, and that must stay true
                    // when adding fields.
                    if (notificationProperties != null)
                    {
                        // On Android a type with no matching branch adds no Data keys and leaves
                        // Color as the caller set it. Channel, sound and IsActionable are still
                        // applied below. Example: a TASK_REMINDER type here yields only the title,
                        // body and image fields, the copied display properties and the
                        // IsActionable entry in Data.
                        if (notificationProperties.NotificationType == NotificationType.NEW_INCIDENT_REPORTED || (int)notificationProperties.NotificationType == 0)//notification is sent when a incident is created
                        {
                            fcmPayload.Data.Add("DivisionName", notificationProperties.DivisionName ?? "");
                            fcmPayload.Data.Add("IncidentId", notificationProperties.IncidentId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());
                        }
                        else if (notificationProperties.NotificationType == NotificationType.INVESTIGATION_IN_PROGRESS || notificationProperties.NotificationType == NotificationType.INVESTIGATION_STATUS_UPDATE) //notification is sent when a Investigation status is updated
                        {
                            fcmPayload.Data.Add("IncidentId", notificationProperties.IncidentId ?? 0);
                            fcmPayload.Data.Add("InvestigationId", notificationProperties.InvestigationId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("SiteName", notificationProperties.SiteName ?? "");
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            // The Android branches set the display color on the caller's
                            // PushNotificationProperties object. That change remains visible to
                            // the caller after this method returns.
                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.GENERAL_NOTIFICATION)
                        {
                            fcmPayload.Data.Add("OrganisationName", notificationProperties.OrganisationName ?? "");
                            fcmPayload.Data.Add("NotificationId", notification.Id ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("CreatedOn", notification.CreatedOn);
                            fcmPayload.Data.Add("NotificationType", NotificationType.GENERAL_NOTIFICATION.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.PTW_GENERAL_NOTIFICATION) //notification is sent when a Permit To Work is created
                        {
                            fcmPayload.Data.Add("PermitToWorkId", notificationProperties.PermitToWorkId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", NotificationType.PTW_GENERAL_NOTIFICATION.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (
                              notificationProperties.NotificationType == NotificationType.NEW_WORK_PERMIT_CREATED ||
                              notificationProperties.NotificationType == NotificationType.WORK_PERMIT_REASSIGN ||
                              notificationProperties.NotificationType == NotificationType.WORK_PERMIT_STATUS_UPDATE ||
                              notificationProperties.NotificationType == NotificationType.WORK_PERMIT_CLARIFICATION
                         ) //notification is sent when a WORK PERMIT status is updated or created
                        {
                            fcmPayload.Data.Add("WorkPermitId", notificationProperties.WorkPermitId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("SiteName", notificationProperties.SiteName ?? "");
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.NEW_INSPECTION_CREATED) //notification is sent when a Inspection is created
                        {
                            fcmPayload.Data.Add("InspectionId", notificationProperties.InspectionId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", NotificationType.NEW_INSPECTION_CREATED.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.INSPECTION_COMPLETED) //notification is sent when a Inspection is completed
                        {
                            fcmPayload.Data.Add("InspectionId", notificationProperties.InspectionId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", NotificationType.INSPECTION_COMPLETED.ToString());

                            // Completion is the only inspection case shown in green. Every other
                            // matched Android type is blue, except the unauthorized check-in.
                            notificationProperties.Color = NotificationVisibilityColor.GREEN;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.HIRA_NOTIFICATION) //notification is sent when a HIRA is created or updated
                        {
                            fcmPayload.Data.Add("HiraId", notificationProperties.HiraId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("SiteName", notificationProperties.SiteName ?? "");
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.TASK_CLOSURE_NOTIFICATION || notificationProperties.NotificationType == NotificationType.TASK_STATUS_UPDATE) //notification is sent when a task is created or updated
                        {
                            fcmPayload.Data.Add("TaskId", notificationProperties.TaskId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.AUDIT_NOTIFICATION) //notification is sent when an audit is created or updated
                        {
                            fcmPayload.Data.Add("AuditId", notificationProperties.AuditId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.MOC_NOTIFICATION) //notification is sent when a MOC is created or updated
                        {
                            fcmPayload.Data.Add("MocId", notificationProperties.MocId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("SiteName", notificationProperties.SiteName ?? "");
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.PSSR_NOTIFICATION)
                        {
                            fcmPayload.Data.Add("PssrId", notificationProperties.PssrId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("SiteName", notificationProperties.SiteName ?? "");
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.BATCH_NOTIFICATION ||
                              notificationProperties.NotificationType == NotificationType.TRAINING_BATCH_ALLOCATION ||
                              notificationProperties.NotificationType == NotificationType.TRAINING_BATCH_REMINDER) //notification is sent when a new Batch is created or updated
                        {
                            fcmPayload.Data.Add("BatchId", notificationProperties.BatchId ?? 0);
                            fcmPayload.Data.Add("CourseId", notificationProperties.CourseId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.LIBRARY_NOTIFICATION) //notification is sent when a new Library Document is created or updated
                        {
                            fcmPayload.Data.Add("DocumentId", notificationProperties.DocumentId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.KPI_MASTER_NOTIFICATION) //notification is sent when a new KPI is created or updated
                        {
                            fcmPayload.Data.Add("KpiMasterId", notificationProperties.KpiMasterId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.SAFETY_KAIZEN_NOTIFICATION) //notification is sent when a new Safety Kaizen is created or updated
                        {
                            fcmPayload.Data.Add("KaizenId", notificationProperties.KaizenId ?? 0);
                            fcmPayload.Data.Add("OrganisationId", notificationProperties.OrganisationId ?? 0);
                            fcmPayload.Data.Add("LinkUrl", notification.LinkUrl ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            notificationProperties.Color = NotificationVisibilityColor.BLUE;
                        }
                        else if (notificationProperties.NotificationType == NotificationType.UNAUTHORIZED_SITE_CHECK_IN) //notification is sent when an unauthorized gps check-in occurs
                        {
                            fcmPayload.Data.Add("SiteName", notificationProperties.SiteName ?? "");
                            fcmPayload.Data.Add("NotificationType", notificationProperties.NotificationType.ToString());

                            // This is red to set an unauthorized check-in apart from the routine
                            // blue notifications. No LinkUrl is sent for this type.
                            notificationProperties.Color = NotificationVisibilityColor.RED;
                        }

                        // Channel and sound from the device's own settings override whatever the
                        // caller put in the properties, and this happens just before they are
                        // copied into the payload.
                        notificationProperties.ChannelId = channelId;
                        notificationProperties.Sound = sound;

                        // This call must come after the type branch and after the channel
                        // assignment, because it copies Color and ChannelId from the properties
                        // into the payload. Called any earlier, the payload would keep the
                        // caller's original values.
                        SetNotificationProperties(fcmPayload, notificationProperties);
                    }
                    message = fcmPayload;
                }


                // Success is only whether the relay accepted the request. The relay notification
                // id in the result is ignored here.
                bRetVal = AwsHelper.PushNotification(userDevice.EndPoint, strMessage, awsDevice, message).IsSuccess;

                // bRetVal is set before any history work, so the return value reflects the push
                // alone. Failures in the history steps below are logged but do not turn it back to
                // false.
                if (bRetVal)
                {
                    PelrivoHelper.LogInfo(string.Format("Push notification was sent to device with id {0}.", userDevice.Id), null, "SendAppNotification");

                    // Record history for the recipient's first active device only, to avoid duplicate
                    // entries in the notifications UI when the user has multiple registered devices.
                    if (notificationProperties != null)
                    {
                        // The lookup runs for every device that received the push, including those
                        // whose history insert is skipped below. The event name is the enum text,
                        // for example NEW_INCIDENT_REPORTED.
                        var mimetoModuleIds = usersRepo.GetMimetoModuleIdsByEventName(notificationProperties.NotificationType.ToString());
                        // userDevice.UserId.Value throws if UserId is null. The outer catch then
                        // logs the error, but bRetVal is already true, so the method still reports
                        // success even though no history was written.
                        var firstDeviceId = udRepo.GetFirstUserDeviceId(userDevice.UserId.Value);
                        // With several devices per user, this method runs once per device.
                        // Matching only the first device id gives exactly one history row per
                        // notification. If GetFirstUserDeviceId returns null, no row is written
                        // for any device.
                        if (firstDeviceId.HasValue && userDevice.Id == firstDeviceId.Value)
                        {
                            // CreatedOn is stored in UTC rather than in the server's local time.
                            var currentTimestamp = DateTime.UtcNow;
                            // Title uses the same fallback as the payload title, so the history
                            // row shows the title the device received. ModuleId is the first
                            // module id found, or the default of its element type when the lookup
                            // returns none. IsRead starts false.
                            int historyId = nRepo.InsertUserPushNotificationHistory(new UserPushNotificationHistoryDBO
                            {
                                UserId = userDevice.UserId.Value,
                                Title = notificationProperties.TitleOverride ?? organisationName,
                                Message = notification.Description,
                                ModuleId = mimetoModuleIds.FirstOrDefault(),
                                ReferenceId = GetNotificationReferenceId(notificationProperties),
                                NotificationType = notificationProperties.NotificationType.ToString(),
                                IsRead = false,
                                CreatedOn = currentTimestamp,
                                ModifiedOn = null,
                                CreatedBy = 1,
                                ModifiedBy = null,
                                Status = RecordStatus.Active
                            });
                            // GetNotificationReferenceId is evaluated a second time for this log
                            // entry. It returns the same value, because the properties do not
                            // change between the two calls.
                            PelrivoHelper.LogInfo(string.Format("App notification history inserted. HistoryId: {0}, UserId: {1}, NotificationType: {2}, ModuleId: {3}, ReferenceId: {4}",
                                historyId, userDevice.UserId, notificationProperties.NotificationType, mimetoModuleIds.FirstOrDefault(), GetNotificationReferenceId(notificationProperties)), null, "SendAppNotification");
                        }
                        else
                        {
                            // This entry is logged for each of the user's other devices. Example:
                            // when a user has three devices and the first one is among them, each
                            // notification gives one history row and two of these entries.
                            PelrivoHelper.LogInfo(string.Format("Skipping notification history insertion for DeviceId: {0}, UserId: {1}. History is recorded only for the user's first active device.",
                                userDevice.Id, userDevice.UserId), null, "SendAppNotification");
                        }
                    }
                }
                else
                {
                    // PushNotification has already logged the relay's status code, so this entry
                    // only ties the failure to the device record.
                    PelrivoHelper.LogInfo(string.Format("Push notification failed to send to a device {0}.", userDevice.Id), null, "SendAppNotification");
                }

            }
            catch (Exception ex)
            {
                // Any exception thrown before the push leaves bRetVal false. This covers the
                // parse, payload building, and configuration or serialization errors rethrown by
                // PushNotification, and all of them end here.
                PelrivoHelper.LogError(ex);
            }
            return bRetVal;
        }

        /// <summary>
        /// This sends one message to a single SNS endpoint through the relay's notifications route.
        /// A 201 status, or any status RestSharp treats as successful, counts as success only when
        /// no transport exception was recorded. A response body that cannot be parsed leaves
        /// AlratecNotificationId null but still reports success. Exceptions from configuration or
        /// serialization propagate to the caller.
        /// </summary>
        public static PushNotificationResult PushNotification(string strEndPointArn, string strSubject, AWSSNSDevicePlatfrom devicePlatform, object objMessage)
        {
            bool bRetVal = false;
            long? alratecNotificationId = null;

            try
            {
                #region ALRATEC-X Server Implementation

                // A new client is built on every call. Its base address comes from the relay URL
                // setting, and new Uri throws when that setting is missing or is not an absolute
                // URI. That exception reaches the caller.
                RestClient client = new RestClient();
                client.BaseUrl = new Uri(ConfigurationManager.AppSettings["ALRATEC-X-URL"]);

                PelrivoHelper.LogInfo("Generating AWS SNS Request", null, "PushNotification");
                PelrivoHelper.LogInfo("Endpoint: " + strEndPointArn, null, "PushNotification");

                // The route setting is resolved against the base address, and the request always
                // uses POST.
                RestRequest request = new RestRequest(ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"], Method.POST);

                // The body carries the configured provider id and, inside Data, the target and the
                // per-platform message.
                AlratecXAWSSNSDBO awsSNS = new AlratecXAWSSNSDBO();
                // int.Parse throws if the provider id setting is missing or not numeric.
                awsSNS.ProviderId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-AWSSNS_PROVIDER_ID"]);
                awsSNS.Data = new AWSSNSArgs();
                // A single endpoint ARN is the target here. PublishTopicNotification fills
                // TopicArn instead and leaves Target unset.
                awsSNS.Data.Target = strEndPointArn;
                // The message is serialized to a platform-keyed JSON string, then read back into
                // AWSSNSMessageArgs. The request body therefore contains only the platform keys
                // that type declares.
                string message = GetFormattedMessage(devicePlatform, objMessage);
                awsSNS.Data.Message = JsonConvert.DeserializeObject<AWSSNSMessageArgs>(message);
                // The body is serialized with default settings, so it uses the property names
                // declared on the request types. The payload text held inside Message stays
                // camel-cased.
                string postData = JsonConvert.SerializeObject(awsSNS, Formatting.Indented);

                // The API key is read through AppConfig, while the URL, route and provider id come
                // from ConfigurationManager.AppSettings.
                string strAPIKey = AppConfig.Get("ALRATEC-X-SERVER_API_KEY");

                // The JSON is attached as the raw request body with an explicit content type, and
                // the key is sent in the x-api-key header.
                request.AddParameter("application/json; charset=utf-8", postData, ParameterType.RequestBody);
                request.AddHeader("x-api-key", strAPIKey);
                request.RequestFormat = DataFormat.Json;

                // Execute blocks until the relay answers. RestSharp reports network failures
                // through ErrorException and the status fields rather than by throwing, which is
                // why the check below tests ErrorException.
                IRestResponse response = client.Execute(request);

                // Content is logged before the status is checked, so a failed request still leaves
                // the relay's response body in the log.
                PelrivoHelper.LogInfo(response.Content.ToString(), null, "PushNotification");

                PelrivoHelper.LogInfo("--- AWS SNS Push Notification created using Alratec-x ---", null, "PushNotification");

                // Examples: 201 with no error counts as success. 204 also counts, because
                // IsSuccessful covers the 2xx range. A 400, or a timeout whose status code is 0,
                // counts as failure.
                if ((response.StatusCode == HttpStatusCode.Created || response.IsSuccessful) && response.ErrorException == null)
                {
                    bRetVal = true;
                    PelrivoHelper.LogInfo("--- Push notification response from Alratec-x is 201", null, "PushNotification");
                    try
                    {
                        // Deserializing an empty body gives null, which leaves the id null. A body
                        // that is not valid JSON for the response type throws, and the catch just
                        // below handles it.
                        alratecNotificationId = JsonConvert.DeserializeObject<AlratecXNotificationResponseDBO>(response.Content)?.Id;
                    }
                    catch (Exception ex)
                    {
                        PelrivoHelper.LogInfo("--- Unable to parse Alratec-x notification id from response: " + ex.Message, null, "PushNotification");
                    }
                }
                else
                {
                    bRetVal = false;
                    // The status code is logged as its enum name, for example BadRequest for 400.
                    PelrivoHelper.LogInfo("--- Push notification response from Alratec-x is " + response.StatusCode.ToString(), null, "PushNotification");
                }

                #endregion
            }
            catch
            {
                // The exception is rethrown with its original stack, so a configuration or
                // serialization error reaches the caller unchanged.
                throw;
            }
            // The result is built even on failure, with IsSuccess false and a null id.
            return new PushNotificationResult { IsSuccess = bRetVal, AlratecNotificationId = alratecNotificationId };
        }

        /// <summary>
        /// This broadcasts to an SNS topic, so every subscribed platform needs its own entry. APNS
        /// and APNS_SANDBOX receive the same payload, so both production and sandbox subscribers
        /// are served. Unlike PushNotification, exceptions are logged here as well as rethrown.
        /// </summary>
        public static bool PublishTopicNotification(string topicArn, string defaultMessage, FcmPayload fcmPayload, ApnsPayload apnsPayload)
        {
            bool bRetVal = false;
            try
            {
                // Serialize each platform payload, then wrap the whole message string once.
                var jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
                // Each value is itself a JSON string, so the platform payloads end up escaped
                // inside the outer message. Default holds the plain text given by the caller.
                var messageDict = new Dictionary<string, string>
                {
                    { "Default", defaultMessage },
                    { "GCM", JsonConvert.SerializeObject(fcmPayload, jsonSettings) },
                    { "APNS", JsonConvert.SerializeObject(apnsPayload, jsonSettings) },
                    { "APNS_SANDBOX", JsonConvert.SerializeObject(apnsPayload, jsonSettings) }
                };
                // Serialized without the camel-case resolver, so the platform keys keep their
                // exact spelling, Default included.
                string strMessage = JsonConvert.SerializeObject(messageDict);

                #region ALRATEC-X Server Implementation

                RestClient client = new RestClient();
                client.BaseUrl = new Uri(ConfigurationManager.AppSettings["ALRATEC-X-URL"]);

                PelrivoHelper.LogInfo("Generating AWS SNS Topic Broadcast Request", null, "PublishTopicNotification");
                PelrivoHelper.LogInfo("Topic Endpoint: " + topicArn, null, "PublishTopicNotification");

                RestRequest request = new RestRequest(ConfigurationManager.AppSettings["ALRATEC-X-NOTIFICATIONS_ROUTE"], Method.POST);

                AlratecXAWSSNSDBO awsSNS = new AlratecXAWSSNSDBO();
                // int.Parse throws when the provider id setting is missing or not numeric. The
                // catch below logs that exception and rethrows it.
                awsSNS.ProviderId = int.Parse(ConfigurationManager.AppSettings["ALRATEC-X-AWSSNS_PROVIDER_ID"]);
                awsSNS.Data = new AWSSNSArgs();
                // The topic ARN takes the place of the single-device Target used by
                // PushNotification.
                awsSNS.Data.TopicArn = topicArn;
                // Unknown keys are dropped by default during this round trip. The Default and
                // sandbox entries therefore reach the relay only if AWSSNSMessageArgs has members
                // for them.
                awsSNS.Data.Message = JsonConvert.DeserializeObject<AWSSNSMessageArgs>(strMessage);
                string postData = JsonConvert.SerializeObject(awsSNS, Formatting.Indented);

                string strAPIKey = AppConfig.Get("ALRATEC-X-SERVER_API_KEY");

                request.AddParameter("application/json; charset=utf-8", postData, ParameterType.RequestBody);
                request.AddHeader("x-api-key", strAPIKey);
                request.RequestFormat = DataFormat.Json;

                IRestResponse response = client.Execute(request);

                PelrivoHelper.LogInfo(response.Content.ToString(), null, "PublishTopicNotification");

                PelrivoHelper.LogInfo("--- AWS SNS Topic Broadcast created using Alratec-x ---", null, "PublishTopicNotification");

                // Success follows the same rule as in PushNotification. No notification id is read
                // from the response here.
                if ((response.StatusCode == HttpStatusCode.Created || response.IsSuccessful) && response.ErrorException == null)
                {
                    bRetVal = true;
                    PelrivoHelper.LogInfo("Topic Broadcast response from Alratec-x is 201", null, "PublishTopicNotification");
                }
                else
                {
                    PelrivoHelper.LogInfo("Topic Broadcast response from Alratec-x is " + response.StatusCode.ToString(), null, "PublishTopicNotification");
                }

                #endregion
            }
            catch (Exception ex)
            {
                _exceptionLogger.Error(ex);
                throw;
            }
            return bRetVal;
        }

        /// <summary>
        /// This produces SNS's per-platform message string, for example {"GCM":"{...}"} or
        /// {"APNS":"{...}"}. The key is the platform name and the value is the camel-cased payload
        /// serialized as a string. Other platforms get the payload wrapped under their message
        /// property name first.
        /// </summary>
        public static string GetFormattedMessage(AWSSNSDevicePlatfrom devicePlatform, object objMessage)
        {
            string retMessage = string.Empty;
            JsonSerializerSettings jSetting = new JsonSerializerSettings();
            // The resolver applies only to the payload. The outer dictionary is serialized with
            // default settings, so the platform key keeps its case.
            jSetting.ContractResolver = new CamelCasePropertyNamesContractResolver();
            try
            {
                Dictionary<string, string> dResponse = new Dictionary<string, string>();
                if (devicePlatform == AWSSNSDevicePlatfrom.GCM)
                {
                    // GCM gets the serialized payload directly under its key, with no wrapper,
                    // giving {"GCM":"<payload JSON>"}.
                    dResponse.Add("GCM", JsonConvert.SerializeObject(objMessage, jSetting));
                }
                else if (devicePlatform == AWSSNSDevicePlatfrom.APNS || devicePlatform == AWSSNSDevicePlatfrom.APNS_SANDBOX)
                {
                    // Example: APNS_SANDBOX gives {"APNS_SANDBOX":"{...}"} and APNS gives
                    // {"APNS":"{...}"}, with identical payload text. The device's configured
                    // platform therefore decides which key is used.
                    dResponse.Add(devicePlatform.ToString(), JsonConvert.SerializeObject(objMessage, jSetting));
                }
                else
                {
                    // For platforms with no case in GetMessagePropertyName the inner key is an
                    // empty string.
                    dResponse.Add(devicePlatform.ToString() ?? "", JsonConvert.SerializeObject(new Dictionary<string, object>
                    {
                        {GetMessagePropertyName(devicePlatform), objMessage }
                    }, jSetting));
                }
                // The result always holds exactly one platform key. Example: for BAIDU the value
                // is the text {"data":{...}}, one level deeper than in the GCM and APNS cases,
                // whose value is the payload itself.
                retMessage = JsonConvert.SerializeObject(dResponse);
            }
            catch
            {
                throw;
            }
            return retMessage;
        }

        /// <summary>
        /// Finds a public property by case-insensitive name. The first match in reflection order
        /// wins, and the result is default(T) when nothing matches. The cast throws if the
        /// property's type is not T.
        /// </summary>
        public static T GetPropertyValue<T>(object reqObj, string propertyName)
        {
            // reqObj must not be null, because GetType is called on it. Only public properties are
            // searched.
            var properties = new List<System.Reflection.PropertyInfo>(reqObj.GetType().GetProperties());
            for (int i = 0; i < properties.Count; i++)
            {
                // Example: propertyName "incidentid" matches a property named IncidentId.
                // propertyName must not be null, because ToLower is called on it.
                if (properties[i].Name.ToLower().Equals(propertyName.ToLower()))
                {
                    // Unboxing needs the exact type. An int property read with T as long throws
                    // InvalidCastException, and a null value read with a non-nullable value type T
                    // throws as well.
                    return (T)properties[i].GetValue(reqObj);
                }
            }
            return default(T);
        }

        /// <summary>
        /// Maps a platform to the key under which GetFormattedMessage nests the payload for the
        /// platforms it does not handle itself. GCM and BAIDU give data, APNS and APNS_SANDBOX give
        /// aps, and any other member gives an empty string. GetFormattedMessage calls this only for
        /// platforms other than GCM and the two APNS members, so BAIDU is the only case listed here
        /// that it uses.
        /// </summary>
        public static string GetMessagePropertyName(AWSSNSDevicePlatfrom devicePlatform)
        {
            string strMsgProperty = string.Empty;
            switch (devicePlatform)
            {
                case AWSSNSDevicePlatfrom.GCM:
                    strMsgProperty = "data";
                    break;
                case AWSSNSDevicePlatfrom.APNS:
                case AWSSNSDevicePlatfrom.APNS_SANDBOX:
                    strMsgProperty = "aps";
                    break;
                case AWSSNSDevicePlatfrom.BAIDU:
                    strMsgProperty = "data";
                    break;
            }
            return strMsgProperty;
        }

        /// <summary>
        /// Maps the device type to the SNS platform name held in configuration, and this name must
        /// parse as an AWSSNSDevicePlatfrom member. An unknown or null device type yields an empty
        /// string. A missing setting makes ToString throw on null.
        /// </summary>
        public static string ReturnDeviceTypeInfo(DeviceType? device)
        {
            // Equals on a nullable compares the boxed value, so a null device fails both tests
            // without throwing.
            if (device.Equals(DeviceType.Android))
            {
                return ConfigurationManager.AppSettings["ANDRIOD_SNS_PLATFORM"].ToString();
            }
            else if (device.Equals(DeviceType.iOS))
            {
                return ConfigurationManager.AppSettings["IOS_SNS_PLATFORM"].ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Sends an incident status update. An unknown device type returns early. The iOS payload
        /// is a plain anonymous object, not an ApnsPayload, so iOS receives no sound, category or
        /// IsActionable. The conn parameter is not used.
        /// </summary>
        public static void SendResolutionNotification(UserDeviceDBO device, IncidentDBO incident, string strBody, string strSubject, string conn)
        {
            try
            {
                string deviceTypeInfo = ReturnDeviceTypeInfo(device.DeviceType);
                if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                {
                    _logger.Debug(string.Format("Invalid device type for the record {0}.", device.Id));
                    // Returning here keeps the empty string away from Enum.Parse. An unknown
                    // device type is logged at debug level and nothing is sent.
                    return;
                }
                var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), (deviceTypeInfo));
                var message = new object();

                if (device.DeviceType == DeviceType.iOS)
                {
                    // This object goes straight to GetFormattedMessage, so alert and the ids sit
                    // at the top level of the APNS message, not inside an aps node. The camel-case
                    // resolver renames them, giving keys such as organisationId, incidentId and
                    // divisionName.
                    message = new
                    {
                        default1 = "default",
                        alert = new { body = strBody, title = strSubject },
                        OrganisationId = incident.OrganisationId,
                        IncidentId = incident.Id,
                        DivisionName = incident.DivisionName,
                        NotificationType = NotificationType.INCIDENT_STATUS_UPDATE.ToString()
                    };
                }
                else
                {
                    // Data = { ... } is a collection initializer, so it adds to the dictionary
                    // FcmPayload already holds rather than replacing it. Each key may appear only
                    // once, because the initializer calls Add.
                    var fcmPayload = new FcmPayload
                    {
                        Notification = new FcmBasicNotification
                        {
                            Title = strSubject,
                            Body = strBody
                        },
                        Data =
                            {
                                { "OrganisationId", incident.OrganisationId },
                                { "IncidentId", incident.Id },
                                { "DivisionName", incident.DivisionName }
                            }
                    };
                    // NotificationType is added with a separate Add after the initializer. Data
                    // then holds four entries before SetNotificationProperties writes
                    // IsActionable.
                    fcmPayload.Data.Add("NotificationType", NotificationType.INCIDENT_STATUS_UPDATE.ToString());

                    // Only channel and color are set. Priority and Icon keep their defaults, so
                    // SetNotificationProperties writes the default priority, skips the icon and
                    // records IsActionable as false.
                    var notificationProperties = new PushNotificationProperties()
                    {
                        ChannelId = ChannelType.DEFAULT,
                        Color = NotificationVisibilityColor.GREEN
                    };
                    // IsActionable is written with the indexer, so an existing IsActionable key
                    // would be overwritten rather than cause an exception.
                    SetNotificationProperties(fcmPayload, notificationProperties);

                    message = fcmPayload;
                }

                // Configuration or serialization errors rethrown by PushNotification land in the
                // catch below. Because the method returns void and catches every exception, the
                // outcome shows only in the log.
                var response = AwsHelper.PushNotification(device.EndPoint, strSubject, awsDevice, message);
                if (response.IsSuccess)
                {
                    PelrivoHelper.LogInfo(string.Format("Incident Resolution {0}: Push notification was sent to device with id {1}.", incident.Id, device.Id), null, "SendResolutionNotification");
                }
                else
                {
                    PelrivoHelper.LogInfo(string.Format("Incident Resolution {0}: Push notification failed to send to a device {1}.", incident.Id, device.Id), null, "SendResolutionNotification");
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Same payload shape as the resolution notice, but red on Android. Here an empty device
        /// type is not returned on, so Enum.Parse throws and the inner catch logs it.
        /// </summary>
        public static void SendNotificationToFieldStaffUser(IncidentDBO incident, UserDeviceDBO device, string strBody, string strSubject, string conn)
        {
            #region Notification

            try
            {
                // The inner catch already handles every Exception, so the outer catch is reached
                // only if the logging inside the inner catch throws.
                try
                {
                    string deviceTypeInfo = ReturnDeviceTypeInfo(device.DeviceType);
                    if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                    {
                        _logger.Debug(string.Format("Invalid device type for the record {0}.", device.Id));
                    }
                    var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), (deviceTypeInfo));

                    var message = new object();
                    // The iOS payload and the Android keys match SendResolutionNotification,
                    // including the INCIDENT_STATUS_UPDATE type. Only the Android color and the
                    // log text differ.
                    if (device.DeviceType == DeviceType.iOS)
                    {
                        message = new
                        {
                            default1 = "default",
                            alert = new { body = strBody, title = strSubject },
                            OrganisationId = incident.OrganisationId,
                            IncidentId = incident.Id,
                            DivisionName = incident.DivisionName,
                            NotificationType = NotificationType.INCIDENT_STATUS_UPDATE.ToString()
                        };
                    }
                    else
                    {
                        var fcmPayload = new FcmPayload
                        {
                            Notification = new FcmBasicNotification
                            {
                                Title = strSubject,
                                Body = strBody
                            },
                            Data =
                            {
                                { "OrganisationId", incident.OrganisationId },
                                { "IncidentId", incident.Id },
                                { "DivisionName", incident.DivisionName }
                            }
                        };
                        fcmPayload.Data.Add("NotificationType", NotificationType.INCIDENT_STATUS_UPDATE.ToString());

                        // Priority, Icon and IsActionable keep their defaults, as in the
                        // resolution sender, so IsActionable is sent as false.
                        var notificationProperties = new PushNotificationProperties()
                        {
                            ChannelId = ChannelType.DEFAULT,
                            Color = NotificationVisibilityColor.RED
                        };
                        SetNotificationProperties(fcmPayload, notificationProperties);

                        message = fcmPayload;
                    }

                    // A failed push is logged but not returned, so callers of this void method get
                    // no signal either way.
                    var response = AwsHelper.PushNotification(device.EndPoint, strSubject, awsDevice, message);
                    if (response.IsSuccess)
                    {
                        PelrivoHelper.LogInfo(string.Format("Incident Creation {0}: Push notification was sent to device with id {1}.", incident.Id, device.Id), null, "SendNotificationToFieldStaffUser");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo(string.Format("Incident Creation {0}: Push notification failed to send to a device {1}.", incident.Id, device.Id), null, "SendNotificationToFieldStaffUser");
                    }
                }
                catch (Exception ex)
                {
                    PelrivoHelper.LogError(ex);
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }

            #endregion
        }

        /// <summary>
        /// The reminder senders use flat anonymous payloads on both platforms. On Android that
        /// means no FcmPayload, channel, color or IsActionable, and the fields sit at the top level
        /// of the platform message.
        /// </summary>
        public static void SendNotificationForTaskReminder(TaskReminderNotificationDBO taskReminder, UserDeviceDBO device, string strBody, string strSubject, string conn)
        {
            try
            {
                string deviceTypeInfo = ReturnDeviceTypeInfo(device.DeviceType);
                if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                {
                    _logger.Debug(string.Format("Invalid device type for the record {0}.", device.Id));
                    return;
                }
                var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), (deviceTypeInfo));

                var message = new object();
                if (device.DeviceType == DeviceType.iOS)
                {
                    // The iOS object puts alert, the ids and the type at the top level of the APNS
                    // message. After camel-casing the keys read default1, alert, organisationId,
                    // taskReminderId and notificationType.
                    message = new
                    {
                        default1 = "default",
                        alert = new { body = strBody, title = strSubject },
                        OrganisationId = taskReminder.OrganisationId,
                        TaskReminderId = taskReminder.Id,
                        NotificationType = NotificationType.TASK_REMINDER.ToString()
                    };
                }
                else
                {
                    // Android example: the GCM message text becomes
                    // {"message":...,"title":...,"subject":...,"organisationId":...,"taskReminderId":...,"notificationType":"TASK_REMINDER"},
                    // with no notification or data object around it. title and subject both carry
                    // strSubject.
                    message = new
                    {
                        message = strBody,
                        title = strSubject,
                        subject = strSubject,
                        OrganisationId = taskReminder.OrganisationId,
                        TaskReminderId = taskReminder.Id,
                        NotificationType = NotificationType.TASK_REMINDER.ToString()
                    };
                }

                // Any exception is logged by the catch, and the reminder is not sent again here.
                // This includes an Enum.Parse failure on a setting that names no platform member.
                var response = AwsHelper.PushNotification(device.EndPoint, strSubject, awsDevice, message);
                if (response.IsSuccess)
                {
                    PelrivoHelper.LogInfo(string.Format("Task Reminder {0}: Push notification was sent to device with id {1}.", taskReminder.Id, device.Id), null, "SendNotificationForTaskReminder");
                }
                else
                {
                    PelrivoHelper.LogInfo(string.Format("Task Reminder {0}: Push notification failed to send to a device {1}.", taskReminder.Id, device.Id), null, "SendNotificationForTaskReminder");
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Follows the same flow as the task reminder, with the id under InspectionReminderId and
        /// the type INSPECTION_REMINDER. An unknown device type is logged at debug level and the
        /// method returns before any request is made.
        /// </summary>
        public static void SendNotificationForInspectionReminder(InspectionReminderNotificationDBO inspectionReminder, UserDeviceDBO device, string strBody, string strSubject, string conn)
        {
            try
            {
                string deviceTypeInfo = ReturnDeviceTypeInfo(device.DeviceType);
                if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                {
                    _logger.Debug(string.Format("Invalid device type for the record {0}.", device.Id));
                    return;
                }
                var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), (deviceTypeInfo));

                var message = new object();
                if (device.DeviceType == DeviceType.iOS)
                {
                    message = new
                    {
                        default1 = "default",
                        alert = new { body = strBody, title = strSubject },
                        OrganisationId = inspectionReminder.OrganisationId,
                        InspectionReminderId = inspectionReminder.Id,
                        NotificationType = NotificationType.INSPECTION_REMINDER.ToString()
                    };
                }
                else
                {
                    message = new
                    {
                        message = strBody,
                        title = strSubject,
                        subject = strSubject,
                        OrganisationId = inspectionReminder.OrganisationId,
                        InspectionReminderId = inspectionReminder.Id,
                        NotificationType = NotificationType.INSPECTION_REMINDER.ToString()
                    };
                }

                // The subject is passed to PushNotification. The body text reaches the device only
                // through the message or alert fields built above.
                var response = AwsHelper.PushNotification(device.EndPoint, strSubject, awsDevice, message);
                if (response.IsSuccess)
                {
                    PelrivoHelper.LogInfo(string.Format("Inspection Reminder {0}: Push notification was sent to device with id {1}.", inspectionReminder.Id, device.Id), null, "SendNotificationForInspectionReminder");
                }
                else
                {
                    PelrivoHelper.LogInfo(string.Format("Inspection Reminder {0}: Push notification failed to send to device {1}.", inspectionReminder.Id, device.Id), null, "SendNotificationForInspectionReminder");
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Follows the same flow, with AuditReminderId and AUDIT_REMINDER. The MOC reminder reuses
        /// the AuditReminderId key, so the NotificationType value is what separates the two on the
        /// device.
        /// </summary>
        public static void SendNotificationForAuditReminder(AuditReminderNotificationDBO auditReminder, UserDeviceDBO device, string strBody, string strSubject, string conn)
        {
            try
            {
                string deviceTypeInfo = ReturnDeviceTypeInfo(device.DeviceType);
                if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                {
                    _logger.Debug(string.Format("Invalid device type for the record {0}.", device.Id));
                    return;
                }
                var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), (deviceTypeInfo));

                var message = new object();
                if (device.DeviceType == DeviceType.iOS)
                {
                    // A reminder's iOS message has no sound, mutable-content or category. It
                    // carries only the members this object declares.
                    message = new
                    {
                        default1 = "default",
                        alert = new { body = strBody, title = strSubject },
                        OrganisationId = auditReminder.OrganisationId,
                        AuditReminderId = auditReminder.Id,
                        NotificationType = NotificationType.AUDIT_REMINDER.ToString()
                    };
                }
                else
                {
                    message = new
                    {
                        message = strBody,
                        title = strSubject,
                        subject = strSubject,
                        OrganisationId = auditReminder.OrganisationId,
                        AuditReminderId = auditReminder.Id,
                        NotificationType = NotificationType.AUDIT_REMINDER.ToString()
                    };
                }

                var response = AwsHelper.PushNotification(device.EndPoint, strSubject, awsDevice, message);
                if (response.IsSuccess)
                {
                    PelrivoHelper.LogInfo(string.Format("Audit Reminder {0}: Push notification was sent to device with id {1}.", auditReminder.Id, device.Id), null, "SendNotificationForAuditReminder");
                }
                else
                {
                    PelrivoHelper.LogInfo(string.Format("Audit Reminder {0}: Push notification failed to send to device {1}.", auditReminder.Id, device.Id), null, "SendNotificationForAuditReminder");
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Follows the same flow, with HiraReminderId and HIRA_REMINDER. Its success and failure
        /// log entries use shorter wording than those of the other reminder senders.
        /// </summary>
        public static void SendNotificationForHiraReminder(HiraReminderNotificationDBO hiraReminder, UserDeviceDBO device, string strBody, string strSubject, string conn)
        {

            try
            {
                string deviceTypeInfo = ReturnDeviceTypeInfo(device.DeviceType);
                if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                {
                    _logger.Debug(string.Format("Invalid device type for the record {0}.", device.Id));
                    return;
                }
                // Enum.Parse is reached only with a non-empty setting value. A value that names no
                // member throws ArgumentException, which the catch logs.
                var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), (deviceTypeInfo));

                var message = new object();
                if (device.DeviceType == DeviceType.iOS)
                {
                    message = new
                    {
                        default1 = "default",
                        alert = new { body = strBody, title = strSubject },
                        OrganisationId = hiraReminder.OrganisationId,
                        HiraReminderId = hiraReminder.Id,
                        NotificationType = NotificationType.HIRA_REMINDER.ToString()
                    };
                }
                else
                {
                    message = new
                    {
                        message = strBody,
                        title = strSubject,
                        subject = strSubject,
                        OrganisationId = hiraReminder.OrganisationId,
                        HiraReminderId = hiraReminder.Id,
                        NotificationType = NotificationType.HIRA_REMINDER.ToString()
                    };
                }

                var response = AwsHelper.PushNotification(device.EndPoint, strSubject, awsDevice, message);
                if (response.IsSuccess)
                {
                    PelrivoHelper.LogInfo(string.Format("HIRA Reminder {0}: Push notification sent to device ID {1}.", hiraReminder.Id, device.Id), null, "SendNotificationForHiraReminder");
                }
                else
                {
                    PelrivoHelper.LogInfo(string.Format("HIRA Reminder {0}: Push failed for device ID {1}.", hiraReminder.Id, device.Id), null, "SendNotificationForHiraReminder");
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Follows the same flow, with PssrReminderId and PSSR_REMINDER.
        /// </summary>
        public static void SendNotificationForPssrReminder(PssrReminderNotificationDBO pssrReminder, UserDeviceDBO device, string strBody, string strSubject, string conn)
        {
            try
            {
                string deviceTypeInfo = ReturnDeviceTypeInfo(device.DeviceType);
                if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                {
                    _logger.Debug(string.Format("Invalid device type for the record {0}.", device.Id));
                    return;
                }
                var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), (deviceTypeInfo));

                var message = new object();
                if (device.DeviceType == DeviceType.iOS)
                {
                    message = new
                    {
                        default1 = "default",
                        alert = new { body = strBody, title = strSubject },
                        OrganisationId = pssrReminder.OrganisationId,
                        PssrReminderId = pssrReminder.Id,
                        NotificationType = NotificationType.PSSR_REMINDER.ToString()
                    };
                }
                else
                {
                    // These fields sit at the top level of the GCM message text. There is no
                    // notification block around them, only these flat fields.
                    message = new
                    {
                        message = strBody,
                        title = strSubject,
                        subject = strSubject,
                        OrganisationId = pssrReminder.OrganisationId,
                        PssrReminderId = pssrReminder.Id,
                        NotificationType = NotificationType.PSSR_REMINDER.ToString()
                    };
                }

                var response = AwsHelper.PushNotification(device.EndPoint, strSubject, awsDevice, message);
                if (response.IsSuccess)
                {
                    PelrivoHelper.LogInfo(string.Format("Pssr Reminder {0}: Push notification was sent to device with id {1}.", pssrReminder.Id, device.Id), null, "SendNotificationForPssrReminder");
                }
                else
                {
                    PelrivoHelper.LogInfo(string.Format("Pssr Reminder {0}: Push notification failed to send to device {1}.", pssrReminder.Id, device.Id), null, "SendNotificationForPssrReminder");
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }

        /// <summary>
        /// The MOC reminder puts its id under the key AuditReminderId on both platforms. A client
        /// that reads MOC reminders depends on that key name.
        /// </summary>
        public static void SendNotificationForMocReminder(MocReminderNotificationDBO mocreminder, UserDeviceDBO device, string strBody, string strSubject, string conn)
        {
            try
            {
                string deviceTypeInfo = ReturnDeviceTypeInfo(device.DeviceType);
                if (string.IsNullOrWhiteSpace(deviceTypeInfo))
                {
                    _logger.Debug(string.Format("Invalid device type for the record {0}.", device.Id));
                    return;
                }
                var awsDevice = (AWSSNSDevicePlatfrom)Enum.Parse(typeof(AWSSNSDevicePlatfrom), (deviceTypeInfo));

                var message = new object();
                if (device.DeviceType == DeviceType.iOS)
                {
                    message = new
                    {
                        default1 = "default",
                        alert = new { body = strBody, title = strSubject },
                        OrganisationId = mocreminder.OrganisationId,
                        AuditReminderId = mocreminder.Id,
                        NotificationType = NotificationType.MOC_REMINDER.ToString()
                    };
                }
                else
                {
                    // Android example: for a MOC reminder with Id 9 the text includes
                    // "auditReminderId":9 next to "notificationType":"MOC_REMINDER".
                    message = new
                    {
                        message = strBody,
                        title = strSubject,
                        subject = strSubject,
                        OrganisationId = mocreminder.OrganisationId,
                        AuditReminderId = mocreminder.Id,
                        NotificationType = NotificationType.MOC_REMINDER.ToString()
                    };
                }

                var response = AwsHelper.PushNotification(device.EndPoint, strSubject, awsDevice, message);
                if (response.IsSuccess)
                {
                    PelrivoHelper.LogInfo(string.Format("Moc Reminder {0}: Push notification was sent to device with id {1}.", mocreminder.Id, device.Id), null, "SendNotificationForMocReminder");
                }
                else
                {
                    PelrivoHelper.LogInfo(string.Format("Moc Reminder {0}: Push notification failed to send to device {1}.", mocreminder.Id, device.Id), null, "SendNotificationForMocReminder");
                }
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex);
            }
        }

        /// <summary>
        /// Picks one record id to store as the history ReferenceId. Investigation types prefer
        /// InvestigationId over IncidentId because those notifications carry both. For every other
        /// type the first id that has a value wins, in the order below, so a caller that sets
        /// several ids gets the earliest one in this list. Each id is cast to int, and a value
        /// outside the int range does not fit there.
        /// </summary>
        private static int? GetNotificationReferenceId(PushNotificationProperties notificationProperties)
        {
            // A null properties object yields no reference. The call shown in SendAppNotification
            // checks for null first, so it never reaches this guard.
            if (notificationProperties == null)
            {
                return null;
            }

            // Checked before IncidentId. Otherwise an investigation notification, which also
            // carries IncidentId, would reference the incident rather than the investigation.
            if ((notificationProperties.NotificationType == NotificationType.INVESTIGATION_IN_PROGRESS
                 || notificationProperties.NotificationType == NotificationType.INVESTIGATION_STATUS_UPDATE)
                && notificationProperties.InvestigationId.HasValue)
            {
                // Example: INVESTIGATION_STATUS_UPDATE with IncidentId 42 and InvestigationId 7
                // gives 7. The same type without an InvestigationId falls through and gives 42.
                return (int)notificationProperties.InvestigationId.Value;
            }
            if (notificationProperties.IncidentId.HasValue)
            {
                // Because IncidentId is checked next, any other notification that carries an
                // incident id references the incident, even if it also sets an id checked later.
                return (int)notificationProperties.IncidentId.Value;
            }
            if (notificationProperties.PermitToWorkId.HasValue)
            {
                return (int)notificationProperties.PermitToWorkId.Value;
            }
            if (notificationProperties.InspectionId.HasValue)
            {
                return (int)notificationProperties.InspectionId.Value;
            }
            if (notificationProperties.WorkPermitId.HasValue)
            {
                return (int)notificationProperties.WorkPermitId.Value;
            }
            // This second InvestigationId check serves types other than the two investigation
            // types that carry an InvestigationId but none of the ids checked above.
            if (notificationProperties.InvestigationId.HasValue)
            {
                return (int)notificationProperties.InvestigationId.Value;
            }
            if (notificationProperties.HiraId.HasValue)
            {
                return (int)notificationProperties.HiraId.Value;
            }
            if (notificationProperties.TaskId.HasValue)
            {
                return (int)notificationProperties.TaskId.Value;
            }
            if (notificationProperties.AuditId.HasValue)
            {
                return (int)notificationProperties.AuditId.Value;
            }
            if (notificationProperties.MocId.HasValue)
            {
                return (int)notificationProperties.MocId.Value;
            }
            if (notificationProperties.PssrId.HasValue)
            {
                return (int)notificationProperties.PssrId.Value;
            }
            // Batch notifications send both CourseId and BatchId, and CourseId is checked first.
            // Example: BatchId 5 with CourseId 12 stores 12 as the reference.
            if (notificationProperties.CourseId.HasValue)
            {
                return (int)notificationProperties.CourseId.Value;
            }
            if (notificationProperties.BatchId.HasValue)
            {
                return (int)notificationProperties.BatchId.Value;
            }
            if (notificationProperties.DocumentId.HasValue)
            {
                return (int)notificationProperties.DocumentId.Value;
            }
            if (notificationProperties.KpiMasterId.HasValue)
            {
                return (int)notificationProperties.KpiMasterId.Value;
            }
            if (notificationProperties.KaizenId.HasValue)
            {
                return (int)notificationProperties.KaizenId.Value;
            }

            // No id is set, as with GENERAL_NOTIFICATION or UNAUTHORIZED_SITE_CHECK_IN, so the
            // history row stores a null reference.
            return null;
        }

        #endregion
    }
}
