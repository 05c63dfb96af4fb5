namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers.Categories
{
    /// <summary>
    /// One action tracker category in a list page (GetActionTrackersCategoryListDto). No code
    /// reads its members yet.
    /// </summary>
    public class BaseActionTrackersCategoryResponseDto
    {
    }
}
