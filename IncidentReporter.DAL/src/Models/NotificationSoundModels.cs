/*
 * Models for notification sounds: a table row with audit fields and an integer status, a slimmer
 * projection carrying only id, name and file name, and a holder for a user's chosen sound.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class NotificationSoundDbo
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string FileName { get; set; }

        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// CreatedBy and ModifiedBy are nullable here, so a row can lack an author id.
        /// </summary>
        public int? CreatedBy { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int? ModifiedBy { get; set; }

        public int Status { get; set; }
    }

    public class NotificationSoundDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string FileName { get; set; }
    }

    public class UserNotificationSoundDto
    {
        /// <summary>
        /// User's preferred notification sound identifier.
        /// </summary>
        public int? NotificationSoundId { get; set; }
    }
}
