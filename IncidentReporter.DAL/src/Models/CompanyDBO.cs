/*
 * Carries one company record with its length-checked text fields, audit columns and lists of
 * linked users, permit types, sites and attachments. The length limits apply only when a
 * DataAnnotations validator runs. Each failure reports the error key given in its attribute. A
 * null string always passes. Status and IsActive are plain ints, while the ids and audit fields
 * are nullable.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class CompanyDBO
    {
        public int? Id { get; set; }
        [StringLength(255, ErrorMessage = "COMPANY_NAME_MAX_LENGTH_EXCEEDED")]
        public string CompanyName { get; set; }
        [StringLength(50, ErrorMessage = "COMPANY_SHORT_CODE_MAX_LENGTH_EXCEEDED")]
        public string CompanyShortCode { get; set; }
        public int? OrganisationId { get; set; }
        public int? CompanyTypeId { get; set; }
        public List<UserDBO> ContractorUsers { get; set; }
        public string CompanyType { get; set; }
        public int Status { get; set; }
        public int IsActive { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? UpdatedBy { get; set; }
        [StringLength(200, ErrorMessage = "COMPANY_ADDRESS_MAX_LENGTH_EXCEEDED")]
        public string Address { get; set; }
        [StringLength(200, ErrorMessage = "COMPANY_WEBSITE_MAX_LENGTH_EXCEEDED")]
        public string Website { get; set; }
        [StringLength(1024, ErrorMessage = "COMPANY_OTHERDETAILS_MAX_LENGTH_EXCEEDED")]
        public string OtherDetails { get; set; }
        public List<TypeOfPermitDTO> TypeOfPermits { get; set; }
        public List<int> SiteIds { get; set; }
        public List<ContractorAttachmentDTO> Attachments { get; set; }
        public List<ContractorAttachmentDTO> ContractorAssociatedAttachments { get; set; }
        /// <summary>
        /// Newtonsoft skips this property in both directions. It never appears in JSON output and
        /// stays null after deserialisation, so only code that sets it directly fills it.
        /// </summary>
        [JsonIgnore]
        public string TypeOfPermitsString { get; set; }

        public List<int> KeyContactIds { get; set; }
        public List<UserDBO> KeyContactUsers { get; set; }
        public List<string> TypeOfPermitNamesList { get; set; }
        public List<string> SiteNames { get; set; }
    }
}
