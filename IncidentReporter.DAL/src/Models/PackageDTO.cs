/*
 * Pairs a package's numeric id with its name.
 */
namespace IncidentReporter.DAL.Models
{
    public class PackageDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
