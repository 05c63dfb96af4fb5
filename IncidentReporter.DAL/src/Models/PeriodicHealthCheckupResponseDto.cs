/*
 * Request, response, filter, row-mapping, audit and export shapes for periodic health checkups and
 * their setup. Create and update requests take checkup data as any JSON token. Responses expose it
 * as a JObject, and the flat database row holds it as raw text, so moving a row into a response
 * needs a parse. List results pair a page of items with a separate total. The export contexts
 * group response records with user details and parameter definitions for spreadsheet output.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    // DTO for creating a new Periodic Health Checkup record
    public class CreatePeriodicHealthCheckupRequestDto
    {
        /// <summary>
        /// The error messages are upper-case codes rather than sentences, so callers receive a code
        /// for each missing field.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "USER_ID_REQUIRED")]
        public int UserId { get; set; }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "PROCESS_ID_REQUIRED")]
        public int ProcessId { get; set; }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "SITE_ID_REQUIRED")]
        public int SiteId { get; set; }

        /// <summary>
        /// DepartmentId is a plain int here, so an omitted value arrives as 0, while the update,
        /// response and row types treat the department as nullable.
        /// </summary>
        public int DepartmentId { get; set; }
        public int? HealthCheckupType { get; set; }
        public JToken? CheckupData { get; set; }
        public DateTime? CheckupDate { get; set; }
    }

    // DTO for updating an existing Periodic Health Checkup record
    public class UpdatePeriodicHealthCheckupRequestDto
    {
        /// <summary>
        /// Every field is nullable, so an update body can carry any subset, and null marks a field
        /// that was not sent.
        /// </summary>
        public int? UserId { get; set; }
        public int? ProcessId { get; set; }
        public int? SiteId { get; set; }
        public int? DepartmentId { get; set; }
        public int? HealthCheckupType { get; set; }
        public JToken? CheckupData { get; set; }
        public DateTime? CheckupDate { get; set; }
    }

    // DTO for returning a single Periodic Health Checkup record
    public class PeriodicHealthCheckupResponseDto : BaseAuditDto
    {
        public string? Uid { get; set; }
        public int UserId { get; set; }
        public string? UserName { get; set; }
        public int ProcessId { get; set; }
        public string? ProcessName { get; set; }
        public int SiteId { get; set; }
        public string? SiteName { get; set; }
        public int? DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
        public int OrgId { get; set; }
        public int? HealthCheckupType { get; set; }
        public string? HealthCheckupTypeName { get; set; }
        /// <summary>
        /// CheckupData is typed as a JObject, so only a JSON object fits here, whereas the request
        /// types accept any JSON token.
        /// </summary>
        public JObject? CheckupData { get; set; }
        public DateTime? CheckupDate { get; set; }
    }

    // DTO for filtering Periodic Health Checkup records
    public class PeriodicHealthCheckupFilterDto : GlobalPaginationFilterDto, IDateFilter
    {
        public List<int>? UserIds { get; set; }
        public List<int>? ProcessIds { get; set; }
        public List<int>? SiteIds { get; set; }
        public List<int>? DepartmentIds { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
         /// <summary>
         /// Declared with new, this hides any Column inherited from the base filter, so code that
         /// holds the object through the base type reads the inherited member, not this list.
         /// </summary>
         public new List<string>? Column { get; set; }
         /// <summary>
         /// IsListPage defaults to false, so it is true only when a caller sets it.
         /// </summary>
         public bool IsListPage { get; set; } = false;
        
    }

    // Filter DTO for setup listing page
    public class HealthCheckupSetupFilterDto : GlobalPaginationFilterDto
    {
        public List<int>? SiteIds { get; set; }
    }

    // Container for paginated health checkup list result
    public class PeriodicHealthCheckupListResult
    {
        public List<PeriodicHealthCheckupResponseDto> Data { get; set; }
        public int TotalCount { get; set; }
    }

    // Container for paginated health checkup setup list result
    public class HealthCheckupSetupListResult
    {
        public List<HealthCheckupSetupResponseDto> Data { get; set; }
        public int TotalCount { get; set; }
    }

    // Dapper flat mapping target for health checkup row
    public class PeriodicHealthCheckupDataRow : BaseAuditDto
    {
        public string? Uid { get; set; }
        public int UserId { get; set; }
        public string? UserName { get; set; }
        public int ProcessId { get; set; }
        public string? ProcessName { get; set; }
        public int SiteId { get; set; }
        public string? SiteName { get; set; }
        public int? DepartmentId { get; set; }
        public string? DepartmentName { get; set; }
        public int OrgId { get; set; }
        public int? HealthCheckupType { get; set; }
        public string? HealthCheckupTypeName { get; set; }
        public string? CheckupDataJson { get; set; }
        public DateTime ModifiedOn { get; set; }
        public DateTime? CheckupDate { get; set; }
    }

    // Dapper flat mapping target for setup site row
    public class HealthCheckupSetupSiteDbo
    {
        public int SetupId { get; set; }
        public int SiteId { get; set; }
        public string? SiteName { get; set; }
    }

    // Dapper flat mapping target for user details
    public class PeriodicHealthUserDetailsResponseDto
    {
        public int UserId { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Age and ExperienceInGalbetia are strings, so they hold text as given rather than numbers
        /// to compute with.
        /// </summary>
        public string? Age { get; set; }
        public DateTime? DateOfJoining { get; set; }
        public string? ExperienceInGalbetia { get; set; }
        public string? Gender { get; set; }
        public int? DepartmentId { get; set; }
        public string? Department { get; set; }
    }

    // Dapper flat mapping target for short codes
    public class PeriodicHealthCheckupShortCodesDto
    {
        public string? OrganisationShortCode { get; set; }
        public string? SiteShortCode { get; set; }
        public string? ProcessShortCode { get; set; }
    }

    // UID format options
    public class PeriodicHealthCheckupUidFormatOptions
    {
        /// <summary>
        /// Attributes and OptionalAttributes are separate name lists, and SerialNumberMin is held
        /// as a string rather than a number, so leading zeros survive.
        /// </summary>
        public List<string>? Attributes { get; set; }
        public string? Separator { get; set; }
        public string? SerialNumberMin { get; set; }
        public List<string>? OptionalAttributes { get; set; }
    }

    // Audit DTO for healthcheckup setup
    public class AuditLogHealthCheckupSetupDto
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Sites is a single string rather than a list, so several sites must share one text value
        /// in the audit entry.
        /// </summary>
        public string? Sites { get; set; }
        public JToken? Config { get; set; }
    }

    // Audit DTO for healthcheckup setup update
    public class AuditLogHealthCheckupSetupUpdateDto
    {
        /// <summary>
        /// This has the same shape as the setup audit record but is a separate type used for update
        /// entries.
        /// </summary>
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Sites { get; set; }
        public JToken? Config { get; set; }
    }

    // Audit DTO for periodic healthcheckup entries
    public class AuditLogPeriodicHealthCheckupDto
    {
        public string? Uid { get; set; }
        public string? Site { get; set; }
        public string? User { get; set; }
        public string? PeriodicHealthCheckupType { get; set; }
        public string? Department { get; set; }
        public string? Process { get; set; }
        /// <summary>
        /// CheckupDate is text here, unlike the nullable DateTime in the response.
        /// </summary>
        public string? CheckupDate { get; set; }
        public JObject? CheckupData { get; set; }
    }

    // Context DTO for Excel Generation mapping
    public class PeriodicHealthCheckupDetailsExportContext
    {
        public string? SiteName { get; set; }
        public string? UserName { get; set; }
        public string? HealthCheckupTypeName { get; set; }
        public PeriodicHealthUserDetailsResponseDto? UserDetails { get; set; }
        /// <summary>
        /// Parameters and CheckupColumns are separate lists with no default, so either may be null
        /// until filled.
        /// </summary>
        public List<PeriodicHealthCheckupParameterDefinition> Parameters { get; set; }
        public List<PeriodicHealthCheckupResponseDto> CheckupColumns { get; set; }
    }

    // One user block in the multi-sheet checkup details export
    public class PeriodicHealthCheckupUserEntry
    {
        public PeriodicHealthUserDetailsResponseDto? UserDetails { get; set; }
        public List<PeriodicHealthCheckupResponseDto> Checkups { get; set; }
    }

    // Context DTO for the multi-sheet Excel export: list page checkups plus one block per user
    public class PeriodicHealthCheckupMultiSheetExportContext
    {
        /// <summary>
        /// ListPageCheckups and UserEntries are independent lists, and each user entry carries its
        /// own details and checkups.
        /// </summary>
        public List<PeriodicHealthCheckupResponseDto> ListPageCheckups { get; set; }
        public List<PeriodicHealthCheckupUserEntry> UserEntries { get; set; }
        /// <summary>
        /// SetupConfig is the only JSON part of the context and may be null.
        /// </summary>
        public JObject? SetupConfig { get; set; }
    }
}
