namespace IncidentReporter.API.Models
{
    /// <summary>A module as the access-control service lists it (TaltetorApiResponse.Data).</summary>
    public class Module
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A role of the access-control service (TaltetorApiResponse and BaseResponseData.MIMETORoles).</summary>
    public class TalteTorRole
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
