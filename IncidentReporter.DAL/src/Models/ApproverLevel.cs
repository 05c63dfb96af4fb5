/*
 * Two approver levels, with level one stored as 0.
 */
namespace IncidentReporter.DAL.Models
{
    public enum ApproverLevel
    {
        LevelOne = 0,
        LevelTwo = 1
    }
}
