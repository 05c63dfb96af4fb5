/*
 * Request and response shapes for precast elements, their inline-grid edits and their org-defined
 * extra columns. Create and update requests share one body through an abstract base, and each adds
 * only its own UniqueId rules, with create also requiring ElementType. Validation comes from
 * DataAnnotations on the request types, and MaxLength treats a null string as valid, so any
 * optional field can be left out. Responses carry values that no request here accepts, such as
 * OrgId, FullId, Stage and audit dates. List results pair one page of elements with a separate
 * total.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.Precast
{
    /// <summary>
    /// Filter object for precast element listing. Paging here is optional.
    /// </summary>
    public class PrecastElementsFilter
    {
        /// <summary>
        /// ElementType, Stage and SearchTerm are plain strings with no length or value checks, so
        /// null and blank reach the consumer as sent.
        /// </summary>
        public string ElementType { get; set; }

        public string Stage { get; set; }

        public string SearchTerm { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Both paging values are nullable, so null tells an omitted page request apart from an
        /// explicit zero, and the class sets no defaults.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }

        /// <summary>
        /// The sort columns and sort orders arrive as two independent lists with no default, so
        /// either may be null or differ in length from the other.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }

    /// <summary>
    /// Common fields shared by create and update.
    /// </summary>
    public abstract class PrecastElementWriteRequestDto
    {
        [MaxLength(50, ErrorMessage = "Invalid length of field")]
        public string SdId { get; set; }

        [MaxLength(30, ErrorMessage = "Invalid length of field")]
        public string Level { get; set; }

        /// <summary>
        /// Numeric fields carry no range checks, and null marks a value that was not sent.
        /// </summary>
        public int? ProjectId { get; set; }
        public int? TowerId { get; set; }

        public int? Length { get; set; }
        public int? Width { get; set; }
        public int? Thickness { get; set; }
        public decimal? VolM3 { get; set; }
        public decimal? TonnageMt { get; set; }

        [MaxLength(30, ErrorMessage = "Invalid length of field")]
        public string Pour { get; set; }

        [MaxLength(20, ErrorMessage = "Invalid length of field")]
        public string Grade { get; set; }

        /// <summary>
        /// Plan and actual dates for casting, dispatch and erection are independent nullable
        /// values; nothing here keeps a planned date before its actual one or keeps the stages in
        /// order.
        /// </summary>
        public DateTime? PlanCastDate { get; set; }
        public DateTime? CastedDate { get; set; }
        public DateTime? PlanDispatchDate { get; set; }
        public DateTime? DispatchDate { get; set; }
        public DateTime? PlannedErectionDate { get; set; }
        public DateTime? ErectionDate { get; set; }

        [MaxLength(500, ErrorMessage = "Invalid length of field")]
        public string CastingRemarks { get; set; }

        [MaxLength(500, ErrorMessage = "Invalid length of field")]
        public string DispatchRemarks { get; set; }

        [MaxLength(500, ErrorMessage = "Invalid length of field")]
        public string ErectionRemarks { get; set; }

        /// <summary>
        /// Sparse dictionary of custom attribute values keyed by attribute id.
        /// </summary>
        public Dictionary<string, string> CustomAttrs { get; set; }
    }

    public class CreatePrecastElementRequestDto : PrecastElementWriteRequestDto
    {
        /// <summary>
        /// Required rejects a null, empty or whitespace ElementType before the 30-character limit
        /// applies, and the same holds for UniqueId below.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(30, ErrorMessage = "Invalid length of field")]
        public string ElementType { get; set; }

        [Required(ErrorMessage = "Field is required")]
        [MaxLength(50, ErrorMessage = "Invalid length of field")]
        public string UniqueId { get; set; }
    }

    public class UpdatePrecastElementRequestDto : PrecastElementWriteRequestDto
    {
        /// <summary>
        /// Unlike create, UniqueId is optional here, so an update body may omit it and still pass
        /// validation.
        /// </summary>
        [MaxLength(50, ErrorMessage = "Invalid length of field")]
        public string UniqueId { get; set; }
    }

    /// <summary>
    /// Cell edits of an inline-grid save.
    /// </summary>
    public class PrecastBulkUpdateRequestDto
    {
        /// <summary>
        /// On a list, Required only checks for null, so an empty Changes list passes validation.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public List<PrecastCellChangeDto> Changes { get; set; }
    }

    public class PrecastCellChangeDto
    {
        [Required(ErrorMessage = "Field is required")]
        public long Id { get; set; }

        [Required(ErrorMessage = "Field is required")]
        [MaxLength(60, ErrorMessage = "Invalid length of field")]
        public string Field { get; set; }

        /// <summary>
        /// Value has no length limit and may be null, so an edit may send any text or none.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// Adds an org-owned extra column for an existing element type.
    /// </summary>
    public class CreatePrecastColumnRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        [MaxLength(30, ErrorMessage = "Invalid length of field")]
        public string ElementType { get; set; }

        [Required(ErrorMessage = "Field is required")]
        [MaxLength(100, ErrorMessage = "Invalid length of field")]
        public string Label { get; set; }

        [MaxLength(15, ErrorMessage = "Invalid length of field")]
        public string DataType { get; set; }
    }

    /// <summary>
    /// Display-label / visibility / ordering edit only.
    /// </summary>
    public class UpdatePrecastColumnRequestDto
    {
        [MaxLength(100, ErrorMessage = "Invalid length of field")]
        public string Label { get; set; }

        /// <summary>
        /// All three fields are nullable, so a request can carry any subset, and null tells an
        /// omitted value apart from false or zero.
        /// </summary>
        public bool? Visible { get; set; }
        public short? SortOrder { get; set; }
    }

    public class PrecastElementResponseDto
    {
        public long Id { get; set; }
        public int OrgId { get; set; }
        public int? ProjectId { get; set; }
        public int? TowerId { get; set; }

        public string ElementType { get; set; }
        public string UniqueId { get; set; }
        public string SdId { get; set; }
        /// <summary>
        /// FullId and Stage appear only in the response; no request type here accepts them.
        /// </summary>
        public string FullId { get; set; }

        public string Level { get; set; }

        public int? Length { get; set; }
        public int? Width { get; set; }
        public int? Thickness { get; set; }
        public decimal? VolM3 { get; set; }
        public decimal? TonnageMt { get; set; }

        public string Pour { get; set; }
        public string Grade { get; set; }

        public DateTime? PlanCastDate { get; set; }
        public DateTime? CastedDate { get; set; }
        public DateTime? PlanDispatchDate { get; set; }
        public DateTime? DispatchDate { get; set; }
        public DateTime? PlannedErectionDate { get; set; }
        public DateTime? ErectionDate { get; set; }

        public string CastingRemarks { get; set; }
        public string DispatchRemarks { get; set; }
        public string ErectionRemarks { get; set; }

        public string Stage { get; set; }

        public Dictionary<string, string> CustomAttrs { get; set; }

        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class PrecastElementsListResponseDto
    {
        public List<PrecastElementResponseDto> Elements { get; set; }
        /// <summary>
        /// TotalNumberOfRecords is set separately from Elements, so a paged response can report the
        /// full match count while holding only one page.
        /// </summary>
        public int TotalNumberOfRecords { get; set; }
    }

    public class PrecastAggregateResponseDto
    {
        /// <summary>
        /// The sums are non-nullable decimals even though element volume and tonnage are nullable,
        /// so they cannot express null, and an unset sum reads as 0.
        /// </summary>
        public int Count { get; set; }
        public decimal SumVolM3 { get; set; }
        public decimal SumTonnageMt { get; set; }
    }
}
