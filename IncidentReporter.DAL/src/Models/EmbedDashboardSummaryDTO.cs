/*
 * One dashboard granted to a user of an organisation, with its master dashboard id, category,
 * grant time and two uuid strings.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class EmbedDashboardSummaryDTO
    {
        public string Category { get; set; }
        public string DashboardName { get; set; }
        public string Description { get; set; }
        public DateTime GrantedOn { get; set; }
        public int Id { get; set; }
        public int MasterDashboardId { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Status is a plain int here rather than RecordStatus.
        /// </summary>
        public int Status { get; set; }
        public string SupersetFullDashboardUuid { get; set; }
        public string SupersetFullEmbedUuid { get; set; }
        public string UserUid { get; set; }
    }
}
