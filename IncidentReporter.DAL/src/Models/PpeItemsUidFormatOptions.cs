/*
 * Extends InspectionUIDFormatOptions with one extra string, a check id.
 */
namespace IncidentReporter.DAL.Models
{
    public class PpeItemsUidFormatOptions : InspectionUIDFormatOptions
    {
        public string CheckId { get; set; }
    }
}
