/*
 * Pairs an incident category's id with its name for a dropdown list.
 */
namespace IncidentReporter.DAL.Models
{
    public class IncidentCategoryDropdownDTO
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
    }
}
