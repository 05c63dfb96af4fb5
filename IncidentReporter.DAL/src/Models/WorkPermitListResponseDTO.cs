/*
 * Returns a list of work permits along with a separate total record count.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitListResponseDTO
    {
        public List<WorkPermitResponseDTO> WorkPermitList { get; set; }
        public int TotalRecords { get; set; }
    }
}
