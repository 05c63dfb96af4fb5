/*
 * Stores one suggestion tied to an organisation, with the submitter's name, phone, department and
 * site as text, the suggestion itself, timestamps and a record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class SuggestionDbo
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public string Name { get; set; }

        public string PhoneNumber { get; set; }

        public string Department { get; set; }

        public string Site { get; set; }

        public string Suggestion { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public RecordStatus Status { get; set; }
    }
}
