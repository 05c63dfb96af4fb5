/*
 * Holds an assigned role and user and an inform-to role and user. Each id is nullable and paired
 * with its name.
 */
namespace IncidentReporter.DAL.Models
{
  public  class ModuleAssignedToPreferenceDTO
    {
        public int? AssignedRoleId { get; set; }
        public string AssignedRoleName { get; set; }
        public int? AssignedUserId { get; set; }
        public string AssignedUserName { get; set; }
        public int? InformToRoleId { get; set; }
        public string InformToRoleName { get; set; }
        public int? InformToUserId { get; set; }
        public string InformToUserName { get; set; }
    }
}
