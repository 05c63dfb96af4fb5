/*
 * Pairs an optional section id with a check id; data only.
 */
namespace IncidentReporter.DAL.Models.DTOs
{
    public sealed class CrossSiteVisibilityCheck
    {
        public int? SectionId { get; set; }
        public string CheckId { get; set; }
    }
}
