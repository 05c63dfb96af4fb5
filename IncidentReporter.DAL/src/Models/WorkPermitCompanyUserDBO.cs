/*
 * Maps a company contact attached to a work permit: company name, email, phone split into country
 * code and number, organisation, and audit fields. Every audit field and Status is nullable, so a
 * record may carry no creator or status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitCompanyUserDBO
    {
        public int Id { get; set; }
        public string CompanyName { get; set; }
        public string UserEmail { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public int WorkPermitId { get; set; }
        public int OrganisationId { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus? Status { get; set; }
    }
}
