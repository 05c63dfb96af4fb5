namespace IncidentReporter.DAL.Models
{
    /// <summary>A user's staff flag: the organisation section they are staff of, with its sign-off form (staff_flag_form_builder_org_sections).</summary>
    public class UserStaffFlagDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int? UserId { get; set; }
        public int? OrganisationSectionId { get; set; }
        public int? SignOffFormId { get; set; }
    }
}
