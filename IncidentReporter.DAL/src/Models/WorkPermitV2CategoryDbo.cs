/*
 * Links a work permit to a category by id and name.
 */
namespace IncidentReporter.DAL.Models
{
    public class WorkPermitV2CategoryDbo
    {
        public int WorkPermitId { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
    }
}
