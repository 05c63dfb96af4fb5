/*
 * Maps one precast element: its organisation, optional project and tower, several identifiers,
 * size and quantity figures, planned and actual dates for casting, dispatch and erection with
 * remarks for each, free-form custom attributes, and audit columns with a record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class PrecastElementDbo
    {
        /// <summary>
        /// A long key, unlike the int keys of the other models, so code holding these ids must not
        /// narrow them to int.
        /// </summary>
        public long Id { get; set; }
        public int OrgId { get; set; }
        public int? ProjectId { get; set; }
        public int? TowerId { get; set; }
        public string ElementType { get; set; }
        public string UniqueId { get; set; }
        public string SdId { get; set; }
        public string FullId { get; set; }
        public string Level { get; set; }
        /// <summary>
        /// Length, Width and Thickness are whole numbers with no unit stated here, and each may be
        /// null when a size is not known.
        /// </summary>
        public int? Length { get; set; }
        public int? Width { get; set; }
        public int? Thickness { get; set; }
        /// <summary>
        /// Volume and tonnage are decimals, so they keep exact fractional values, and either may be
        /// null.
        /// </summary>
        public decimal? VolM3 { get; set; }
        public decimal? TonnageMt { get; set; }
        public string Pour { get; set; }
        public string Grade { get; set; }
        /// <summary>
        /// Each stage has a plan date and an actual date, all nullable, so either one can be absent
        /// without the other.
        /// </summary>
        public DateTime? PlanCastDate { get; set; }
        public DateTime? CastedDate { get; set; }
        public DateTime? PlanDispatchDate { get; set; }
        public DateTime? DispatchDate { get; set; }
        public DateTime? PlannedErectionDate { get; set; }
        public DateTime? ErectionDate { get; set; }
        public string CastingRemarks { get; set; }
        public string DispatchRemarks { get; set; }
        public string ErectionRemarks { get; set; }
        /// <summary>
        /// Custom attributes are kept as one string; nothing here gives them a structure, so code
        /// that reads them decides how to parse it.
        /// </summary>
        public string CustomAttrs { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}
