/*
 * Links a work permit to a category name, a permit id and an Other string.
 */
namespace IncidentReporter.DAL.Models
{
    public class WorkPermitJobCategoryDBO
    {
        public int WorkPermitId { get; set; }
        public string CategoryName { get; set; }
        public int PermitId { get; set; }
        public string Other { get; set; }
    }
}
