/*
 * Pairs an owner's numeric id with the name shown for them.
 */
namespace IncidentReporter.DAL.Models
{
    public class OrganisationOwnerDto
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
    }
}
