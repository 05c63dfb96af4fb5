/*
 * Collects validation errors for one activity and sub-activity pair.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class ConfigValidationResult
    {
        public string? ActivityName { get; set; }
        public string? SubActivityName { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add errors without a null check.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
    }
}
