/*
 * Organisation-level rows: industry types, grid-preference headers and their named preference
 * entries, package subscriptions, and user name-and-email lookups. They are property bags only.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IndustryTypeDBO
    {
        public int Id { get; set; }
        public string IndustryType { get; set; }
    }

    public class OrgGridPreferenceDBO
    {
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// The preference is identified both by this UId string and by the int OrgGridPreferenceId
        /// below.
        /// </summary>
        public string OrgGridPreferenceUId { get; set; }
        public int OrganisationId { get; set; }
        public RecordStatus Status { get; set; }
        public int OrgGridPreferenceId { get; set; }
    }

    public class OrgGridPreferenceLookupDBO
    {
        public int OrganisationFilterPreferencesId { get; set; }
        /// <summary>
        /// This field is spelled MimetoModuleId, and the name must match exactly wherever it is
        /// bound by name.
        /// </summary>
        public int MimetoModuleId { get; set; }
        public string PreferenceName { get; set; }
        /// <summary>
        /// This holds the preference body as an unparsed string.
        /// </summary>
        public string PreferencesJson { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    public class PackageDBO
    {
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// StartDate and EndDate are both non-nullable, so every package carries a full date range.
        /// Nothing here checks that the start comes before the end.
        /// </summary>
        public DateTime EndDate { get; set; }
        /// <summary>
        /// This is nullable, so a package can have no invoice.
        /// </summary>
        public int? InvoiceId { get; set; }
        public int PackageId { get; set; }
        public DateTime StartDate { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// IsActive is a separate flag and is not derived from the date range.
        /// </summary>
        public bool IsActive { get; set; }
    }

    public class UserEmailInfoDBO
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int UserId { get; set; }
    }
}
