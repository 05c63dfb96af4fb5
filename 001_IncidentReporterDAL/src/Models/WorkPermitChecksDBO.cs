using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Checks holds the stored JSON text for one permit.
    /// </summary>
    public class WorkPermitChecksDBO
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public string Checks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string StringWorkPermitClosureChecks { get; set; }
        public JToken WorkPermitClosureChecks { get; set; }
    }

    /// <summary>
    /// Adds the type name and its schema; ConfigSchemaString is the text form of ConfigSchema.
    /// </summary>
    public class WorkPermitCheckDTO : WorkPermitChecksDBO
    {
        public string Name { get; set; }
        public string ConfigSchemaString { get; set; }
        public CheckTypeConfigSchema ConfigSchema { get; set; }
    }
}
