/*
 * Has one comment target, CustomerComplaint, at 1, so zero is unnamed.
 */
namespace IncidentReporter.DAL.Models
{
    public enum CustomerComplaintCommentEntityType
    {
        CustomerComplaint = 1
    }
}
