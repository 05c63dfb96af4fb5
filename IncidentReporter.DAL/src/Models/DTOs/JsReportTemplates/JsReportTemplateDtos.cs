/*
 * Data shapes for report templates stored per module and category, with an optional section. One
 * adds a template, one filters a lookup, one returns a stored template with its audit fields, and
 * one updates it.
 */
using System;

namespace IncidentReporter.DAL.Models.DTOs.JsReportTemplates
{
    public class AddJsReportTemplateRequestDto
    {
        public int ModuleId { get; set; }
        public int CategoryId { get; set; }
        public int? SectionId { get; set; }
        public string TemplateUsage { get; set; }
        public string TemplateName { get; set; }
        /// <summary>
        /// A string identifier for the template, separate from the integer Id that the response
        /// type carries.
        /// </summary>
        public string TemplateId { get; set; }
        public int? TemplateVersion { get; set; }
        public string FileExtension { get; set; }
        /// <summary>
        /// A non-nullable enum, so an omitted Status takes the enum's default value.
        /// </summary>
        public RecordStatus Status { get; set; }
    }

    public class GetJsReportTemplatesFilterDto
    {
        /// <summary>
        /// Every filter member is nullable, so any criterion can be left out.
        /// </summary>
        public int? ModuleId { get; set; }
        public int? CategoryId { get; set; }
        public int? SectionId { get; set; }
        public string TemplateUsage { get; set; }
        public RecordStatus? Status { get; set; }
    }

    public class JsReportTemplateResponseDto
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
        public RecordStatus Status { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
    }

    /// <summary>
    /// Has no ModuleId, CategoryId or TemplateUsage, so those values cannot be sent through this
    /// type.
    /// </summary>
    public class UpdateJsReportTemplateRequestDto
    {
        public string TemplateName { get; set; }
        public string TemplateId { get; set; }
        public int? TemplateVersion { get; set; }
        public int? SectionId { get; set; }
        public string FileExtension { get; set; }
        public RecordStatus Status { get; set; }
    }
}
