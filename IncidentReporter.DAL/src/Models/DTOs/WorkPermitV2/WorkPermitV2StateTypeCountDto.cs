namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// Mapping DTO for count of WorkPermit V2 grouped by state type id.
    /// </summary>
    public class WorkPermitV2StateTypeCountDto
    {
        /// <summary>Gets or sets the state type id.</summary>
        public int StateTypeId { get; set; }

        /// <summary>Gets or sets the count of records.</summary>
        public int Count { get; set; }
    }
}
