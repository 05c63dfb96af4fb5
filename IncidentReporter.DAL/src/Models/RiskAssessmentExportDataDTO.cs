using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Everything needed to render one assessment report.
    /// </summary>
    public class RiskAssessmentExportDataDTO
    {
        public RiskAssessmentResponseDTO? RiskAssessment { get; set; }
        public string? OrganisationBannerPath { get; set; }
        public string? OutputFilePath { get; set; }
        public string? TimeZone { get; set; }
        /// <summary>
        /// Both collections start empty, so callers can add to them without a null check.
        /// </summary>
        public List<RiskAssessmentHistoryDBO>? RiskAssessmentHistory { get; set; } = new();
        /// <summary>
        /// Maps user ids to names for signatures and history lines.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; } = new();

        /// <summary>
        /// When populated, it means fallback (paper-publish / system-directed)
        /// signature rendering must be used. Contains the actual person who
        /// submitted/published the HIRA and the real timestamps.
        /// </summary>
        public HiraSignatureFallbackInfo? SignatureFallback { get; set; }
    }

    /// <summary>
    /// Carries information about the actual submitting/publishing user and real timestamps
    /// from history records. Used for fallback (paper-publish-type from system) signature
    /// rendering in both UI and PDF.
    /// </summary>
    public class HiraSignatureFallbackInfo
    {
        /// <summary>Name of the user from "Submitted" history record (CommentedBy)</summary>
        public string? SubmittedByName { get; set; }

        /// <summary>CreatedOn from "Submitted" history record</summary>
        public System.DateTime? SubmittedOn { get; set; }

        /// <summary>Name of the user from "Published" history record (CommentedBy)</summary>
        public string? PublishedByName { get; set; }

        /// <summary>CreatedOn from "Published" history record</summary>
        public System.DateTime? PublishedOn { get; set; }
    }
}
