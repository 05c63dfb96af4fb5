/*
 * An on/off switch. OFF is 0, so an unset value reads as OFF.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AutoApproval
    {
        OFF = 0,
        ON = 1
    }
}
