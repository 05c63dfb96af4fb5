using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Model for Activity DBO, represents records in t_activitylog
    /// </summary>
    public class ActivityDBO
    {
        /// <summary>
        /// Every field is nullable so partial rows from joins still map.
        /// </summary>
        public long? Id { get; set; }

        public ActivityType? ActivityType { get; set; } // stores activity type of the record

        public DateTime? CreatedOn { get; set; } // stores created time of activity

        public int? CreatedBy { get; set; } // stores id of user who created activity

        public String CreatedByUser { get; set; } // username who created  activity

        public int? OrganisationId { get; set; } // stores organization id activity is mapped with

        public String DivisionName { get; set; } // stores organization name activity is mapped with

        public long? IncidentId { get; set; } // stores incident id activity is mapped with

        public string Data { get; set; } // JSON string for diff including the change.

        // A picture of the user is stored with the activity
        public string CreatedByPicture { get; set; }

        /// <summary>
        /// The incident fields come from the linked incident and are empty when IncidentId is null.
        /// </summary>
        public string IncidentOwnerName { get; set; }

        public string IncidentOwnerPicture { get; set; }

        public string IncidentDescription { get; set; }

        public DateTime? IncidentCreatedOn { get; set; }
    }
}
