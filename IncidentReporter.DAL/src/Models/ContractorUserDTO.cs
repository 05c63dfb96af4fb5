/*
 * A contractor user's name, company and mobile number, with the country given both as a code and
 * as an optional id.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ContractorUserDTO
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public string CountryCode { get; set; }
        public int? CountryId { get; set; }
        public string MobileNumber { get; set; }
    }
}
