/*
 * Pairs a table's column configuration with its rows. The rows are dynamic, so they can take any
 * shape at run time.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IncidentTableConfig
    {
        public CheckConfigurations CheckConfiguration { get; set; }
        public dynamic Rows { get; set; }
    }

    public class CheckConfigurations
    {
        public List<IncidentCheckMatrixColumnItem> columnsItems { get; set; }
    }
}
