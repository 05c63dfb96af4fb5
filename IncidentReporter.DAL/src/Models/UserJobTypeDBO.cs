/*
 * Links a user to a job type within an organisation, with creator and modifier ids, all nullable.
 */
namespace IncidentReporter.DAL.Models
{
   public class UserJobTypeDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public int? JobTypeId { get; set; }
        public int? OrgId { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
    }
}
