/*
 * Shapes for safety kaizen: a paged list filter, a stored checks row and its response form, the
 * reminder payload, and a per-organisation status. The checks row keeps Checks as a string while
 * the response exposes it as a Newtonsoft JToken, so the two forms differ by a parse step. On the
 * status row the created audit fields are required, while the modified ones are nullable.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenCategoryFilterDTO
    {
        public string SearchTerm { get; set; }
        public List<int> SiteId { get; set; }
        /// <summary>
        /// SortingColumn and SortingOrder are independent lists, and nothing here requires them to
        /// have the same length.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        /// <summary>
        /// PageNumber and PageSize default to 0 when they are not sent.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// UserId is nullable, so a null value stays distinct from user 0.
        /// </summary>
        public int? UserId { get; set; }
    }

    public class SafetyKaizenCheckDBO
    {
        public int Id { get; set; }
        public int SafetyKaizenId { get; set; }
        public string Checks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class SafetyKaizenCheckResponseDTO
    {
        public int Id { get; set; }
        public int SafetyKaizenId { get; set; }
        public JToken Checks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class SafetyKaizenReminderDTO
    {
        public string SafetyKaizenUid { get; set; }
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        /// <summary>
        /// SafetyKaizenReminderTime is its own int, separate from Days, Hours and Minutes, and
        /// nothing here derives one from the others.
        /// </summary>
        public int SafetyKaizenReminderTime { get; set; }
    }

    /// <summary>
    /// An organisation's safety kaizen status; ExcludeStatus marks the partially approved one.
    /// </summary>
    public class SafetyKaizenStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public bool ExcludeStatus { get; set; }
    }
}
