/*
 * Defines the JSON-shaped structure of an investigation's checks. A config holds sections. Each
 * section holds ranked checks, section files, a mandatory check count and optional table settings.
 * Each check may nest sub-checks of its own type and carry options, a signature configuration or a
 * matrix configuration. The signature type follows the incident one but adds department and
 * investigation status fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationCheckConfig
    {
        public List<InvestigationSection> Sections { get; set; }
    }

    public class InvestigationSection
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }
        public int Rank { get; set; }
        public bool AllowAttachments { get; set; }
        /// <summary>
        /// Maps keys to on or off flags for file upload. The keys are not fixed by this type.
        /// </summary>
        public Dictionary<string, bool> FileUploadControl { get; set; }
        public List<InvestigationSectionCheck> Checks { get; set; }
        public int MandatoryChecksCount { get; set; }
        public List<FileDetail> SectionFiles { get; set; }
        public bool EnableActionTrackerComponent { get; set; }
        public bool IsSectionTable { get; set; }
        /// <summary>
        /// Table settings kept as raw JSON, set alongside the IsSectionTable flag.
        /// </summary>
        public JObject TableConfig { get; set; }

    }

    public class InvestigationSectionCheck
    {
        public string Id { get; set; }
        public string Check { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Typed as object, so any value fits, from text to nested JSON. Readers must check the
        /// runtime type before they use it.
        /// </summary>
        public object Value { get; set; }
        public string FileType { get; set; }
        /// <summary>
        /// An int rather than a bool, so callers test it as a number.
        /// </summary>
        public int IsMandatory { get; set; }
        /// <summary>
        /// Uses the same type as its parent, so checks can nest to any depth, and code that walks
        /// them has to recurse.
        /// </summary>
        public List<InvestigationSectionCheck> SubChecks { get; set; }
        public List<CheckOptionDTO> CheckOptions { get; set; }
        public InvestigationCheckSignatureConfiguration SignatureConfiguration { get; set; }
        public IncidentCheckMatrixConfiguration CheckConfiguration { get; set; }
        public int Rank { get; set; }
    }

    public class InvestigationCheckSignatureConfiguration
    {
        public string Labels { get; set; }
        public string Declaration { get; set; }
        public int? SignedUserId { get; set; }
        public string SignedUserName { get; set; }
        public DateTime? SignedDateAndTime { get; set; }
        public int SignedMimetoRoleId { get; set; }
        public int? DepartmentId { get; set; }
        public string SignedMobileNumber { get; set; }
        public bool? IsRejected { get; set; }
        public int? InvestigationStatusId { get; set; }
        public string InvestigationStatusName { get; set; }
    }
}
