namespace IncidentReporter.DAL.Models
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// To maintain a history of comments/changes made on health records.
    /// </summary>
    public class HealthHistoryDbo
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets HealthId.
        /// </summary>
        public int? HealthId { get; set; }

        /// <summary>
        /// Gets or sets EntityId.
        /// </summary>
        public int EntityId { get; set; }

        /// <summary>
        /// Gets or sets Entity type of the history.
        /// </summary>
        public HealthCommentEntityType EntityType { get; set; }

        /// <summary>
        /// Gets or sets Comments.
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets or sets CreatedBy.
        /// </summary>
        public int? CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets Commented by user id.
        /// </summary>
        public int? CommentedById { get; set; }

        /// <summary>
        /// Gets or sets CreatedByName.
        /// </summary>
        public string CreatedByName { get; set; }

        /// <summary>
        /// Gets or sets Display Name of the creator.
        /// </summary>
        public string CommentedByDisplayName { get; set; }

        /// <summary>
        /// Gets or sets Picture of the creator.
        /// </summary>
        public string CreatedByPicture { get; set; }

        /// <summary>
        /// Gets or sets ModifiedByName.
        /// </summary>
        public string ModifiedByName { get; set; }

        /// <summary>
        /// Gets or sets Comment.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets PastTenseName.
        /// </summary>
        public string PastTenseName { get; set; }

        /// <summary>
        /// Gets or sets Status.
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets HealthAttachments.
        /// </summary>
        public List<HealthCommentAttachmentDbo> HealthAttachments { get; set; }
    }

    /// <summary>
    /// Health comment attachment.
    /// </summary>
    public class HealthCommentAttachmentDbo
    {
        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Gets or sets Attachment's EntityType.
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
    /// Health Type update data set DBO.
    /// </summary>
    public class AuditLogHealthTypeUpdate
    {
        /// <summary>
        /// Gets or sets HealthTypeName.
        /// </summary>
        public string HealthTypeName { get; set; }

        /// <summary>
        /// Gets or sets Sites.
        /// </summary>
        public string Sites { get; set; }

        /// <summary>
        /// Gets or sets Sections.
        /// </summary>
        public JToken Sections { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets Config.
        /// </summary>
        public JObject Config { get; set; }
    }

    /// <summary>
    /// Model which handles create request.
    /// </summary>
    public class CreateHealthRequestDTO : BaseRequestDTO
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
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        [Required]
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusId.
        /// </summary>
        [Required]
        public int HealthStatusId { get; set; }

        /// <summary>
        /// Gets or sets HealthChecks.
        /// </summary>
        public JToken HealthChecks { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets Patient Type. 1 for Person and 2 for Company.
        /// </summary>
        public PatientType PatientType { get; set; }

        /// <summary>
        /// Gets or sets Patient Company Name.
        /// </summary>
        public string PatientCompany { get; set; }

        /// <summary>
        /// Gets or sets Patient Name.
        /// </summary>
        public string PatientName { get; set; }

        /// <summary>
        /// Gets or sets PatientId.
        /// </summary>
        public int? PatientId { get; set; }

        /// <summary>
        /// Gets or sets SupervisorId.
        /// </summary>
        public int? SupervisorId { get; set; }

        /// <summary>
        /// Gets or sets TypeOfIllnessId.
        /// </summary>
        public int? TypeOfIllnessId { get; set; }

        /// <summary>
        /// Gets or sets ProcessListIds.
        /// </summary>
        public List<int> ProcessListIds { get; set; }

        /// <summary>
        /// Gets or sets user's details.
        /// </summary>
        public ContractorUserDTO UserDetails { get; set; }

        /// <summary>
        /// Gets or sets PatientCompanyId.
        /// </summary>
        public int? PatientCompanyId { get; set; }
    }

    /// <summary>
    ///  Model showing Health Request's table schema.
    /// </summary>
    public class HealthRequestDBO : HealthExtendedDBO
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
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets InitiatedBy.
        /// </summary>
        public int InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusId.
        /// </summary>
        public int HealthStatusId { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets ModifiedOn.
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
        public int Status { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets PatientCompanyId.
        /// </summary>
        public int? PatientCompanyId { get; set; }
    }

    /// <summary>
    /// Model showing Health Request's short codes for organisation,  site and process.
    /// </summary>
    public class HealthShortCodesDTO
    {
        /// <summary>
        /// Gets or sets organisation short code for custom UID generation.
        /// </summary>
        public string OrganisationShortCode { get; set; }

        /// <summary>
        /// Gets or sets site short code for custom UID generation.
        /// </summary>
        public string SiteShortCode { get; set; }

        /// <summary>
        /// Gets or sets health Type short code for custom UID generation.
        /// </summary>
        public string HealthTypeShortCode { get; set; }
    }

    /// <summary>
    ///  Model to get Health Request extended table schema.
    /// </summary>
    public class HealthDBO : HealthExtendedDBO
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
        /// Gets or sets SiteName.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets SiteId.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets Location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets DepartmentName.
        /// </summary>
        public string DepartmentName { get; set; }

        /// <summary>
        /// Gets or sets DepartmentId.
        /// </summary>
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets CategoryName.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusName.
        /// </summary>
        public string HealthStatusName { get; set; }

        /// <summary>
        /// Gets or sets InitiatedByName.
        /// </summary>
        public string InitiatedByName { get; set; }

        /// <summary>
        /// Gets or sets InitiatedById.
        /// </summary>
        public int InitiatedById { get; set; }

        /// <summary>
        /// Gets or sets OrganisationId.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusId.
        /// </summary>
        public int HealthStatusId { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets CreatedOn.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets ModifiedOn.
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
        public int Status { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets HealthChecks.
        /// </summary>
        public string HealthChecks { get; set; }

        /// <summary>
        /// Gets or sets ParsedHealthChecks.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public JToken ParsedHealthChecks { get; set; }

        /// <summary>
        /// Gets or sets EmployeePatientName.
        /// </summary>
        public string EmployeePatientName { get; set; }

        /// <summary>
        /// Gets or sets SupervisorName.
        /// </summary>
        public string SupervisorName { get; set; }

        /// <summary>
        /// Gets or sets ProcessLists.
        /// </summary>
        public List<ProcessListDTO> ProcessLists { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether associate incident been submitted.
        /// </summary>
        public bool IsAssociatedIncidentSubmitted { get; set; }

        /// <summary>
        /// Gets or sets the newly created incident id when its successfully submitted.
        /// </summary>
        public int? AssociatedIncidentId { get; set; }

        /// <summary>
        /// Gets or sets AssociatedIncidentUID.
        /// </summary>
        public string AssociatedIncidentUID { get; set; }
    }

    /// <summary>
    /// Model to handle update request.
    /// </summary>
    public class UpdateHealthRequestDTO : BaseRequestDTO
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
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets CategoryId.
        /// </summary>
        [Required]
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets HealthStatusId.
        /// </summary>
        [Required]
        public int HealthStatusId { get; set; }

        /// <summary>
        /// Gets or sets HealthChecks.
        /// </summary>
        public JToken HealthChecks { get; set; }

        /// <summary>
        /// Gets or sets DueDate.
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Gets or sets Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets Patient Type. 1 for Person and 2 for Company.
        /// </summary>
        public PatientType PatientType { get; set; }

        /// <summary>
        /// Gets or sets PatientId.
        /// </summary>
        public int? PatientId { get; set; }

        /// <summary>
        /// Gets or sets SupervisorId.
        /// </summary>
        public int? SupervisorId { get; set; }

        /// <summary>
        /// Gets or sets TypeOfIllnessId.
        /// </summary>
        public int? TypeOfIllnessId { get; set; }

        /// <summary>
        /// Gets or sets Patient Name.
        /// </summary>
        public string PatientName { get; set; }

        /// <summary>
        /// Gets or sets Patient Company Name.
        /// </summary>
        public string PatientCompany { get; set; }

        /// <summary>
        /// Gets or sets ProcessListIds.
        /// </summary>
        public List<int> ProcessListIds { get; set; }
    }

    /// <summary>
    /// Model mainting the data set
    /// to return audit logs.
    /// </summary>
    public class AuditLogHealthUpdate
    {
        /// <summary>
        /// Gets or sets Site.
        /// </summary>
        public string Site { get; set; }

        /// <summary>
        /// Gets or sets Department.
        /// </summary>
        public string Department { get; set; }

        /// <summary>
        /// Gets or sets Processes.
        /// </summary>
        public string Processes { get; set; }

        /// <summary>
        /// Gets or sets HealthRecordType.
        /// </summary>
        public string HealthRecordType { get; set; }

        /// <summary>
        /// Gets or sets UserType.
        /// </summary>
        public string UserType { get; set; }

        /// <summary>
        /// Gets or sets Patient.
        /// </summary>
        public string Patient { get; set; }

        /// <summary>
        /// Gets or sets Supervisor.
        /// </summary>
        public string Supervisor { get; set; }

        /// <summary>
        /// Gets or sets InitiatedBy.
        /// </summary>
        public string InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets Location.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets Sections.
        /// </summary>
        public List<JToken> Sections { get; set; }

        /// <summary>
        /// Gets or sets TypeOfIllness.
        /// </summary>
        public string TypeOfIllness { get; set; }
    }
}
