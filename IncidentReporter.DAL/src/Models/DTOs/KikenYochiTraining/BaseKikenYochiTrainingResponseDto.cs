/*
 * Carries one KikenYochiTraining record back to callers: ids paired with display names for site,
 * category, initiator and status, plus audit stamps, a RecordStatus value and linked module
 * records. KikenYochiTrainingResponseDto extends it with check payloads.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.KikenYochiTraining
{
    public class BaseKikenYochiTrainingResponseDto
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
        public int KikenYochiTrainingStatusId { get; set; }
        public string KikenYochiTrainingStatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        /// <summary>
        /// Starts as an empty map instead of null, so entries can be added or read directly.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new Dictionary<int, string>();
    }
}
