/*
 * Holds the numeric codes the data layer uses for statuses, kinds, roles, channels, priorities and
 * the ordered parts of generated identifiers, plus one static class of length limits. No enum
 * refers to another, but several keep the same numbers as a sibling enum, so a cast between them
 * keeps its meaning, while others reuse names under different numbers. Many members take no
 * explicit value and are numbered by declaration order. Several enums give one value extra names.
 * Adding, removing or reordering members can therefore change the numbers behind later members.
 */
using System.Threading.Tasks;


namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// No member is 0, so a default KpiEvent holds a number with no name.
    /// </summary>
    public enum KpiEvent
    {
        Create = 1,
        Update = 2
    }

    /// <summary>
    /// Daily is 0 here but 1 in ReportType, and Weekly is 1 here but 0 there, so casting between
    /// the two swaps daily and weekly; this enum also shares no numbering with Frequency, where
    /// daily is 2.
    /// </summary>
    public enum FrequencyEnum
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        Quarterly = 3,
        HalfYearly = 4,
        Yearly = 5
    }
    

    /// <summary>
    /// Employee, Contractor and Visitor keep 1 to 3 here as in InjuredPersonUserType,
    /// ReportedByType and PatientType, so a cast among these enums keeps those three; Others (4)
    /// matches ReportedByType.OtherCompany only by number.
    /// </summary>
    public enum UserType
    {
        Employee = 1,
        Contractor = 2,
        Visitor = 3,
        Others = 4,
        Default = 5
    }
    public enum InjuredPersonUserType
    {
        Employee = 1,
        Contractor = 2,
        Visitor = 3
    }
    public enum ReportType
    {
        Weekly = 0,
        Daily = 1
    }

    public enum KpiUnitType
    {
        Number = 1,
        Percentage = 2,
        Binary = 3
    }

    /// <summary>
    /// VisitorStatus counts from 0 while SessionStatus counts from 1, so a cast turns
    /// VisitorStatus.Completed (1) into SessionStatus.InProgress.
    /// </summary>
    public enum VisitorStatus
    {
        InProgress = 0,
        Completed = 1
    }

    public enum SessionStatus
    {
        InProgress = 1,
        Completed = 2
    }

    /// <summary>
    /// Each alias shares its target's value, so parsing "Approved" or "Active" gives Verified (1)
    /// and "NEW" gives Pending (0); turning a value back into text may return any name on that
    /// value, so comparisons hold on the number, not the name.
    /// </summary>
    public enum VerificationStatus
    {
        Pending = 0,
        Verified = 1,
        Rejected = 2,
        // Names the API gives the same states.
        NEW = Pending,
        NonVerified = Pending,
        Approved = Verified,
        Active = Verified,
        Declined = Rejected,
    }

    /// <summary>
    /// Public is 0, so an unset organisation type reads as Public.
    /// </summary>
    public enum OrganisationType
    {
        Public = 0,
        Private = 1
    }
    public enum NotificationDeliverType
    {
        Immediate = 1,
        Scheduled = 2
    }
    /// <summary>
    /// NONE is 0, so a default Role reads as NONE; the aliases only add names to 1 and 3, and Admin
    /// alone carries 2.
    /// </summary>
    public enum Role
    {
        Subscriber = 1,
        Admin = 2,
        FieldStaff = 3,
        // Names the API gives the member roles: a portal member and an app user (role_id 1 to UsersRepo.IsAppUser and
        // DeleteAppUserByRole) are subscribers, the other users field staff.
        Member = Subscriber,
        User = FieldStaff,
        AppUser = Subscriber,
        OrgUser = FieldStaff,
        NormalUser = FieldStaff,
        // The health module's contractor patients are app users too.
        Contractor = FieldStaff,
        NONE = 0,
    }
    /// <summary>
    /// Values run without gaps from 1 to 11, so 0 or any number above 11 matches no feature.
    /// </summary>
    public enum Features
    {
        MOBILE_APP_USERS = 1,
        WEB_PORTAL_USERS = 2,
        NUMBER_OF_CUSTOMIZABLE_INCIDENT_TYPES = 3,
        NUMBER_OF_INCIDENTS_REPORTED_PER_MONTH = 4,
        INCIDENTS_STORAGE = 5,
        GEOFENCING_ORGANISATION_VISIBILITY = 6,
        RESOLUTION_RESPONSE_TO_APP_USERS = 7,
        DASHBOARD_REPORTS = 8,
        HEATMAP = 9,
        CHAT_SUPPORT = 10,
        EMAIL_SUPPORT_RESPONSE_TIME = 11
    }
    /// <summary>
    /// Packages starts FreeTrial at 0 while Package starts it at 1, so each shared name (FreeTrial,
    /// Bronze, Silver) differs by one and a cast shifts the tier, e.g. Packages.Silver (2) becomes
    /// Package.Bronze.
    /// </summary>
    public enum Packages
    {
        FreeTrial = 0,
        Bronze = 1,
        Silver = 2,
        Advanced = 3
    }
    public enum SaveStatus
    {
        Draft = 1,
        Published = 2
    }

    /// <summary>
    /// OffRoll is 0, so an unset value reads as off roll.
    /// </summary>
    public enum OnOffRoll
    {
        OffRoll = 0,
        OnRoll = 1,
    }

    /// <summary>
    /// Gold (4) and Closed (5) have no counterpart in Packages, whose top tier is Advanced at 3.
    /// </summary>
    public enum Package
    {
        FreeTrial = 1,
        Bronze = 2,
        Silver = 3,
        Gold = 4,
        Closed = 5
    }
    /// <summary>
    /// Passed is 1 here as Pass is in Results, but Failed is 3 here and 0 there, so only the
    /// passing value survives a cast between the two.
    /// </summary>
    public enum Status
    {
        Passed = 1,
        Pending = 2,
        Failed = 3
    }
    public enum FileType
    {
        Image = 1,
        Audio = 2,
        Video = 3,
        File = 4
    }
    public enum Severity
    {
        Low = 1,
        Moderate = 2,
        Major = 3,
        Critical = 4
    }
    /// <summary>
    /// Ranks match Severity's numeric values, so sorting by the rank orders Critical (4) above Low
    /// (1) just as sorting by Severity does.
    /// </summary>
    public enum SeveritySortingRank
    {
        Critical = 4,
        Major = 3,
        Moderate = 2,
        Low = 1
    }
    /// <summary>
    /// Pass has no explicit value and follows Fail, so it is 1; the values mirror a boolean pass
    /// flag.
    /// </summary>
    public enum Results
    {
        Fail = 0,
        Pass
    }

    /// <summary>
    /// Members after one_time count up from 1, so daily is 2 and weekly is 8; the numbers do not
    /// follow period length, so inserting or reordering members changes every later value.
    /// </summary>
    public enum Frequency
    {
        one_time = 1,
        daily,
        monthly,
        half_yearly,
        yearly,
        quarterly,
        fortnightly,
        weekly,
    }

    /// <summary>
    /// Escalation has no explicit value and follows Immediate, so it is 2.
    /// </summary>
    public enum EscalateType
    {
        Immediate = 1,
        Escalation,

    }



    /// <summary>
    /// Resolved and MaxLevelReached follow Pending = 1, so they are 2 and 3; no member is 0.
    /// </summary>
    public enum EscalationStatus
    {
        Pending = 1,
        Resolved,
        MaxLevelReached
    }

    /// <summary>
    /// This enum and PortalNotificationType share the same names and values (email is 2, call_out
    /// is 5), so a cast between them keeps the channel.
    /// </summary>
    public enum EscalateNotificationType
    {
        push_notification = 1,
        email,
        whats_app,
        sms,
        call_out
    }
       public enum PortalNotificationType
    {
        push_notification = 1,
        email,
        whats_app,
        sms,
        call_out
    }


    /// <summary>
    /// This order ranks email first and leaves out call_out, so its values differ from
    /// PortalNotificationType and must not be cast across.
    /// </summary>
    public enum PortalNotificationTypeSortingRank
    {
        email = 1,
        push_notification,
        sms,
        whats_app
    }

    /// <summary>
    /// other follows image = 1, so it is 2; no member is 0.
    /// </summary>
    public enum PortalNotificationFileType
    {
        image = 1,
        other
    }

    /// <summary>
    /// video_file follows video_url = 1, so it is 2.
    /// </summary>
    public enum PortalNotificationVideoType
    {
        video_url = 1,
        video_file,
    }
    
    /// <summary>
    /// Only Open is set explicitly; the rest follow in order (Closed is 3, ExtensionRequested is
    /// 7), so new members belong at the end.
    /// </summary>
    public enum IncidentStatus
    {
        Open = 1,
        Resolved,
        Closed,
        Assigned,
        Rejected,
        Validated,
        ExtensionRequested,
        Pending,
        PendingWithUser,
        InProgress,
        InProgressWithOthers,
        Overdue,
        Published,
        PartiallyCompleted
    }

    /// <summary>
    /// Inactive is 0, so a default RecordStatus is Inactive; LocationRecordStatus uses the same
    /// pair of numbers.
    /// </summary>
    public enum RecordStatus
    {
        Active = 1,
        Inactive = 0
    }

    /// <summary>
    /// ReadNotification and IsRead both put unread at 0 and read at 1, so a cast between them keeps
    /// the meaning.
    /// </summary>
    public enum ReadNotification
    {
        NotRead = 0,
        Read = 1
    }

    public enum PasswordResetStatus
    {
        Pending = 1,
        Completed = 2,
        Expired = 3
    }

    /// <summary>
    /// External is another name for Contractor, so both are 2, and turning 2 into text may give
    /// either name.
    /// </summary>
    public enum PatientType
    {
        Employee = 1,
        Contractor = 2,
        Visitor = 3,
        // The health report of a patient from outside the organisation (a contractor's worker).
        External = Contractor
    }

    public enum ReportedByType
    {
        Employee = 1,
        Contractor = 2,
        Visitor = 3,
        OtherCompany = 4
    }

    /// <summary>
    /// NotSigned is 0, so an unset signature status reads as not signed.
    /// </summary>
    public enum SignatureStatus
    {
        NotSigned = 0,
        Signed = 1
    }

    public enum IsRead
    {
        UnRead = 0,
        Read = 1
    }
    
    /// <summary>
    /// No member is 0, so an unset Gender holds a number with no name.
    /// </summary>
    public enum Gender
    {
        Male = 1,
        Female = 2
    }

    public enum LocationRecordStatus
    {
        Active = 1,
        Inactive = 0
    }

    /// <summary>
    /// No is 0 and Pending is 2, so an unset response reads as No rather than Pending.
    /// </summary>
    public enum UserResponse
    {
        No = 0,
        Yes = 1,
        Pending = 2
    }

    public enum QuestionType
    {
        FREETEXT = 1,
        MCQ = 2
    }

    public enum SectionTypes
    {
        Checkbox = 1,
        Radiobutton = 2,
        File = 3,
        Matrix = 4,
        PtwDetails = 5
    }

    public enum PaymentType
    {
        PayPal = 1,
        Cash = 2
    }

    public enum InvoiceStatus
    {
        Pending = 1,
        Paid = 2
    }

    /// <summary>
    /// Category_1 and Category_2 take 4 and 5, above High (3), so sorting or comparing by number
    /// places them after High.
    /// </summary>
    public enum Priority
    {
        Low = 1,
        Medium = 2,
        High = 3,
        Category_1 = 4,
        Category_2 = 5
    }

    /// <summary>
    /// NotReturned is 0, so an unset value reads as not returned.
    /// </summary>
    public enum ReturnedStatus
    {
        NotReturned = 0,
        Returned = 1,
        Damaged = 2,
        Rejected = 3,
        Requested = 4,
    }

    /// <summary>
    /// Keys count from 0, so CRM_URL is 0 and CRM_USER_PASSWORD is 2.
    /// </summary>
    public enum IntegrationKeys
    {
        CRM_URL = 0,
        CRM_USER_NAME = 1,
        CRM_USER_PASSWORD = 2
    }

    public enum IntegrationType
    { Dynamics = 1 }


    /// <summary>
    /// Neither member is 0, so a default SyncStatus is neither synced nor in error.
    /// </summary>
    public enum SyncStatus
    { 
       Synced =1,
       Error =2, }


    public enum IsEntityCreated
    {
        Created = 1,
        NotCreated = 0
    }

    /// <summary>
    /// Disable is 0, so an unset preference reads as disabled.
    /// </summary>
    public enum OrganisationPreference
    {
        Enable = 1,
        Disable = 0,
    }

    public enum VersionType
    { 
        Data = 1,
        Module =2,
        V2 = 3,
        organisation_config = 4,
        LibraryVersion = 5,
        RiskAssessment_Types = 6
    }
    

    /// <summary>
    /// Inactive is 0, so an unset credential status reads as Inactive rather than Healthy.
    /// </summary>
    public enum IotCredentialStatus
    { 
        Inactive =0,
        Healthy =1
    }

    /// <summary>
    /// Success, Fail and Error carry 0, 1 and 2 here exactly as in
    /// EntityWorkflowStateResponseStatus, so a cast between the two keeps the status.
    /// </summary>
    public enum IotConnectorResponseStatus
    { 
        Success = 0,
        Fail =1,
        Error = 2
    }
    /// <summary>
    /// ADMIN_PANEL and Portal are 1, PwaAppSelfOnboarding is 2 and Api is 4, so HealthModule (3) is
    /// the only source with a single name.
    /// </summary>
    public enum UserCreationSource
    {
        WebPortal = 1,
        PWARegistration = 2,
        HealthModule = 3,
        System = 4,
        // Names the API gives the same sources.
        ADMIN_PANEL = WebPortal,
        Portal = WebPortal,
        PwaAppSelfOnboarding = PWARegistration,
        Api = System,
    }

    /// <summary>
    /// Planned is 0, so an unset course status reads as Planned; Completed is 1 while InProgress is
    /// 4, so a greater number does not mean further along.
    /// </summary>
    public enum ParticipantCourseStatus
    {
        Planned = 0,
        Completed = 1,
        Nominated = 2,
        NotStarted = 3,
        InProgress = 4,
        Incomplete = 5,
    }

    /// <summary>
    /// Members without explicit values number from 0 in declaration order, so OrganisationShortCode
    /// is 0 and FiveDigitSerialNumber is 5; moving a member changes its index.
    /// </summary>
    public enum QualityManagementV2UidAttribute
    {

       OrganisationShortCode,
        SiteShortCode,
        CategoryShortCode,
        CurrentYear,
        QUALITY_MANAGEMENT_V2_SSC,
        FiveDigitSerialNumber,
    }

    /// <summary>
    /// The serial number is 4 and the SSC member 5 here, the reverse of
    /// QualityManagementV2UidAttribute, where the SSC member is 4 and the serial 5.
    /// </summary>
    public enum SafetyCommitteeMeetingUidAttribute
    {

       OrganisationShortCode,
        SiteShortCode,
        SafetyCommitteeMeetingTypeShortCode,
        CurrentYear,
        FiveDigitSerialNumber,
        SafetyCommitteeMeeting_SSC
    }

    /// <summary>
    /// LotoDevicesUidAttribute and ReportsV2UidAttribute follow the same order as
    /// SafetyCommitteeMeetingUidAttribute: type short code 2, year 3, serial 4, SSC member 5.
    /// </summary>
    public enum LotoDevicesUidAttribute
    {

       OrganisationShortCode,
        SiteShortCode,
        LotoDevicesTypeShortCode,
        CurrentYear,
        FiveDigitSerialNumber,
        LotoDevices_SSC
    }

    public enum ReportsV2UidAttribute
    {

       OrganisationShortCode,
        SiteShortCode,
        ReportsV2TypeShortCode,
        CurrentYear,
        FiveDigitSerialNumber,
        ReportsV2_SSC
    }

    /// <summary>
    /// The comment entity enums start at 1 and have no 0 member, so a default value matches no
    /// entity kind.
    /// </summary>
    public enum InspectionCommentEntityType
    {
        Inspection = 1,
        InspectionType = 2,
    }
    public enum InspectionUserRelationType
    {
        Creator = 1,
        Inspector = 2,
    }

    /// <summary>
    /// Clarification adds a third kind at 3, which the work permit, task and library comment enums
    /// do not have.
    /// </summary>
    public enum MocCommentEntityType
    {
        Moc = 1,
        MocCategory = 2,
        Clarification = 3,
    }
    /// <summary>
    /// Pending is 0, so a clarification status left unset reads as pending.
    /// </summary>
    public enum MocClarificationStatusEnum
    {
        Pending = 0,
        Clarified = 1
    }

    /// <summary>
    /// Approved is 0, so an approver status left unset reads as Approved, not as awaiting a
    /// decision; NotApproved is 2.
    /// </summary>
    public enum MocApproverStatus
    {
        Approved = 0,
        SeekClarification = 1,
        NotApproved = 2
    }

    public enum WorkPermitCommentEntityType
    {
        WorkPermit = 1,
        WorkPermitCategory = 2,
    }
    public enum WorkPermitClarificationStatusEnum
    {
        Pending = 0,
        Clarified = 1
    }

    /// <summary>
    /// Same numbers as MocApproverStatus, so a cast between the two keeps the decision; an unset
    /// value again reads as Approved.
    /// </summary>
    public enum WorkPermitApproverStatus
    {
        Approved = 0,
        SeekClarification = 1,
        NotApproved = 2
    }


    public enum SafetyKaizenClarificationStatusEnum
    {
        Pending = 0,
        Clarified = 1
    }

    /// <summary>
    /// Same three values as the MOC and work permit approver enums, with Approved at 0.
    /// </summary>
    public enum SafetyKaizenApproverStatus
    {
        Approved = 0,
        SeekClarification = 1,
        NotApproved = 2
    }

    /// <summary>
    /// Only Approved is set; Pending, PreApproved and Rejected follow as 2, 3 and 4, and no member
    /// is 0.
    /// </summary>
    public enum VisitStatus
    {
        Approved = 1,
        Pending,
        PreApproved,
        Rejected
    }

    /// <summary>
    /// Hidden is 0, so an unset visibility reads as hidden.
    /// </summary>
    public enum VisibilityStatus
    {
        Hidden = 0,
        Visible = 1,
    }
   
    /// <summary>
    /// Audit_Log is 3, a third entity kind beside the incident and its category.
    /// </summary>
    public enum IncidentManagementIncidentCommentEntityType
    {
        IncidentManagementIncident = 1,
        IncidentManagementIncidentCategory = 2,
        Audit_Log = 3,
    }

    public enum RiskAssessmentCommentEntityType
    {
        RiskAssessment = 1,
        RiskAssessmentType = 2,
    }

    public enum SafetyKaizenCommentEntityType
    {
        SafetyKaizen = 1,
        SafetyKaizenCategory = 2,
    }
    /// <summary>
    /// Here CategoryShortCode comes before SiteShortCode, unlike most other Uid attribute enums, so
    /// index 1 means category in this enum.
    /// </summary>
    public enum InvestigationsUidAttribute
    {
        OrganisationShortCode,
        CategoryShortCode,
        SiteShortCode,
        CurrentYear,
        INV_SSC,
        FiveDigitSerialNumber
    }

    /// <summary>
    /// Unlike InvestigationsUidAttribute, this enum has no SiteShortCode, so CurrentYear is 2 and
    /// the serial 4.
    /// </summary>
    public enum InvestigationUidAttribute
    {
        OrganisationShortCode = 0,
        CategoryShortCode = 1,
        CurrentYear = 2,
        IR_SSC = 3,
        FiveDigitSerialNumber = 4
    }

    public enum InvestigationCommentEntityType
    {
        Investigation = 1,
        InvestigationCategory = 2,
        InvestigationHistory = 3,
    }

    public enum TaskCommentEntityType
    {
        Task = 1,
        TaskCategory = 2,
    }

    /// <summary>
    /// The ticket and library enums put the SSC member at 4 and the serial last at 5, both by
    /// declaration order.
    /// </summary>
    public enum TicketUidAttribute
    {
        OrganisationShortCode,
        SiteShortCode,
        TicketCategoryShortCode,
        CurrentYear,
        T_SSC,
        FiveDigitSerialNumber
    }

    public enum LibraryCommentEntityType
    {
        LibraryDocument = 1,
        LibraryCategory = 2,
    }

    public enum LibraryUidAttribute
    {
        OrganisationShortCode,
        SiteShortCode,
        LibraryCategoryShortCode,
        CurrentYear,
        L_SSC,
        FiveDigitSerialNumber
    }

    /// <summary>
    /// LevelOne is 0, so an unset approver level reads as LevelOne; the incident and safety kaizen
    /// level enums use the same pair.
    /// </summary>
    public enum InvestigationApproverLevel
    {
        LevelOne = 0,//initiator
        LevelTwo = 1,
    }

    public enum IncidentApproverLevel
    {
        LevelOne = 0,//initiator
        LevelTwo = 1,
    }

    /// <summary>
    /// Role, User, Organisation and Department follow LevelTwo = 1 without explicit values, so they
    /// are 2 to 5; adding a level before them shifts these numbers.
    /// </summary>
    public enum RiskAssessmentApproverLevel
    {
        LevelOne = 0,//initiator
        LevelTwo = 1,
        Role,
        User,
        Organisation,
        Department,
    }

    public enum SafetyKaizenApproverLevel
    {
        LevelOne = 0,//initiator
        LevelTwo = 1,
    }
    /// <summary>
    /// Values follow declaration order from Approved = 1 to Abandoned = 22;
    /// WorkPermitStatusDisplayName relies on the same numbers.
    /// </summary>
    public enum WorkPermitStatus
    {
        Approved = 1,
        Issued,
        Requested,
        Reviewed,
        Rejected,
        Closed,
        Cancelled,
        ReApproved,
        ExtRequested,
        ExtIssued,
        ExtReviewed,
        ExtApproved,
        ExtRejected,
        ValidationRequested,
        ValidationRejected,
        TemporarilySuspended,
        ValidationIssued,
        ValidationApproved,
        PendingClosure,
        StartWork,
        RequestAgain,
        Abandoned,
        /// <summary>
        /// Live, Extended and Pending are the values of the client-level listing's ptw_status
        /// (PtwRepo.GetPtw), which groups permits that way.
        /// </summary>
        Live,
        /// <summary>
        /// Live is 23, Extended 24 and Pending 25, after Abandoned = 22; none of the three has a
        /// member in WorkPermitStatusDisplayName.
        /// </summary>
        Extended,
        Pending
    }
    /// <summary>
    /// Values equal WorkPermitStatus up to 19 and Abandoned is 22; 20 and 21 (StartWork,
    /// RequestAgain) have no display member, so a cast from those yields an unnamed value.
    /// </summary>
    public enum WorkPermitStatusDisplayName
    {
        Approved = 1,
        Issued = 2,
        Requested = 3,
        Reviewed = 4,
        Rejected = 5,
        Closed = 6,
        Cancelled = 7,
        Re_Approved = 8,
        Ext_Requested = 9,
        Ext_Issued = 10,
        Ext_Reviewed = 11,
        Ext_Approved = 12,
        Ext_Rejected = 13,
        Validation_Requested = 14,
        Validation_Rejected = 15,
        Temporarily_Suspended = 16,
        Validation_Issued = 17,
        Validation_Approved = 18,
        Pending_Closure = 19,
        Abandoned = 22
    }
    /// <summary>
    /// These are the extension subset of WorkPermitStatus and keep its numbers 9 to 13, so casts
    /// between the two enums hold.
    /// </summary>
    public enum PTWTertiaryStatus
    {
        ExtRequested = 9,
        ExtIssued = 10,
        ExtReviewed = 11,
        ExtApproved = 12,
        ExtRejected = 13,
    }
    /// <summary>
    /// Display names keep the numbers 9 to 13 of PTWTertiaryStatus and of the Ext_ members of
    /// WorkPermitStatusDisplayName, so casts among the three hold.
    /// </summary>
    public enum PTWTertiaryStatusDisplayName
    {
        Ext_Requested = 9,
        Ext_Issued = 10,
        Ext_Reviewed = 11,
        Ext_Approved = 12,
        Ext_Rejected = 13,
    }
    /// <summary>
    /// Values run from Draft = 1 to Revert = 7; the investigation status enum shares Draft to
    /// Validated at 1 to 3 but puts FinalReportRelease at 4, where this enum has FIRReleased, and
    /// Revert at 5.
    /// </summary>
    public enum IncidentManagementStatusEnum
    {
        Draft = 1,
        Submit,
        Validated,
        FIRReleased,
        InvestigationInProgress,
        FinalReportReleased,
        Revert,
    }
    public enum IncidentManagementInvestigationStatusEnum
    {
        Draft = 1,
        Submit,
        Validated,
        FinalReportRelease,
        Revert
    }
    /// <summary>
    /// NA is 0, the default; Draft to Cancel take 1 to 6 as in MocStatusEnum, so casts between the
    /// two hold for those six, and ExtensionReject ends at 12.
    /// </summary>
    public enum WorkPermitStatusEnum
    {
        NA = 0,
        Draft = 1,
        Submit,
        PartiallyApprove,
        Clarify,
        Approve,
        Cancel,
        Reject,
        Close,
        ExtensionRequest,
        ExtensionPartiallyApprove,
        ExtensionApprove,
        ExtensionReject,
        }
    /// <summary>
    /// Inspect is 1, so by declaration order Planned is 5, Draft 6 and Closed 8.
    /// </summary>
    public enum InspectionStatusEnum
    {
        Inspect = 1,
        Approve,
        Reject,
        Verify,
        Planned,
        Draft,
        Completed,
        Closed,
    }

