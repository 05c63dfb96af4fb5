using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Input for creating or editing a permit validation. The checklist arrives twice:
    /// PermitToWorkChecksString holds the checklist as a string and PermitToWorkChecks holds it as
    /// parsed sections, and nothing here keeps the two in step. The StringLength messages are error
    /// keys rather than display text, and the limit is in characters.
    /// </summary>
    public class PermitToWorkValidationDBO
    {
        /// <summary>
        /// ptw version
        /// </summary>
        public int? PtwVersion { get; set; }

        /// <summary>
        /// work location of ptw
        /// </summary>
        public string WorkLocation { get; set; }

        /// <summary>
        /// scope of work
        /// </summary>
        [StringLength(500, ErrorMessage = "SCOPE_OF_WORK_MAX_LENGTH_EXCEEDED")]
        public string ScopeOfWork { get; set; }

        /// <summary>
        /// Ptw status id
        /// </summary>
        public int PtwStatusId { get; set; }

        /// <summary>
        /// custom ptw status name
        /// </summary>
        public string PtwStatusCustomName { get; set; }

        /// <summary>
        /// No of workers
        /// </summary>
        public int? NoOfWorkers { get; set; }

        /// <summary>
        /// Tools used
        /// </summary>
        [StringLength(500, ErrorMessage = "TOOLS_USED_MAX_LENGTH_EXCEEDED")]
        public string ToolsUsed { get; set; }

        /// <summary>
        /// Work description
        /// </summary>
        [StringLength(500, ErrorMessage = "WORK_DESCRIPTION_MAX_LENGTH_EXCEEDED")]
        public string WorkDescription { get; set; }

        /// <summary>
        /// Reference permit number
        /// </summary>
        [StringLength(100, ErrorMessage = "REFERENCE_PERMIT_NUMBER_MAX_LENGTH_EXCEEDED")]
        public string ReferencePermitNumber { get; set; }

        /// <summary>
        /// PTW check list as string
        /// </summary>
        public string PermitToWorkChecksString { get; set; }

        /// <summary>
        /// PTW data as list
        /// </summary>
        public List<PermitToWorkSection> PermitToWorkChecks { get; set; }

        /// <summary>
        /// Issuer assigned to id
        /// </summary>
        public int? IssuerAssignedTo { get; set; }

        /// <summary>
        /// approver assigned to id
        /// </summary>
        public int? ApproverAssignedTo { get; set; }

        /// <summary>
        /// other workers 
        /// </summary>
        public List<int> PtwUsersInvolved { get; set; }

        /// <summary>
        /// involved users
        /// </summary>
        public string PtwOtherUsersInvolved { get; set; }

        /// <summary>
        /// ptw latitude
        /// </summary>
        [JsonProperty("Lat")]
        public decimal? Latitude { get; set; }

        /// <summary>
        /// ptw longitude
        /// </summary>
        [JsonProperty("Long")]
        public decimal? Longitude { get; set; }
    }
}
