namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// DTO for counting active work permits by user ID.
    /// </summary>
    public class ActiveWorkPermitV2ByUserDto
    {
        /// <summary>Count of active Work permits.</summary>
        public int ActiveWorkPermitCount { get; set; }
    }
}
