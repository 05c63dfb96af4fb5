/*
 * Organisation-level settings: media duration and size limits, a consent flag, and a larger set of
 * additional settings stored as one JSON string. AdditionalSettings is a computed view over
 * AdditionalSettingsJson. Each get deserializes the text into a new object, and each set
 * serializes the given object back into the text, so the string is the only stored state. The
 * nested report, summary email, test recipient and notification window types travel inside that
 * JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models
{
    public class OrganisationSettings
    {
        public int? Id { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        /// <summary>
        /// Audio Duration in seconds
        ///</summary>
        public int? AudioDuration { get; set; }
        /// <summary>
        /// Video Duration in seconds
        ///</summary>
        public int? VideoDuration { get; set; }
        /// <summary>
        /// Audio Size in MB (Megabyte)
        ///</summary>
        public double? AudioSize { get; set; }
        /// <summary>
        /// Video Size in MB (Megabyte)
        ///</summary>
        public double? VideoSize { get; set; }
        /// <summary>
        /// Image Size in MB (Megabyte)
        ///</summary>
        public double? ImageSize { get; set; }
        /// <summary>
        /// File Size in MB (Megabyte)
        ///</summary>
        public double? FileSize { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string AdditionalSettingsJson { get; set; }
        /// <summary>
        /// Each get builds a fresh object, so changing a property on the returned instance leaves
        /// AdditionalSettingsJson unchanged. A change such as settings.AdditionalSettings.EmailFrom
        /// = x is lost. To keep it, read the object into a variable, change it, then assign it back
        /// to AdditionalSettings.
        /// </summary>
        public AdditionalSettings AdditionalSettings { 
            get
            {
                // Null or empty JSON yields a default object with every bool false and every list
                // and string null, so callers get an instance instead of null.
                if(!string.IsNullOrEmpty(AdditionalSettingsJson))
                {
                    // Newtonsoft throws here on malformed JSON, and the literal text null
                    // deserializes to null.
                    return JsonConvert.DeserializeObject<AdditionalSettings>(AdditionalSettingsJson);
                }
                else
                {
                    return new AdditionalSettings();
                }
            }

            // Assigning null stores the text null, which is not empty. The getter then returns
            // null instead of a default object.
            set => AdditionalSettingsJson = JsonConvert.SerializeObject(value);
        }

        public bool IsConsentRequired { get; set; }
    }
       
    public class AdditionalSettings
    {
        public bool IsCaptchaRequiredForApp { get; set; }
        public bool IsCaptchaRequiredForPortal { get; set; }
        public string AppPasswordRegExp { get; set; }
        public string PortalPasswordRegExp { get; set; }
        public string AppPassswordRequirements { get; set; }
        public string PortalPassswordRequirements { get; set; }
        /// <summary>
        /// Kept as a string, not a number.
        /// </summary>
        public string MaxRowsInDatatables { get; set; }
        public List<ReportConfigurationDBO> ReportConfiguration { get; set; }
        public List<ReportConfigurationDBO> DailyReportConfiguration { get; set; }
        /// <summary>
        /// Stays null when the JSON has no such entry.
        /// </summary>
        public NotificationTimeWindow NotificationTimeWindow { get; set; }
        public List<LanguagesDBO> Languages { get; set; }
        public List<string> PriorityNotificationEventNames { get; set; }
        public List<SummaryEmailConfig> SummaryEmail { get; set; }
        public string EmailFrom { get; set; }
        public string EmailFromName { get; set; }
        public bool? IsStoreSearchTermInUserPreferences { get; set; }
        public List<TestRecipentsConfig> TestingRecipents { get; set; }
        //Turn off geofence validation while taking action
        public bool DisableValidationUsingGeofenceForPwa { get; set; }
        public List<int> DisableValidationUsingGeofenceForSiteIds { get; set; }
        public bool CustomHeaderLayout { get; set; }
        public bool ShouldAllowReadOnlyComment { get; set; }
        public bool EnableBulkExportToZip { get; set; }
        public string KaizenQRCode { get; set; }
        public string KaizenQRCodePdf { get; set; }
        public string DocumentExtractorTemplateName { get; set; }
    }

    /// <summary>
    /// Read from the stored settings JSON, except for UsersByMimetoRoleId.
    /// </summary>
    public class ReportConfigurationDBO
    {
        public ReportType ReportType { get; set; }
        public int ModuleId { get; set; }
        public List<int> PendingForStatusIds { get; set; }
        public List<int> MimetoRoleId { get; set; }
        public List<int> PendingForSelfStatusIds { get; set; }
        public List<int> PendingForAllStatusIds { get; set; }
        public List<int> PendingForSelfIncidentStatusIds { get; set; }
        public List<int> PendingForAllIncidentStatusIds { get; set; }
        public List<int> PendingForSelfInvestigationStatusIds { get; set; }
        public List<int> PendingForAllInvestigationStatusIds { get; set; }
        public bool IsGetDataFromAllSites { get; set; }
        public List<int> PendingForPssrActionEntryStatusIds { get; set; }

        //added later during execution - not from DB
        public Dictionary<int, List<UserDBO>> UsersByMimetoRoleId { get; set; } 
    }

    public class SummaryEmailConfig
    {
        public int SummaryEmailId { get; set; }
        /// <summary>
        /// Starts as an empty list, unlike the other lists here, so it is non-null unless the JSON
        /// explicitly sets it to null.
        /// </summary>
        public List<int> IncidentRecommendationCategoryIds { get; set; } = new List<int>();
        public List<int> RolesToSend { get; set; }
        public string EmailTemplateHtmlPath { get; set; }
        public string Frequency { get; set; }
        public List<string> ExternalUserEmails { get; set; }
    }

    public class TestRecipentsConfig
    {
        public int UserId { get; set; }
        public List<string> RecepientEmailAddress { get; set; }
    }

    public class SafetyAlertHourlyEhsReportConfig
    {
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Defaults to 6 when neither the creator nor the JSON supplies a value.
        /// </summary>
        public int SendHour { get; set; } = 6;
        public List<string> RecipientEmails { get; set; }
        public List<int> OpenStatusTypeIds { get; set; }
        public List<int> ClosedStatusTypeIds { get; set; }
    }

    public class NotificationTimeWindow
    {
        /// <summary>
        /// StartTime and EndTime are plain TimeSpan values, and this type places no ordering rule
        /// between them.
        /// </summary>
        public bool NotificationTimeRestrictionEnabled { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
    }
}
