/*
 * Gathers the parts exported for a work permit: its details, history entries, extension details,
 * closure checks and category rows. Each part is a separate property, and any of them may be null.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitExportDTO
    {
        public WorkPermitResponseDTO WorkPermitDetails { get; set; } 
        public List<WorkPermitHistoryDBO> WorkPermitHistoryDetails { get; set; }
        public List<WorkPermitExtensionDetailsDTO> WorkPermitExtensionDetails { get; set; }
        public List<WorkPermitSectionCheck> ClosureChecks { get; set; }
        public List<WorkPermitCategoryDBO> WorkPermitCategoryDetails { get; set; }
    }
}
