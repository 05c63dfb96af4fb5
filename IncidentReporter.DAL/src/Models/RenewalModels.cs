/*
 * Models record renewal and auto-close: a lifecycle configuration per organisation and module, a
 * lifecycle row per entity, and a validation result bundling a yes or no answer, a message and
 * both of those rows.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class OrgModuleLifecycleConfigDbo
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int ModuleId { get; set; }

        public bool RenewalEnabled { get; set; }

        public int RenewalWindowDays { get; set; }

        /// <summary>
        /// MaxRenewals is nullable while RenewalWindowDays is not, so a config can leave the
        /// renewal count unset but always has a window length, zero by default.
        /// </summary>
        public int? MaxRenewals { get; set; }

        public bool AutoCloseEnabled { get; set; }

        public int? AutoCloseFromStateTypeId { get; set; }

        public int? AutoCloseToStateTypeId { get; set; }

        public string AutoCloseTrigger { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public RecordStatus Status { get; set; }
    }

    public class ModuleEntityLifecycleDbo
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int ModuleId { get; set; }

        public int EntityId { get; set; }

        /// <summary>
        /// ParentEntityId, RootEntityId and RenewedEntityId are nullable entity ids, so a lifecycle
        /// row can exist with no links; RenewalCount is a plain int starting at zero.
        /// </summary>
        public int? ParentEntityId { get; set; }

        public int? RootEntityId { get; set; }

        public int RenewalCount { get; set; }

        public bool IsRenewed { get; set; }

        public int? RenewedEntityId { get; set; }

        public DateTime? ClosedOn { get; set; }

        public DateTime? RenewalDeadline { get; set; }

        public DateTime CreatedOn { get; set; }

        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public RecordStatus Status { get; set; }
    }

    public class ModuleRenewalValidationResultDbo
    {
        public bool CanRenew { get; set; }

        public string Message { get; set; }

        public OrgModuleLifecycleConfigDbo Config { get; set; }

        public ModuleEntityLifecycleDbo Lifecycle { get; set; }
    }
}
