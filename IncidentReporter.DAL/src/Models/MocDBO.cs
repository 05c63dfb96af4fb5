namespace IncidentReporter.DAL.Models
{
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using Newtonsoft.Json.Linq;
	using System;

	/// <summary>
	/// Model showing Moc status's table schema.
	/// </summary>
	public class MocStatusDTO
    {
        /// <summary>
        /// Gets or sets Name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets StatusDescription.
        /// </summary>
        public string StatusDescription { get; set; }
    }

    /// <summary>
    /// Model showing Moc status's table schema.
    /// </summary>
    public class MocDBO
    {
        /// <summary>
        /// Gets or sets ID.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets OrganisationId.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets Name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets StatusDescription.
        /// </summary>
        public string StatusDescription { get; set; }

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets CreatedBy.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets ModifiedOn.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets ModifiedBy.
        /// </summary>
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets Uid.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Gets or sets SiteId.
        /// </summary>
        public int? SiteId { get; set; }

        /// <summary>
        /// Gets or sets Location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets DepartmentId.
        /// </summary>
        public int DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets InitiatedBy.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets MocStatusId.
        /// </summary>
        public int MocStatusId { get; set; }

        /// <summary>
        /// Gets or sets ChecksJson.
        /// </summary>
        public string ChecksJson { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether status is excluded.
        /// </summary>
        public bool ExcludeStatus { get; set; }

        /// <summary>
        /// Gets or sets InitiatedByName.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Gets or sets SiteName.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets DepartmentName.
        /// </summary>
        public string DepartmentName { get; set; }

        /// <summary>
        /// Gets or sets CategoryName.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets Clarification.
        /// </summary>
        public string Clarification { get; set; }

        /// <summary>
        /// Gets or sets Answer.
        /// </summary>
        public string Answer { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets Associated PSSR Id.
        /// </summary>
        public int? AssociatedPssrId { get; set; }
    }

    /// <summary>
    /// Model to return list of statuses.
    /// </summary>
    public class MocStatusListDTO
    {
        /// <summary>
        /// Gets or sets Statuses.
        /// </summary>
        public List<MocDBO> Statuses { get; set; }
    }

    /// <summary>
    /// Model showing Moc Request's table schema.
    /// </summary>
    public class MocRequestDBO
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets Uid.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Gets or sets OrganisationId.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets SiteId.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets Location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets DepartmentId.
        /// </summary>
        public int DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets InitiatedBy.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets MocStatusId.
        /// </summary>
        public int MocStatusId { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether modified on.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets CreatedBy.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets ModifiedBy.
        /// </summary>
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets ApproverNamesList.
        /// </summary>
        public List<string> ApproverNamesList { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// Model showing Moc approver's table schema.
    /// </summary>
    public class MocApproverDBO
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets MocId.
        /// </summary>
        public int MocId { get; set; }

        /// <summary>
        /// Gets or sets MimetoRoleId.
        /// </summary>
        public int? MimetoRoleId { get; set; }

        /// <summary>
        /// Gets or sets UserId.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets MocStatusId.
        /// </summary>
        public int MocStatusId { get; set; }

        /// <summary>
        /// Gets or sets ActionDate.
        /// </summary>
        public DateTime? ActionDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether approved.
        /// </summary>
        public bool IsApproved { get; set; }

        /// <summary>
        /// Gets or sets Sequence.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets ApproverLevel.
        /// </summary>
        public ApproverLevel ApproverLevel { get; set; }

        /// <summary>
        /// Gets or sets ApproverLevelString.
        /// </summary>
        public string ApproverLevelString { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether modified on.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets CreatedBy.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets ModifiedBy.
        /// </summary>
        public int ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets UserName.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets MimetoRoleName.
        /// </summary>
        public string MimetoRoleName { get; set; }
    }

    /// <summary>
    /// Mode showing Moc BaseRequestDTO.
    /// </summary>
    public abstract class BaseRequestDTO
    {
        /// <summary>
        /// Gets or sets OrganisationId.
        /// </summary>
        [Required]
        public int OrganisationId { get; set; }
    }

    /// <summary>
    /// Model to handle create Moc request.
    /// </summary>
    public class CreateMocRequestDTO : BaseRequestDTO
    {
        /// <summary>
        /// Gets or sets SiteId.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets Location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets DepartmentId.
        /// </summary>
        [Required]
        public int DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        [Required]
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets MocStatusId.
        /// </summary>
        [Required]
        public int MocStatusId { get; set; }

        /// <summary>
        /// Gets or sets Approvers.
        /// </summary>
        [Required]
        public List<MocApproverRequestDTO> Approvers { get; set; }

        /// <summary>
        /// Gets or sets MocChecks.
        /// </summary>
        [Required]
        public JToken MocChecks { get; set; }

        /// <summary>
        /// Gets or sets InspectionReminders.
        /// </summary>
        public List<MocReminderDTO> InspectionReminders { get; set; }

        /// <summary>
        /// Gets or sets RemindersConfig.
        /// </summary>
        public List<MocReminderDBO> RemindersConfig { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// Model to handle create Moc approvers.
    /// </summary>
    public class MocApproverRequestDTO
    {
        /// <summary>
        /// Gets or sets MimetoRoleId.
        /// </summary>
        public int? MimetoRoleId { get; set; }

        /// <summary>
        /// Gets or sets UserId.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether approved.
        /// </summary>
        public bool IsApproved { get; set; }

        /// <summary>
        /// Gets or sets Sequence.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets ApproverLevel.
        /// </summary>
        public ApproverLevel ApproverLevel { get; set; }
    }

    /// <summary>
    /// Model showing Moc Checks request DTO.
    /// </summary>
    public class MocChecksRequestDTO
    {
        /// <summary>
        /// Gets or sets Sections.
        /// </summary>
        [Required]
        public List<MocSection> Sections { get ; set; }
    }

    /// <summary>
    /// Mode to return Moc Approver repsonse.
    /// </summary>
    public class MocApproverResponseDTO
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets MimetoRoleId.
        /// </summary>
        public int? MimetoRoleId { get; set; }

        /// <summary>
        /// Gets or sets UserId.
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Gets or sets MocStatusId.
        /// </summary>
        public int? MocStatusId { get; set; }

        /// <summary>
        /// Gets or sets UserName.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether approved.
        /// </summary>
        public bool IsApproved { get; set; }

        /// <summary>
        /// Gets or sets Sequence.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets ApproverLevel.
        /// </summary>
        public ApproverLevel ApproverLevel { get; set; }

        /// <summary>
        /// Gets or sets ApproverStatus.
        /// </summary>
        public MocApproverStatus ApproverStatus { get; set; }

        /// <summary>
        /// Gets or sets TotalClarifications, the count of clarifications tied to this approver. It
        /// is a plain int, so it reads 0 both when there are none and when the value was never
        /// filled in.
        /// </summary>
        public int TotalClarifications { get; set; }

        /// <summary>
        /// Gets or sets PendingClarifications, the count of those clarifications still open. Like
        /// the total, it defaults to 0 when unset, so 0 alone does not show that nothing is
        /// pending.
        /// </summary>
        public int PendingClarifications { get; set; }
    }

    /// <summary>
    ///Model showing Get Moc Response.
    /// </summary>
    public class GetMocResponseDTO
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets Uid.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Gets or sets OrganisationId.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets SiteId.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets SiteName.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets Location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets DepartmentId.
        /// </summary>
        public int DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets DepartmentName.
        /// </summary>
        public string DepartmentName { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets CategoryName.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets InitiatedBy.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets InitiatedByName.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Gets or sets MocStatusId.
        /// </summary>
        public int MocStatusId { get; set; }

        /// <summary>
        /// Gets or sets MocStatusName.
        /// </summary>
        public string MocStatusName { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get;set; }

        /// <summary>
        /// Gets or sets Associated PSSR Id.
        /// </summary>
        public int? AssociatedPssrId { get; set; }

        /// <summary>
        /// Gets or sets Checks.
        /// </summary>
        public List<MocCheckResponseDTO> Checks { get; set; }

        /// <summary>
        /// Gets or sets Approvers.
        /// </summary>
        public List<MocApproverResponseDTO> Approvers { get; set; }

        /// <summary>
        /// Gets or sets MocReminders.
        /// </summary>
        public List<MocReminderDTO> MocReminders { get; set; }

        /// <summary>
        /// Gets or sets MocClarifications.
        /// </summary>
        public List<MocClarificationListDTO> MocClarifications { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets PendingWith.
        /// </summary>
        public string PendingWith { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// Model to handle moc history attachments.
    /// </summary>
    public class MocHistoryAttachmentDBO
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Gets or sets EntityType.
        /// </summary>
        public EntityType? EntityType { get; set; }

        /// <summary>
        /// Gets or sets EntityId.
        /// </summary>
        public int? EntityId { get; set; }

        /// <summary>
        /// Gets or sets AttachmentType.
        /// </summary>
        public AttachmentTypeDBO? AttachmentType { get; set; }

        /// <summary>
        /// Gets or sets AttachmentTypeName.
        /// </summary>
        public string AttachmentTypeName { get; set; }

        /// <summary>
        /// Gets or sets Path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets CreatedBy.
        /// </summary>
        public int? CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets Created.
        /// </summary>
        public DateTime? Created { get; set; }

        /// <summary>
        /// Gets or sets FileName.
        /// </summary>
        public string FileName { get; set; }
    }

    /// <summary>
    /// Model to mainting Moc check result.
    /// </summary>
    public class MocCheckDTO : MocCheckDBO
    {
        /// <summary>
        /// Gets or sets Name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets ConfigSchemaString.
        /// </summary>
        public string ConfigSchemaString { get; set; }

        /// <summary>
        /// Gets or sets ConfigSchema.
        /// </summary>
        public CheckTypeConfigSchema ConfigSchema { get; set; }
    }
}
