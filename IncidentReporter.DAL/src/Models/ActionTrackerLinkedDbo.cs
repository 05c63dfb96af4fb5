/*
 * A flat row for listing a linked action tracker: its ids, description, optional due date and
 * priority, its state as text, its location, category and reporter names, assigned users as one
 * string, and an associated check and section.
 */
using System;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models
{
    public class ActionTrackerLinkedDbo
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        public DateTime? DueDate { get; set; }
        public ActionTrackerPriority? Priority { get; set; }
        public string ActionTrackerState { get; set; }
        public DateTime CreatedOn { get; set; }
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
        public string ReportedByName { get; set; }
        public string AssignedToUsers { get; set; }
        public string AssocCheckId { get; set; }
        public int? AssocSectionId { get; set; }
        /// <summary>
        /// Newtonsoft.Json neither writes nor reads this property, so it never appears in a
        /// serialised payload.
        /// </summary>
        [JsonIgnore]
        public string ListPageChecksString { get; set; }
    }
}
