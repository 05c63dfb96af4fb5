namespace IncidentReporter.NotificationSender.Models
{
    /// <summary>
    /// enumeration of events available which triggers the corresponding Whatsapp messages.
    /// </summary>
    public enum WhatsAppEvents
    {
        /// <summary>
        /// send whatsapp whenever Incidnet is escalated to the corresponding users
        /// </summary>
        ir_escalated_incident,
        /// <summary>
        /// This will send message to mobile numbers with attachments(image).
        /// </summary>
        telmevo_new_img,
        /// <summary>
        /// send new incident fields whatsApp to corresponding users
        /// </summary>
        telmevo_new_incident_fields,
        /// <summary>
         /// It will send new incident whatsApp using new whatsApp template which will trigger to the users while the incident is raised
         /// </summary>
        new_incident_fields_img_latest,
        /// <summary>
        /// cron script to send escalation message to mobile numbers when the incident escalates after 24 hrs
        /// </summary>
        telmevo_cron_escalate_whatsapp_template_v2,
        /// <summary>
        /// cron script to send escalation message to mobile numbers when the incident escalates immediately
        /// </summary>
        telmevo_immediate_escalate_cron_new_template,
        /// <summary>
        /// send whatsApp for incident Assigned to users
        /// </summary>
        telmevo_assigned_to_whatsapp_template_v3,
        /// <summary>
        /// send whatsApp for incident Severity to users
        /// </summary>
        telmevo_incident_severity_v2,
        /// <summary>
        /// send whatsApp for  OTP message to user
        /// </summary>
        telmevo_otp_template_v5,
        /// <summary>
        /// send whatsApp for  forgot password request message to user
        /// </summary>
        telmevo_forgot_password_reset_template,
        /// <summary>
        /// send whatsApp for  portal notification with link
        /// </summary>
        telmevo_notification_link,
        /// <summary>
        /// send whatsApp for  portal notification with image link
        /// </summary>
        telmevo_notification_img_link,
        /// <summary>
        /// send whatsApp for  portal notification with documment link
        /// </summary>
        telmevo_notification_doc_link,
        /// <summary>
        /// send whatsApp for  portal notification  to the corresponding user
        /// </summary>
        telmevo_notification,
        /// <summary>
        /// send whatsApp for  portal notification with image 
        /// </summary>
        telmevo_notification_img,
        /// <summary>
        /// send whatsApp for  portal notification with document 
        /// </summary>
        telmevo_notification_doc,
        /// <summary>
        /// send whatsApp for  portal notification with video 
        /// </summary>
        telmevo_notification_video,
        /// <summary>
        /// send whatsApp for  corrective action update message to the corresponding users
        /// </summary>
        telmevo_ticket_update_whatsapp_template,
        /// <summary>
        /// send whatsApp for cretaing training batch
        /// </summary>
        telmevo_batch_participants_new,
        /// <summary>
        /// send whatsApp for batch completion
        /// </summary>
        telmevo_completed_batch_v5,
        /// <summary>
        /// send whatsApp for completed course
        /// </summary>
        completed_course_confirmation_v3,
        /// <summary>
        /// send whatsApp for planning the batch
        /// </summary>
        telmevo_planned_batch_latest_v1,
        /// <summary>
        /// send whatsApp for batch stop information
        /// </summary>
        telmevo_stopped_batch_latest_v1,
        /// <summary>
        /// send whatsApp for generic ptw assigned notification
        /// </summary>
        ptw_assigned_to_generic_template_v4,
        /// <summary>
        /// send whatsApp for ptw status update 
        /// </summary>
        ptw_generic_status_template_v4,
        /// <summary>
        /// send whatsApp for notification annd comment for ptw history
        /// </summary>
        ptw_history_comments_latest_v2,
        /// <summary>
        /// send whatsApp for notification annd image comment for ptw history
        /// </summary>
        telmevo_ptw_history_image_v2,
        /// <summary>
        /// send whatsApp for notification annd video comment for ptw history
        /// </summary>
        ptw_history_video_latest_v2,
        /// <summary>
        /// send whatsApp for notification annd documcent for ptw history
        /// </summary>
        ptw_history_files_v2,
        /// <summary>
        /// send whatsApp for notification for batch creation
        /// </summary>
        telmevo_new_batch_created_v1,
        /// <summary>
        /// ssend whatsApp for notification for ptw signature
        /// </summary>
        ptw_signature_template,
        /// <summary>
        /// send whatsApp for notification for closed wokr permit 
        /// </summary>
        ptw_closure_template,
        /// <summary>
        /// send whatsApp for notification for corrective action assigned to 
        /// </summary>
        task_assigned_to_whatsapp_template_v3,
        /// <summary>
        /// send whatsApp for notification for corrective action reminder
        /// </summary>
        telmevo_task_reminder_before_template_v3,
        /// <summary>
        /// send whatsApp for notification for corrective action reminder after due date
        /// </summary>
        telmevo_task_reminder_after_template_v3,
        /// <summary>
        /// send whatsApp for notification to contractro 
        /// </summary>
        contractor_reminder_template,
        /// <summary>
        /// send whatsApp for notification for new inspection creation
        /// </summary>
        telmevo_inspection_template,
        /// <summary>
        /// send whatsApp for notification for corrective action update 
        /// </summary>
        task_update_status_template_v3,
        /// <summary>
        /// send whatsApp for notification for inspection update 
        /// </summary>
        telmevo_inspection_update_template,
        /// <summary>
        /// send whatsApp for notification for inspection asigned
        /// </summary>
        telmevo_inspection_assigned_template,
        /// <summary>
        /// send whatsApp for notification for maintenance scheduler
        /// </summary>
        telmevo_service_template,
        /// <summary>
        /// send whatsApp for notification for ppekit overdue
        /// </summary>
        telmevo_ppe_overdue_template_v2,
        /// <summary>
        ///  send whatsApp for notification for ppekit reminder
        /// </summary>
        telmevo_ppe_reminder_template_v2,
        /// <summary>
        /// send whatsApp for notification for reminder for work permit closure
        /// </summary>
        telmevo_reminder_for_ptw_closure_v2,
        /// <summary>
        /// send whatsApp for notification for inspection reminder after due date
        /// </summary>
        telmevo_inspection_reminder_after_template,
        /// <summary>
        /// send whatsApp for notification for inspection reminder before due date
        /// </summary>
        telmevo_inspection_reminder_before_template,
        /// <summary>
        /// work permit closure notification
        /// </summary>
        telmevo_reminder_for_ptw_closure,
        /// <summary>
        /// These members and the ones below carry no documentation. Their names are used as they
        /// stand, so the text form of each name must stay exactly as declared. Renaming one changes
        /// its string value.
        /// </summary>
        telmevo_moc_update_template_v6,
        telmevo_pssr_update_template_v6,
        telmevo_audit_reminder_before_template,
        telmevo_audit_reminder_after_template,
        telmevo_hira_reminder_after_template,
        telmevo_hira_reminder_before_template,
        telmevo_pssr_reminder_before_template,
        telmevo_pssr_reminder_after_template,
        telmevo_unauthorized_site_checkin_alert,
        telmevo_moc_reminder_before_template,
        telmevo_moc_reminder_after_template,
        telmevo_inspection_assignees_template,
        telmevo_ticket_inform_to_template_v3,
        telmevo_ticket_update_whatsapp_template_v4,
        telmevo_moc_creation_alert,
        telmevo_moc_approved_inform_to_template_v2,
        telmevo_moc_approval_invitation_template_v2,
        telmevo_moc_creation_alert_v4,
        telmevo_audit_creation_notification_v3,
        telmevo_ticket_reopen_whatsapp_template_galbetia_v2,
        telmevo_ticket_validation_level_1_whatsapp_template_galbetia_v2,
        telmevo_ticket_validation_level_2_whatsapp_template_galbetia_v2,
        telmevo_task_assigned_to_notification_v4,
        telmevo_task_closure_validation_v5,
        telmevo_task_rejection_notification_v3,
        telmevo_incident_submitted_v2,
        telmevo_incident_validate_v2,
        telmevo_incident_fir_release_v2,
        telmevo_incident_investigation_v2,
        telmevo_investigation_submission_v2,
        telmevo_investigation_validation_v2,
        telmevo_risk_approval_notification_v2,
        telmevo_risk_approval_invitation_v2,
        telmevo_open_task,
        telmevo_work_permit_creation_alert_v3,
        telmevo_work_permit_status_update_template_v2,
        telmevo_work_permit_approved_inform_to,
        telmevo_work_permit_approval_invitation,
        telmevo_health_incident_creation_notification,
        telmevo_incident_investigation_final_report_released,
        telmevo_work_permit_extension_approved_inform_to,
        telmevo_work_permit_extension_approval_invitation,
        telmevo_work_permit_approved_inform_to_user,
        /// <summary>
        /// Many template names share this line, and they are distinct from the suffixed names
        /// above. For example, telmevo_inspection_template_v1 is a separate member from
        /// telmevo_inspection_template, and the two are not aliases. Choosing between them picks a
        /// different name string.
        /// </summary>
        telmevo_workpermit_approver_notification, telmevo_notification_for_inspection_asset, telmevo_asset_maintenance_ticket_notification, telmevo_audit_creation_template_v1, telmevo_new_work_permit_department_incharge, telmevo_work_permit_approved_contractor_supervisor, telmevo_task_extension_request_notification_v1, telmevo_work_permit_handover_template, telmevo_inspection_completion_template, telmevo_health_incident_creation_notification_v1, telmevo_ticket_task_extension_request_notification_v1, telmevo_supervisor_alert_work_injury_incident, telmevo_inspection_template_v1, telmevo_inspection_assigned_template_v1, telmevo_notification_for_inspection_asset_v1, telmevo_inspection_assignees_template_v1, telmevo_safety_kaizen_creation_template_v1, telmevo_safety_kaizen_update_template_v1, telmevo_pwa_training_register_completion_v2, telmevo_pwa_visitor_security_code, visitor_entry_notification_to_security_officer, visitor_office_gate_checkin_qr_v3, visitor_office_gate_checkin_qr_v4, telmevo_ppe_requested_template_v1, telmevo_ppe_approved_template_v1, telmevo_ppe_issued_template_v1, telmevo_ppe_rejected_template_v1, telmevo_work_permit_reassigning_template, telmevo_work_permit_rejection_template, telmevo_inspection_schedule_notification, telmevo_pssr_assigned_template, telmevo_hira_creation_for_all_site, telmevo_audit_submitted_template, telmevo_work_permit_approved_inform_to_v2, telmevo_work_permit_approval_invitation_v3, telmevo_user_registration_v4, telmevo_domain_user_credentials_v1, user_verification_sub_domain, telmevo_pwa_training_register_completion_v3
    };
    /// <summary>
    /// Enumeration of the notification events which needs notification on received. Cannonot be modified, Can only add notification events at the end of the variables. Available 180 events.
    /// </summary>
    public enum NotificationEvents
    {
        /// <summary>
        /// Members take implicit ordinals from 0 in declaration order, so inserting, removing or
        /// reordering a name shifts the integer of every later member. Any stored or transmitted
        /// numeric event code would then map to a different event, which is why new events go only
        /// at the end.
        /// </summary>
        NEW_INCIDENT,
        PORTAL_NOTIFICATION,
        DEMO_REQUEST,
        SUGGESTION_REQUEST,
        INCIDENT_RESOLUTION,
        SUPPORT_EMAIL_NOTIFICATION,
        NEW_ORGANISATION,
        NEW_REGISTRATION,
        PASSWORD_RESET,
        FORGOT_PASSWORD_RESET,
        ADD_USER,
        ADD_DOMAIN_USER,
        ADD_APP_USER,
        EMAIL_UPDATE,
        SEND_OTP,
        INCIDENT_MEDIA_REPORT,
        INCIDENT_HISTORY_NOTIFICATION,
        /// <summary>
        /// The spelling ESCLATED is part of the member name. Any lookup by string must use it
        /// exactly, because ESCALATED would not parse to this member.
        /// </summary>
        ESCLATED_MAIL,
        PORTAL_WHATSAPP_NOTIFICATION,
        PORTAL_SMS_NOTIFICATION,
        EXPIRED_TODAY_MAIL,
        /// <summary>
        /// Like the other members here, this one is identified by its ordinal once it is stored as
        /// a number. Fixing the spelling of a name keeps the ordinal, but it changes any text form
        /// produced from the name.
        /// </summary>
        EXPIRED_TWO_TODAYS_MAIL,
        EXPIRED_ONE_WEEK_MAIL,
        ESCALATE_NOTIFICATION, 
        IMMEDIATE_NOTIFICATION,
        INCIDENT_RESOLUTION_EMAIL,
        ASSIGNED_TO_NOTIFICATION,
        SEVERITY_NOTIFICATION,
        INCIDENT_CLOSURE_EMAIL,
        NEW_INCIDENT_WHATSAPP,
        SEND_OTP_WHATSAPP,
        UPDATE_INCIDENT_NOTIFICATION,
        INCIDENT_UPDATE_COMMENTS_EMAIL,
        WHATSAPP_TO_BATCH_PARTICIPANTS,
        COMPLETED_BATCH,
        STOPPED_BATCH,
        NOTIFICATION_TO_ISSUER,
        NOTIFICATION_TO_REVIEWER_APPROVER,
        NOTIFICATION_TO_ALL_EXCEPT_REVIEWER,
        NOTIFICATION_FOR_WORK_PERMIT_HISTORY,
        NOTIFICATION_TO_REJECTION_STATUS,
        NOTIFICATION_TO_ISSUER_FOR_EXTENDED_PTW,
        NOTIFICATION_TO_REVIEWER_APPROVER_FOR_EXTENDED_PTW,
        NOTIFICATION_TO_ALL_EXCEPT_REVIEWER_FOR_EXTENSION_PTW,
        NOTIFICATION_TO_ALL_FOR_EXTENSION_REJECTED,
        NOTIFICATION_TO_ALL_EXCEPT_REQUESTER,
        NOTIFICATION_FOR_INSPECTION_CREATION,
        ASSET_CERTIFICATION_REMINDER_NOTIFICATION,
        NOTIFICATION_FOR_APPROVING_VALIDATION_PTW_TO_ALL_EXCEPT_APPROVER,
        NOTIFICATION_FOR_REJECTING_VALIDATION_PTW_TO_ALL_EXCEPT_APPROVER,
        NOTIFICATION_FOR_VALIDATION_ISSUED,
        NEW_BATCH_CREATION,
        NOTIFICATION_TO_SIGNATURE_USERS,
        PTW_CLOSURE_NOTIFICATION,
        TASK_REMINDER_NOTIFICATION,
        NOTIFICATION_TO_TASK_ASSIGNEES,
        CONTARACT_EXPIRY_NOTIFICATION,
        ASK_USER_CONSENT,
        TASK_STATUS_UPDATE,
        NOTIFICATION_FOR_INSPECTION_UPDATE,
        TELMEVO_SERVICE_TEMPLATE,
        NOTIFICATION_FOR_PPE_KIT_RETURN,
        NOTIFICATION_FOR_PPE_OVERDUE,
        REMINDER_NOTIFICATION_FOR_PTW_CLOSURE,
        REMINDER_PUSH_NOTIFICATION_FOR_PTW_CLOSURE,
        REMINDER_PUSH_NOTIFICATION_FOR_PTW_PENDING_WITH,
        /// <summary>
        /// The stray space before the comma has no effect on the member or its ordinal.
        /// </summary>
        NEW_ORGANISATION_OWNER ,
        INSPECTION_REMINDER_NOTIFICATION,
        MOC_STATUS_CHANGE_TO_APPROVERS,
        PSSR_STATUS_CHANGE_TO_APPROVERS,
        NOTIFICATION_FOR_AUDIT_REMINDER,
        NOTIFICATION_FOR_HIRA_REMINDER,
        NOTIFICATION_FOR_PSSR_REMINDER,
        UNASSIGNED_SITE_USER_CHECKIN,
        ADD_USER_WITH_CONSENT,
        ADD_APP_USER_WITH_CONSENT,
        NOTIFICATION_FOR_MOC_REMINDER,
        /// <summary>
        /// Update_USER and Update_APP_USER are mixed case while UPDATE_DOMAIN_USER is upper case.
        /// Parsing by name is case-sensitive unless told otherwise, so callers must match each
        /// casing exactly.
        /// </summary>
        Update_USER,
        UPDATE_DOMAIN_USER,
        Update_APP_USER,
        NOTIFICATION_FOR_INSPECTION_ASSIGNEES,

        /// <summary>
        /// Blank lines in this enum only group the members visually and do not reset or skip
        /// ordinals. Numbering continues straight through from the member above.
        /// </summary>
        INFORM_TO_INCIDENT_CREATION_NOTIFICATION,
        INFORM_TO_INCIDENT_UPDATE_NOTIFICATION,
        NOTIFICATION_FOR_MOC_CREATION,
        
        MOC_CREATOR_CLARIFICATION_NOTIFICATION,
        MOC_APPROVER_CLARIFICATION_ANSWER_NOTIFICATION,
        INCIDENT_REOPEN_NOTIFICATION,
        INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_1,
        INCIDENT_CLOSURE_NOTIFICATION_VALIDATION_2,
        MOC_APPROVAL_INVITATION_NOTIFICATION,
        MOC_APPROVED_INFORM_TO_CREATOR_NOTIFICATION,

        INCIDENT_SUBMITTED_NOTIFICATION,
        INCIDENT_VALIDATED_NOTIFICATION,
        INCIDENT_FIRRELEASED_NOTIFICATION,
        INCIDENT_INVESTIGATION_INPROGRESS_NOTIFICATION,
        INVESTIGATION_SUBMITTED_NOTIFICATION,
        INVESTIGATION_VALIDATED_NOTIFICATION,

        TASK_CLOSURE_NOTIFICATION_VALIDATION_1,
        TASK_CLOSURE_NOTIFICATION_VALIDATION_2,
        TASK_REJECTED_NOTIFICATION,
        AUDIT_CREATION_NOTIFICATION,

        INVESTIGATION_CREATOR_STATUS_UPDATE_NOTIFICATION,

        WEEKLY_SUMMARY_EMAIL_NOTIFICATION,

        HIRA_APPROVAL_INVITATION_NOTIFICATION,
        HIRA_APPROVED_INFORM_TO_CREATOR_NOTIFICATION,
        TASK_CREATE_EHS_NOTIFICATION,

        WORK_PERMIT_STATUS_CHANGE_TO_APPROVERS,
        NOTIFICATION_FOR_WORK_PERMIT_CREATION,

        WORK_PERMIT_CREATOR_CLARIFICATION_NOTIFICATION,
        WORK_PERMIT_APPROVER_CLARIFICATION_ANSWER_NOTIFICATION,
        WORK_PERMIT_APPROVED_INFORM_TO_CREATOR_NOTIFICATION,
        WORK_PERMIT_APPROVAL_INVITATION_NOTIFICATION,

        HEALTH_INCIDENT_CREATION_NOTIFICATION,
        INVESTIGATION_FINAL_REPORT_RELEASED_NOTIFICATION,
        WORK_PERMIT_EXTENSION_APPROVED_INFORM_TO_CREATOR_NOTIFICATION,
        WORK_PERMIT_EXTENSION_APPROVAL_INVITATION_NOTIFICATION,
        WORK_PERMIT_APPROVED_INFORM_TO_ROLES_NOTIFICATION,
        WORK_PERMIT_EXTENSION_INFORMATION_NOTIFICATION,
        ASSET_MAINTENANCE_INSPECTION_NOTIFICATION,
        ASSET_MAINTENANCE_TICKET_NOTIFICATION,
        /// <summary>
        /// Several events are packed onto this one line, but each still takes the next ordinal in
        /// left-to-right order. Append new events after the last name here, never between existing
        /// ones. The trailing comma is legal in a C# enum and lets the next event be added without
        /// editing this line.
        /// </summary>
        NOTIFICATION_FOR_INSPECTION_INFORM_TO_USERS, WEEKLY_REPORT_EMAIL_NOTIFICATION, TASK_ESCLATION_NOTIFICATION, DEPARTMENT_INCHARGE_NOTIFICATION_FOR_WORK_PERMIT_CREATION, WORK_PERMIT_APPROVED_CONTRACTOR_SUPERVISOR_NOTIFICATION, TASK_EXTENSION_REQUEST_NOTIFICATION, WORK_PERMIT_EXTENSION_HANDOVER_NOTIFICATION, NOTIFICATION_FOR_INSPECTION_COMPLETION, MONTHLY_SUMMARY_EMAIL_NOTIFICATION, TICKET_EXTENSION_REQUEST_NOTIFICATION, EXTERNAL_INCIDENT_FIRRELEASED_NOTIFICATION, EXTERNAL_INVESTIGATION_FINAL_REPORT_RELEASED_NOTIFICATION, INCIDENT_INVESTIGATION_REQUIRED_NOTIFICATION, SUPERVISOR_ALERT_WORKPLACE_INJURY_INCIDENT, NOTIFICATION_FOR_SAFETY_KAIZEN_CREATED, NOTIFICATION_FOR_SAFETY_KAIZEN_VALIDATED, NOTIFICATION_FOR_SAFETY_KAIZEN_REJECTED, DRAFT_HEALTH_RECORD_REMINDER, NOTIFICATION_FOR_LIBRARY_DOCUMENT_UPDATED, NOTIFICATION_FOR_KPI_MASTER_CREATED, NOTIFICATION_FOR_KPI_MASTER_UPDATED, NOTIFICATION_FOR_COURSE_COMPLETION, NOTIFICATION_FOR_PPE_REQUESTED, NOTIFICATION_FOR_PPE_APPROVED, NOTIFICATION_FOR_PPE_ISSUED, NOTIFICATION_FOR_PPE_REJECTED, INCIDENT_REVERTED_NOTIFICATION, INVESTIGATION_REVERTED_NOTIFICATION, DAILY_REPORT_EMAIL_NOTIFICATION, WORK_PERMIT_REJECTED_MAIL_TO_REQUESTOR, NOTIFICATION_FOR_WORK_PERMIT_REASSIGN, INSPECTION_NEXT_DUE_DATE_NOTIFICATION, TRAINING_ATTENDANCE_DOCUMENT_EXTRACTOR, NOTIFICATION_FOR_PSSR_ASSIGNMENT, INFORM_TO_USERS_FOR_HIRA_CREATION_ALL_SITES, AUDIT_CREATION_NOTIFICATION_SUBMIT, SAFETY_ALERT_ESCALATION_NOTIFICATION, ALTERNATIVE_INCIDENT_NOTIFICATION, NOTIFICATION_FOR_WEEKLY_PRESENTATION_REPORT, INFORM_ADMIN_FOR_HIRA_MODIFICATION, PTW_DAILY_SUMMARY_EMAIL_NOTIFICATION, SAFETY_ALERT_EHS_SUMMARY_EMAIL_NOTIFICATION, NEXT_INSPECTION_CREATION_NOTIFICATION, SEND_HIRA_STATUS_NOTIFICATION, BULK_EXPORT_READY, OTA_UPDATE_NOTIFICATION, ADD_ADMIN_USER, NOTIFICATION_FOR_TNI_CREATED, NOTIFICATION_FOR_TNI_UPDATED, NOTIFICATION_FOR_NOMINATIONS_SUBMITTED, NOTIFICATION_FOR_BATCH_SCHEDULE_UPDATED, NOTIFICATION_FOR_BATCH_SCHEDULING_COMPLETED, NOTIFICATION_FOR_BATCH_REMINDER_1_DAY, NOTIFICATION_FOR_BATCH_REMINDER_2_DAYS, NOTIFICATION_FOR_BATCH_PARTICIPANTS_MOVED, NOTIFICATION_FOR_BATCHES_FROZEN, NOTIFICATION_FOR_SCHEDULE_ACCEPTED, NOTIFICATION_FOR_BATCH_COMPLETION_ROLE_USERS, NOTIFICATION_FOR_ATTENDEE_ALLOCATION_COMPLETED, NEXT_INSPECTION_V2_CREATION_NOTIFICATION, NEW_INSPECTION_CREATED,
    }


    /// <summary>
    /// Enumertion of the priority level for the notification shown
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum NotificationPriority
    {
        /// <summary>
        /// the notification will be shown in the minimum priority level allowable
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "min")]
        MIN,
        /// <summary>
        /// the notification will be shown in the low priority level allowable
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "low")]
        LOW,
        /// <summary>
        /// the notification will be shown in the default priority level allowable
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "default")]
        DEFAULT,
        /// <summary>
        /// the notification will be shown in the high priority level allowable
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "high")]
        HIGH,
        /// <summary>
        /// the notification will be shown in the maximum priority level allowable
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "max")]
        MAX
    }

    /// <summary>
    /// Enumeration of the notification sound based on the file provided for the respective
    /// sound conribution.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum SoundType
    {
        /// <summary>
        /// default notification sound
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "default.wav")]
        DEFAULT,
        /// <summary>
        /// With StringEnumConverter, each member serialises to its EnumMember value, such as
        /// "notify.wav", instead of NOTIFY or its ordinal. Reading JSON maps these file-name
        /// strings back to members, so a value that matches no member fails to convert.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "notify.wav")]
        NOTIFY,
        [System.Runtime.Serialization.EnumMember(Value = "attention.wav")]
        ATTENTION,
        [System.Runtime.Serialization.EnumMember(Value = "soft_alert.wav")]
        SOFT_ALERT,
        /// <summary>
        /// ALERT_1, ALERT_2 and ALERT_3 differ only in the file they name. Since the value is the
        /// file name sent as-is, changing the string changes which sound file is referenced.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "alert_1.wav")]
        ALERT_1,
        [System.Runtime.Serialization.EnumMember(Value = "alert_2.wav")]
        ALERT_2,
        [System.Runtime.Serialization.EnumMember(Value = "alert_3.wav")]
        ALERT_3,
        [System.Runtime.Serialization.EnumMember(Value = "level_up.wav")]
        LEVEL_UP,
        [System.Runtime.Serialization.EnumMember(Value = "echo_alert.wav")]
        ECHO_ALERT,
        [System.Runtime.Serialization.EnumMember(Value = "twinkle.wav")]
        TWINKLE
    }

    /// <summary>
    /// This attribute sits above the doc comment rather than beneath it, so the summary may not
    /// attach to the enum in generated XML documentation. The converter still applies, and members
    /// are written as their EnumMember strings, such as "#FF0000", rather than as names or
    /// integers.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    /// <summary>
    /// Enumeration of colour codes for the led light in the device
    /// </summary>
    public enum NotificationVisibilityColor
    {
        /// <summary>
        /// red colour for led diplay
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "#FF0000")]
        RED,
        /// <summary>
        /// blue colour for led display
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "#0000FF")]
        BLUE,
        /// <summary>
        /// green colour for led display
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "#00FF00")]
        GREEN
    }
    /// <summary>
    /// This enum has no converter attribute, so Json.NET writes it as its integer ordinal by
    /// default. Reordering these members therefore changes the serialised value, just as it does
    /// for NotificationEvents.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// The first member takes ordinal 0, which is also the default value of an unset
        /// NotificationType field. This means a missing type reads as INCIDENT_STATUS_UPDATE.
        /// </summary>
        INCIDENT_STATUS_UPDATE,
        NEW_INCIDENT_REPORTED,
        GENERAL_NOTIFICATION,
        PTW_GENERAL_NOTIFICATION,
        TASK_REMINDER,
        INSPECTION_REMINDER,
        AUDIT_REMINDER,
        HIRA_REMINDER,
        PSSR_REMINDER,
        MOC_REMINDER,
        NEW_INSPECTION_CREATED,
        INSPECTION_COMPLETED,
        NEW_WORK_PERMIT_CREATED,
        WORK_PERMIT_REASSIGN,
        WORK_PERMIT_STATUS_UPDATE,
        WORK_PERMIT_CLARIFICATION,
        INVESTIGATION_IN_PROGRESS,
        INVESTIGATION_STATUS_UPDATE,
        HIRA_NOTIFICATION,
        TASK_CLOSURE_NOTIFICATION,
        TASK_STATUS_UPDATE,
        AUDIT_NOTIFICATION,
        MOC_NOTIFICATION,
        PSSR_NOTIFICATION,
        BATCH_NOTIFICATION,
        LIBRARY_NOTIFICATION,
        KPI_MASTER_NOTIFICATION,
        SAFETY_KAIZEN_NOTIFICATION,
        UNAUTHORIZED_SITE_CHECK_IN,
        TRAINING_BATCH_ALLOCATION,
        TRAINING_BATCH_REMINDER
    }

    /// <summary>
    /// Closure validation level of an incident or task: the level 1 validator is the site EHS
    /// officer, level 2 the EHS head (the _VALIDATION_1 and _VALIDATION_2 events).
    /// </summary>
    public enum ValidationLevel
    {
        SiteEHSOfficer = 1,
        EHSHead = 2
    }

    /// <summary>
    /// Media header types of a WhatsApp template message, by their names in the message.
    /// </summary>
    public enum WAMessageType
    {
        image,
        video,
        document
    }

    /// <summary>
    /// Checklist questions whose answers go into an incident SMS, by their question text.
    /// </summary>
    public enum CheckListSmsBody
    {
        Description
    }

    /// <summary>
    /// Notification types a user can turn off in the general notification settings
    /// (user_general_notification_settings.notification_type).
    /// </summary>
    public enum GeneralNotificationType
    {
        PtwRequestStatusChanged = 1
    }
}
