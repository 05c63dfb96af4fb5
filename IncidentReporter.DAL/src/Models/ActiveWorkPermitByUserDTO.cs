/*
 * Holds one integer count of active work permits and nothing else.
 */
namespace IncidentReporter.DAL.Models
{
    public class ActiveWorkPermitByUserDTO
    {
        public int ActiveWorkPermitCount { get; set; }
    }
}
