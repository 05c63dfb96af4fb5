using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// The inspection fields written into the inspection's history comment when the midnight job
    /// closes a due inspection or creates its follow-up; each value is display text.
    /// </summary>
    public class AuditLogInspectionDTO
    {
        public string Site { get; set; }
        public string Department { get; set; }
        public string InspectionName { get; set; }
        public string AssetType { get; set; }
        public string InspectionType { get; set; }
        public string Status { get; set; }
        public string Asset { get; set; }
        public string NonTelmevoAssets { get; set; }
        public string AssignedTo { get; set; }
        public string DueDate { get; set; }
        public string Area { get; set; }
    }

    /// <summary>
    /// One participant row read from a batch attendance sheet.
    /// </summary>
    public class BatchAttendanceParticipantEmailDto
    {
        public string EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public string Department { get; set; }
        public string CompanyContractor { get; set; }
    }

    /// <summary>
    /// One user to be told of one due inspection, as its creator or its last inspector.
    /// </summary>
    public class UserInspectionMappingDto
    {
        public int UserId { get; set; }
        public InspectionDueTodayResponseDto Inspection { get; set; }
        public InspectionUserRelationType RelationType { get; set; }
    }

    /// <summary>
    /// One batch in the bulk nomination reminder: the batch and its training need identification.
    /// </summary>
    public class BulkBatchPayload
    {
        public int TniId { get; set; }
        public int BatchId { get; set; }
    }
}
