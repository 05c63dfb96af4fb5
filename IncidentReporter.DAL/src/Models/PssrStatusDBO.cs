namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One of an organisation's PSSR statuses (pssr_organisation_statuses), in Position order.
    /// </summary>
    public class PssrStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public int Status { get; set; }
    }
}
