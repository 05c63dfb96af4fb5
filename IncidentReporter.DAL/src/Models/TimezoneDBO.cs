/*
 * Pairs a timezone id with its region and code strings.
 */
namespace IncidentReporter.DAL.Models
{
    public class TimezoneDBO
    {
        public int Id { get; set; }
        public string TimezoneRegion { get; set; }
        public string TimezoneCode { get; set; }
    }
}
