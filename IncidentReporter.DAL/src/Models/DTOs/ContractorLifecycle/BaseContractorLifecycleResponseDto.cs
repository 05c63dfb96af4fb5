/*
 * Carries one contractor lifecycle record back to callers: ids paired with display names for site,
 * category, initiator and status, plus audit stamps, a RecordStatus value and linked module
 * records. ContractorLifecycleResponseDto extends it with checks and contractor details.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ContractorLifecycle
{
    public class BaseContractorLifecycleResponseDto
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int InitiatedBy { get; set; }
        public string InitiatedByName { get; set; }
        public int ContractorLifecycleStatusId { get; set; }
        public string ContractorLifecycleStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        /// <summary>
        /// Initialised to an empty map, so callers can add or read user names without first
        /// checking for null.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
    }
}
