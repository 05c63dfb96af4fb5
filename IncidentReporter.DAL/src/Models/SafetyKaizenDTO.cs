/*
 * Request, response and form-structure types for SafetyKaizen. A create request carries site,
 * department, category and status ids, the check answers as a raw JSON token, optional reminders,
 * a due date and a description. The checklist form is a tree in which a section holds its checks
 * and each check holds its options, column and row configuration, and signature configuration. The
 * approver request and response shapes each describe one approver, the response adding status and
 * clarification counts. The get response pairs ids with their display names.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class CreateSafetyKaizenRequestDTO : BaseRequestDTO // Extend BaseRequestDTO to Get Base properties
    {

        public int SiteId {get;set;}
        public string Location {get;set;}
        /// <summary>
        /// [Required] on a non-nullable int is always met, since an absent value binds as 0, so
        /// zero passes model validation for each of these ids.
        /// </summary>
        [Required]
        public int DepartmentId {get;set;}
        [Required]
        public int CategoryId {get;set;}
        [Required]
        public int SafetyKaizenStatusId {get;set;}
        /// <summary>
        /// Held as a JToken so any JSON shape binds here; these attributes do not check its
        /// structure.
        /// </summary>
        [Required]
        public JToken SafetyKaizenChecks {get;set;}
        public List<SafetyKaizenReminderDTO> InspectionReminders { get; set; }
        public DateTime? DueDate {get;set;}
        public string Description {get;set;}
    }

    /// <summary>
    /// SafetyKaizenApproverRequestDTO 
    /// </summary>
    public class SafetyKaizenApproverRequestDTO
    {
        public int? MimetoRoleId {get;set;}
        public int UserId {get;set;}
        /// <summary>
        /// Defaults to false, so an approver sent without this field counts as not approved.
        /// </summary>
        public bool IsApproved {get;set;} = false;
        public int Sequence {get;set;}
        public SafetyKaizenApproverLevel SafetyKaizenApproverLevel {get;set;}
    }

    public class SafetyKaizenChecksRequestDTO
    {
        /// <summary>
        /// [Required] fails validation only when the list is null; an empty list still passes.
        /// </summary>
        [Required]
        public List<SafetyKaizenSection> Sections {get;set;}
    }

    public class SafetyKaizenApproverResponseDTO
    {
        public int Id {get;set;}
        public int? MimetoRoleId {get;set;}
        public int UserId {get;set;}
        /// <summary>
        /// Nullable here, unlike on the stored approver row, so a response may omit the status id.
        /// </summary>
        public int? SafetyKaizenStatusId {get;set;}
        public string UserName {get;set;}
        public bool IsApproved {get;set;} = false;
        public int Sequence {get;set;}
        public SafetyKaizenApproverLevel SafetyKaizenApproverLevel {get;set;}
        public SafetyKaizenApproverStatus ApproverStatus {get;set;}
        /// <summary>
        /// Total and pending clarification counts are set separately; this type does not derive one
        /// from the other.
        /// </summary>
        public int TotalClarifications { get; set; }
        public int PendingClarifications { get; set; }
    }
    public class GetSafetyKaizenResponseDTO
    {
        public int Id {get;set;}
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId {get;set;}
        public string SiteName {get;set;}
        public string Location {get;set;}
        public int DepartmentId {get;set;}
        public string DepartmentName {get;set;}
        public int CategoryId {get;set;}
        public string CategoryName {get;set;}
        public int InitiatedBy {get;set;}
        public string InitiatedByName {get;set;}
        public int SafetyKaizenStatusId {get;set;}
        public string SafetyKaizenStatusName {get;set;}
        public DateTime CreatedOn {get;set;}
        public int? AssociatedPssrId { get; set; }
        public List<SafetyKaizenCheckResponseDTO> Checks { get; set; }
        public List<SafetyKaizenReminderDTO> SafetyKaizenReminders { get; set; }
        public DateTime? DueDate {get;set;}
        public string PendingWith { get; set; }
        public string Description {get;set;}
    }

    public class SafetyKaizenHistoryAttachmentDBO
    {
        /// <summary>
        /// Every field is nullable, so a partly filled attachment row is valid at this level.
        /// </summary>
        public int? Id { get; set; }
        public EntityType? EntityType { get; set; }
        public int? EntityId { get; set; }
        public AttachmentTypeDBO? AttachmentType { get; set; }
        public string AttachmentTypeName { get; set; }
        public string Path { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? Created { get; set; }

        public string FileName { get; set; }
    }

    public class SafetyKaizenCheckDTO : SafetyKaizenCheckDBO
    {
        public string Name { get; set; }

        public string ConfigSchemaString { get; set; }
        /// <summary>
        /// The schema is held both as a string and as a CheckTypeConfigSchema, and nothing here
        /// keeps the two consistent.
        /// </summary>
        public CheckTypeConfigSchema ConfigSchema { get; set; }
    }

    public class SafetyKaizenSection
    {
        public int SectionId {get;set;}
        public string SectionName {get;set;}
        public string SectionType {get;set;}
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }
        public int Rank { get; set; }
        public bool AllowAttachments {get;set;}
        /// <summary>
        /// Maps free-form string keys to on/off flags, and this type does not check the keys.
        /// </summary>
        public Dictionary<string, bool> FileUploadControl { get; set; }
        public List<SafetyKaizenSectionCheck> Checks {get;set;}
        public int MandatoryChecksCount { get; set; }

        public List<FileDetail> SectionFiles {get;set;}
    }

    public class SafetyKaizenSectionCheck
    {
        public int Id {get;set;}
        public string Check {get;set;}
        public string Type {get;set;} 
        /// <summary>
        /// Typed as object so a check's answer can hold any value the check type uses.
        /// </summary>
        public Object Value {get;set;}
        /// <summary>
        /// An int rather than a bool, and nothing here limits it to 0 or 1.
        /// </summary>
        public int IsMandatory {get;set;}
        public List<SafetyKaizenCheckOption> CheckOptions {get;set;}
        public SafetyKaizenCheckConfiguration CheckConfiguration {get;set;}
        public SafetyKaizenCheckSignatureConfiguration SignatureConfiguration {get;set;}
    }
    
    public class SafetyKaizenCheckOption
    {
        public int OptionId {get;set;}
        public string OptionText {get;set;}
    }
    
    public class SafetyKaizenInputValidation
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public string CategoryName { get; set; }
        public string StatusName { get; set; }
    }
}
