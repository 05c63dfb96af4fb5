/*
 * Holds a template id with an optional version; HasReference is true only for a non-blank id. The
 * builder copies both values unchanged into a new reference.
 */
namespace IncidentReporter.API.Helpers
{
    public class JsReportTemplateReference
    {
        public string TemplateId { get; set; }
        public int? Version { get; set; }
        public bool HasReference => !string.IsNullOrWhiteSpace(TemplateId);
    }

    public static class JsReportTemplateConfigHelper
    {
        public static JsReportTemplateReference BuildTemplateReference(
            string templateId,
            int? version = null)
        {
            return new JsReportTemplateReference
            {
                TemplateId = templateId,
                Version = version
            };
        }
    }
}
