/*
 * Extends the user model with the user's details within an organisation: roles, designations,
 * divisions, training batches, attachments, permit and notification settings, company, contract
 * dates, consent, KPIs, reporting managers, asset types and per-module category choices.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserOrganisationDBO : UserDBO
    {
        /// <summary>The user's access role ids and permit-to-work designation ids in the organisation, comma-separated (the user audit reads them).</summary>
        public string UserOrgRole { get; set; }
        public string UserJobDesignation { get; set; }

        public int? UserId { get; set; }
        public VerificationStatus? VerificationStatus { get; set; }
        public string OrganisationIcon { get; set; }
        public int? UserLoginId { get; set; }
        public Role? Role { get; set; }
        public bool? AppointmentsConfigured { get; set; }
        public List<UserDivisionDBO> UserDivisions { get; set; }
        /// <summary>
        /// RoleIds and MimetoRoleIds hold ids as lists, while UserOrgRole above holds ids in one
        /// comma-separated string; nothing here keeps these forms in step.
        /// </summary>
        public List<int> RoleIds { get; set; }
        public List<CourseBatchesDBO> CompletedBatches { get; set; }
        public List<UserBatchesDBO> Batches { get; set; }
        public DateTime? OrgUserCreatedOn { get; set; }
        public string OrganisationBanner { get; set; }
        public List<UserPhotos> UserPhotos { get; set; }

        public List<IncidentHistoryAttachmentDBO> UserAssociatedAttachments { get; set; }

        /// <summary>
        /// PermitToWorkEnabled, ExemptFromGeofencing and SendNotificationsOnCheckedOut are plain
        /// bools that read false when unset, while ReceiveAllPtwNotifications and IsActive are
        /// nullable and can be null.
        /// </summary>
        public bool PermitToWorkEnabled { get; set; }
        public bool? ReceiveAllPtwNotifications { get; set; }
        public List<int> MimetoRoleIds { get; set; }
        public List<ModulePrivileges> Privileges { get; set; }
        public UserType? UserType { get; set; }
        public int? DefaultCompanyId { get; set; }        
        public string CompanyName { get; set; }
        public bool ExemptFromGeofencing { get; set; }
        public bool SendNotificationsOnCheckedOut { get; set; }
        public string AdditionalQualifications { get; set; }
        public bool? IsActive { get; set; }
        public string UserQrCodePath { get; set; }
        public string UserQrPayload { get; set; }
        public UserHistoryDTO UserHistory { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        /// <summary>
        /// UserTypes is a string, held separately from the nullable UserType enum above.
        /// </summary>
        public string UserTypes { get; set; }
        public DateTime? ContractStartedOn { get; set; }
        public DateTime? ContractEndsOn { get; set; }
        public OrganisationSettings OrganisationSettings { get; set; }
        public UserConsentDBO UserConsent { get; set; }
        public UserKpiSummaryDTO UserKPI { get; set; }
        public List<ReportingManagersDTO> ReportingManagers { get; set; }
        public List<UserAssetTypesDTO> AssetTypes { get; set; }
        /// <summary>
        /// Maps each int key to a list of category selections; a key that is absent and a key with
        /// an empty list are different states to a reader.
        /// </summary>
        public Dictionary<int, List<SiteModuleTypeCategoryDto>> ModuleCategorySelections { get; set; }
    }
}
