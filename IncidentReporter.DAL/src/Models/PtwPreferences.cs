using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Per-organisation permit settings. Nullable bools let a setting be left unset, which callers
    /// can treat apart from an explicit false. The non-nullable ints and bools take their type
    /// default of 0 or false when missing from the source JSON. AllowPtwCreation,
    /// PtwReminderForClosingPushNotification and PtwReassignConfig hold flags as ints rather than
    /// bools, so they must be compared as numbers.
    /// </summary>
    public class PtwPreferences
    {

        /// <summary>
        /// Allow ptw creation or not
        /// </summary>
        public int AllowPtwCreation { get; set; }

        /// <summary>
        /// Is manual closure
        /// </summary>
        public bool? IsManualClosure { get; set; }

        /// <summary>
        /// Continuous working permit
        /// </summary>
        public bool ContinuousWorkPermit { get; set; }

        /// <summary>
        /// need to assign or not
        /// </summary>
        public bool IsAssigningMandatory { get; set; }

        /// <summary>
        /// template file name
        /// </summary>
        public string TemplateFile { get; set; }

        /// <summary>
        /// Enable bot consent
        /// </summary>
        public bool EnableBotConsent { get; set; }

        /// <summary>
        /// UIDFormat options
        /// </summary>
        public PtwUIDFormatOptions PtwUIDFormatOptions { get; set; }

        /// <summary>
        /// Maximum ptw days allowed
        /// </summary>
        public int MaxPtwDaysAllowed { get; set; }

        /// <summary>
        /// sites with ptw geofence enabled
        /// </summary>
        public List<int> PTWGeofenceEnabledSites { get; set; }

        /// <summary>
        /// ptw theme options
        /// </summary>
        public Dictionary<string, string> ColorThemes { get; set; }

        /// <summary>
        /// ptw labels 
        /// </summary>
        public List<PtwLabel> Labels { get; set; }

        /// <summary>
        /// ptw activity timings 
        /// </summary>
        public PtwActivityTimings PtwActivityTimings { get; set; }

        /// <summary>
        /// Shifts configuration
        /// </summary>
        public bool SupportShifts { get; set; }

        /// <summary>
        /// ptw editing feature configuration
        /// </summary>
        public EnablePtwEditing EnablePtwEditing { get; set; }

        /// <summary>
        /// ptw job designations which are mandatory to complete toolbox talk
        /// </summary>
        public List<int> ToolboxTalksMandatoryByJobDesignations { get; set; }

        /// <summary>
        /// Asset association enabled or not
        /// </summary>
        public bool? EnableAssetAssociation { get; set; }

        /// <summary>
        /// contains preferred communication channel
        /// </summary>
        public PreferredCommunication PreferredCommunication { get; set; }

        /// <summary>
        /// user association enabled or not
        /// </summary>
        public bool? EnableUserInvolvedAssociation { get; set; }

        /// <summary>
        /// Contains multiple job types enabled for ptw
        /// </summary>
        public bool? EnableMultipleJobTypesForPTW { get; set; }

        /// <summary>
        /// Enable signature for organisation feature
        /// </summary>
        public bool? EnableSignatureForOrganisation { get; set; }

        /// <summary>
        /// Control multiple validity extensions
        /// </summary>
        public bool? EnableMultipleExtensions { get; set; }

        /// <summary>
        /// ptw signature role config
        /// </summary>
        public List<SignatureRolesConfig> SignatureRolesConfig { get; set; }

        /// <summary>
        /// ptw signature stage dependency config
        /// </summary>
        public SignatureStageDependency SignatureStageDependency { get; set; }

        /// <summary>
        /// Enable signature closure
        /// </summary>
        public bool? EnablePtwClosureSignature { get; set; }

        /// <summary>
        /// ptw closure signature config
        /// </summary>
        public List<SignatureRolesConfig> ClosureSignatureConfiguration { get; set; }

        /// <summary>
        /// List of custom names for ptw statuses.
        /// </summary>
        public List<PtwCustomStatus> PtwStatusNames { get; set; }

        /// <summary>
        /// Based on these roles, only the enabled roles are listed in ptw
        /// </summary>
        public List<PtwPreferencesRoleDTO> PtwRoleNames { get; set; }

        /// <summary>
        /// ptw reassign settings
        /// </summary>
        public PtwReassignConfig Reassign { get; set; }

        /// <summary>
        /// Multiselect job designation for user
        /// </summary>
        public bool? EnableMultiSelectJobDesignationIds { get; set; }

        /// <summary>
        /// ptw render version
        /// </summary>
        public string PtwRenderVersion { get; set; }

        /// <summary>
        /// enables uniterrupted working permit option
        /// </summary>
        public bool? EnableUninterruptedPtw { get; set; }

        /// <summary>
        /// ptw closable status ids
        /// </summary>
        public List<int> ClosableStatus { get; set; }

        /// <summary>
        /// reminder for closing ptw in minutes
        /// </summary>
        public int? PtwReminderForClosingInMinutes { get; set; }

        /// <summary>
        /// if reminder to close ptw configured 
        /// </summary>
        public int? PtwReminderForClosingPushNotification { get; set; }

        /// <summary>
        /// reminder for ptw pending with whom user
        /// </summary>
        public int? PtwPendingWithReminderInMinutes { get; set; }

        /// <summary>
        /// Clone/Extend ptw date range
        /// </summary>
        public int AllowCloningMaxDays { get; set; }

        /// <summary>
        /// Show manual ptw option yes/no
        /// </summary>
        public bool ShowManualPtwOption { get; set; }

        /// <summary>
        /// Enable rendering in PTW side or not
        /// </summary>
        public bool? AllowCompanyUsersSelection { get; set; }

        /// <summary>
        /// Restrict account to have one ptw at a time
        /// </summary>
        public bool RestrictPtwCreationOnActiveForUser { get; set; }

        /// <summary>
        /// night work associated job types
        /// </summary>
        public List<NightWorkAssociatedJobType> NightWorkAssociatedJobTypes { get; set; }
        
        /// <summary>
        /// Enable or disable the inspection association widget in PTW
        /// </summary>
        public bool? EnableInspectionAssociation { get; set; }

        /// <summary>
        /// time limit config for job types
        /// </summary>
        public List<JobTypeTimeLimitConfig> JobTypeTimeLimit { get; set; }

        /// <summary>
        /// allow exceed jobtype wise time limit
        /// </summary>
        public string AllowExceedMaxTime { get; set; }

        /// <summary>
        /// jobtypes configured as single day work
        /// </summary>
        public List<int> SingleDayWorkPermitJobTypeIds { get; set; }
        
        /// <summary>
        /// max duration restriction for certain job types
        /// </summary>
        public decimal RestrictMaxDurationHours { get; set; }
	
        /// <summary>
        /// closure signature sequence signing enabled or disabled control
        /// </summary>
        public bool EnableClosureSignatureSequenceSigning { get; set; }

        /// <summary>
        /// When this is absent it stays null and is not given defaults; callers must check for null
        /// before reading it.
        /// </summary>
        public PtwDailySummaryEmailConfig PtwDailySummaryEmail { get; set; }
    }
    /// <summary>
    /// The daily summary email settings. SendTimeHour defaults to 10 only when this object is
    /// constructed without that field, for example when the JSON object is present but omits it.
    /// The two lists stay null when not supplied.
    /// </summary>
    public class PtwDailySummaryEmailConfig
    {
        public bool Enabled { get; set; }
        public List<int> RecipientUserIds { get; set; }
        public int SendTimeHour { get; set; } = 10;
        public List<int> ActiveStatuses { get; set; }
    }

    /// <summary>
    /// TimeLimit is kept as a string, so its format is whatever the configuration supplies and it
    /// must be parsed by the reader.
    /// </summary>
    public class JobTypeTimeLimitConfig
    {
        public int JobTypeId { get; set; }
        public string TimeLimit { get; set; }
    }

    /// <summary>
    /// Organisation company types db dbo
    /// </summary>
    public class OrgCompanyTypesDBO
    {
        /// <summary>
        /// id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// company type
        /// </summary>
        public string CompanyType { get; set; }

        /// <summary>
        /// organisation id
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// status
        /// </summary>
        public byte Status { get; set; }

        /// <summary>
        /// created time
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// modified time
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// created by
        /// </summary>
        public int? CreatedBy { get; set; }

        /// <summary>
        /// modified by
        /// </summary>
        public int? ModifiedBy { get; set; }
    }

    /// <summary>
    /// The two switches are ints and not bools, so reading them means comparing against a number.
    /// </summary>
    public class PtwReassignConfig
    {
        /// <summary>
        /// allow reassigning to other people (assignor)
        /// </summary>
        public int EnabledForAssignor { get; set; }

        /// <summary>
        /// allow reassign back to assignor (assignee)
        /// </summary>
        public int EnabledForAssignee { get; set; }
    }

    /// <summary>
    /// This class has no parameterless constructor. Newtonsoft.Json therefore builds it through
    /// this constructor, matching JSON property names to the parameter names without regard to
    /// case. Renaming a parameter silently leaves that field unset when deserialising.
    /// </summary>
    public class PtwCustomStatus
    {
        public int StatusId { get; set; }
        public string PresentTenseName { get; set; }
        public string PastTenseName { get; set; }

        public PtwCustomStatus(int statusId, string presentTenseName, string pastTenseName)
        {
            StatusId = statusId;
            PresentTenseName = presentTenseName;
            PastTenseName = pastTenseName;
        }
    }

    public class PtwStatusDBO
    {
        /// <summary>
        /// ptw status id from IRPtwStatus
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// name of the PtwStatus
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// name of the PtwStatus
        /// </summary>
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// SignatureCheckId is nullable, so an entry can give roles without pointing at a check.
    /// </summary>
    public class SignatureRolesConfig
    {
        /// <summary>
        /// signature check id in closure configuration
        /// </summary>
        public int? SignatureCheckId { get; set; }
        
        /// <summary>
        /// mimeto role list of user to sign
        /// </summary>
        public List<int> MimetoRoles { get; set; }
    }

    public class SignatureStageDependency
    {
        /// <summary>
        /// dependecies for issue stage
        /// </summary>
        public List<int> Issued { get; set; }

        /// <summary>
        /// dependencies for approve stage
        /// </summary>
        public List<int> Approved { get; set; }

        /// <summary>
        /// dependencies for review stage
        /// </summary>
        public List<int> Reviewed { get; set; }
    }

    public class PreferredCommunication
    {
        /// <summary>
        /// whatsapp bot opt in user receives message via whatsapp
        /// </summary>
        public bool Whatsapp { get; set; }

        /// <summary>
        /// user recieves mail when assigned
        /// </summary>
        public bool Email { get; set; }

        /// <summary>
        /// user receives push notifications when assigned on web
        /// </summary>
        public bool PushNotifications { get; set; }
    }

    /// <summary>
    /// These times are time-of-day offsets with no date attached. They are null when the
    /// organisation has not configured them.
    /// </summary>
    public class PtwActivityTimings
    {
        /// <summary>
        /// to be used in validation/extension start time when ptw created
        /// </summary>
        public TimeSpan? DefaultStartTime { get; set; }

        /// <summary>
        /// to be used with activity start time when ptw created
        /// </summary>
        public TimeSpan? DefaultEndTime { get; set; }

        /// <summary>
        /// jobtypes that allows exceeding assisgned time limit
        /// </summary>
        public List<int> AllowExceedEndTimeJobTypes { get; set; }
    }

    public class EnablePtwEditing
    {
        /// <summary>
        /// cm company users can edit ptw
        /// </summary>
        public bool? AllowToContractorCompany { get; set; }

        /// <summary>
        /// default company users can edit contractor ptw
        /// </summary>
        public bool? AllowToDefaultCompany { get; set; }
    }

    /// <summary>
    /// The minimum and maximum increment formats are strings, not numbers, so any leading zeros in
    /// them are kept.
    /// </summary>
    public class PtwUIDFormatOptions
    {
        /// <summary>
        /// Set of UIDAttributes as list of strings
        /// </summary>
        public List<string> Attributes { get; set; }

        /// <summary>
        /// Increment Number format as string
        /// </summary>
        public string IncrementNumberFormatMin { get; set; }

        /// <summary>
        /// Increment Number format as string
        /// </summary>
        public string IncrementNumberFormatMax { get; set; }

        /// <summary>
        /// optional attributes as array
        /// </summary>
        public List<string> OptionalAttributes { get; set; }

        /// <summary>
        /// attributes format in csv string
        /// </summary>
        public string AttributesFormat { get; set; }
    }

    public class PtwLabel
    {
        /// <summary>
        /// check Id/field as in ptw
        /// </summary>
        public string Attribute { get; set; }

        /// <summary>
        /// custom label that appears on ptw
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// type of the check
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// To enable/disable custom name
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// max length for the ptw fields
        /// </summary>
        public int Maxlength { get; set; }
        
        /// <summary>
        /// aadhaar number validation
        /// </summary>
        public int? Maximum { get; set; }
    }

    /// <summary>
    /// Every field is nullable, so rows with missing parts can arrive and must be handled.
    /// </summary>
    public class PtwUserJobDesignationDBO
    {
        public int? UserId { get; set; }
        public int? JobDesignationId { get; set; }
        public int? OrganisationId { get; set; }
    }
}
