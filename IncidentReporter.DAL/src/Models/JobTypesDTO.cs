/*
 * Pairs a job type id with its name.
 */
namespace IncidentReporter.DAL.Models
{
   public class JobTypesDTO
    {
        public int JobTypeId { get; set; }
        public string JobTypeName { get; set; }
    }
}
