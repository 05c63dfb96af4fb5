/*
 * Describes divisions tied to a user. UserDivisionDBO adds the user, a role number and linked
 * sites. UserAccessDivisionDBO keeps only the division with its checklists and investigation
 * checklists.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
  public class UserDivisionDBO
    {
        public int? DivisionId { get; set; }
        public int? UserId { get; set; }
        public int Role { get; set; }
        public string DivisionName { get; set; }
        public List<int> LinkedSites { get; set; }
        public List<CheckListDBO> CheckLists { get; set; }
        public List<CheckListDBO> Investigation { get; set; }
    }

    public class UserAccessDivisionDBO
    {
        public int? DivisionId { get; set; }
        public string DivisionName { get; set; }
        public List<CheckListDBO> CheckLists { get; set; }
        public List<CheckListDBO> Investigation { get; set; }
    }
}
