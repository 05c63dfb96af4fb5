/*
 * Holds a customer complaint configuration snapshot, the stored complaint row, a log snapshot of a
 * complaint, its history rows and an option pair, all as plain properties without logic.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    #region Configuration

    public class AuditLogCustomerComplaintConfigurationDto
    {
        public string Name { get; set; }
        public string Sites { get; set; }
        /// <summary>
        /// Typed as JObject, so only a JSON object fits here, not an array or a single value.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Configuration { get; set; }
    }

    public class CustomerComplaintsDbo
    {
        public int Id { get; set; }
        public string Comments { get; set; }
        public int OrganisationId { get; set; }
        public string SiteName { get; set; }
        public int SiteId { get; set; }
        public int ConfigurationId { get; set; }
        public string ConfigurationName { get; set; }
        public string Uid { get; set; }
        public string ComplaintState { get; set; }
        /// <summary>
        /// The complaint state is held both as text and as a nullable type id, and nothing here
        /// keeps the two in step.
        /// </summary>
        public int? ComplaintStateTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class AuditLogCustomerComplaintDto
    {
        /// <summary>
        /// SiteId and ConfigurationId are nullable here, unlike in CustomerComplaintsDbo, so a
        /// snapshot can lack either.
        /// </summary>
        public int? SiteId { get; set; }
        public string ConfigurationName { get; set; }
        public string SiteName { get; set; }
        public int? ConfigurationId { get; set; }
        public string ComplaintState { get; set; }
        /// <summary>
        /// Assignees appear as an id list and as two text fields, AssignedToDisplay and
        /// AssignedToNames. None of the three is derived from the others here.
        /// </summary>
        public List<int> AssignedTo { get; set; }
        /// <summary>
        /// Typed as object, so Checks accepts any value.
        /// </summary>
        public object Checks { get; set; }
        public string AssignedToDisplay { get; set; }
        public string Comments { get; set; }
        public string AssignedToNames { get; set; }
    }

    public class CustomerComplaintHistoryDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int CustomerComplaintId { get; set; }
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public int ConfigurationId { get; set; }
        public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public int CommentedById { get; set; }
        public string CommentedByDisplayName { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class CustomerComplaintOptionDto
    {
        public int OptionId { get; set; }
        public string OptionText { get; set; }
    }

    #endregion
}
