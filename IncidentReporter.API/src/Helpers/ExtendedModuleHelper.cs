using System;
using System.Collections.Generic;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Modules that extend another module (read by UsersBLL.GetModuleNamesIncludingKeyAndValues):
    /// a module's name, as the modules table and
    /// ModuleNameEnum's descriptions give it, to the names of its newer versions, so access asked
    /// of one module is asked of its versions too.
    /// </summary>
    public static class ExtendedModuleHelper
    {
        private static readonly Dictionary<string, List<string>> ExtendedModules =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Health", new List<string> { "Health V2" } },
                { "Audit Management", new List<string> { "Audit V2" } },
                { "MOC", new List<string> { "Moc V2" } },
                { "TNI", new List<string> { "TNI V2" } },
                { "PSSR", new List<string> { "Pre Startup Safety Review" } },
                { "Assets", new List<string> { "Assets V2" } },
                { "PPEIssuance", new List<string> { "PPE Issuance V2" } },
                { "Reports", new List<string> { "Reports V2" } }
            };

        public static Dictionary<string, List<string>> GetExtendedModules()
        {
            return ExtendedModules;
        }
    }
}
