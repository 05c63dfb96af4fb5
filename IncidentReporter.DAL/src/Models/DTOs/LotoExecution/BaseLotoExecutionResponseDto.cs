/*
 * Carries one LotoExecution record back to callers: ids paired with display names for site,
 * category, initiator and status, plus audit stamps, a RecordStatus value and linked module
 * records. LotoExecutionResponseDto extends it with check payloads.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.LotoExecution
{
    public class BaseLotoExecutionResponseDto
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
        public int LotoExecutionStatusId { get; set; }
        public string LotoExecutionStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        /// <summary>
        /// Initialised to an empty map, so user names can be added or read without a null check.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
    }
}
