using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One comment of the energy module's history (energy_history): EntityType is the
    /// EnergyCommentEntityType number of the record kind it belongs to (an energy type or an ESG
    /// purchase); the commenter's name and picture are read with it.
    /// </summary>
    public class EnergyHistoryDBO
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public int EntityType { get; set; }
        public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedByPicture { get; set; }
    }

    /// <summary>
    /// The checks (form answers) of an ESG purchase, kept as JSON in esg_checks.
    /// </summary>
    public class EsgCheckDBO
    {
        public int Id { get; set; }
        public int EsgPurchaseId { get; set; }
        public string Checks { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// The energy type list's filter: the sites a type must be mapped to (any of them), a search
    /// on the name and short code, and the page (1-based) and its size.
    /// </summary>
    public class EnergyTypeFilterDTO
    {
        public List<int> SiteId { get; set; }
        public string SearchTerm { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }
}
