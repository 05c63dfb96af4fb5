/*
 * Minimal organisation view holding only an id and a name.
 */
namespace IncidentReporter.DAL.Models.DTOs.Admin
{
    public class OrganisationSummaryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
