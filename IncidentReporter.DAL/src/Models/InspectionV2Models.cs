/*
 * One row for an inspection due today, with its type, status, site, department, asset and location
 * names already joined in, and the base inspection checks row under a second class name. The
 * subclass adds no members, so an instance can be used wherever an InspectionV2ChecksDbo is
 * expected.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{

    public class InspectionDueTodayResponseDto
    {
        public string AssetName { get; set; }
        public int CreatedByUserId { get; set; }
        public string DepartmentName { get; set; }
        public string Frequency { get; set; }
        public int InspectionId { get; set; }
        public string InspectionName { get; set; }
        public string InspectionStatusName { get; set; }
        public int InspectionTypeId { get; set; }
        public string InspectionTypeName { get; set; }
        public string InspectionUid { get; set; }
        /// <summary>
        /// This is nullable, so a row can have no last inspector, while CreatedByUserId is always
        /// set.
        /// </summary>
        public int? LastInspectedByUserId { get; set; }
        /// <summary>
        /// This is not nullable, so every row in this shape carries a due date.
        /// </summary>
        public DateTime NextDueDate { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CompanyId { get; set; }
        public int InspectionStatusId { get; set; }
        public string Location { get; set; }
    }

    /// <summary>
    /// The same inspection_checks_v2 row as InspectionV2ChecksDbo, under the name
    /// InspectionV2Repo.GetInspectionChecksByInspectionIdsAsync uses; goes once that caller names
    /// InspectionV2ChecksDbo.
    /// </summary>
    public class InspectionChecksV2Dbo : InspectionV2ChecksDbo
    {
    }
}
