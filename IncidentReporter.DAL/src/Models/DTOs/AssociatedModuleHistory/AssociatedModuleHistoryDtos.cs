using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AssociatedModuleHistory
{
    /// <summary>
    /// Represents a single source record that is associated with a target record.
    /// </summary>
    public class AssociatedModuleHistoryDto
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
        public int RecordId { get; set; }
        /// <summary>
        /// DateTime? here, unlike the filters, so a row may have no creation date.
        /// </summary>
        public string Uid { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string Link { get; set; }
        /// <summary>
        /// Nullable; a row may have no site.
        /// </summary>
        public int? SiteId { get; set; }

        // Stores all CompositeRecordIds for the match, allowing the frontend
        // to reconstruct the exact order: source_records[0] -> [1] -> [2]
        public List<int> MatchedCompositeIds { get; set; }
    }

    /// <summary>
    /// Filter parameters for querying associated-module history.
    /// </summary>
    public class AssociatedModuleHistoryFilter
    {
        /// <summary>Source moduleId (e.g. CheckId = 1).</summary>
        public int SourceModuleId { get; set; }

        /// <summary>List of Source recordIds (e.g. Check RecordIds = [123, 456, 789]).</summary>
        public List<int> SourceRecordId { get; set; }

        /// <summary>Target moduleId (e.g. RainyHoursTimelineEntryId = 102).</summary>
        public int TargetModuleId { get; set; }

        /// <summary>
        /// Optional from-date — source-records whose CreatedOn >= From are included.
        /// If null, no lower bound is applied.
        /// </summary>
        public DateTime? From { get; set; }

        /// <summary>
        /// Optional to-date — source-records whose CreatedOn <= To are included.
        /// If null, no upper bound is applied.
        /// </summary>
        public DateTime? To { get; set; }
        /// <summary>
        /// Optional single-site filter; null applies no site restriction.
        /// </summary>
        public int? Site { get; set; }

        /// <summary>
        /// Optional moduleId of the terminal composite module in a TWO-level chain
        /// (e.g. 205 = targetModule_RodIndividualStatus when query is
        ///  source=CheckId-1 → target=RainyHoursTimeLine-102 → composite=205).
        /// When provided, results are grouped by the composite record's
        /// RecordId/UID/Status/CreatedOn instead of the direct target record.
        /// </summary>
        public int? CompositeModuleId { get; set; }

        /// <summary>
        /// A list that narrows the composite level; the shown code does not show it must be set
        /// together with CompositeModuleId.
        /// </summary>
        public List<int> CompositeRecordId { get; set; }

        /// <summary>
        /// Defaults to 1 and 10 when the request leaves them out; nothing here stops 0 or negative
        /// values, and the offset for page 3 at limit 10 would be 20.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageLimit { get; set; } = 10;

        /// <summary>Filter by the CategoryId of the target module records (e.g., categoryId=202). Only applied for target modules 101/102.</summary>
        public int? TargetModuleCategoryId { get; set; }

        /// <summary>Filter by the GUID (CheckId) of the record within a parent module (e.g., checkId="ABC-123"). Only applied for target modules 101/102.</summary>
        public string TargetModuleCheckId { get; set; }

        /// <summary>Filter by the specific RecordId of the direct target module (e.g. recordId=102).</summary>
        public int? TargetModuleRecordId { get; set; }
    }

    /// <summary>
    /// API response wrapper for the associated-module-history endpoint.
    /// </summary>
    public class AssociatedModuleHistoryResponseDto
    {
        /// <summary>
        /// Total across all pages, not the size of Records.
        /// </summary>
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }

        /// <summary>
        /// Sliding window overlaps: [Record 0 items] [Record 1 items] [Record 2 items].
        /// Because downstream tables are physically separated (e.g. RainyHours vs RodIndividual),
        /// these batches will never overlap globally, allowing the UI to seamlessly stitch them
        /// into an infinite scrollable waterfall.
        /// </summary>
        public List<AssociatedModuleHistoryDto> Records { get; set; } = new List<AssociatedModuleHistoryDto>();
        
        /// <summary>
        /// Not initialised, unlike Records, so these can be null when unused.
        /// </summary>
        public List<AssociatedModuleHistoryDto> FirstRecords { get; set; }
        public List<AssociatedModuleHistoryDto> LastRecords { get; set; }

        /// <summary>
        /// When CompositeModuleId was used, identifies the terminal module whose
        /// record properties (RecordId, UID, Status, CreatedOn) populate each row.
        /// </summary>
        public int? CompositeModuleId { get; set; }
    }
}
