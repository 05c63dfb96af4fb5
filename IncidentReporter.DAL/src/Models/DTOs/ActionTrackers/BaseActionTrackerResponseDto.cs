/*
 * Flat list form of an action tracker. The reporter, timestamp and due date are strings here, in
 * place of the id and DateTime values of the full response. A wrapper pairs a list of these items
 * with a record count.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class BaseActionTrackerResponseDto
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        public string ActionTrackerState { get; set; } 
        public string ReportedBy { get; set; }
        public string ActionTrackerTimestamp { get; set; }
        public string DueDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
    }

    public class GetActionTrackersListDto
    {
        public List<BaseActionTrackerResponseDto> ActionTracker { get; set; }
        /// <summary>
        /// The count is held apart from the list, so it does not have to equal ActionTracker's
        /// count.
        /// </summary>
        public int RecordCount { get; set; }
    }
}
