/*
 * Carries the input for creating nominations, along with types for user-course pairs and for
 * splitting users into valid and skipped.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models.DTOs.Nominations
{
    public class NominationsRequestDto
    {
        [Required(ErrorMessage = "Field is required")]
        public int TrainingNeedIdentificationId { get; set; }

        /// <summary>
        /// On a list, Required rejects only null; an empty list still passes.
        /// </summary>
        [Required(ErrorMessage = "Field is required")]
        public List<int> SiteIds { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public List<int> DepartmentIds { get; set; }

        [Required(ErrorMessage = "Field is required")]
        public List<int> CourseIds { get; set; }

        public int NominationStatusId { get; set; }

        /// <summary>
        /// Starts as an empty list, so it is non-null unless null is assigned.
        /// </summary>
        public List<NominationUsers> NominatedUsers { get; set; } = new List<NominationUsers>();
    }

    public class NominationUsers
    {
        public int UserId { get; set; }

        /// <summary>
        /// Each user carries its own course ids alongside the request-level CourseIds.
        /// </summary>
        public List<int> CourseIds { get; set; }

        public string Remarks { get; set; }
    }

    public class UserCoursePairDto
    {
        public int UserId { get; set; }
        public int CourseId { get; set; }
    }

    public class UserValidationResultDto
    {
        /// <summary>
        /// Both lists start empty, and ErrorMessage stays null unless it is set.
        /// </summary>
        public List<NominationUsers> ValidUsers { get; set; } = new List<NominationUsers>();
        public List<NominationUsers> SkippedUsers { get; set; } = new List<NominationUsers>();
        public string ErrorMessage { get; set; }
    }
}
