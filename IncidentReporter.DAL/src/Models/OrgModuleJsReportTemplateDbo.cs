/*
 * Holds one report template assignment, keyed by organisation, module and category with an
 * optional section, and naming the template by usage, name, id, optional version and file
 * extension.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// DB model for a JS Report template assigned to a module/category combination.
    /// Includes audit fields.
    /// </summary>
    public class OrgModuleJsReportTemplateDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ModuleId { get; set; }
        public int CategoryId { get; set; }
        public int? SectionId { get; set; }
        public string TemplateUsage { get; set; }
        public string TemplateName { get; set; }
        public string TemplateId { get; set; }
        public int? TemplateVersion { get; set; }
        public string FileExtension { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        /// <summary>
        /// New instances start as Active, so a row built in code without setting Status counts as
        /// active.
        /// </summary>
        public RecordStatus Status { get; set; } = RecordStatus.Active;
    }
}
