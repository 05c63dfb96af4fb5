namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Pairs an MIMETO module id with its name, for KPIs.
    /// </summary>
    public class KpiModuleDto
    {
        public int MimetoModuleId { get; set; }

        public string Name { get; set; }
    }
}
