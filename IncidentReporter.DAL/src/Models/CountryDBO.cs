/*
 * Holds a country's name, code and phone code, with a nullable id.
 */
namespace IncidentReporter.DAL.Models
{
   public class CountryDBO
    {
        public int? Id { get; set; }
        public string CountryName { get; set; }
        public string CountryCode { get; set; }
        public string PhoneCode { get; set; }  
    }
}
