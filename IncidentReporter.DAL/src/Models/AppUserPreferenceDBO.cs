/*
 * Holds one saved preference row for a user, an organisation and a screen. Its value-type fields
 * are nullable, so a value that was never set stays null.
 */
using System;


namespace IncidentReporter.DAL.Models
{
    public class AppUserPreferenceDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public int? OrganisationId { get; set; }
        public string Screen { get; set; }
        public string PreferenceName { get; set; }
        /// <summary>
        /// Preferences is an untyped object kept beside the string PreferencesStr, and this type
        /// does not convert between them.
        /// </summary>
        public object Preferences { get; set; }
        public string PreferencesStr { get; set; }
        public string Preference { get; set; }
        public int? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
    }
}
