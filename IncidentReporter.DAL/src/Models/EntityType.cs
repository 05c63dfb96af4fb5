namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Names the kind of record that files or history rows are stored against. Stored rows keep
    /// these numbers, so never renumber them. Add new kinds at the end; values run from 1 to 51
    /// without gaps.
    /// </summary>
    public enum EntityType
    {
        Incidents = 1,
        Divisions = 2,
        Organisations = 3,
        IncidentHistory = 4,
        Assets = 5,
        Notifications = 6,
        IncidentLocations = 7,
        AssetAssociatedDocuments = 8,
        SitesAssociatedDocuments = 9,
        UserAssociatedDocuments = 10,
        Contractors = 11,
        ContractorAssociatedAttachments = 12,
        InspectionTypeAssociatedDocuments = 13,
        Tasks = 14,
        TaskHistory = 15,
        Inspections=16,
        InspectionHistory=17,
        TaskCategoryAssociatedDocuments = 18,
        RiskAssessments = 19,
        RiskAssessmentHistory = 20,
        MocHistory = 21,
        AuditHistory = 22,
        Investigation=23,
        IncidentManagementIncident=24,
        IncidentManagementIncidentHistory=25,
        InvestigationHistory=26,
        BatchAttendance = 27,
        TempTasks = 28,
        WorkPermit=29,
        WorkPermitHistory = 30,
        SafetyKaizenHistory=31,
        EsgPurchase=32,
        AssetHistory=33,
        HealthHistory = 34,
        PeriodicHealthCheckupHistory = 35,
        ActionTrackers = 36,
        LibraryV2 = 37,
        Incident = 38,
        IncidentCompletionAttachments = 39,
        IncidentPositoryCommentsAttachments = 40,
        NearMiss = 41,
        NearMissCompletionAttachments = 42,
        Workplaces = 43,
        RiskAssessment = 44,
        HazardReporting = 45,
        Inspection = 46,
        InspectionResponse = 47,
        RiskAssessmentCompletion = 48,
        HazardReportReplyAttachments = 49,
        IncidentInvestigationAttachments = 50,
        LibraryHistory = 51
    }
}
