/*
 * Plain data shapes for PSSR work: section templates with their checks, answer options and grid
 * configuration. Also category records whose configuration exists both as an object and as a JSON
 * string, plus payloads for audit logs, approver reminders, and assignment emails and push
 * notifications. Every member is an auto-property with no logic, so values are set and read only
 * by the code that builds these objects.
 */
using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Section template for PSSR. SectionType is a plain string here, unlike the nullable
    /// SectionTypes enum on SectionDTO, so any text passes through unchecked.
    /// </summary>
    public class PssrSection
    {
     
        public int SectionId { get; set; }

        public string SectionName { get; set; }

        public string SectionType { get; set; }

        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }

        public int Status { get; set; }

        public int Rank { get; set; }

        public bool AllowAttachments { get; set; }

        /// <summary>
        /// Maps string keys to true/false flags. The type fixes no key set, so an absent key and a
        /// key set to false are different states for callers to handle.
        /// </summary>
        public Dictionary<string, bool> FileUploadControl { get; set; }

        public List<PssrSectionCheck> Checks { get; set; }

        public int MandatoryChecksCount { get; set; }

        public List<FileDetail> SectionFiles { get; set; }
    }
    
    public class PssrSectionCheck
    {
        public int Id { get; set; }
        public string Check { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object so one property can hold whatever answer shape the check needs; readers
        /// must test the runtime type before using it.
        /// </summary>
        public object Value { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// Stored as an int flag, not a bool. The section's MandatoryChecksCount is a separate
        /// stored number, and nothing here derives it from this flag or the Checks list.
        /// </summary>
        public int IsMandatory { get; set; }
        public List<PssrCheckOption> CheckOptions { get; set; }
        public PssrCheckConfiguration CheckConfiguration { get; set; }
    }

    public class PssrCheckOption
    {
        public int OptionId { get; set; }
        public string OptionText { get; set; }
    }

    public class PssrCheckConfiguration
    {
        /// <summary>
        /// The lowercase names match CheckConfiguration in SectionDBO.cs, so with default
        /// Newtonsoft naming both types produce the same columnItems/rowItems JSON keys.
        /// </summary>
        public List<string> columnItems { get; set; }
        public List<string> rowItems { get; set; }
    }
    public class PssrCategoryDBO
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
        public int OrganisationId { get; set; }
        public PssrChecksRequestDTO Configuration { get; set; }
        /// <summary>
        /// NotMapped keeps ConfigurationJson out of Entity Framework mapping, so it is never loaded
        /// from or saved to a column and must be filled in code.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string ConfigurationJson { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public int Status { get; set; }
        public string ShortCode { get; set; }
    }
    public class AuditLogPssrDTO
    {
        public string SiteName { get; set; }
        public string Location { get; set; }
        public string Department { get; set; }
        public string AssociatedMoc { get; set; }
        public string Status { get; set; }
        public string InitiatedByName { get; set; }
        public string Approvers { get; set; }
    }

    public class PssrChecksDTO
    {
        public string CategoryName { get; set; }
    }
    
    public class PssrApproverReminderDTO
    {
        public int Id { get; set; }
        public int PssrId { get; set; }
        public int MimetoRoleId { get; set; }
        public int UserId { get; set; }

        public bool IsApproved { get; set; }
        public string UserName { get; set; }
        public string MimetoRoleName { get; set; }
    }
    #region PSSR Database Models

    /// <summary>
    /// Email context for PSSR assignment notifications (documentation workflow)
    /// </summary>
    public class PssrAssignmentEmailContext
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string PssrUid { get; set; }
        public string SiteName { get; set; }
        public string OrganisationName { get; set; }
        public string CreatedByUserName { get; set; }
        public string Link { get; set; }
        public int UserId { get; set; }
        public int OrgId { get; set; }
        public int PssrId { get; set; }
        public int MimetoModuleId { get; set; }
        public string EmailFooter { get; set; }
    }

    /// <summary>
    /// Notification context for PSSR assignment (used for push notifications)
    /// </summary>
    public class PssrAssignmentNotificationContext
    {
        /// <summary>
        /// Carries the whole UserDBO, whereas the email context flattens the recipient into Email,
        /// DisplayName and UserId.
        /// </summary>
        public UserDBO User { get; set; }
        public string PssrUid { get; set; }
        public string SiteName { get; set; }
        public string OrganisationName { get; set; }
        public string CreatedByUserName { get; set; }
        public string Link { get; set; }
        public int MimetoModuleId { get; set; }
        public string EmailFooter { get; set; }
        public int OrgId { get; set; }
        public int PssrId { get; set; }
    }

    #endregion
}
