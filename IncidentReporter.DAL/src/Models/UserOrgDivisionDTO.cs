/*
 * Bundles a user id with the responsible divisions, the UserDBO, and both ExistingUserLogin and
 * UserLogin records.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
   public class UserOrgDivisionDto
    {
        public int UserId { get; set; }
        public List<UserDivisionDBO> ResponsibleDivisions { get; set; }
        public UserLoginDBO ExistingUserLogin { get; set; }
        public UserLoginDBO UserLogin { get; set; }
        public UserDBO User { get; set; }
    }
}
