/*
 * Supplies default organisation settings and the data shapes used for faculties, courses, course
 * content and training batches. OrgUidPageFlagConstants maps each module name to a factory that
 * builds that module's settings, including an ordered list of ID parts, a separator and optional
 * parts. Its nested permit class holds shared default collections, and the registration preference
 * object is assembled from them when the class is first used. Static field initialisers run in the
 * order they are written, so each default must be declared above
 * OnOrganisationRegisterDefaultPtwPreferences, or it would be read there as null. The model
 * classes are plain property holders with DataAnnotations limits and nothing that keeps related
 * fields in step.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    #region COMMON

    /// <summary>
    /// Entries in the generator table do not all carry the same keys. PSSR, HiraDocument, Dashboard
    /// and FIR have no ShowSetupPage. Dashboard's ShowPTWDashboard holds the string "true", not a
    /// bool. The format options sit under a different key and type for each module, such as
    /// PtwUIDFormatOptions holding a PtwUIDFormatOptionsDBO. Code reading these dictionaries must
    /// check both that a key is present and the type of its value before casting.
    /// </summary>
    public static class OrgUidPageFlagConstants
    {
        /// <summary>
        /// Keyed by module name, each entry builds a new settings dictionary for a module id. A
        /// lookup with an unlisted name throws KeyNotFoundException, so callers that may pass other
        /// modules need TryGetValue. Calling the lambda again returns new lists and option objects,
        /// so per-organisation edits to one result never leak into another or into this table.
        /// </summary>
        public static readonly Dictionary<string, Func<int, Dictionary<string, object>>> PageFlagGenerators
            = new Dictionary<string, Func<int, Dictionary<string, object>>>
            {
                {
                    "Inspections",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        { "AutoGenerateInspectionAssetUid", false },
                        { "EnableEquipmentStatusAssetAutoToggle", false },
                        {
                            "InspectionUIDFormatOptions",
                            new InspectionUIDFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "I_SSC",
                                    "OrganisationShortCode",
                                    "SiteShortCode",
                                    "InspectionTypeShortCode",
                                    "CurrentYear",
                                    "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                }, 
                {
                    "HIRA",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        {
                            "HiraUIDFormatOptions",
                            new HiraUIDFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "H_SSC",
                                    "OrganisationShortCode",
                                    "SiteShortCode",
                                    "HiraTypeShortCode",
                                    "CurrentYear",
                                    "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                },
                {
                    "MOC",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        {
                            "MocUIDFormatOptions",
                            new MocUIDFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "M_SSC",
                                    "OrganisationShortCode",
                                    "SiteShortCode",
                                    "MocTypeShortCode",
                                    "CurrentYear",
                                    "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                },
                {
                    "Permit to work",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        {
                            "PtwUIDFormatOptions",
                            new PtwUIDFormatOptionsDBO
                            {
                                Attributes = new List<string>
                                {
                                    "P_SSC",
                                    "OrganisationShortCode",
                                    "SiteShortCode",
                                    "CompanyShortCode",
                                    "JobTypeShortCode",
                                    "CurrentYear",
                                    "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                },
                {
                    "Periodic Health Checkup",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        {
                            "PeriodicHealthCheckupUIDFormatOptions",
                            new PeriodicHealthCheckupUidFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "PHC_SSC", "OrganisationShortCode", "SiteShortCode",
                                    "ProcessShortCode", "CurrentYear", "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string> { "SiteShortCode", "ProcessShortCode" },
                                SerialNumberMin = "1"
                            }
                        }
                    }
                },
                {
                    "Audit Management",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        {
                            "AuditUIDFormatOptions",
                            new AuditUIDFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "A_SSC", "OrganisationShortCode", "SiteShortCode",
                                    "AuditTypeShortCode", "CurrentYear", "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                },
                {
                    "PSSR",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { 
                            "PssrUIDFormatOptions",
                            new PssrUIDFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "PS_SSC", "OrganisationShortCode", "SiteShortCode", 
                                    "CurrentYear", "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                },
                {
                    "Library",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        {
                            "LibraryUIDFormatOptions",
                            new LibraryUIDFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "L_SSC", "OrganisationShortCode", "LibraryCategoryShortCode",
                                    "CurrentYear", "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                },
                {
                    "Tickets",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        { "ShowAssignedStatus", false },
                        { "EnableReportedByType", false },
                        { "DisableAssignedToMultiSelect", false },
                        { "EnableHazardCategoryFilter", false },
                        { "HazardCategoryFilterConfig", new HazardCategoryFilterConfig {ChecklistQuestion = "Hazard Category"} },
                        { 
                            "TicketUIDFormatOptions",
                            new TicketUIDFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "T_SSC","OrganisationShortCode",
                                    "TicketCategoryShortCode", "CurrentYear", "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                },
                {
                    "Tasks", 
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowSetupPage", false },
                        { 
                            "TaskUIDFormatOptions",
                            new TaskUIDFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "Ta_SSC", "OrganisationShortCode", "SiteShortCode",
                                    "TaskCategoryShortCode", "CurrentYear", "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            } 
                        }
                    }
                },
                {
                    "HiraDocument",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { 
                            "HIRADocumentFormatOptions",
                            new HIRADocumentFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "OrganisationShortCode", "SiteShortCode", 
                                    "EHS_SSC", "HIRA_SSC", "FiveDigitSerialNumber"
                                },
                                SerialNumberMin = "25",
                                SerialNumberMax = string.Empty,
                                IsSerialNumberFixed = 1,
                                Separator = "/",
                                OptionalAttributes = new List<string> {"SiteShortCode"},
                                NumberOfStandardShortCodes = 2
                            }
                        }
                    }
                },
                {
                    "Dashboard",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        { "ShowPTWDashboard", "true" }
                    }
                },
                {
                    "FIR",
                    moduleId => new Dictionary<string, object>
                    {
                        { "mimetoModuleId", moduleId },
                        {
                            "FirUidFormatOptions",
                            new FirUidFormatOptions
                            {
                                Attributes = new List<string>
                                {
                                    "FIR_SSC", "OrganisationShortCode", "SiteShortCode",
                                    "CategoryShortCode", "CurrentYear", "FiveDigitSerialNumber"
                                },
                                Separator = "/",
                                OptionalAttributes = new List<string>(),
                                NumberOfStandardShortCodes = 1
                            }
                        }
                    }
                }
            };

        /// <summary>
        /// Nested in OrgUidPageFlagConstants, so callers reach it as
        /// OrgUidPageFlagConstants.PtwPreferenceConstants. The static readonly collections below
        /// are shared single instances: anything that mutates them changes the defaults for every
        /// later caller in the process.
        /// </summary>
        public static class PtwPreferenceConstants
        {
            /// <summary>
            /// The registration defaults below use this name as their TemplateFile. Because these
            /// members are const, each value is compiled into the assemblies that use it, so
            /// changing one here reaches other assemblies only after they are rebuilt.
            /// </summary>
            public const string DefaultTemplateFile = "ExportPtwPDFTemplate.html";
            /// <summary>
            /// The three flags below are plain compile-time constants. They are not collections, so
            /// unlike the static readonly defaults they cannot be changed at run time.
            /// </summary>
            public const bool DefaultEnableAutoClose = true;
            /// <summary>
            /// This value is also copied into AllowToDefaultCompany of the registration defaults'
            /// EnablePtwEditing, so changing it changes that default as well.
            /// </summary>
            public const bool DefaultEnableAutoUpdates = false;
            public const bool DefaultEnableAutoSuspend = true;
            /// <summary>
            /// The registration defaults set IsManualClosure to null rather than to this value, so
            /// the two can differ.
            /// </summary>
            public const bool DefaultIsManualClosure = false;

            /// <summary>
            /// Keys follow the permit status names, with Ext_ for extension steps and Validation_
            /// for validation steps. A status missing here, such as Start Work or Pending Closure,
            /// has no default colour.
            /// </summary>
            public static readonly Dictionary<string, string> DefaultColorThemes = new Dictionary<string, string>
            {
                {"Requested", "#ffa500"},
                {"Issued", "#ffa500"},
                {"Reviewed", "#008000"},
                {"Approved", "#ffa500"},
                {"Rejected", "#ff0000"},
                {"ReApproved", "#008000"},
                {"Cancelled", "#ff0000"},
                {"Closed", "#ff0000"},
                {"Ext_Requested", "#ffa500"},
                {"Ext_Issued", "#ffa500"},
                {"Ext_Reviewed", "#008000"},
                {"Ext_Approved", "#ffa500"},
                {"Ext_Rejected", "#ff0000"},
                {"Validation_Requested", "#ffa500"},
                {"Validation_Rejected", "#ff0000"},
                {"Temporarily_Suspended", "#ffa500"},
                {"Validation_Approved", "#008000"},
                {"Validation_Issued", "#ffa500"},
                {"Abandoned", "#ff0000"}
            };

            /// <summary>
            /// RoleId values 1 to 4 carry through into each organisation's PtwRoleNames, so the ids
            /// must stay stable even if display names change.
            /// </summary>
            public static readonly List<PtwRoleName> DefaultRoleNames = new List<PtwRoleName>
            {
                new PtwRoleName { RoleId = 1, DisplayName = "Requester"},
                new PtwRoleName { RoleId = 2, DisplayName = "Issuer" },
                new PtwRoleName { RoleId = 3, DisplayName = "Approver"},
                new PtwRoleName { RoleId = 4, DisplayName = "Reviewer" }
            };

            /// <summary>
            /// StatusId values run 1 to 22 with no gaps and are what the organisation copies keep.
            /// Ids 19 to 21 use the same text for present and past tense.
            /// </summary>
            public static readonly List<PtwStatusName> DefaultStatusNames = new List<PtwStatusName>
            {
                new PtwStatusName{StatusId = 1, PresentTenseName = "Approve", PastTenseName = "Approved"},
                new PtwStatusName{StatusId = 2, PresentTenseName = "Issue", PastTenseName = "Issued"},
                new PtwStatusName{StatusId = 3, PresentTenseName = "Request", PastTenseName = "Requested"},
                new PtwStatusName{StatusId = 4, PresentTenseName = "Review", PastTenseName = "Reviewed"},
                new PtwStatusName{StatusId = 5, PresentTenseName = "Reject", PastTenseName = "Rejected"},
                new PtwStatusName{StatusId = 6, PresentTenseName = "Close", PastTenseName = "Closed"},
                new PtwStatusName{StatusId = 7, PresentTenseName = "Cancel", PastTenseName = "Cancelled"},
                new PtwStatusName{StatusId = 8, PresentTenseName = "Re-Approve", PastTenseName = "Re-Approved"},
                new PtwStatusName{StatusId = 9, PresentTenseName = "Extension Request", PastTenseName = "Extension Requested"},
                new PtwStatusName{StatusId = 10, PresentTenseName = "Extension Issue", PastTenseName = "Extension Issued"},
                new PtwStatusName{StatusId = 11, PresentTenseName = "Extension Review", PastTenseName = "Extension Reviewed"},
                new PtwStatusName{StatusId = 12, PresentTenseName = "Extension Approve", PastTenseName = "Extension Approved"},
                new PtwStatusName{StatusId = 13, PresentTenseName = "Extension Reject", PastTenseName = "Extension Rejected"},
                new PtwStatusName{StatusId = 14, PresentTenseName = "Validation Request", PastTenseName = "Validation Requested"},
                new PtwStatusName{StatusId = 15, PresentTenseName = "Validation Reject", PastTenseName = "Validation Rejected"},
                new PtwStatusName{StatusId = 16, PresentTenseName = "Temporarily Suspend", PastTenseName = "Temporarily Suspended"},
                new PtwStatusName{StatusId = 17, PresentTenseName = "Validation Issue", PastTenseName = "Validation Issued"},
                new PtwStatusName{StatusId = 18, PresentTenseName = "Validation Approve", PastTenseName = "Validation Approved"},
                new PtwStatusName{ StatusId = 19, PresentTenseName = "Pending Closure", PastTenseName = "Pending Closure" },
                new PtwStatusName{ StatusId = 20, PresentTenseName = "Start Work", PastTenseName = "Start Work" },
                new PtwStatusName{ StatusId = 21, PresentTenseName = "Request Again", PastTenseName = "Request Again" },
                new PtwStatusName{ StatusId = 22, PresentTenseName = "Abandon", PastTenseName = "Abandoned" }
            };

            /// <summary>
            /// The window is 09:00 to 18:00, i.e. nine hours. The empty AllowExceedEndTimeJobTypes
            /// list means no job type starts out allowed past the end time.
            /// </summary>
            public static readonly PtwActivityTimings DefaultPtwActivityTimings = new PtwActivityTimings
            {
                DefaultStartTime = TimeSpan.Parse("09:00:00"),
                DefaultEndTime = TimeSpan.Parse("18:00:00"),
                AllowExceedEndTimeJobTypes = new List<int>()
            };

            /// <summary>
            /// Both editing permissions start as false. This is a single shared instance, so
            /// setting either flag on it changes the default seen by every later reader in the
            /// process.
            /// </summary>
            public static readonly PtwEditing DefaultPtwEditing = new PtwEditing
            {
                AllowToContractorCompany = false,
                AllowToDefaultCompany = false
            };

            /// <summary>
            /// Five attributes with no Separator set; AttributesFormat spells the order with "/"
            /// instead. Both organisation and site codes are optional, so the shortest form is
            /// CompanyShortCode/JobTypeShortCode/IncrementNumber.
            /// </summary>
            public static readonly PtwUIDFormatOptionsDBO DefaultPtwUIDFormatOptions = new PtwUIDFormatOptionsDBO
            {
                Attributes = new List<string>
                {
                    "OrganisationShortCode",
                    "SiteShortCode",
                    "CompanyShortCode",
                    "JobTypeShortCode",
                    "IncrementNumber"
                },
                IncrementNumberFormatMin = "0000",
                IncrementNumberFormatMax = "9999",
                OptionalAttributes = new List<string>
                {
                    "OrganisationShortCode",
                    "SiteShortCode"
                },
                AttributesFormat = "OrganisationShortCode/SiteShortCode/CompanyShortCode/JobTypeShortCode/IncrementNumber"
            };

            /// <summary>
            /// Seeds an organisation's permit preferences at registration. It holds references to
            /// DefaultColorThemes, DefaultPtwActivityTimings and the attribute lists of
            /// DefaultPtwUIDFormatOptions rather than copies, so changing those collections on a
            /// saved preference object changes the shared defaults too.
            /// </summary>
            public static readonly PtwPreferences OnOrganisationRegisterDefaultPtwPreferences = new PtwPreferences
            {
                AllowPtwCreation = 0,
                IsManualClosure = null,
                IsAssigningMandatory = true,
                TemplateFile = DefaultTemplateFile,
                EnableBotConsent = false,
                MaxPtwDaysAllowed = 7,
                PTWGeofenceEnabledSites = new List<int>(),
                ColorThemes = DefaultColorThemes,
                PtwActivityTimings = DefaultPtwActivityTimings,
                EnablePtwEditing = new EnablePtwEditing
                {
                    AllowToContractorCompany = false,
                    AllowToDefaultCompany = DefaultEnableAutoUpdates
                },
                ToolboxTalksMandatoryByJobDesignations = new List<int>(),
                EnableAssetAssociation = null,
                PreferredCommunication = null,
                EnableUserInvolvedAssociation = false,
                EnableMultipleJobTypesForPTW = false,
                EnableSignatureForOrganisation = null,
                SignatureRolesConfig = null,
                SignatureStageDependency = null,
                EnablePtwClosureSignature = null,
                ClosureSignatureConfiguration = null,
                PtwStatusNames = DefaultStatusNames.Select(x => new PtwCustomStatus(x.StatusId, x.PresentTenseName, x.PastTenseName)).ToList(),
                PtwRoleNames = DefaultRoleNames.Select(x => new PtwPreferencesRoleDTO(x.RoleId, x.DisplayName)).ToList(),
                Reassign = new PtwReassignConfig
                {
                    EnabledForAssignor = 0,
                    EnabledForAssignee = 0
                },
                EnableMultiSelectJobDesignationIds = false,
                PtwRenderVersion = "V2",
                EnableUninterruptedPtw = false,
                ClosableStatus = new List<int>(),
                PtwReminderForClosingInMinutes = null,
                PtwPendingWithReminderInMinutes = null,
                AllowCloningMaxDays = 0,
                ShowManualPtwOption = false,
                RestrictMaxDurationHours = 0,
                PtwUIDFormatOptions = new PtwUIDFormatOptions
                {
                    Attributes = DefaultPtwUIDFormatOptions.Attributes,
                    OptionalAttributes = DefaultPtwUIDFormatOptions.OptionalAttributes,
                    IncrementNumberFormatMin = DefaultPtwUIDFormatOptions.IncrementNumberFormatMin,
                    IncrementNumberFormatMax = DefaultPtwUIDFormatOptions.IncrementNumberFormatMax,
                    AttributesFormat = DefaultPtwUIDFormatOptions.AttributesFormat
                }
            };
        }
    }

    /// <summary>
    /// Id, Status and the timestamps are nullable so a faculty can be sent for insert before the
    /// store assigns them.
    /// </summary>
    public class OrganisationFacultyDBO
    {
        /// <summary>
        /// Nullable, so a faculty that has not yet been stored can leave it unset, while
        /// OrganisationId below cannot be null.
        /// </summary>
        public int? Id { get; set; }
        /// <summary>
        /// No StringLength attribute, so DataAnnotations validation places no limit on the faculty
        /// name's length.
        /// </summary>
        public string FacultyName { get; set; }
        /// <summary>
        /// A plain int, so an unset value reads as 0 rather than null.
        /// </summary>
        public int OrganisationId { get; set; }
        /// <summary>
        /// An int with no enum type, so any value is accepted here.
        /// </summary>
        public int? Status { get; set; }
        /// <summary>
        /// CreatedOn and ModifiedOn below stay null until set, unlike the non-nullable timestamps
        /// on the course classes, which default to DateTime.MinValue.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
    #endregion

    #region OPERATION EXCELLENCE

    /// <summary>
    /// A short projection of a course: its id, name and short code, the same three values found on
    /// CoursesDBO.
    /// </summary>
    public class CourseNameDTO
    {
        /// <summary>
        /// A plain int, unlike the nullable Id on CoursesDBO, so a course without an id appears
        /// here as 0.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// CoursesDBO limits the course name to 100 characters, but this class has no such
        /// attribute.
        /// </summary>
        public string CourseName { get; set; }
        /// <summary>
        /// No length limit here or on CoursesDBO.CourseShortCode.
        /// </summary>
        public string CourseShortCode { get; set; }
    }
    #endregion



    #region TRAINING MANAGEMENT
    /// <summary>
    /// Holds a course together with its contents, batches, schedules and quizzes. It also holds id
    /// lists named for deletion (DeletedCourseContentIds, DeleteCourseScheduleIds), but nothing in
    /// this class acts on them. None of the list properties has an initialiser, so each starts as
    /// null and callers must check for null before enumerating.
    /// </summary>
    public class CoursesDBO
    {
        /// <summary>
        /// Nullable, so a course that has not been stored can carry no id. CourseNameDTO uses a
        /// plain int for the same value.
        /// </summary>
        public int? Id { get; set; }
        /// <summary>
        /// A plain int, so an unset organisation reads as 0, not null.
        /// </summary>
        public int OrganisationId { get; set; } 
        /// <summary>
        /// Limits are checked only where DataAnnotations validation runs; the ErrorMessage is a key
        /// code rather than display text.
        /// </summary>
        [StringLength(100, ErrorMessage = "COURSE_NAME_MAX_LENGTH_EXCEEDED")]
        public string CourseName { get; set; }
        /// <summary>
        /// Unlike name, certification and prerequisites, the description has no StringLength
        /// attribute and so no length check.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// StringLength treats null as valid, so a missing certification passes. Only text longer
        /// than 500 characters fails, with this error key.
        /// </summary>
        [StringLength(500, ErrorMessage = "CERTIFICATION_MAX_LENGTH_EXCEEDED")]
        public string CourseCertification { get; set; }
        /// <summary>
        /// The 1000 limit is the largest on the class. As with the other StringLength checks, null
        /// passes.
        /// </summary>
        [StringLength(1000, ErrorMessage = "PREREQUISITES_MAX_LENGTH_EXCEEDED")]
        public string CoursePrerequisites { get; set; }
        /// <summary>
        /// Weeks, days and hours are held as three separate ints with no range attributes. Values
        /// such as 30 hours or a negative number are accepted and are not turned into days here.
        /// </summary>
        public int CourseWeeks { get; set; }
        public int CourseDays { get; set; }
        public int CourseHrs { get; set; }
        /// <summary>
        /// Read-only and always equal to CourseHrs; weeks and days are not folded in. For example,
        /// 2 weeks, 1 day and 6 hours gives 6.
        /// </summary>
        public int? Duration { get { return CourseHrs; }}
        /// <summary>
        /// Not nullable, so a course built without a timestamp carries DateTime.MinValue.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        /// <summary>
        /// A plain int with no enum, so its meaning depends on whoever reads it.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// CourseContents and ExistingCourseContents share the element type CourseContentDBO. The
        /// class does not stop the same item from appearing in both.
        /// </summary>
        public List<CourseContentDBO> CourseContents { get; set; }
        public List<CourseContentDBO> ExistingCourseContents { get; set; }
        /// <summary>
        /// A course can hold a list of batches and also the single batches UserBatch and
        /// CourseBatch below. The three are independent properties that nothing links together.
        /// </summary>
        public List<CourseBatchesDBO> Batches { get; set; }
        /// <summary>
        /// Ids only, not content objects. Entries here are not removed from CourseContents or
        /// ExistingCourseContents by this class.
        /// </summary>
        public List<int> DeletedCourseContentIds { get; set; }
        public CourseBatchesDBO UserBatch { get; set; }
        /// <summary>
        /// Paired with DeleteCourseScheduleIds below, which holds only ids.
        /// </summary>
        public List<CourseScheduleDBO> CourseSchedule { get; set; }
        public List<int> DeleteCourseScheduleIds { get; set; }
        /// <summary>
        /// No StringLength attribute, so the short code has no length check.
        /// </summary>
        public string CourseShortCode { get; set; }
        public CourseBatchesDBO CourseBatch { get; set; }
        /// <summary>
        /// MemberwiseClone shares every list and nested batch with the original, so adding to
        /// CourseContents or Batches on the copy alters the source. The return type is object, so
        /// callers cast back to CoursesDBO.
        /// </summary>
        public object ShallowCopy()
        {
            // MemberwiseClone copies value fields such as CourseHrs and Status on their own, so
            // changing those on the copy leaves the source unchanged.
            return (CoursesDBO) MemberwiseClone();
        }
        /// <summary>
        /// A list of ids here, while CourseBatchesDBO carries sites as SiteIds, StringSiteIds and
        /// SiteName in several forms.
        /// </summary>
        public List<int> SiteIds { get; set; }
        /// <summary>
        /// Pre-training and post-training questions share the element type CourseQuizQuestionDBO
        /// and are kept apart only by which list holds them.
        /// </summary>
        public List<CourseQuizQuestionDBO> PreTrainingQuizQuestions { get; set; }
        public List<CourseQuizQuestionDBO> PostTrainingQuizQuestions { get; set; }
        /// <summary>
        /// Nullable so a missing value stays null and fails this Required check, instead of
        /// defaulting to false.
        /// </summary>
        [Required(ErrorMessage = "IS_ONLINE_COURSE_REQUIRED")]
        public bool? IsOnlineTraining { get; set; }
        /// <summary>
        /// A list here, while CourseBatchesDBO.SiteNames is a single string.
        /// </summary>
        public List<string> SiteNames { get; set; }
        /// <summary>
        /// StartDate and EndDate are nullable and nothing checks that EndDate falls after
        /// StartDate. CourseBatchesDBO.StartDate, by contrast, is not nullable.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Nullable, so null means no size was given, as distinct from 0.
        /// </summary>
        public int? BatchSize { get; set; }
        /// <summary>
        /// Stored as one string and not parsed into dates by this class.
        /// </summary>
        public string Holidays { get; set; }
    }
    /// <summary>
    /// One module of a course, tied to its course only through CourseId.
    /// </summary>
    public class CourseContentDBO
    {
        /// <summary>
        /// Nullable like CoursesDBO.Id, so new modules can be sent without an id.
        /// </summary>
        public int? Id { get; set; }
        /// <summary>
        /// Not nullable, so a module with no course set reads as 0.
        /// </summary>
        public int CourseId { get; set; }
        /// <summary>
        /// Uses the same 100-character limit as the course name, with its own error key.
        /// </summary>
        [StringLength(100, ErrorMessage = "MODULE_NAME_MAX_LENGTH_EXCEEDED")]
        public string ModuleName { get; set; }
        /// <summary>
        /// A nullable enum, so null means no content type was chosen, as distinct from the enum's
        /// zero value.
        /// </summary>
        public CourseContentType? ContentType { get; set; }
        /// <summary>
        /// Unlike LinkUrl, FileUrl has no length attribute.
        /// </summary>
        public string FileUrl { get; set; }
        /// <summary>
        /// Only LinkUrl carries the 500-character limit. Null passes the check.
        /// </summary>
        [StringLength(500, ErrorMessage = "ATTACHMENT_URL_MAX_LENGTH_EXCEEDED")]
        public string LinkUrl { get; set; }
        /// <summary>
        /// A string, not a number or TimeSpan, so this class applies no format or range to the
        /// duration.
        /// </summary>
        public string ModuleDuration { get; set; }
        /// <summary>
        /// The audit fields are not nullable and default to DateTime.MinValue and 0 when unset.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// A small per-user view of a batch: its ids, names and two status values.
    /// </summary>
    public class UserBatchesDBO
    {
        /// <summary>
        /// Nullable, unlike CourseId below, so a row can have a course but no batch.
        /// </summary>
        public int? BatchId { get; set; }
        /// <summary>
        /// Not nullable, so an unset course reads as 0.
        /// </summary>
        public int CourseId { get; set; }
        public string BatchName { get; set; }
        /// <summary>
        /// Name text carried alongside CourseId. Nothing here keeps the two consistent.
        /// </summary>
        public string CourseName { get; set; }
        /// <summary>
        /// Typed as an enum here, while BatchParticipantStatus stays a plain int.
        /// </summary>
        public CourseBatchStatus BatchStatus { get; set; }
        /// <summary>
        /// Named BatchParticipantStatus here but BatchParticipantsStatus on CourseBatchesDBO, so
        /// mapping by property name does not pair the two.
        /// </summary>
        public int BatchParticipantStatus { get; set; }
    }

    public partial class CourseBatchesDBO
    {
        /// <summary>
        /// A nullable id. BatchId further down is a separate nullable field that nothing keeps
        /// equal to this one.
        /// </summary>
        public int? Id { get; set; }
        /// <summary>
        /// Not nullable, so a batch with no course set reads as 0.
        /// </summary>
        public int CourseId { get; set; }
        /// <summary>
        /// Limited to 100 characters like the course name. Null passes the check.
        /// </summary>
        [StringLength(100, ErrorMessage = "BATCH_NAME_MAX_LENGTH_EXCEEDED")]
        public string BatchName { get; set; }
        /// <summary>
        /// Not nullable, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime StartDate { get; set; }
        /// <summary>
        /// Not nullable, so an unset batch status takes the enum's zero value.
        /// </summary>
        public CourseBatchStatus BatchStatus { get; set; }
        /// <summary>
        /// Two separate statuses: BatchStatus is the batch's own state and this one is the
        /// participants' state, with different enum types.
        /// </summary>
        public BatchStatus BatchParticipantsStatus { get; set; }
        /// <summary>
        /// CreatedOn and ModifiedOn default to DateTime.MinValue, and the user ids below default to
        /// 0.
        /// </summary>
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// A name carried next to the CreatedBy id. Nothing here keeps it in line with that id.
        /// </summary>
        public string CreatedByName { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// NumberOfRegistration and NoOfParticipants are stored counts, not worked out from the
        /// BatchParticipants list, so they can differ from its Count.
        /// </summary>
        public int? NumberOfRegistration { get; set; }
        public int? NoOfParticipants { get; set; }
        /// <summary>
        /// Participants and faculties each come with several lists: the current objects, id lists
        /// and delete-id lists. The class does not check them against each other.
        /// </summary>
        public List<BatchParticipantsDBO> BatchParticipants { get; set; }
        public List<BatchFacultiesDBO> BatchFaculties { get; set; }
        /// <summary>
        /// Holds BatchFacultiesDBO objects like BatchFaculties. Nothing here stops the same faculty
        /// from appearing in both lists.
        /// </summary>
        public List<BatchFacultiesDBO> NewBatchFaculties { get; set; }
        /// <summary>
        /// Holds BatchParticipantId objects, while DeleteBatchParticipantIds below holds plain
        /// ints.
        /// </summary>
        public List<BatchParticipantId> BatchParticipantIds { get; set; }
        /// <summary>
        /// Plain ints, while NewBatchFacultyIds just below holds BatchFacultiesId objects, so the
        /// two cannot be merged without conversion.
        /// </summary>
        public List<int> BatchFacultyIds { get; set; }
        public List<BatchFacultiesId> NewBatchFacultyIds { get; set; }
        /// <summary>
        /// Ids only. The class does not remove them from BatchParticipants or BatchParticipantIds.
        /// </summary>
        public List<int> DeleteBatchParticipantIds { get; set; }
        public List<int> DeleteBatchFacultyIds { get; set; }
        /// <summary>
        /// OrganisationName and CourseName are text copies with no link enforced to OrganisationId
        /// or CourseId.
        /// </summary>
        public string OrganisationName { get; set; }
        public string CourseName { get; set; }
        /// <summary>
        /// Not written to or read from JSON; clients use SiteIds, StringSiteIds or SiteName
        /// instead.
        /// </summary>
        [JsonIgnore]
        public int? SiteId { get; set; }
        /// <summary>
        /// One of several site fields: SiteName, SiteNames, SiteIds and StringSiteIds. None is
        /// derived from another.
        /// </summary>
        public string SiteName { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// A nullable link to a schedule, so a batch need not belong to one.
        /// </summary>
        public int? CourseScheduleId { get; set; }
        /// <summary>
        /// A single faculty name and id kept apart from the BatchFaculties lists and
        /// BatchFacultyNames.
        /// </summary>
        public string FacultyUserName { get; set; }
        public int? FacultyUserId { get; set; }
        /// <summary>
        /// Paired with DeleteAttachmentIds, which holds plain ids of attachments to drop.
        /// </summary>
        public List<BatchAttachmentDBO> BatchAttachments { get; set; }
        /// <summary>
        /// The comment text and its author's id and name are three separate properties with no
        /// check tying them together.
        /// </summary>
        public string Comments { get; set; }
        public int? CommentedBy { get; set; }
        public string CommentedByUserName { get; set; }
        /// <summary>
        /// Nullable here, while CoursesDBO.OrganisationId is a plain int.
        /// </summary>
        public int? OrganisationId { get; set; }
        /// <summary>
        /// Separate from Id above; nothing in this class keeps the two the same.
        /// </summary>
        public int? BatchId { get; set; }
        public List<int> DeleteAttachmentIds { get; set; }
        /// <summary>
        /// Used alongside StringSiteIds, which carries site ids as one string. Neither is filled
        /// from the other.
        /// </summary>
        public List<int> SiteIds { get; set; }
        /// <summary>
        /// Paired with IsParticipantsPhotoUpdated and the recognised-photo list below. Nothing here
        /// links the path to those values.
        /// </summary>
        public string GroupPhotoPath { get; set; }
        /// <summary>
        /// Nullable, so it has three states: true, false and not given.
        /// </summary>
        public bool? IsParticipantsPhotoUpdated { get; set; }
        public List<BatchParticipantRecognizedPhotosDBO> BatchParticipantRecognizedPhotos { get; set; }
        /// <summary>
        /// Course length is copied here as three ints. They are not read from BatchCourse or the
        /// course record.
        /// </summary>
        public int CourseWeeks { get; set; }
        public int CourseDays { get; set; }
        public int CourseHrs { get; set; }
        /// <summary>
        /// One string of faculty names, held apart from the BatchFaculties objects.
        /// </summary>
        public string BatchFacultyNames { get; set; }
        /// <summary>
        /// Nullable, so null means no session count was given, which differs from 0.
        /// </summary>
        public int? NumberOfSessions { get; set; }
        /// <summary>
        /// Paired with DeleteContractorParticipantIds, which holds plain ids.
        /// </summary>
        public List<BatchContractorParticipantsDBO> ContractorParticipants { get; set; }
        public List<int> DeleteContractorParticipantIds { get; set; }
        /// <summary>
        /// A nested course object carried next to the flat CourseId, CourseName and course-length
        /// fields.
        /// </summary>
        public BatchCourseDTO BatchCourse { get; set; }
        /// <summary>
        /// Both external trainer fields are limited to 50 characters, shorter than batch and course
        /// names.
        /// </summary>
        [StringLength(50, ErrorMessage = "EXTERNAL_TRAINER_NAME_MAX_LENGTH_EXCEEDED")]
        public string ExternalTrainerName { get; set; }
        [StringLength(50, ErrorMessage = "EXTERNAL_TRAINER_COMPANY_MAX_LENGTH_EXCEEDED")]
        public string ExternalTrainerCompany { get; set; }
        /// <summary>
        /// A single path alongside the AttendanceSheetPaths list, with nothing to keep the two
        /// consistent.
        /// </summary>
        public string AttendanceSheetPath { get; set; }
        public List<string> AttendanceSheetPaths { get; set; }
        /// <summary>
        /// Ids only, paired with the BatchAttendanceAttachments objects below.
        /// </summary>
        public List<int> DeleteAttendanceAttachmentIds { get; set; }
        public List<BatchAttendanceAttachmentDBO> BatchAttendanceAttachments { get; set; }
        /// <summary>
        /// A free string with no enum or length limit.
        /// </summary>
        public string TypeOfCourse { get; set; }
        /// <summary>
        /// No Required attribute here, unlike CoursesDBO.IsOnlineTraining, so null passes
        /// validation on a batch.
        /// </summary>
        public bool? IsOnlineTraining { get; set; }
        /// <summary>
        /// A stored nullable value. Unlike CoursesDBO.Duration it is not computed from CourseHrs,
        /// so the two can differ.
        /// </summary>
        public int? Duration { get; set; }
        /// <summary>
        /// Held as a string; the class does not check its format.
        /// </summary>
        public string QrCodeImage { get; set; }
        /// <summary>
        /// Status as free text, while ParticipantStatus below is a nullable enum. Nothing converts
        /// one into the other.
        /// </summary>
        public string ParticipantCourseStatus { get; set; }
        /// <summary>
        /// Not nullable, so an unset value takes the enum's zero value.
        /// </summary>
        public CreatedSource CreatedSource { get; set; }
        /// <summary>
        /// Nullable, so a batch may have no linked training need.
        /// </summary>
        public int? TrainingNeedIdentificationId { get; set; }
        /// <summary>
        /// A plain int, so it reads as 0 when no participant user is set.
        /// </summary>
        public int BatchParticipantUserId { get; set; }
        /// <summary>
        /// Site ids packed into one string. It is not parsed into SiteIds here.
        /// </summary>
        public string StringSiteIds { get; set; }
        public string SiteNames { get; set; }
        /// <summary>
        /// Null means no participant status was given, as distinct from the enum's zero value.
        /// </summary>
        public ParticipantCourseStatus? ParticipantStatus { get; set; }
        /// <summary>
        /// Plain company ids, held next to the Companies list of BatchCompanyDTO objects below.
        /// </summary>
        public List<int> CompanyIds { get; set; }
        /// <summary>
        /// BatchContractor and EmployeeContractor share the type BatchContractorUserDTO and are
        /// kept apart only by which list holds them.
        /// </summary>
        public List<BatchContractorUserDTO> BatchContractor { get; set; }
        public List<BatchContractorUserDTO> EmployeeContractor { get; set; }
        public List<BatchCompanyDTO> Companies { get; set; }
        /// <summary>
        /// These four flags are plain bools, so any not set reads as false.
        /// </summary>
        public bool IsFrozen { get; set; }
        public bool IsAbsenteesBatch { get; set; }
        public bool IsPreTrainingQuizReleased { get; set; }
        public bool IsPostTrainingQuizReleased { get; set; }
    }
    
    #endregion
}
