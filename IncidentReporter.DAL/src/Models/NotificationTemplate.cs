/*
 * Data shapes for notification entities and templates in three forms: stored rows, API responses
 * and an upsert request. The stored rows keep Variables as one string, and the response shapes
 * expose it as List<string>. The response for a template list groups the templates held in this
 * model with templates named only by id and name. DateRange is a standalone pair of bounds.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class NotificationEntitiesDbo
    {
        public int Id { get; set; }
        public int ModuleId { get; set; }
        public string EntityType { get; set; }
        /// <summary>
        /// Single string here, while NotificationEntitiesResponseDto carries the same field as a
        /// list of strings.
        /// </summary>
        public string Variables { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class NotificationTemplateDBO
    {
        public int Id { get; set; }
        public int? OrganisationId { get; set; }
        public string EntityType { get; set; }
        public string EventType { get; set; }
        public string Description { get; set; }
        public string Channel { get; set; }
        public string Provider { get; set; }
        public string LocalFilePath { get; set; }
        public string ProviderTemplateSid { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Variables { get; set; }
        public string HtmlPreview { get; set; }
        public string JsReportTemplateId { get; set; }
        public int Version { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// Plain int here, unlike the RecordStatus used on NotificationEntitiesDbo.
        /// </summary>
        public int Status { get; set; }
    }

    public class NotificationEntitiesResponseDto
    {
        public int Id { get; set; }
        public int ModuleId { get; set; }
        public string EntityType { get; set; }
        public List<string> Variables { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Matches NotificationTemplateDBO except that it leaves out LocalFilePath, ProviderTemplateSid
    /// and the timestamps, and holds Variables as a list.
    /// </summary>
    public class NotificationTemplateResponseDto
    {
        public int Id { get; set; }
        public int? OrganisationId { get; set; }
        public string EntityType { get; set; }
        public string EventType { get; set; }
        public string Description { get; set; }
        public string Channel { get; set; }
        public string Provider { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> Variables { get; set; }
        public string HtmlPreview { get; set; }
        public string JsReportTemplateId { get; set; }
        public int Version { get; set; }
        public int Status { get; set; }
    }

    public class JsReportNotificationTemplateDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class NotificationTemplatesResponseDto
    {
        public List<NotificationTemplateResponseDto> NormalTemplates { get; set; }
        public List<JsReportNotificationTemplateDto> JsReportTemplates { get; set; }
    }

    /// <summary>
    /// Has no Id, Version or Status, so the request cannot set those fields.
    /// </summary>
    public class UpsertNotificationTemplateRequestDto
    {
        public int? OrganisationId { get; set; }
        public string EntityType { get; set; }
        public string EventType { get; set; }
        public string Description { get; set; }
        public string Channel { get; set; }
        public string Provider { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Variables { get; set; }
        public string HtmlPreview { get; set; }
        public string JsReportTemplateId { get; set; }
    }

    /// <summary>
    /// Both bounds are non-nullable, so a DateRange that was never set holds DateTime.MinValue for
    /// each.
    /// </summary>
    public class DateRange
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

}
