/*
 * Extends the base activities record with three check payloads typed as object, so each can hold a
 * value of any type.
 */
namespace IncidentReporter.DAL.Models.DTOs.Activities
{
    public class ActivitiesResponseDto : BaseActivitiesResponseDto
    {
        public object Checks { get; set; }
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
    }
}
