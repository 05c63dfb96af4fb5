namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Each number is stored in change-log rows to name the record kind, so keep existing values
    /// fixed. New kinds go at the end with the next unused number; the list has no gaps from 1 to
    /// 44.
    /// </summary>
    public enum AuditLogEntityType
    {
        Task = 1,
        TaskStatus = 2,
        TaskCategory = 3,
        InspectionType = 4,
        Audit = 5,
        Moc = 6,
        MocCategory = 7,
        RiskAssessment = 8,
        RiskAssessmentType = 9,
        Pssr = 10,
        Inspection = 11,
        Ptw = 12,
        PtwSetup = 13,
        LibraryCategory = 14,
        LibraryDocument = 15,
        AuditType = 16,
        Department=17,
        Investigation=18,
        InvestigationCategory=19,
        IncidentManagementIncident=20,
        IncidentManagementIncidentCategory=21,
        Site=22,
        Tickets=23,
        Health=24,
        HealthType=25,
        WorkPermit=26,
        WorkPermitCategory=27,
        Asset=28,
        User=29,
        Tni=30,
        Role=31,
        SafetyKaizen=32,
        SafetyKaizenCategory = 33,
        EnergyType=34,
        EsgPurchase=35,
        PpeIssuance=36,
        AssetType=37,
        PPEItem=38,
        PeriodicHealthCheckupType=39,
        Division=40,
        CustomerComplaint = 41,
        PeriodicHealthCheckup = 42,
        Organisation=43,
        CustomerComplaintSetup = 44
    }
}
