/*
 * Result of a trigger sync: counts of created, updated and disabled configurations, the number of
 * mappings saved, and the id, name and status of each resulting configuration.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.TriggerConfigs
{
    public class SyncTriggerConfigsSummaryDto
    {
        public int CreatedCount { get; set; }

        public int UpdatedCount { get; set; }

        public int DisabledCount { get; set; }

        public int TotalMappingsSaved { get; set; }

        public List<SyncedTriggerResultDto> Triggers { get; set; }
    }

    public class SyncedTriggerResultDto
    {
        public int ConfigId { get; set; }

        public string Name { get; set; }

        public int Status { get; set; }
    }
}
