namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// DTO for creating a renewal WorkPermit V2 record.
    /// </summary>
    public class CreateRenewalWorkPermitV2RequestDto : CreateWorkPermitV2RequestDto
    {
    }
}
