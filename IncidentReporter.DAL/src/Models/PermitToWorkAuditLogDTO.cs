/*
 * Holds the shape of permit audit log entries. One type pairs a permit uid, site and permit type
 * with a list of sections. A setup type pairs a permit type name and sites text with a config
 * object.
 */
using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogPtwDTO
    {
        public string PermitToWorkUid { get; set; }
        public string Site { get; set; }
        public string TypeOfPermit { get; set; }
        /// <summary>
        /// Null unless set.
        /// </summary>
        public List<PermitToWorkSection> Sections { get; set; }

    }

    public class AuditLogPtwSetupDTO
    {
        public string TypeOfPermitName { get; set; }
        /// <summary>
        /// Sites is a single string here, not a list of ids.
        /// </summary>
        public string Sites { get; set; }
        public PtwConfigJson Sections { get; set; }
    }
}
