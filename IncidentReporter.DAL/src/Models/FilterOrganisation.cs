/*
 * Carries coordinates and a country code used to filter organisations.
 */
namespace IncidentReporter.DAL.Models
{
    public class FilterOrganisation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string CountryCode { get; set; }
    }
}
