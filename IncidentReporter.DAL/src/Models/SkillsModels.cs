/*
 * Rows for an audit category's configuration, for skills, for ranked skill levels and for a user's
 * level in a skill. AuditCategoryConfigRow holds Configuration and LiveConfiguration as separate
 * strings next to a HasPending flag, and nothing here compares or syncs them. Status is a plain
 * int in the skill types.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditCategoryConfigRow
    {
        public string Configuration { get; set; }
        public bool HasPending { get; set; }
        public int Id { get; set; }
        public string LiveConfiguration { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Name { get; set; }
    }

    public class SkillDbo
    {
        public int OrganisationId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string ShortCode { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public int ModifiedBy { get; set; }
        public int CreatedBy { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// SiteIds has no initializer, so it is null until assigned.
        /// </summary>
        public List<int> SiteIds { get; set; }
    }

    public class SkillLevelDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Rank is a plain int, and nothing here forces ranks to be unique within an organisation.
        /// </summary>
        public int Rank { get; set; }
        public string Description { get; set; }
        public string Color { get; set; }
        public int ModifiedBy { get; set; }
        public int CreatedBy { get; set; }
        public int Status { get; set; }
    }

    public class UserSkillDbo
    {
        public int UserId { get; set; }
        public int SkillId { get; set; }
        public int Id { get; set; }
        public int SkillLevelId { get; set; }
        public string Notes { get; set; }
        public int OrganisationId { get; set; }
    }
}
