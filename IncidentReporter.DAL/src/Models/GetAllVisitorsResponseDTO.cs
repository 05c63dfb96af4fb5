/*
 * Returns visitor rows with a total count that is kept separately from Visitors.Count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class GetAllVisitorsResponseDTO
    {
        public List<VisitorsResponseDTO> Visitors { get; set; }
        public int TotalRecordCount { get; set; }
    }
}
