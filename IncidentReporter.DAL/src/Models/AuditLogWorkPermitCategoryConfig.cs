/*
 * Adds nothing to WorkPermitCheckConfig, so instances carry only the inherited configuration.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditLogWorkPermitCategoryConfig : WorkPermitCheckConfig
    {

    }
}
