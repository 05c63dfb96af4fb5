/*
 * Section and check shapes inside a risk assessment type configuration. Each section and each
 * check has a Rank, and a check can nest sub-checks, options, and an equation, check or signature
 * configuration.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentSection
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string SectionType { get; set; }
        public int Status { get; set; }
        public int Rank { get; set; }
        public bool AllowAttachments { get; set; }
        public Dictionary<string, bool>? FileUploadControl { get; set; }
        public List<RiskAssessmentSectionCheck>? Checks { get; set; }
        public int MandatoryChecksCount { get; set; }
        public List<FileDetail>? SectionFiles { get; set; }
        public bool IsMainSection { get; set; }
        
    }

    public class RiskAssessmentSectionCheck
    {
        public string Id { get; set; }
        public string Check { get; set; }
        public string? Type { get; set; }
        /// <summary>
        /// Value is typed object, so its runtime type depends on how it was deserialized.
        /// </summary>
        public object? Value { get; set; }
        public string? FileType { get; set; }
        /// <summary>
        /// IsMandatory is an int flag rather than a bool.
        /// </summary>
        public int IsMandatory { get; set; }
        public int Rank { get; set; }
        /// <summary>
        /// SubChecks uses this same type, so checks can nest to any depth.
        /// </summary>
        public List<RiskAssessmentSectionCheck>? SubChecks { get; set; }
        public List<CheckOptionDTO>? CheckOptions { get; set; }
        public EquationCheckConfiguration? EquationCheckConfiguration { get; set; }
        public CheckConfiguration? CheckConfiguration { get; set; }
        public RiskAssessmentCheckSignatureConfiguration? SignatureConfiguration { get; set; }
    }
}
