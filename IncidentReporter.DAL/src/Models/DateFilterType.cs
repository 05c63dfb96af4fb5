/*
 * Two date fields for filtering: CreatedOn (1) and DueDate (2).
 */
namespace IncidentReporter.DAL.Models
{
    public enum DateFilterType
    {
        CreatedOn = 1,
        DueDate = 2
    }
}
