/*
 * Shapes Fir rows for a listing: one type holds a record's summary fields, and the other wraps a
 * list of them with a count.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.Fir
{
    public class BaseFirResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        public string FirState { get; set; }
        /// <summary>
        /// Nullable, so a record without a state type id gives null rather than 0; FirTimestamp is
        /// nullable in the same way.
        /// </summary>
        public int? FirStateTypeId { get; set; }
        public string ReportedBy { get; set; }
        public DateTime? FirTimestamp { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
    }

    public class GetFirsListDto
    {
        /// <summary>
        /// The list starts as null, and RecordCount is set on its own rather than derived from the
        /// list.
        /// </summary>
        public System.Collections.Generic.List<BaseFirResponseDto> Fir { get; set; }
        public int RecordCount { get; set; }
    }
}
