/*
 * Output shape of one action tracker: ids, text, state, dates, audit fields, location and category
 * names, assignees, departments, priority and attachments. Checks are held both as raw strings and
 * as JSON tokens. A second class pairs an assigned user's id with a display name.
 */
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class ActionTrackersResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public PrimaryAssociationDto PrimaryAssociation { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The state is carried as a name string, not as an id.
        /// </summary>
        public string ActionTrackerState { get; set; } 
        /// <summary>
        /// ReportedBy holds the user id, and ReportedByName below holds the matching display text.
        /// </summary>
        public int ReportedBy { get; set; }
        public DateTime ActionTrackerTimestamp { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }

        public string Checks { get; set; }

        /// <summary>
        /// With [JsonIgnore], this string and ListPageChecksString stay out of serialised output,
        /// while the JToken properties below are written out. The Checks string above is also
        /// serialised.
        /// </summary>
        [JsonIgnore]
        public string ActionChecksString { get; set; }

        [JsonIgnore]
        public string ListPageChecksString { get; set; }
        public JToken ChecksJson { get; set; }

        public JToken ActionChecks { get; set; }

        public JToken ListPageChecks { get; set; }

        public List<ActionTrackersAssignedUsersDto> AssignedTo { get; set; }

        /// <summary>
        /// Department holds ids, while Departments further down is a single string. Both are sent.
        /// </summary>
        public List<int> Department { get; set; }
        public ActionTrackerPriority Priority { get; set; }
        public List<IncidentHistoryAttachmentDBO> Attachments { get; set; }
        public string ReportedByName { get; set; }
        public string Departments { get; set; }
    }

    public class ActionTrackersAssignedUsersDto
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }
}
