/*
 * Builds and sends the notifications for user onboarding and incident events: welcome emails and
 * WhatsApp messages for portal, domain and app users, OTP and incident SMS, an escalation email,
 * and push and WhatsApp alerts about new incidents. Each method fills an anonymous object or a
 * WhatsappBodyDBO whose property names or positions line up with a configured template, then hands
 * it to EmailHelper, WhatsappHelper or AwsHelper. The incident methods first load their data
 * through repositories built on the shared _conn connection. The add-user methods send the email
 * first, then the welcome WhatsApp, then a separate password WhatsApp when a password is to be
 * shared. Template names, subjects and SMS sender ids all come from appSettings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using NLog;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Sends the email to user
        /// </summary>
        /// <param name="name"></param>
        /// <param name="password"></param>
        /// <param name="email"></param>
        /// <param name="orgName"></param>
        /// <param name="userDivisions"></param>
        /// <param name="userIncidentSites"></param>
        public void SendAddUserEmail(string displayName, string password, string email, string orgName, string userDivisions, string userIncidentSites, string oldEmail = null, string whatsAppNumber = null, long? organisationId = null, string mobileNumber = null)
        {
            // Only an exactly empty string is swapped for the placeholder text. Null passes
            // through unchanged, and whitespace such as " " is kept, so in those cases the
            // template gets whatever the caller passed.
            userDivisions = userDivisions == string.Empty ? "No incident types available" : userDivisions;
            userIncidentSites = userIncidentSites == string.Empty ? "No incident sites available" : userIncidentSites;
            // Three cases pick the loginInfo text: a non-blank password (existing or new user), no
            // password but a previous email (address change), or neither. All four branches use
            // the same template and subject and differ only in loginInfo.
            if (!string.IsNullOrWhiteSpace(password))
            {
                // A hashed value marks an existing account, so the stored hash is never put in the
                // email and the user is told to reuse their current credentials.
                if (PasswordHelper.IsHashedPassword(password)) // existing user
                {
                    // The property names, including the spellings OrganizaionName and
                    // UseDivisions, are passed as-is to EmailHelper.SendEmail. Every other email
                    // in this class uses the same shape and names.
                    var data = new
                    {
                        OrganizaionName = orgName,
                        UserName = displayName,
                        UserIncidentSites = userIncidentSites,
                        UseDivisions = userDivisions,
                        loginInfo = $"Please use your existing credentials to login.<br><br>",
                        LoginPageLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                    };
                    PelrivoHelper.LogInfo("Calling Send Email Function for Add User Email");
                    EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_CREATED_USER_TEMPLATE"], ConfigurationManager.AppSettings["NEW_CREATED_USER_EMAIL_SUBJECT"], data, email);
                }
                else // new user
                {
                    // Plain-text password: the new user gets their email and password in the body,
                    // separated by <br> tags because the body is HTML.
                    var data = new
                    {
                        OrganizaionName = orgName,
                        UserName = displayName,
                        UserIncidentSites = userIncidentSites,
                        UseDivisions = userDivisions,
                        loginInfo = $"Your Credentials for portal login are:<br><br>Email: {email}<br>Password: {password}<br>",
                        LoginPageLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                    };
                    PelrivoHelper.LogInfo("Calling Send Email Function for Add User Email");
                    EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_CREATED_USER_TEMPLATE"], ConfigurationManager.AppSettings["NEW_CREATED_USER_EMAIL_SUBJECT"], data, email);
                }
            }
            else if (!string.IsNullOrWhiteSpace(oldEmail))
            {
                // Reached only when the password is null, empty or whitespace and oldEmail is set.
                // The message shows the new address, which is also the address the email goes to.
                var data = new
                {
                    OrganizaionName = orgName,
                    UserName = displayName,
                    UserIncidentSites = userIncidentSites,
                    UseDivisions = userDivisions,
                    loginInfo = $"Your email for portal login has been updated<br><br>Email: {email}<br><br>",
                    LoginPageLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                };
                PelrivoHelper.LogInfo("Calling Send Email Function for Add User Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_CREATED_USER_TEMPLATE"], ConfigurationManager.AppSettings["NEW_CREATED_USER_EMAIL_SUBJECT"], data, email);
            }
            else
            {
                // No password and no old email: the wording is the same as in the existing-user
                // case, so the user only gets a reminder and the portal link.
                var data = new
                {
                    OrganizaionName = orgName,
                    UserName = displayName,
                    UserIncidentSites = userIncidentSites,
                    UseDivisions = userDivisions,
                    loginInfo = $"Please use your existing credentials to login.<br><br>",
                    LoginPageLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                };
                PelrivoHelper.LogInfo("Calling Send Email Function for Add User Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_CREATED_USER_TEMPLATE"], ConfigurationManager.AppSettings["NEW_CREATED_USER_EMAIL_SUBJECT"], data, email);
            }
            // The WhatsApp target falls back to mobileNumber when whatsAppNumber is null, empty or
            // whitespace. For example, a whatsAppNumber of " " with a set mobileNumber sends to
            // the mobile number. If both are blank, SendWelcomeUserWhatsApp logs and returns.
            SendWelcomeUserWhatsApp(displayName, orgName, string.IsNullOrWhiteSpace(whatsAppNumber) ? mobileNumber : whatsAppNumber);
            // This repeats the new-user test from above, so the password goes out over WhatsApp
            // only when it is plain text. A hashed or blank password sends nothing here. The
            // request is made after the welcome message.
            if (!string.IsNullOrWhiteSpace(password) && !PasswordHelper.IsHashedPassword(password)) // new user
            {
                SendUserPasswordWhatsApp(password, string.IsNullOrWhiteSpace(whatsAppNumber) ? mobileNumber : whatsAppNumber);
            }
        }

        /// <summary>
        /// Sends the email to domain user
        /// </summary>
        /// <param name="displayName"></param>
        /// <param name="password"></param>
        /// <param name="email"></param>
        /// <param name="orgName"></param>
        /// <param name="userDivisions"></param>
        /// <param name="userIncidentSites"></param>
        public void SendAddDomainUserEmail(string displayName, string password, string email, string userUid, string orgName, string userDivisions, string userIncidentSites, string whatsAppNumber = null, long? organisationId = null, string mobileNumber = null)
        {
            // Domain users may have no email. In that case only the WhatsApp steps below run,
            // because they sit outside this check.
            if (!string.IsNullOrWhiteSpace(email))
            {
                userDivisions = userDivisions == string.Empty ? "No incident types available" : userDivisions;
                userIncidentSites = userIncidentSites == string.Empty ? "No incident sites available" : userIncidentSites;
                // The user logs in with userUid rather than email. The password line is added only
                // for a non-blank, non-hashed password; otherwise only the unique ID is listed, so
                // a stored hash never appears in the body.
                string loginInfoBody = !string.IsNullOrWhiteSpace(password) && !PasswordHelper.IsHashedPassword(password) ?
                    $"Your Credentials for portal login are:<br><br>Unique user ID: {userUid}<br>Password: {password}<br>" :
                    $"Your unique user ID for portal login is:<br><br>Unique user ID: {userUid}<br>";
                var data = new
                {
                    OrganizaionName = orgName,
                    UserName = displayName,
                    UserIncidentSites = userIncidentSites,
                    UseDivisions = userDivisions,
                    loginInfo = loginInfoBody,
                    LoginPageLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                };
                PelrivoHelper.LogInfo("Calling Send Email Function for Add Domain User Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_CREATED_USER_TEMPLATE"], ConfigurationManager.AppSettings["NEW_CREATED_USER_EMAIL_SUBJECT"], data, email);
            }
            else
            {
                PelrivoHelper.LogInfo("Email is not set, skipping domain user welcome email.");
            }
            // Runs whether or not an email was sent, with the same
            // whatsAppNumber-then-mobileNumber fallback as the other add-user methods.
            SendWelcomeUserWhatsApp(displayName, orgName, string.IsNullOrWhiteSpace(whatsAppNumber) ? mobileNumber : whatsAppNumber);
            if (!string.IsNullOrWhiteSpace(password) && !PasswordHelper.IsHashedPassword(password)) // new user
            {
                SendUserPasswordWhatsApp(password, string.IsNullOrWhiteSpace(whatsAppNumber) ? mobileNumber : whatsAppNumber);
            }
        }

        /// <summary>
        /// Sends the email to app user
        /// </summary>
        /// <param name="displayName"></param>
        /// <param name="password"></param>
        /// <param name="email"></param>
        /// <param name="orgName"></param>
        /// <param name="userDivisions"></param>
        /// <param name="userIncidentSites"></param>
        public void SendAddAppUserEmail(string displayName, string password, string email, string orgName, string userUid, string mobileNumber, string userDivisions, string userIncidentSites, string whatsAppNumber = null, long? organisationId = null)
        {
            string uidInfo = string.IsNullOrWhiteSpace(userUid) ? string.Empty : $"<br>Unique user ID: {userUid}";
            string mobileInfo = string.IsNullOrWhiteSpace(mobileNumber) ? string.Empty : $"<br>Mobile number: {mobileNumber}";
            string passwordInfo = string.IsNullOrWhiteSpace(password) ? string.Empty : $"<br>Password: {password}";
            // Same exactly-empty rule as in SendAddUserEmail: null and whitespace values are not
            // replaced.
            userDivisions = userDivisions == string.Empty ? "No incident types available" : userDivisions;
            userIncidentSites = userIncidentSites == string.Empty ? "No incident sites available" : userIncidentSites;
            // With a blank email, no email is sent and nothing is logged about skipping it. The
            // WhatsApp steps below still run.
            if (!string.IsNullOrWhiteSpace(email))
            {
                var data = new
                {
                    OrganizaionName = orgName,
                    UserName = displayName,
                    UserIncidentSites = userIncidentSites,
                    UseDivisions = userDivisions,
                    loginInfo = $"Your Credentials for app login are:<br><br>Email: {email}{uidInfo}{mobileInfo}{passwordInfo}",
                    LoginPageLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                };
                PelrivoHelper.LogInfo("Calling Send Email Function for Add App User Email");
                EmailHelper.SendEmail(ConfigurationManager.AppSettings["NEW_CREATED_USER_TEMPLATE"], ConfigurationManager.AppSettings["NEW_CREATED_USER_EMAIL_SUBJECT"], data, email);
            }
            SendWelcomeUserWhatsApp(displayName, orgName, string.IsNullOrWhiteSpace(whatsAppNumber) ? mobileNumber : whatsAppNumber);
            // Unlike the portal and domain user methods, this has no hashed-password check: any
            // non-blank password, exactly as passed in, goes into the password WhatsApp.
            if (!string.IsNullOrWhiteSpace(password))
            {
                SendUserPasswordWhatsApp(password, string.IsNullOrWhiteSpace(whatsAppNumber) ? mobileNumber : whatsAppNumber);
            }
        }

        /// <summary>
        /// Sends welcome WhatsApp template to user
        /// </summary>
        /// <param name="displayName">User display name</param>
        /// <param name="orgName">Organisation name</param>
        /// <param name="whatsAppNumber">Target WhatsApp number</param>
        private void SendWelcomeUserWhatsApp(string displayName, string orgName, string whatsAppNumber)
        {
            // Callers pass a number that has already been resolved, so a blank value means neither
            // a WhatsApp nor a mobile number was supplied. The method returns after a debug log.
            if (string.IsNullOrWhiteSpace(whatsAppNumber))
            {
                _objLogger.Debug("Skipping welcome WhatsApp notification because mobile number is empty.");
                return;
            }
            // The keys are the template parameter names handed to WhatsappHelper. portal_name is
            // also filled with the organisation name, so both fields show the same text.
            var whatsAppModel = new
            {
                user_name = displayName,
                organization = orgName,
                portal_name = orgName
            };
            _objLogger.Debug("Sending welcome WhatsApp notification to: " + whatsAppNumber);
            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_user_registration_v4.ToString(), whatsAppModel, whatsAppNumber);
        }

        /// <summary>
        /// Sends domain user credentials WhatsApp template
        /// </summary>
        /// <param name="displayName">User display name</param>
        /// <param name="userUid">User unique identifier</param>
        /// <param name="password">Password value (if available)</param>
        /// <param name="whatsAppNumber">Target WhatsApp number</param>
        private void SendDomainUserCredentialsWhatsApp(string displayName, string userUid, string password, string whatsAppNumber)
        {
            if (string.IsNullOrWhiteSpace(whatsAppNumber))
            {
                _objLogger.Debug("Skipping domain user credentials WhatsApp notification because WhatsApp number is empty.");
                return;
            }
            // A blank userUid or password is sent as "-" so that every template field gets a
            // non-empty value.
            var whatsAppModel = new
            {
                user_name = displayName,
                unique_user_id = string.IsNullOrWhiteSpace(userUid) ? "-" : userUid,
                password = string.IsNullOrWhiteSpace(password) ? "-" : password
            };
            _objLogger.Debug("Sending domain user credentials WhatsApp notification to: " + whatsAppNumber);
            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_domain_user_credentials_v1.ToString(), whatsAppModel, whatsAppNumber);
        }

        /// <summary>
        /// Sends password-only WhatsApp template
        /// </summary>
        /// <param name="password">Password to send</param>
        /// <param name="whatsAppNumber">Target WhatsApp number</param>
        private void SendUserPasswordWhatsApp(string password, string whatsAppNumber)
        {
            if (string.IsNullOrWhiteSpace(whatsAppNumber))
            {
                _objLogger.Debug("Skipping password WhatsApp notification because WhatsApp number is empty.");
                return;
            }
            // The model carries only the password. Each caller has already decided whether a
            // password may be sent.
            var whatsAppModel = new
            {
                password = password
            };
            _objLogger.Debug("Sending password WhatsApp notification to: " + whatsAppNumber);
            // Passes the same trailing true argument as the WhatsApp OTP send. The welcome and
            // incident messages call without it.
            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.user_verification_sub_domain.ToString(), whatsAppModel, whatsAppNumber, true);
        }

        /// <summary>
        /// Sends the OTP to the User
        /// </summary>
        /// <param name="mobileNumber"></param>
        /// <param name="otp"></param>
        public void SendOTP(string mobileNumber, string otp)
        {
            // SMS sends carry a DLT content template id and a principal entity id read from
            // appSettings. Both go to EmailHelper.SendSMS along with the message template and its
            // data.
            var dltContentTemplateId = ConfigurationManager.AppSettings["INDIA_DLT_CONTENT_TEMPLATE_ID"];
            var principalEntityId = ConfigurationManager.AppSettings["INDIA_DLT_PRINCIPAL_ENTITY_ID"];

            // The OTP is sent under the property name OTP. The value itself is not validated or
            // written to the log.
            var data = new
            {
                OTP = otp
            };
            _objLogger.Debug("Sending OTP.");
            EmailHelper.SendSMS(ConfigurationManager.AppSettings["OTP_MESSAGE_TEMPLATE"], data, mobileNumber, dltContentTemplateId, principalEntityId);
        }

        /// <summary>
        /// Sends the OTP to the User via Whatsapp
        /// </summary>
        /// <param name="mobileNumber"></param>
        /// <param name="otp"></param>
        public void SendOTPWhatsApp(string whatsAppNumber, string otp)
        {
            // No number check is made here, unlike the welcome and password sends, so whatever
            // whatsAppNumber holds is passed straight to WhatsappHelper.
            _objLogger.Debug("Sending OTP.");
            var otp_whatsapp = new
            {
                OTP = otp
            };

            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_otp_template_v5.ToString(), otp_whatsapp, whatsAppNumber, true);
        }

        /// <summary>
        /// Sends Push Notification triggered by creating a new incident
        /// </summary>
        /// <param name="incident"></param>
        public void PushNewIncidentCreationNotification(IncidentDBO incident)
        {
            string msgsubject = string.Empty;
            string msgbody = string.Empty;
            // updLst stays null when the incident has no field staff. The check below treats that
            // the same as an empty device list.
            List<UserDeviceDBO> updLst = null;
            List<FieldStaffDBO> lstFieldStaffs = null;

            // Any exception is caught and logged at the end of this method: a missing setting
            // (String.Format rejects a null format), a repository error, or a failed send. The
            // caller never sees it, but devices after a failing one in the loop get no
            // notification.
            try
            {
                // Both texts are configured format strings. The subject gets IncidentUid in {0}
                // and the body gets the organisation name. For example, a subject setting "New
                // incident {0}" with IncidentUid "INC-12" becomes "New incident INC-12".
                msgsubject = ConfigurationManager.AppSettings["INCIDENT_CREATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                msgsubject = String.Format(msgsubject, incident.IncidentUid);

                msgbody = ConfigurationManager.AppSettings["INCIDENT_CREATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                msgbody = String.Format(msgbody, incident.OrganisationName);

                _objLogger.Debug("Obtaining FieldStaff details.");
                // Convert.ToInt32 throws OverflowException for an id above Int32.MaxValue, and
                // that exception is caught by the handler below.
                lstFieldStaffs = new IncidentsRepo(_conn).GetFieldStaffData(Convert.ToInt32(incident.Id));

                // An empty staff list skips the device query entirely.
                if (lstFieldStaffs.Count > 0)
                {
                    _objLogger.Debug("Obtaining UserDevices details.");
                    // Devices are looked up for all field staff user ids in one call. Each
                    // returned device record then gets its own notification.
                    updLst = new UserDeviceRepo(_conn).GetUserDevicesByUserIds((lstFieldStaffs.Select(x => x.UserId).ToList()));
                }
                if (updLst != null && updLst.Count > 0)
                {
                    foreach (var record in updLst)
                    {
                        _objLogger.Debug("Sending Push Notification for IncidentID:" + incident.Id.ToString() + "and DeviceId: " + record.Id.ToString());
                        // The same subject and body go to every device. The incident, the device
                        // record and connectionString are passed on together.
                        AwsHelper.SendNotificationToFieldStaffUser(incident, record, msgbody, msgsubject, connectionString);
                    }
                }
                else
                {
                    _objLogger.Debug("No UserDevices found for the related Incident Field Staff  IncidentId:" + incident.Id.ToString());
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null);
            }
        }

        /// <summary>
        /// Sends the New Incident Notification to Division Admins and Field Staff
        /// </summary>
        /// <param name="incident"></param>
        /// <param name="division"></param>
        public void SendNewIncidentSMS(IncidentDBO incident, DivisionDBO division)
        {
            // This SMS reads the INDIA_DLT_CONTENT_TEMPLATE key, not the ..._ID key used for OTP.
            // The principal entity id setting is shared.
            var dltContentTemplateId = ConfigurationManager.AppSettings["INDIA_DLT_CONTENT_TEMPLATE"];
            var principalEntityId = ConfigurationManager.AppSettings["INDIA_DLT_PRINCIPAL_ENTITY_ID"];
            var templateId = String.Empty;
            var data = new
            {
                IncidentID = incident.IncidentUid,
                Site = incident.OrganisationName,
                ReportedBy = incident.ReportedBy,
                EntityId = incident.Id,
                OrganisationId = incident.OrganisationId,
            };
            // AnonymouslyReported is nullable, and null counts as false, so only an explicit true
            // selects the anonymous template. Both templates receive the same data object,
            // including ReportedBy.
            if (incident.AnonymouslyReported.GetValueOrDefault())
            {
                templateId = ConfigurationManager.AppSettings["NEW_INCIDENT_ANONYMOUS_SMS_TEMPLATE"];
            }
            else
            {
                templateId = ConfigurationManager.AppSettings["NEW_INCIDENT_SMS_TEMPLATE"];
            }
            _objLogger.Debug("Sending New Incident SMS for IncidentId:" + incident.Id.ToString());
            // The SMS goes to division.PreferredPhoneNumbers exactly as stored, in a single call;
            // no splitting into separate numbers happens here.
            EmailHelper.SendSMS(templateId, data, division.PreferredPhoneNumbers, dltContentTemplateId, principalEntityId);
        }

        /// <summary>
        /// Sends the Incident History SMS to incident Owner
        /// </summary>
        /// <param name="incident"></param>
        public void SendIncidentHistorySMS(long incidentId)
        {
            // Incident history has its own DLT content template setting.
            var dltContentTemplateId = ConfigurationManager.AppSettings["INCIDENT_HISTORY_TEMPLATE_ID"];
            var principalEntityId = ConfigurationManager.AppSettings["INDIA_DLT_PRINCIPAL_ENTITY_ID"];

            IncidentDBO incident = new IncidentsRepo(_conn).GetIncidentById(Convert.ToInt32(incidentId));
            // The recipient is the incident owner, not the reporter or the field staff.
            UserDBO user = new UsersRepo(_conn).GetUserById(incident.OwnerId.Value);
            if (string.IsNullOrWhiteSpace(user.MobileNumber))
            {
                _objLogger.Warn("Mobile number is empty");
                return;
            }
            // Country code and local number are joined with no separator. For example, "44" and
            // "7700900123" give "447700900123".
            string mobileNumber = user.CountryCode + user.MobileNumber;
            var data = new
            {
                IncidentUID = incident.IncidentUid
            };
            _objLogger.Debug("Sending New Incident SMS for IncidentId:" + incident.Id.ToString());
        }

        /// <summary>
        /// Sends mail to organization admin when an incident is escalated
        /// </summary>
        /// <param name="incident"></param>
        public async Task SendEscalatedEmail(long incidentId)
        {
            // Returns without sending when no incident is found for the id.
            IncidentDBO incident = new IncidentsRepo(_conn).GetIncidentById(Convert.ToInt32(incidentId));
            if (incident == null)
            {
                return;
            }
            // LocationName is replaced with the value from GetIncidentSiteWithChecklistLocation.
            // Nothing in this method writes it back to storage.
            incident.LocationName = this.GetIncidentSiteWithChecklistLocation(incident, incident.LocationName);
            // The receiver is the organisation's own user: that user's display name goes into the
            // template, and the email goes to organisation.Email.
            OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(incident.OrganisationId.Value);
            var data = new
            {
                ReceiverName = new UsersRepo(_conn).GetUserById(organisation.UserId.Value).DisplayName,
                IncidentID = incident.IncidentUid
            };
            PelrivoHelper.LogInfo("Calling Send Email Function for Esclated Email");
            var templateName = ConfigurationManager.AppSettings["ESCALATED_EMAIL_TEMPLATE"];
            // An organisation can have its own template at
            // ORG_SPECIFIC_FOLDER_PATH_TICKETS/<organisation id>/<template name>. Path.Combine
            // builds that relative path, but DIRECTORY_PATH is joined by plain concatenation, so
            // that setting must end with a separator. For example, "Tickets", 42 and "esc.html"
            // give Tickets\42\esc.html on Windows.
            var filePath = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], incident.OrganisationId.ToString(), templateName);
            var attachmentFilePath = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + filePath;
            // If the organisation-specific file is missing, the default template name is used and
            // no attachment path is passed. If it exists, the relative path is used as the
            // template and the full path as the attachment argument.
            if (!File.Exists(attachmentFilePath))
            {
                filePath = ConfigurationManager.AppSettings["ESCALATED_EMAIL_TEMPLATE"];
                attachmentFilePath = null;
            }
            // The empty string and the two nulls fill the optional parameters that sit between the
            // recipient and the attachment path.
            EmailHelper.SendEmail(filePath,
                ConfigurationManager.AppSettings["ESCALATED_EMAIL_TEMPLATE_SUBJECT"],
                data,
                organisation.Email,
                "",
                null,
                null,
                attachmentFilePath);
        }

        /// <summary>
        /// Sends Message to the field staff of an Incident with its details and images
        /// </summary>
        /// <param name="incident"></param>
        public void SendIncidentHistoryWhatsApp(IncidentDBO incident)
        {
            if (incident == null)
            {
                return;
            }
            // Location is overwritten on the incident object that was passed in, so the caller's
            // instance holds the new value after this call.
            incident.Location = this.GetIncidentSiteWithChecklistLocation(incident, incident.Location);
            string reportedBy = null;
            string mobileNumber = null;
            string comments = null;
            string othersInvolved = null;
            // Every field staff member linked to the incident is a recipient, whatever their own
            // notification settings.
            List<FieldStaffDBO> lstStaffs = new IncidentsRepo(_conn).GetFieldStaffData(Convert.ToInt32(incident.Id));
            UserDBO incidentoOwner = new UsersRepo(_conn).GetUserById(incident.OwnerId.Value);
            // For anonymous reports, fixed text replaces the reporter's name and number in every
            // message built below.
            if (incident.AnonymouslyReported.GetValueOrDefault())
            {
                reportedBy = "AnonymousUser";
                mobileNumber = "Anonymous";
            }
            else
            {
                reportedBy = incident.ReportedBy;
                mobileNumber = incident.CountryCode + incident.MobileNumber;
            }
            IncidentHistoryDBO latestIncidentHistory = new IncidentHistoryDBO();
            // Only the latest history comment is included, and blank text becomes "No comments".
            latestIncidentHistory = new IncidentsRepo(_conn).GetLatestCommentByIncidentId(Convert.ToInt32(incident.Id));
            if (string.IsNullOrWhiteSpace(latestIncidentHistory.Comments))
            {
                comments = "No comments";
            }
            else
            {
                comments = latestIncidentHistory.Comments;
            }
            if (string.IsNullOrWhiteSpace(incident.OthersInvolved))
            {
                othersInvolved = "No other users invovled";
            }
            else
            {
                othersInvolved = incident.OthersInvolved;
            }
            // An attachment counts as an image only when Type is exactly "Image" (case-sensitive),
            // and other types are never sent. The count only chooses between the text-only
            // template and the image templates; the image branch walks the attachment list itself.
            var imageCount = incident.IncidentAttachments.Count(obj => obj.Type == "Image");
            if (imageCount == 0)
            {
                // With no images, each staff member gets one text template message, with the
                // incident details in named fields.
                lstStaffs.ForEach(staff =>
                {
                    // CreatedOn must be set. It is formatted as the full month name, a two-digit
                    // day, a four-digit year and 12-hour time with AM/PM.
                    var data = new
                    {
                        name = staff.FieldStaffName,
                        orgName = incident.OrganisationName,
                        incidentId = incident.IncidentUid,
                        description = incident.IncidentDescription,
                        location = incident.Location,
                        status = incident.IncidentStatusName,
                        incidentType = incident.DivisionName,
                        references = comments,
                        reportedBy = reportedBy,
                        mobileNumber = mobileNumber,
                        othersInvolved = othersInvolved,
                        createdOn = incident.CreatedOn.Value.ToString("MMMM dd, yyyy hh:mm tt")
                    };
                    PelrivoHelper.LogInfo("Sending whatsapp message without image: ");
                    // The recipient number is the staff member's country code and mobile number
                    // joined directly.
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_new_incident_fields.ToString(), data, staff.CountryCode + staff.MobileNumber);
                });
            }
            else if (imageCount >= 1)
            {
                lstStaffs.ForEach(staff =>
                {
                    // The flag is reset for each staff member, so every recipient's first image
                    // message carries the full details.
                    bool isWhatsappWithImages = false;
                    // Each image becomes its own message. For example, attachments [Image,
                    // Document, Image] send two messages per staff member: first
                    // new_incident_fields_img_latest with the body parameters, then the image-only
                    // template.
                    for (int i = 0; i < incident.IncidentAttachments.Count; i++)
                    {
                        if (incident.IncidentAttachments[i].Type == "Image")
                        {
                            WhatsappBodyDBO whatsappBodyDBO = new WhatsappBodyDBO();
                            whatsappBodyDBO.MobileNumber = staff.CountryCode + staff.MobileNumber;
                            // MEDIA_SERVER_URL is joined by plain concatenation, and backslashes
                            // anywhere in the result become forward slashes. So a stored path
                            // uploads\a.jpg ends up as .../uploads/a.jpg.
                            var mediaURL = (ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + incident.IncidentAttachments[i].MediaUrl).Replace("\\", "/");
                            // Every image is sent as a header component with the fixed file name
                            // NewIncident.jpg, whatever its stored name.
                            whatsappBodyDBO.components.Add(whatsappBodyDBO.GetFileHeaderComponent("image", $"NewIncident.jpg", mediaURL));
                            if (isWhatsappWithImages)
                            {
                                whatsappBodyDBO.TemplateName = WhatsAppEvents.telmevo_new_img.ToString();
                                PelrivoHelper.LogInfo("Sending whatsapp message with image and signature: ");
                            }
                            else
                            {
                                // The parameters are positional, so this order must match the
                                // template's placeholders: name, organisation, incident id,
                                // description, location, division, status, comments, reporter,
                                // reporter number, others involved, created time.
                                List<string> templateParameters = new List<string>() { staff.FieldStaffName, incident.OrganisationName, incident.IncidentUid, incident.IncidentDescription, incident.Location, incident.DivisionName, incident.IncidentStatusName, comments, reportedBy, mobileNumber, othersInvolved, incident.CreatedOn.Value.ToString("MMMM dd, yyyy hh:mm tt") };
                                whatsappBodyDBO.TemplateName = WhatsAppEvents.new_incident_fields_img_latest.ToString();
                                whatsappBodyDBO.components.Add(whatsappBodyDBO.GetBodyComponentWithTextParams(templateParameters));
                                PelrivoHelper.LogInfo("Sending whatsapp message with message, image and signature: ");
                                isWhatsappWithImages = true;
                            }
                            // Sent inside the loop, so there is one request per image.
                            WhatsappHelper.SendWhatsAppWithCustomBody(whatsappBodyDBO);
                        }
                    }
                });
            }

        }

        //Sends Message to defined WhatsApp users of a division on creation of an Incident for the particular assigned Division with body and
        //attachments if Incident has an attachment
        public void SendNewIncidentWhatsAppToDivisionWhatsAppUsers(IncidentDBO incident)
        {
            if (incident == null)
            {
                return;
            }
            // As in SendIncidentHistoryWhatsApp, Location is overwritten on the caller's incident
            // object.
            incident.Location = this.GetIncidentSiteWithChecklistLocation(incident, incident.Location);
            string reportedBy = null;
            string mobileNumber = null;
            string comments = null;
            string othersInvolved = null;
            IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
            // The recipients are the users returned by GetAllWhatsAppToAppUsers for this
            // incident's id.
            List<UserDBO> lstWhatsAppUsers = new UsersRepo(_conn).GetAllWhatsAppToAppUsers(Convert.ToInt32(incident.Id));
            // Users set up for immediate notification in the incident's division are collected
            // here so they can be skipped below. DivisionId must be set.
            List<CronInfo> cronUsersOfDivision = incidentsRepo.GetImmediateNotifDetails(incident.DivisionId.Value, Convert.ToInt32(EscalateNotificationType.email));
            List<int> cronUsers = new List<int>();
            foreach (CronInfo record in cronUsersOfDivision)
            {
                // Each record's UserIds string is parsed as one integer, so it has to hold a
                // single id.
                cronUsers.Add(Int32.Parse(record.UserIds));
            }
            if (incident.AnonymouslyReported.GetValueOrDefault())
            {
                reportedBy = "AnonymousUser";
                mobileNumber = "Anonymous";
            }
            else
            {
                reportedBy = incident.ReportedBy;
                mobileNumber = incident.CountryCode + incident.MobileNumber;
            }
            IncidentHistoryDBO latestIncidentHistory = new IncidentHistoryDBO();
            latestIncidentHistory = new IncidentsRepo(_conn).GetLatestCommentByIncidentId(Convert.ToInt32(incident.Id));
            if (string.IsNullOrWhiteSpace(latestIncidentHistory.Comments))
            {
                comments = "No comments";
            }
            else
            {
                comments = latestIncidentHistory.Comments;
            }
            if (string.IsNullOrWhiteSpace(incident.OthersInvolved))
            {
                othersInvolved = "No other users invovled";
            }
            else
            {
                othersInvolved = incident.OthersInvolved;
            }
            // Same image rule as for field staff: only a Type of exactly "Image" counts, and a
            // zero count selects the text-only template.
            int imageCount = incident.IncidentAttachments.Count(obj => obj.Type == "Image");
            if (imageCount == 0)
            {
                foreach (var user in lstWhatsAppUsers)
                {
                    // A user who is already in the immediate-notification list gets no message
                    // from this method. Id must be set.
                    if (!cronUsers.Contains(user.Id.Value))
                    {
                        var data = new
                        {
                            name = user.DisplayName,
                            orgName = incident.OrganisationName,
                            incidentId = incident.IncidentUid,
                            description = incident.IncidentDescription,
                            location = incident.Location,
                            status = incident.IncidentStatusName,
                            incidentType = incident.DivisionName,
                            references = comments,
                            reportedBy = reportedBy,
                            mobileNumber = mobileNumber,
                            othersInvolved = othersInvolved,
                            createdOn = incident.CreatedOn.Value.ToString("MMMM dd, yyyy hh:mm tt")
                        };
                        PelrivoHelper.LogInfo("Sending whatsapp message without image: ");
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_new_incident_fields.ToString(), data, user.CountryCode + user.MobileNumber);
                    }
                }
            }
            else if (imageCount >= 1)
            {
                foreach (var user in lstWhatsAppUsers)
                {
                    if (!cronUsers.Contains(user.Id.Value))
                    {
                        // Reset for each user, so every recipient's first image message carries
                        // the body parameters and later images go out image-only.
                        bool isWhatsappWithImages = false;
                        for (int i = 0; i < incident.IncidentAttachments.Count; i++)
                        {
                            if (incident.IncidentAttachments[i].Type == "Image")
                            {
                                WhatsappBodyDBO whatsappBodyDBO = new WhatsappBodyDBO();
                                whatsappBodyDBO.MobileNumber = user.CountryCode + user.MobileNumber;
                                // Same URL building as in the field staff branch: plain
                                // concatenation, then every backslash becomes a forward slash.
                                var mediaURL = (ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + incident.IncidentAttachments[i].MediaUrl).Replace("\\", "/");
                                whatsappBodyDBO.components.Add(whatsappBodyDBO.GetFileHeaderComponent("image", $"NewIncident.jpg", mediaURL));
                                if (isWhatsappWithImages)
                                {
                                    whatsappBodyDBO.TemplateName = WhatsAppEvents.telmevo_new_img.ToString();
                                    PelrivoHelper.LogInfo("Sending whatsapp message with image and signature: ");
                                }
                                else
                                {
                                    // Same positional order as the field staff version, with the
                                    // user's display name in the first slot.
                                    List<string> templateParameters = new List<string>() { user.DisplayName, incident.OrganisationName, incident.IncidentUid, incident.IncidentDescription, incident.Location, incident.DivisionName, incident.IncidentStatusName, comments, reportedBy, mobileNumber, othersInvolved, incident.CreatedOn.Value.ToString("MMMM dd, yyyy hh:mm tt") };
                                    whatsappBodyDBO.TemplateName = WhatsAppEvents.new_incident_fields_img_latest.ToString();
                                    whatsappBodyDBO.components.Add(whatsappBodyDBO.GetBodyComponentWithTextParams(templateParameters));
                                    PelrivoHelper.LogInfo("Sending whatsapp message with message, image and signature: ");
                                    isWhatsappWithImages = true;
                                }
                                // One request per image per user not in the immediate-notification
                                // list.
                                WhatsappHelper.SendWhatsAppWithCustomBody(whatsappBodyDBO);
                            }
                        }
                    }
                }
            }
        }
    }
}
