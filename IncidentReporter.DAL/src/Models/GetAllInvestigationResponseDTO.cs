/*
 * Bundles a list of investigation rows with a separate total record count, which is not derived
 * from the list.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class GetAllInvestigationResponseDTO
    {
        public List<InvestigationResponseDBO> Investigations { get; set; }
        public int TotalRecordCount { get; set; }
    }
}
