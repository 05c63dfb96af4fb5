/*
 * Holds an integration record with its key-value settings, a variant with extra fields, and a
 * history record with sync details. DynamicsIntegrationDBO extends IntegrationsDBO.
 * IncidentSyncHistoryDBO extends IncidentHistoryDBO, so it inherits that type's fields and its
 * validation attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class IntegrationsDBO
    {
        public int? Id { get; set; }
        /// <summary>
        /// Not nullable, so an unset value holds the enum's zero value rather than null.
        /// </summary>
        public IntegrationType IntegrationType { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        /// <summary>
        /// Each setting is a KeyName/KeyValue string pair. Its IntegrationId can point back to the
        /// parent's Id.
        /// </summary>
        public List<IntegrationSettingsDBO> IntegrationSettings { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// Adds three string fields on top of every IntegrationsDBO field.
    /// </summary>
    public class DynamicsIntegrationDBO : IntegrationsDBO
    {
        public string CrmURL { get; set; }

        public string CrmUserName { get; set; }

        public string CrmUserPassword { get; set; }
    }

    public class IntegrationSettingsDBO
    {
        public int? Id { get; set; }
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
        public int? IntegrationId { get; set; }
    }

    /// <summary>
    /// Inherits the base Created and Modified and adds its own CreatedOn. The two timestamps are
    /// separate properties.
    /// </summary>
    public class IncidentSyncHistoryDBO : IncidentHistoryDBO
    {
        public int? IntegrationId { get; set; }
        public string ExternalId { get; set; }
        /// <summary>
        /// Non-nullable enum, so it defaults to its zero value when unset.
        /// </summary>
        public SyncStatus SyncStatus { get; set; }
        public DateTime? CreatedOn { get; set; }
    }
}
