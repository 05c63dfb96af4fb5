/*
 * Data shapes for a division and what hangs off it: checklists, escalation steps, field staff and
 * their notification flags. DivisionDBO holds lists of the other types, and FieldStaffDBO holds
 * further FieldStaffDBO entries, so one object can carry a whole tree. The classes only store
 * values, and no member computes, checks or syncs another, so any rule between fields is kept by
 * whatever fills them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class DivisionDBO
    {
        public int? Id { get; set; }
        public string DivisionName { get; set; }
        public int? OrganisationId { get; set; }
        public string PreferredEmails { get; set; }
        public string PreferredPhoneNumbers { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string OrganisationName { get; set; }
        public bool? AnonymousReporting { get; set; }
        public List<CheckListDBO> CheckLists { get; set; }
        public string AssignedToPhoneNumber { get; set; }
        public int? AssignedToID { get; set; }
        public string AssignedToCountryCode { get; set; }
        public List<FieldStaffDBO> FieldStaff { get; set; }
        /// <summary>
        /// The three duplicate-detection values are separate nullable fields; nothing here stops
        /// the proximity or time frame from being set while DuplicateDetection is false or null.
        /// </summary>
        public bool? DuplicateDetection { get; set; }
        public int? DuplicateDetectionLocationProximity { get; set; }
        public int? DuplicateDetectionTimeFrame { get; set; }
        public int? EscalateAfter { get; set; }
        public bool? AssetsEnabled { get; set; }
        public bool? UsersEnabled { get; set; }
        public bool? MediaEnabled { get; set; }
        public bool? IncidentsInGeofenceOnly { get; set; }
        public List<IncidentHistoryAttachmentDBO> DivisionAttachments { get; set; }
        public List<int> DeleteAttachmentIds { get; set; }
        /// <summary>
        /// EscalateConfig and Escalates share the element type EscalateDBO, as CheckLists and
        /// Investigation share CheckListDBO; each list is its own reference, and filling one leaves
        /// the other as it was.
        /// </summary>
        public List<EscalateDBO> EscalateConfig { get; set; }
        public List<EscalateDBO> Escalates { get; set; }
        public List<CheckListDBO> Investigation { get; set; }
        /// <summary>
        /// Unlike the nullable flags around it, SelectAllDivision is a plain bool, so an object
        /// built without it holds false rather than null.
        /// </summary>
        public bool SelectAllDivision { get; set; }
        public bool? PermitAllAppUsers { get; set; }
        public bool? PermitAllFieldStaff { get; set; }
        public string ShortCode { get; set; }
        public List<int> AssetTypeIds { get; set; }
        public List<int> Sites { get; set; }
        public bool? WhatsAppToAppUsers { get; set; }
    }

    public class EscalateDBO
    {
        public int Id { get; set; }
        public int Days { get; set; }
        public int Hrs { get; set; }
        public int Min { get; set; }
        /// <summary>
        /// TotalMins is stored, not derived: setting Days to 1, Hrs to 2 and Min to 30 leaves
        /// TotalMins at whatever it held, which is 0 on a new object.
        /// </summary>
        public int TotalMins { get; set; }
        public int? UserId { get; set; }
        public int? DivisionId { get; set; }
        public string ParentUuid { get; set; }
        public EscalateNotificationType? NotificationType { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// User ids appear both as NotifierUserIds, a list of ints, and as UserIds, one string;
        /// NotificationType is one nullable enum while NotificationTypeIds is a list of strings,
        /// and the class converts between neither pair.
        /// </summary>
        public List<int> NotifierUserIds { get; set; }
        public List<int> DivisionIds { get; set; }
        public List<string> NotificationTypeIds { get; set; }
        public string UserIds { get; set; }
        public bool AssignedToNotification { get; set; }
    }

    public class CheckListDBO
    {
        public int? Id { get; set; }
        public int? DivisionId { get; set; }
        /// <summary>
        /// When DataAnnotations validation runs, a Question longer than 1000 characters fails with
        /// the QUESTION_MAX_LENGTH_EXCEEDED key; a null Question passes this check.
        /// </summary>
        [StringLength(1000, ErrorMessage = "QUESTION_MAX_LENGTH_EXCEEDED")]
        public string Question { get; set; }
        public int? DisplayOrder { get; set; }
        public RecordStatus? Status { get; set; }
        public bool? IsMandatory { get; set; }
        public bool? MultiSelect { get; set; }
        public QuestionType? QuestionType { get; set; }
        /// <summary>
        /// Options sit in four fixed slots, a count, a string form and a list; NumberOfOptions is
        /// not computed from any of them.
        /// </summary>
        public string Option1 { get; set; }
        public string Option2 { get; set; }
        public string Option3 { get; set; }
        public string Option4 { get; set; }
        public int? NumberOfOptions { get; set; }
        public string OptionsStr { get; set; }
        public List<string> Options { get; set; }
        public CheckListType? CheckListType { get; set; }
    }

    /// <summary>
    /// Inherits every member of UserDBO, so a FieldStaffDBO can be used wherever a UserDBO is
    /// expected.
    /// </summary>
    public class FieldStaffDBO : UserDBO
    {
        public long? FieldStaffId { get; set; }
        public int? DivisionId { get; set; }
        public int? UserId { get; set; }
        public int? IncidentId { get; set; }
        public string FieldStaffName { get; set; }
        public string DivisionName { get; set; }
        public int? ZoomLevel { get; set; }
        public Point Center { get; set; }
        public string CenterText { get; set; }
        public FieldstaffNotificationFlag NotificationFlags { get; set; }
        /// <summary>
        /// ResponsibleDivisions is a public field rather than a property, and each FieldStaffDBO in
        /// it can carry its own such list.
        /// </summary>
        public List<FieldStaffDBO> ResponsibleDivisions;
        public string UserUid { get; set; }
    }

    public class FieldstaffNotificationFlag
    {
        public bool Email { get; set; }
        public bool MobileNumber { get; set; }
        public bool WhatsAppNumber { get; set; }
    }
}
