/*
 * Holds a latitude and longitude pair as single-precision floats.
 */
namespace IncidentReporter.DAL.Models
{
  public  class LatLongDBO
    {
        public float Lat { get; set; }
        public float Lng { get; set; }
    }
}
