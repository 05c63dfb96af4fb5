/*
 * Two enums classify audit log entries by the kind of change made and the kind of record it
 * touched, with every member pinned to an explicit integer.
 */
using System.Web;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Numbering starts at 1, so the enum's default value 0 matches no named member.
    /// </summary>
    public enum AuditLogChangeType
    {
        Created = 1,
        Updated = 2,
        Deleted = 3
    }

    /// <summary>
    /// Explicit numbers keep each member's value unchanged if members are reordered; reusing a
    /// number would make two names share one value.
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
        Department = 17,
        Investigation = 18,
        InvestigationCategory = 19,
        IncidentManagementIncident = 20,
        IncidentManagementIncidentCategory = 21,
        Site = 22,
        Tickets = 23,
        Health = 24,
        HealthType = 25,
        WorkPermit = 26,
        WorkPermitCategory = 27,
        Asset = 28,
        User = 29,
        Tni = 30,
        Role = 31,
        SafetyKaizen = 32,
        SafetyKaizenCategory = 33,
        EnergyType = 34,
        EsgPurchase = 35,
        PpeIssuance = 36,
        AssetType = 37,
        PPEItem = 38,
        PeriodicMedicalCheckupSetup = 39,
        Division = 40
    }
}
