/*
 * Configures a check matrix. Its column and row items are dynamic, so their shape is checked only
 * at run time. It also names the module the matrix links to.
 */
namespace IncidentReporter.DAL.Models
{
    public class IncidentCheckMatrixConfiguration
    {
        public dynamic columnItems { get; set; }

        public dynamic rowItems { get; set; }

        public IncidentModuleAssociationConfig ModuleAssociationConfiguration { get; set; }
    }

    public class IncidentModuleAssociationConfig
    {
        public string targetModule { get; set; }
    }
}
