namespace IncidentReporter.DAL.Models
{
    /// <summary>A contractor worker by name and company (and employee code), as a batch's contractor participants are matched.</summary>
    public class WorkerCompanyDTO
    {
        public string WorkerName { get; set; }
        public string CompanyName { get; set; }
        public string EmpCode { get; set; }
    }
}
