namespace IncidentReporter.DAL.Models
{
    /// <summary>One KPI line of an organisation's KPI master (user_kpi_master_config).</summary>
    public partial class UserKpiMasterConfigDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int UserKpiMasterId { get; set; }
        public int UserKpiMasterLookupId { get; set; }
        public string Unit { get; set; }
    }
}
