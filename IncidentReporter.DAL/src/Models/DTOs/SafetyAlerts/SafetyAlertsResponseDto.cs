/*
 * Read model for a safety alert, holding its ids, text, state, reporter, dates, audit fields,
 * display names and assigned users. Checks appear both as a string and as JSON tokens. The action
 * and list-page strings are marked JsonIgnore, so only their JToken forms reach JSON output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts
{
    public class SafetyAlertsResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        public string AlertState { get; set; }
        public string ReportedBy { get; set; }
        public bool IsAnonymous { get; set; }
        /// <summary>
        /// AlertTimestamp and DueDate are strings here, while the update request takes them as
        /// nullable DateTime values.
        /// </summary>
        public string AlertTimestamp { get; set; }
        public string DueDate { get; set; }
        public DateTime? ResolvedOn { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
        public string ReportedByName { get; set; }
        public string ReportedByMobileNumber { get; set; }
        public string Checks { get; set; }
        [JsonIgnore]
        public string ActionChecksString { get; set; }
        [JsonIgnore]
        public string ListPageChecksString { get; set; }
        public JToken ChecksJson { get; set; }
        public JToken ActionChecks { get; set; }
        public JToken ListPageChecks { get; set; }
        /// <summary>
        /// Each entry pairs a user id with a name, whereas the update request sends bare ids.
        /// </summary>
        public List<SafetyAlertsAssignedUsersDto> AssignedTo { get; set; }
    }

    public class SafetyAlertsAssignedUsersDto
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }
}