/// <summary>
/// Values run from Draft = 1, so Cancel is 6.
/// </summary>
public enum MocStatusEnum
{
    Draft = 1,
    Submit,
    PartiallyApprove,
    Clarify,
    Approve,
    Cancel
}

    public enum MocUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        MocTypeShortCode = 2,
        CurrentYear = 3,
        M_SSC = 4,
        FiveDigitSerialNumber = 5
    }

    /// <summary>
    /// MOC_SSC is first here, so it is 0 and OrganisationShortCode is 1, unlike MocUidAttribute.
    /// </summary>
    public enum MocV2UidAttribute
    {
        MOC_SSC,
        OrganisationShortCode,
        SiteShortCode,
        CategoryShortCode,
        CurrentYear,
        FiveDigitSerialNumber,
    }

    public enum InspectionUidAttribute
    {
       OrganisationShortCode = 0,
        SiteShortCode =1,
        InspectionTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        I_SSC = 5
    }

    public enum WorkPermitUidAttribute
    {
        OrganisationShortCode=0, 
        SiteShortCode = 1,
        CategoryShortCode=2,  
        CurrentYear=3,
        WP_SSC=4, 
        FiveDigitSerialNumber=5
    }

    public enum InventoryUidAttribute
    {
        OrganisationShortCode,
        SiteShortCode,
        InventoryTypeShortCode,
        CurrentYear,
        FiveDigitSerialNumber,
        INV_SSC
    }

    /// <summary>
    /// Values run from Draft (1) to Rejected (4); no member is 0.
    /// </summary>
    public enum SafetyKaizenStatusEnum
    {
        Draft = 1,
        Open,
        Validated,
        Rejected,
    }
    /// <summary>
    /// PTWJobDesignation and JobDesignation give each role the same number, 1 to 4, but spell the
    /// first Requester and Requestor, so parsing that name succeeds only against the enum that uses
    /// that spelling.
    /// </summary>
    public enum PTWJobDesignation
    {
        Requester = 1,
        Issuer = 2,
        Approver = 3,
        Reviewer = 4,
    }
    public enum JobDesignation
    {
        Requestor = 1,
        Issuer = 2,
        Approver = 3,
        Reviewer = 4
    }
    /// <summary>
    /// Prepared is 1, so Draft is 5, Submitted 6 and PartiallyApproved 7, numbered after Issued
    /// (4).
    /// </summary>
    public enum RiskAssessmentStatusEnum
    {
        Prepared = 1,
        Reviewed,
        Approved,
        Issued,
        Draft,
        Submitted,
        PartiallyApproved
    }

    /// <summary>
    /// Every value is set explicitly, so reordering these members does not change their numbers;
    /// the serial is 4 and the SSC member 5.
    /// </summary>
    public enum PreventiveMaintenanceUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        PreventiveMaintenanceTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        PM_SSC =5
    }

    /// <summary>
    /// Ta_SSC and At_SSC are both placed before the serial number, which therefore sits at 6 and
    /// not 5.
    /// </summary>
    public enum TaskUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        TaskCategoryShortCode = 2,
        CurrentYear = 3,
        Ta_SSC = 4,
        At_SSC = 5,
        FiveDigitSerialNumber = 6,
    }
    public enum KikenYochiTrainingUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        KikenYochiTrainingTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        KikenYochiTraining_SSC = 5
    }
    
    public enum ToolboxTalkUidAttribute
    {
        OrganisationShortCode = 0,
            SiteShortCode = 1,
            ToolboxTalkTypeShortCode = 2,
            CurrentYear = 3,
            FiveDigitSerialNumber = 4,
            ToolboxTalk_SSC = 5
    }
    /// <summary>
    /// The SSC member is 4 and the serial 5 here, the reverse of the enum above, and
    /// ProcessShortCode takes the type slot at 2.
    /// </summary>
    public enum PeriodicHealthCheckupUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        ProcessShortCode = 2,
        CurrentYear = 3,
        PHC_SSC = 4,
        FiveDigitSerialNumber = 5
    }
    public enum NonConformanceReportUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        NonConformanceReportTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        NonConformanceReport_SSC =5
    }

    /// <summary>
    /// Values are implicit and numbered 0 to 5 by position, with IMF_SSC at 4 and the serial at 5.
    /// </summary>
    public enum IncidentManagementIncidentUidAttribute
    {
        OrganisationShortCode,
        SiteShortCode,
        CategoryShortCode,
        CurrentYear,
        IMF_SSC,
        FiveDigitSerialNumber
    }

    public enum LotoExecutionUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        LotoExecutionTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        LotoExecution_SSC = 5
    }

    /// <summary>
    /// The only member is 2, so 0 or 1 matches no device type.
    /// </summary>
    public enum IotDeviceTypes
    {
        MapMyIndiaDevice = 2
    }
    public enum PmcV2UidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        PmcTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        PMC_SSC = 5

    }
    /// <summary>
    /// Next is 0, so a direction that is left unset pages forward.
    /// </summary>
    public enum KeysetDirection
    {
      Next = 0,
      Prev = 1
    }

    /// <summary>
    /// The Hira, Health and Fir enums put the SSC member at 4 and the serial at 5.
    /// </summary>
    public enum HiraUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        HiraTypeShortCode = 2,
        CurrentYear = 3,
        H_SSC = 4,
        FiveDigitSerialNumber = 5

    }
    /// <summary>
    /// Holds only the organisation and site codes, at 0 and 1.
    /// </summary>
    public enum HIRADocumentNumberAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1
    }
    public enum HealthUidAttribute
{
        OrganisationShortCode = 0,
            SiteShortCode = 1,
            HealthTypeShortCode = 2,
            CurrentYear = 3,
            HT_SSC = 4,
            FiveDigitSerialNumber =5

    }
    public enum FirUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        CategoryShortCode = 2,
        CurrentYear = 3,
        FIR_SSC = 4,
        FiveDigitSerialNumber = 5
    }

    /// <summary>
    /// Submit follows Draft = 1 and is 2.
    /// </summary>
    public enum HealthStatusEnum
    {
        Draft = 1,
        Submit
    }

    public enum HealthCheckupEntityType
    {
        HealthCheckup = 1,
        HealthCheckupSetup = 2
    }

    public enum HealthCommentEntityType
    {
       Health = 1,
        HealthType = 2,
    }
    /// <summary>
    /// LastMinuteRiskAssessmentUidAttribute and LMRAUidAttribute carry the same names and numbers,
    /// so a cast between them keeps every member.
    /// </summary>
    public enum LastMinuteRiskAssessmentUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        LastMinuteRiskAssessmentTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        LMRA_SSC = 5
    }
    public enum LMRAUidAttribute {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        LastMinuteRiskAssessmentTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        LMRA_SSC = 5
    }
    /// <summary>
    /// This enum and its V2 agree on values 0 to 5; V2 names slot 2 CategoryShortCode instead of a
    /// type short code and adds CustomPrefix.
    /// </summary>
    public enum SafetyKaizenUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        SafetyKaizenTypeShortCode = 2,
        CurrentYear = 3,
        SK = 4,
        FiveDigitSerialNumber = 5
    }
    public enum SafetyKaizenV2UidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        CategoryShortCode = 2,
        CurrentYear = 3,
        SK = 4,
        FiveDigitSerialNumber = 5,
        /// <summary>
        /// CustomPrefix is 6, one past the serial number, so it is the last index of this enum.
        /// </summary>
        CustomPrefix = 6
    }

    /// <summary>
    /// Values 1 to 3 match push_notification, email and whats_app in PortalNotificationType, so a
    /// cast between them keeps those channels; sms and call_out have no member here.
    /// </summary>
    public enum UserModuleNotificationType
    {
        PushNotification = 1,
        Email = 2,
        Whatsapp = 3
    }
    /// <summary>
    /// NotificationQueueStatus repeats values 1 to 4 but names 3 Processed, and adds Dead as 5.
    /// </summary>
    public enum NotificationStatus
    {
        Pending=1,
        Processing=2,
        Sent=3,
        Failed=4
    }
    public enum NotificationQueueStatus
    {
        Pending = 1,
        Processing = 2,
        Processed = 3,
        Failed = 4,
        Dead = 5
    }
    /// <summary>
    /// CompanyShortCode and JobTypeShortCode both come before the year, so CurrentYear is 4 and
    /// FiveDigitSerialNumber is 6.
    /// </summary>
    public enum PtwUidAttribute
    {
        OrganisationShortCode,
        SiteShortCode,
        CompanyShortCode,
        JobTypeShortCode,
        CurrentYear,
        P_SSC,
        FiveDigitSerialNumber
    }
    public enum PssrEntityType
    {
        PssrHistory =1,
        PssrAttachment=2
    }
    /// <summary>
    /// Draft, Submit and PartiallyApprove are 1 to 3 as in MocStatusEnum, but Approve is 4 here and
    /// 5 there, so a cast between the two shifts approval.
    /// </summary>
    public enum PssrStatusEnum
    {
        Draft=1,
        Submit,
        PartiallyApprove,
        Approve
    }
    /// <summary>
    /// This enum and PssrUidAttribute give each name the same number, with P_SSC at 2, before the
    /// year at 3.
    /// </summary>
    public enum PreStartupSafetyReviewUidAttribute
    {
        OrganisationShortCode,
        SiteShortCode,
        P_SSC,
        CurrentYear,
        FiveDigitSerialNumber
    }
    public enum PssrUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        P_SSC = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4
    }
    public enum InspectionBasedOn
    {
        Asset = 1,
        Process = 2
    }

    /// <summary>
    /// There is no type short code here, so CurrentYear is 2 and the serial 4.
    /// </summary>
    public enum EsgPurchaseUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        CurrentYear = 2,
        ES_SSC = 3,
        FiveDigitSerialNumber = 4
    }

    /// <summary>
    /// The members are const, so their values are compiled into each assembly that uses them; a
    /// changed limit reaches such an assembly only when it is rebuilt.
    /// </summary>
    public static class IncidentValidationConstants
    {
        /// <summary>
        /// Answers are capped at 2048 characters, locations at 100 and addresses at 1000.
        /// </summary>
        public const int AnswersMaxLength = 2048;
        public const int LocationNameMaxLength = 100;
        public const int AddressMaxLength = 1000;
    }

    /// <summary>
    /// OwnOnly is 0, so an unset access level reads as OwnOnly; WorkPermitAccessLevel uses the same
    /// two numbers.
    /// </summary>
    public enum InspectionAccessLevel
    {
        OwnOnly = 0,
        All = 1
    }

    public enum WorkPermitAccessLevel
    {
        OwnOnly = 0,
        All = 1
    }

    /// <summary>
    /// None is 0, so an unset integer field reads as None and not as Disabled (3).
    /// </summary>
    public enum ModulePrivilegesEnum
    {
        None = 0,
        Own = 1,
        All = 2,
        Disabled = 3
    }

    /// <summary>
    /// Constant is 0, so an unset operand type reads as a constant.
    /// </summary>
    public enum OperandType
    {
        Constant = 0,
        Variable = 1
    }

    /// <summary>
    /// Each value is the character code of its operator symbol: '+' is 43, '-' 45, '*' 42, '/' 47,
    /// so casting a parsed char gives the member directly.
    /// </summary>
    public enum OperatorType
    {
        Add = 43,
        Subtract = 45,
        Multiply = 42,
        Divide = 47
    }

    public enum PPEEntityType
    {
        PPEIssue = 1,
        PPEItem = 2,
        PpeComment = 3
    }

    /// <summary>
    /// This enum and PpeIssuanceStatus share names under different numbers, e.g. Issued is 1 here
    /// and 3 there and Damaged 7 here and 6 there, so a cast between them changes the status.
    /// </summary>
    public enum PPEIssueStatus
    {
        Issued = 1,
        PartiallyReturned = 2,
        Returned = 3,
        Pending = 4,
        Approved = 5,
        Cancelled = 6,
        Damaged = 7
    }

    public enum PpeIssuanceStatus
    {
        Requested = 1,
        Approved = 2,
        Issued = 3,
        Rejected = 4,
        Returned = 5,
        Damaged = 6,
        PartiallyReturned = 7
    }

    public enum PpeIssuanceV2UidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        PpeIssuanceV2TypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        PpeIssuanceV2_SSC = 5
    }

    /// <summary>
    /// CheckValue is 6, one past the SSC member, which makes it the last value.
    /// </summary>
    public enum PpeItemsUidAttribute
    {
        OrganisationShortCode = 0,
        SiteShortCode = 1,
        PpeItemsTypeShortCode = 2,
        CurrentYear = 3,
        FiveDigitSerialNumber = 4,
        PpeItems_SSC = 5,
        CheckValue = 6
    }

    /// <summary>
    /// Checked and Unchecked share the values of Yes and No, so Enum.ToString on 1 may return
    /// either name; NA (2) has no checkbox pair.
    /// </summary>
    public enum PtwCheckValues
    {
        No = 0,
        Yes = 1,
        NA = 2,
        Checked = 1,
        Unchecked = 0
    }

    public enum PtwEntityType
    {
        Ptw = 1,
        PtwSetup = 2
    }

    /// <summary>
    /// Pending is 0 here as in WhatsAppMessageStatus, so an unset value reads as pending.
    /// </summary>
    public enum ReminderStatus
    {
        Pending = 0,
        Completed = 1
    }

    /// <summary>
    /// This enum and SafetyKaizenReminderTime carry the same two values, so a cast between them
    /// keeps before and after.
    /// </summary>
    public enum ReminderTime
    {
        BeforeDueDate = 0,
        AfterDueDate = 1
    }

    public enum SafetyKaizenReminderTime
    {
        BeforeDueDate = 0,
        AfterDueDate = 1
    }

    /// <summary>
    /// ROLE_COMMENT is another name for Role, so both are 1.
    /// </summary>
    public enum RolesCommentEntityType
    {
        Role = 1,
        ROLE_COMMENT = Role
    }

    public enum SignatureType
    {
        Section = 1,
        Closure = 2
    }

    public enum SiteEntityType
    {
        Site = 1
    }

    public enum SiteMarkerEntityType
    {
        Ticket = 1,
        PermitToWork = 2
    }

    public enum TaskCategorySource
    {
        User = 1,
        System = 2
    }

    public enum TniCommentEntityType
    {
        Tni = 1,
        TrainingRegister = 2
    }

    /// <summary>
    /// InitialReading is 0, so an unset alert status reads as an initial reading rather than a
    /// raised alert.
    /// </summary>
    public enum UsageMaintenanceAlertStatus
    {
        InitialReading = 0,
        Raised = 1,
        ReminderAlert = 2
    }

    /// <summary>
    /// Whatsapp is another name for WhatsApp, so either spelling parses to 2; PortalLogin is set to
    /// 3 explicitly.
    /// </summary>
    public enum UserConsentMedium
    {
        Email = 1,
        WhatsApp = 2,
        Whatsapp = WhatsApp,
        PortalLogin = 3,
    }

    /// <summary>
    /// Pending is 1 here, so a default UserConsentStatus holds 0, which has no name.
    /// </summary>
    public enum UserConsentStatus
    {
        Pending = 1,
        Approved = 2,
        Rejected = 3
    }

    public enum WhatsAppMessageStatus
    {
        Pending = 0,
        Completed = 1,
        TimedOut = 2
    }
}
