/*
 * Three safety kaizen shapes: a status DTO with a name and description, a full record row, and a
 * wrapper listing record rows. The row mixes stored ids with display names for site, department,
 * category and initiator, so one object can carry both.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenStatusDTO
    {
        public string Name { get; set; }
        public string StatusDescription { get; set; }
    }

    public class SafetyKaizenDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string StatusDescription { get; set; }
        /// <summary>
        /// A plain integer, kept apart from SafetyKaizenStatusId below; the two fields are not tied
        /// together here.
        /// </summary>
        public int Status { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public string Uid { get; set; }
        /// <summary>
        /// Nullable, so a record may have no site.
        /// </summary>
        public int? SiteId { get; set; }
        public string Location { get; set; }
        public int DepartmentId { get; set; }
        public int CategoryId { get; set; }
        public int InitiatedBy { get; set; }
        public int SafetyKaizenStatusId { get; set; }
        /// <summary>
        /// Unlike the sibling check rows, which use JToken, this holds the checks JSON as a plain
        /// string.
        /// </summary>
        public string ChecksJson { get; set; }
        public bool ExcludeStatus { get; set; }
        public string InitiatedByName { get; set; }
        public string SiteName { get; set; }
        public string DepartmentName { get; set; }
        public string CategoryName { get; set; }
        public DateTime? DueDate { get; set; }
        public string Clarification { get; set; }
        public string Answer { get; set; }
        public string Description { get; set; }
    }

    public class SafetyKaizenStatusListDTO
    {
        /// <summary>
        /// The fully qualified List type is used because this file imports only System.
        /// </summary>
        public System.Collections.Generic.List<SafetyKaizenDBO> Statuses { get; set; }
    }
}
