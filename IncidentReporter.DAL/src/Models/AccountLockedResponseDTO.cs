/*
 * Carries how long a locked account stays locked, as text and as seconds.
 */
namespace IncidentReporter.DAL.Models
{
    public class AccountLockedResponseDTO
    {
        public string LockedUntil { get; set; }
        public int RetryAfterSeconds { get; set; }
    }
}
