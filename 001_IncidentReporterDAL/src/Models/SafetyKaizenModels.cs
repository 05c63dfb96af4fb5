using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenCategoryFilterDTO
    {
        public string SearchTerm { get; set; }
        public int? SiteId { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class SafetyKaizenCheckDBO
    {
        public int Id { get; set; }
        public int SafetyKaizenId { get; set; }
        public string Checks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class SafetyKaizenCheckResponseDTO
    {
        public int Id { get; set; }
        public int SafetyKaizenId { get; set; }
        public JToken Checks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class SafetyKaizenReminderDTO
    {
        public string SafetyKaizenUid { get; set; }
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        public int SafetyKaizenReminderTime { get; set; }
    }

    public class SafetyKaizenStatusDBO
    {
        public DateTime ActionDate { get; set; }
        public int ApproverLevel { get; set; }
        public string AttachmentTypeName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string Checks { get; set; }
        public string Comments { get; set; }
        public string ConfigSchemaString { get; set; }
        public string ConfigurationJson { get; set; }
        public string Created { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedByPicture { get; set; }
        public DateTime CreatedOn { get; set; }
        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public string Description { get; set; }
        public DateTime DueDate { get; set; }
        public int EntityId { get; set; }
        public int EntityType { get; set; }
        public int ExcludeStatus { get; set; }
        public string FileName { get; set; }
        public int Id { get; set; }
        public int InitiatedBy { get; set; }
        public string InitiatedByName { get; set; }
        public bool IsApproved { get; set; }
        public string Location { get; set; }
        public int MimetoRoleId { get; set; }
        public string MimetoRoleName { get; set; }
        public int ModifiedBy { get; set; }
        public string ModifiedByName { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public string PastTenseName { get; set; }
        public string Path { get; set; }
        public int Position { get; set; }
        public int SafetyKaizenId { get; set; }
        public int SafetyKaizenStatusId { get; set; }
        public string SafetyKaizenStatusName { get; set; }
        public string SafetyKaizenStatusPastTenseName { get; set; }
        public string Sequence { get; set; }
        public string ShortCode { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int Status { get; set; }
        public int StatusId { get; set; }
        public string Uid { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
    }
}
