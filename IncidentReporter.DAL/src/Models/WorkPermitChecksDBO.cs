/*
 * Stores check answers for a permit as JSON strings and per-item fields. WorkPermitCheckDTO adds a
 * name and a config schema in both string and typed form.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace IncidentReporter.DAL.Models
{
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
        /// <summary>
        /// Closure checks appear both as text and as a JToken, and this class does not derive
        /// either one from the other.
        /// </summary>
        public string StringWorkPermitClosureChecks { get; set; }
        public JToken WorkPermitClosureChecks { get; set; }
        /// <summary>
        /// The answer row of one checklist item (work_permit_checks read by checklist detail).
        /// </summary>
        public int ChecklistDetailsId { get; set; }
        public string Response { get; set; }
        public string Comments { get; set; }
        public string GuidanceNotes { get; set; }
        public string VerifyingAuthority { get; set; }
        public string ESignature { get; set; }
        public string Version { get; set; }
        public string LATEST_VERSION { get; set; }
        public string VersionLog { get; set; }
        /// <summary>
        /// ExtensionId and OrgId are plain ints, so unset values read as 0.
        /// </summary>
        public int ExtensionId { get; set; }
        public int OrgId { get; set; }
    }

    public class WorkPermitCheckDTO : WorkPermitChecksDBO
    {
        public string Name { get; set; }
        /// <summary>
        /// This class does not parse ConfigSchemaString into ConfigSchema.
        /// </summary>
        public string ConfigSchemaString { get; set; }
        public CheckTypeConfigSchema ConfigSchema { get; set; }
    }
}
