/*
 * Describes a trigger event raised by a module record: the source record's ids, its column values
 * and checks, an optional state change and a callback URL.
 */
using System.Collections.Generic;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.DAL.Models.DTOs.ModuleTrigger
{
    public class ModuleTriggerEventDto
    {
        public int OrgId { get; set; }

        public int SourceModuleId { get; set; }

        public int SourceRecordId { get; set; }

        public string TriggerEvent { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so column values can be added without a null check.
        /// </summary>
        public Dictionary<string, string> SourceDbColumns { get; set; } = new Dictionary<string, string>();

        public int CurrentUserId { get; set; }

        /// <summary>
        /// The two state ids and the module type id are nullable and stay null when unset.
        /// </summary>
        public int? PreviousStateTypeId { get; set; }

        public int? NewStateTypeId { get; set; }

        public int? SourceModuleTypeId { get; set; }

        public string SourceChecksJson { get; set; }

        public string CallbackUrl { get; set; }
    }
}
