/*
 * Reports a validation outcome with a message and the names of the category and status involved.
 */
namespace IncidentReporter.DAL.Models
{
    public class WorkPermitInputValidation
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public string CategoryName { get; set; }
        public string StatusName { get; set; }
    }
}
