/*
 * Sends a one-time gate code to a visitor's phone and dispatches visitor-management workflow
 * notifications. The code path reads the visit record, resolves the visitor's user and phone,
 * retires earlier codes, stores a new expiring code row and passes a payload built by UsersBLL to
 * its sender. The notification path finds the current workflow state, turns each configured rule
 * into an orchestrator request, records PWA content directly, and only when no PWA recipients were
 * counted sends the remaining requests to in-app, schedule-log and email delivery. A private
 * helper sends the induction link message and only logs its outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Enums;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.API.Services;

namespace IncidentReporter.API.BLL
{
    public partial class VisitorManagementBll : BaseBLL
    {
        /// <summary>
        /// Returns Fail for a missing record, a missing visitor user, a missing phone or a message
        /// the gateway did not take, and Error for any exception; only a completed send sets Success.
        /// </summary>
        public async Task<BaseResponse> SendGateOtpAsync(int orgId, int visitorManagementId)
        {
            // Starting as Fail lets each early return report failure by setting only a message.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var visitor = await _visitorManagementRepo
                    .GetByIdAsync(orgId, visitorManagementId).ConfigureAwait(false);

                // A null record from the repository ends the call here, before any user lookup or
                // write.
                if (visitor == null)
                {
                    response.Message = "Visitor Management creation failed";
                    return response;
                }

                // Validate the visitor has a phone user
                if (visitor.VisitorUserId == null || visitor.VisitorUserId <= 0)
                {
                    response.Message = "Visitor user not yet created. Cannot send OTP.";
                    return response;
                }

                // Fetch visitor user details
                var usersRepo = new UsersRepo(_connectionString);
                // The null check on VisitorUserId above makes .Value safe to read at this point.
                var visitorUser = usersRepo.GetUserById(visitor.VisitorUserId.Value);

                // Both the mobile number and the country code are required because the stored row
                // and the outgoing phone string are built from the two together.
                if (visitorUser == null || string.IsNullOrWhiteSpace(visitorUser.MobileNumber) || string.IsNullOrWhiteSpace(visitorUser.CountryCode))
                {
                    response.Message = "Visitor phone number not available. Cannot send OTP.";
                    return response;
                }

                // Deactivate any existing active OTPs for this VM
                await _visitorManagementRepo.DeactivateGateOtpsAsync(visitorManagementId).ConfigureAwait(false);

                // Generate OTP
                bool useHardcoded = string.Equals(
                    ConfigurationManager.AppSettings["VM_GATE_USE_HARDCODED_OTP"],
                    "true",
                    StringComparison.OrdinalIgnoreCase
                );

                // The configured fixed code is used only when the switch setting reads true in any
                // letter case. Otherwise six characters are drawn from the ten digits, and the
                // result is kept as a string so leading zeros survive.
                string otp = useHardcoded
                    ? (ConfigurationManager.AppSettings["VM_GATE_OTP"] ?? "999999")
                    : Helpers.RandomGenerationHelper.GenerateRandomString(6, "0123456789");

                // Convert.ToInt32 returns 0 for a missing setting, which makes ExpiresOn equal to
                // CreatedOn. A non-numeric value throws and is reported as Error by the catch
                // below.
                int otpValidityMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["OTP_VALIDITY"]);

                // Save OTP row
                var otpRow = new VisitorGateOtpDbo
                {
                    VisitorManagementId = visitorManagementId,
                    OrganisationId = orgId,
                    UserId = visitorUser.Id ?? 0,
                    Otp = otp,

                    // Store normalized like login flow
                    CountryCode = visitorUser.CountryCode.Trim(),
                    MobileNumber = visitorUser.MobileNumber.TrimStart('0'),

                    CreatedOn = DateTime.UtcNow,
                    ExpiresOn = DateTime.UtcNow.AddMinutes(otpValidityMinutes),
                    Status = RecordStatus.Active
                };

                // The row is saved before the send, so a code the gateway rejects below still
                // stays stored and active.
                await _visitorManagementRepo.CreateGateOtpAsync(otpRow).ConfigureAwait(false);

                // Build Alratec X payload (mirrors login flow)
                string fullPhone =
                    (visitorUser.CountryCode.Trim() + visitorUser.MobileNumber.TrimStart('0'))
                    .Replace("+", string.Empty);

                // The phone string has the country code prepended and every plus sign removed. For
                // example, " +61 " and "0412" become "+61412" and then "61412", while the stored
                // row keeps "+61" in its own field.
                var usersBll = new UsersBLL(_connectionString, _currentUserDetails);
                string payload = usersBll.BuildOtpWhatsappPayload(fullPhone, otp);
                // A false result returns Fail without touching the saved OTP row.
                if (!usersBll.SendMessage(payload))
                {
                    response.Message = "OTP could not be sent.";
                    return response;
                }

                LogInfo($"[VM-GateOtp] OTP sent — visitorManagementId={visitorManagementId} to={fullPhone}");

                response.Status  = ResponseStatus.Success;
                response.Message = "OTP sent successfully.";
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, the parse, the saves or the send lands here and
                // is reported as Error, not Fail.
                LogError(ex);
                response.Status  = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        #region VM notifications

        /// <summary>
        /// Sends workflow notifications for one visitor record. The rules come from the current
        /// entity state, and the same context parameters and actor map are attached to every
        /// request. Exceptions from a single orchestrator call are logged and skipped, so one
        /// failing rule does not stop the others.
        /// </summary>
        public async Task ImmediateNotifyAsync(int orgId, int visitorId, Dictionary<string,string> updateContextParams, int moduleId, Dictionary<string, List<int>> updateActorContext)
        {
            // The resolved state id, as a string, is the key used to fetch the transition
            // notification rules below and appears in the log lines.
            int currentStateId = await _taskManagementRepo.GetEntityStateValueByFlagsAsync(orgId, "visitor_management", Convert.ToInt32(EntityRules.EntityRuleType.EntityState), true, false);
            
            var transitionNotifications = await _notificationOrchestratorService.GetWorkflowTransitionNotificationsAsync(
                    orgId: orgId,
                    moduleId: moduleId,
                    entityType: "visitor_management",
                    entityState: currentStateId.ToString()
                ).ConfigureAwait(false);

            var appRequests = new List<NotificationOrchestratorRequestDto>();
            // Counts the raw recipients the orchestrator returns for PWA rules, before the user
            // and role filter is applied.
            int pwaSent = 0;
            
            // One request per rule. A rule with several channel flags can feed both the PWA branch
            // and the app request list.
            foreach (var n in transitionNotifications)
            {
                var request = new NotificationOrchestratorRequestDto
                {
                    TemplateId = n.TemplateId,
                    TargetType = n.TargetType,
                    RecipientScopePolicy = n.RecipientScopePolicy,
                    NotificationContext = new NotificationContextBuilder()
                        .Build(
                            orgId: orgId,
                            moduleId: moduleId,
                            entityType: "visitor_management",
                            entityId: visitorId,
                            parameters: updateContextParams
                        ),
                    EntityType = "visitor_management",
                    NotifyUserId = n.NotifyUserId,
                    NotifyRoleId = n.NotifyRoleId,
                    NotifyDynamicActor = n.DynamicActorKey,
                    ActorContext = updateActorContext,
                    EntityContext = new EntityContextDto
                    {
                        Parameters = updateContextParams
                    }
                };

                if (n.NotifyForPWA)
                {
                    // PWA channel — resolve recipients and store the rendered content for the PWA to fetch.
                    try
                    {
                        var pwaRecipients = await _notificationOrchestratorService.ProcessRequestAsync(request).ConfigureAwait(false);
                        
                        // Post-Filtration of the User ID and Role ID to match the Title and Message data with it
                        var formattedRecipients= pwaRecipients.Where(a => a.UserId!=null).ToList();
                        
                        formattedRecipients.AddRange(pwaRecipients.Where(a => a.RoleId ==105).ToList());
                        
                        StorePwaNotifications(formattedRecipients, request.NotificationContext, recipientType:TaskType.Task,moduleId,orgId);
                        pwaSent += pwaRecipients.Count;
                    }
                    catch (Exception ex)
                    {
                        // A PWA failure is only logged, so the loop moves on to the other rules
                        // and to the app channels.
                        LogWarn("[VM-Notify] PWA orchestrator resolve failed (non-fatal): " + ex.Message);
                    }
                }
                
                if (n.NotifyInAppNotification || n.NotifyForSchedulelog || n.NotifyForEmail)
                {
                    appRequests.Add(request);
                }
            }

            // Once any PWA recipient has been counted, the method returns here, and the queued
            // in-app, schedule-log and email requests are not sent.
            if (pwaSent > 0)
            {
                LogInfo(string.Format(
                    "[VM-Notify] {0} PWA notification instruction(s) recorded for visitor_management/{1}. No notification will be sent. Use the PWA endpoint to get the notification content.",
                    pwaSent, currentStateId));
                return;
            }

            // The method also ends without sending when there were no PWA recipients and no rule
            // asked for an app channel.
            if (appRequests.Count == 0)
            {
                LogInfo(string.Format(
                    "[VM-Notify] No In-App Notification/Scheduler Log/Email rule for visitor_management/{0}. No notification will be sent.",
                    currentStateId));
                return;
            }

            // Build the flat recipients list once; it is reused below for every request.
            var appRecipients = new List<(int? UserId, int? RoleId, string DynamicActorKey)>();
            foreach (var r in appRequests)
            {
                try
                {
                    // Recipients from all requests are merged into a single list. A request whose
                    // resolution throws adds nothing.
                    appRecipients.AddRange(await _notificationOrchestratorService.ProcessRequestAsync(r).ConfigureAwait(false));
                }
                catch (Exception ex)
                {
                    LogWarn("[VM-Notify] Orchestrator ProcessRequestAsync failed (non-fatal): " + ex.Message);
                }
            }
            
            //Filter Role ID and Account ID from the send only to those who has the Recipient Type: IN-APP Notification, Scheduler Log
            appRecipients = appRecipients.Where(a => a.UserId != null || a.RoleId==105).ToList();

            // Gives the enum member's name ("Task"), which is passed as the recipient type for
            // every batch.
            string finalRecipientType = Enum.GetName(typeof(TaskType), TaskType.Task);

            var batchUtil = new NotificationBatchUtil(new InAppNotificationGatewayService(_notificationSettings));
            var scheduleUtil = new ScheduleNotificationUtil(new ScheduleLogGatewayService(_notificationSettings));

            // Every request receives the whole merged recipient list, not only the recipients
            // resolved for that request. Batches are awaited one after another.
            foreach (var r in appRequests)
            {
                // Notifications via NotificationBatchUtil, and Schedule Log via ScheduleNotificationUtil.
                var notificationAndSchedulerTask = batchUtil.BuildParallelTask(
                    r,
                    authBearerToken: _currentUserDetails.AuthToken,
                    orgId: orgId,
                    appName: ConfigurationManager.AppSettings["CONFIG_SETTING_VMGATE_NAME"] ?? string.Empty,
                    domainName: HttpContext.Current?.Request?.Url?.Host ?? string.Empty,
                    taskRecipientsList: appRecipients,
                    recipientType: finalRecipientType,
                    userTimeZone: _currentUserDetails.UserTimeZone,
                    taskManagementRepo: _taskManagementRepo,
                    scheduleUtil: scheduleUtil);

                // BuildParallelTask can return null, in which case nothing is awaited for that
                // request.
                if (notificationAndSchedulerTask != null)
                {
                    await Task.WhenAll(notificationAndSchedulerTask).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Builds the visitor induction link payload and sends it through the AlratecX gateway.
        /// </summary>
        private async Task SendVisitorPwaLinkAsync(
                    string fullPhone, string visitorName, string siteName,
                    int orgId, int courseId, int batchId)
        {
            try
            {
                // A missing template setting is logged as an empty string.
                string templateName = ConfigurationManager.AppSettings["VISITOR_INDUCTION_TEMPLATE_NAME"] ?? string.Empty;

                LogInfo(string.Format("[VM-Notify] PWA link STUB — to={0} visitor={1} ", fullPhone, visitorName) +
                    string.Format("site={0} orgId={1} courseId={2} batchId={3} ", siteName, orgId, courseId, batchId) +
                    string.Format("template={0}", templateName));

                string payload = BuildVisitorPwaLinkPayload(fullPhone, visitorName, siteName,
                    orgId, courseId, batchId);

                // The send result is only logged. A false result is not reported back to the
                // caller.
                bool sent = new UsersBLL(_connectionString, _currentUserDetails).SendMessage(payload);

                LogInfo(string.Format("[VM-Notify] PWA link delivered={0} | to={1}", sent, fullPhone));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so callers awaiting this method never see a
                // failure.
                LogError(ex);
            }
        }

        #endregion
    }
}
