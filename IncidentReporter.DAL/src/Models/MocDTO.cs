/*
 * Gathers MOC request and helper shapes. An update request bundles location, approvers, JSON
 * checks, due date, reminders, clarification comments and a comment. Short codes and format
 * options cover the parts of a MOC uid. A notify payload and flattened audit-log views of a MOC
 * and a category round it out.
 */
namespace IncidentReporter.DAL.Models
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    public class UpdateMocRequestDTO : BaseRequestDTO
    {
        public int MocId { get; set; }
        public int SiteId { get; set; }
        public string Location { get; set; }
        public int DepartmentId { get; set; }
        public int CategoryId { get; set; }
        public List<MocApproverRequestDTO> Approvers { get; set; }
        /// <summary>
        /// Checks arrive as raw JSON, so this type enforces no shape on them.
        /// </summary>
        public JToken MocChecks { get; set; }
        public DateTime? DueDate { get; set; }
        public List<MocReminderDBO> RemindersConfig { get; set; }
        public List<ClarificationCommentRequestDTO> ClarificationRequest { get; set; }
        public CreateMOCCommentRequestDTO CommentRequest { get; set; }
        public string Description { get; set; }
    }

    public class MocCheckConfiguration
    {
        /// <summary>
        /// Both are typed as object, so rows and columns can bind any JSON shape and readers must
        /// inspect them.
        /// </summary>
        public object columnItems { get; set; }
        public object rowItems { get; set; }
    }

    public class MocShortCodesDTO
    {
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string MocTypeShortCode { get; set; }
    }

    public class MocUIDFormatOptions
    {
        public List<string> Attributes { get; set; }
        public string Separator { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public int NumberOfStandardShortCodes { get; set; }
    }

    public class MocNotifyDTO
    {
        public string SiteName { get; set; }
        public string CreatedByUserName { get; set; }
        public string MocUid { get; set; }
    }
    public class AuditLogMocDTO
    {
        public string Uid { get; set; }
        public string SiteName { get; set; }
        public string Location { get; set; }
        public string CategoryName { get; set; }
        public string DepartmentName { get; set; }
        public string MocStatusName { get; set; }
        public string InitiatedByName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Approvers are flattened into one string for the audit log rather than kept as a list.
        /// </summary>
        public string Approvers { get; set; }
        public DateTime? DueDate { get; set; }
    }

    public class AuditLogMocCategoryDTO
    {
        public string CategoryName { get; set; }
        public string Sites { get; set; }
        public JToken Config { get; set; }
    }

    /// <summary>
    /// Adds no members, so it has exactly the shape of MocChecksRequestDTO under another name.
    /// </summary>
    public class AuditLogMocCategoryConfig : MocChecksRequestDTO
    {}

}
