/*
 * Describes the skill requirements carried by an audit type's checks. Each skills check lists
 * pairs of skill id and level id. The audit type summary adds its category, an unpublished flag, a
 * modification time and a HasSkillsCheck flag.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SkillRequirementDto
    {
        public int SkillId { get; set; }
        public int LevelId { get; set; }
    }

    public class SkillsCheckDto
    {
        public string CheckId { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Starts empty, so a check with no requirements has an empty list rather than null.
        /// </summary>
        public List<SkillRequirementDto> Requirements { get; set; } = new List<SkillRequirementDto>();
    }

    public class AuditTypeSkillsDto
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public bool HasSkillsCheck { get; set; }
        public bool IsUnpublished { get; set; }
        public DateTime ModifiedOn { get; set; }
        /// <summary>
        /// HasSkillsCheck is a separate property, and nothing in this type ties it to whether
        /// SkillsChecks is empty.
        /// </summary>
        public List<SkillsCheckDto> SkillsChecks { get; set; } = new List<SkillsCheckDto>();
    }
}
