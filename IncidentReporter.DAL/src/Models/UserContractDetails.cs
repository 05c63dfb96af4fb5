/*
 * Holds a user's contract start and expiry dates within an organisation. A second class holds an
 * organisation's alert lead time, in days, for contracts that are ending.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class UserContractDetails
    {
        public int UserId { get; set; }
        public int OrganisationId { get; set; }
        public UserType? UserType { get; set; }
        public DateTime ContractStartedOn { get; set; }
        public DateTime ContractExpiresOn { get; set; }
    }

    public class OrganisationSettingsForContractExpiry
    {
        public int ContractEndingAlertInDays { get; set; }
    }
}
