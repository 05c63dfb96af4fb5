/*
 * Row shapes for skills data: a skill's optional link to a site, and one history entry that
 * records a level change for a user within an organisation.
 */
namespace IncidentReporter.DAL.Models
{
    public class SkillSiteLinkRow
    {
        public int SkillId { get; set; }
        public string SkillName { get; set; }
        /// <summary>
        /// Nullable, so a row can carry no site.
        /// </summary>
        public int? SiteId { get; set; }
    }

    public class UserSkillHistoryDbo
    {
        public int OrganisationId { get; set; }
        public int UserId { get; set; }
        public int SkillId { get; set; }
        /// <summary>
        /// Either level may be null, and the level names are stored beside the level ids.
        /// </summary>
        public int? OldSkillLevelId { get; set; }
        public int? NewSkillLevelId { get; set; }
        public string OldLevelName { get; set; }
        public string NewLevelName { get; set; }
        public int ChangedBy { get; set; }
    }
}
