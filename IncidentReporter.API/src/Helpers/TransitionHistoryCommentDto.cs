/*
 * Data holders for a transition-history comment: an optional location, named sections listing text
 * and file changes, and a legacy text fallback.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    public class TransitionHistoryCommentSectionDto
    {
        public string SectionName { get; set; }
        public List<string> TextChanges { get; set; } = new List<string>();
        public List<string> FileChanges { get; set; } = new List<string>();
    }

    public class TransitionHistoryCommentLocationDto
    {
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        /// <summary>
        /// Empty unless both coordinates are set. The invariant culture keeps a dot as the decimal
        /// separator, so 51.5 and -0.12 give "51.5, -0.12" on any server locale.
        /// </summary>
        public string ToDisplayString()
        {
            if (!Latitude.HasValue || !Longitude.HasValue)
            {
                return string.Empty;
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}, {1}",
                Latitude.Value,
                Longitude.Value);
        }
    }

    public class TransitionHistoryCommentDto
    {
        public TransitionHistoryCommentLocationDto Location { get; set; }
        public List<TransitionHistoryCommentSectionDto> Sections { get; set; } = new List<TransitionHistoryCommentSectionDto>();
        public string LegacyText { get; set; } = string.Empty;

        public bool IsStructured => Sections.Count > 0;
        /// <summary>
        /// Flattens every section's file changes, in section order, into a new list on each read.
        /// </summary>
        public List<string> FileChanges => Sections.SelectMany(section => section.FileChanges).ToList();
    }
}
