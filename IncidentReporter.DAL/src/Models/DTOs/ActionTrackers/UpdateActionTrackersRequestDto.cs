/*
 * Input for editing an action tracker. It has the core fields used at creation, plus a trigger
 * name, comments, ids of attachments to delete, and a map from string keys to id lists.
 */
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers
{
    public class UpdateActionTrackersRequestDto
    {
        [Required(ErrorMessage = "SiteId is required")]
        public int SiteId { get; set; }

        [Required(ErrorMessage = "CategoryId is required")]
        public int CategoryId { get; set; }

        public string Description { get; set; }

        [Required(ErrorMessage = "ReportedBy is required")]
        public int ReportedBy { get; set; }

        public DateTime ActionTrackerTimestamp { get; set; }

        public DateTime? DueDate { get; set; }
        public List<int> AssignedTo { get; set; }

        public List<int> Department { get; set; }

        public JToken Checks { get; set; }

        public string Trigger { get; set; }

        public string Comments { get; set; }

        /// <summary>
        /// Nullable, so leaving priority out is distinguishable from sending the enum's default
        /// value.
        /// </summary>
        public ActionTrackerPriority? Priority { get; set; }

        public List<int> DeleteAttachmentsIds { get; set; }
        /// <summary>
        /// Each string key maps to its own list of ids.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
    }
}
