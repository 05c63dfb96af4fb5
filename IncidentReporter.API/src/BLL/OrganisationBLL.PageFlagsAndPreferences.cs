/*
 * Builds export tables from organisation dashboard rows, and reads and writes per-organisation
 * preference strings (page flags and PTW preferences), recording an organisation history comment
 * when an update changes them. Each public method returns a BaseResponse that starts as Fail,
 * moves to Success on the normal path, and becomes Error with a generic message when an exception
 * is caught and logged, so callers never see the exception itself. Both update methods follow the
 * same order: read the stored state, write, read it again, diff the two reads, then write the diff
 * as a history comment. The workflow methods at the end pass requests through to a new
 * EntityStateWorkflowHandler on each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        /// <summary>
        /// Builds a table with only the columns whose keys appear in filter.Columns, in the fixed
        /// order the checks below use rather than the order of the filter. Rows follow the order of
        /// data, and an empty list gives a table with headers but no rows. The OrganisationDBO
        /// casts run only for selected columns, but when they run, each element must be an
        /// OrganisationDBO or the cast throws, and nothing here catches it.
        /// </summary>
        public DataTable ConvertOrganisationsToDataTableWithCustomColumns(List<DashBoardDBO> data, DashboardFilter filter, string timeZoneByOrgId, string dateTimeFormat)
        {
            // Columns are added without a type, so each one holds strings and numeric or boolean
            // values are stored as their text.
            DataTable dt = new DataTable();

            // Each key maps to a display header, and the row loop must use the same header text; a
            // key whose header is missing here would fail on assignment.
            if (filter.Columns.Contains("CreatedOn"))
                dt.Columns.Add("Created On");
            if (filter.Columns.Contains("OrganisationID"))
                dt.Columns.Add("Organisation Id");
            if (filter.Columns.Contains("OrganisationName"))
                dt.Columns.Add("Organisation Name");
            if (filter.Columns.Contains("Package"))
                dt.Columns.Add("Package Status");
            if (filter.Columns.Contains("EnablePayments"))
                dt.Columns.Add("Enabled Payments");
            if (filter.Columns.Contains("CreatedByEmail"))
                dt.Columns.Add("Organisation Owner Email");
            if (filter.Columns.Contains("CreatedByName"))
                dt.Columns.Add("Organisation Owner Name");
            if (filter.Columns.Contains("NoOfPortalUsers"))
                dt.Columns.Add("No Of Portal Users");
            if (filter.Columns.Contains("NoOfAppUsers"))
                dt.Columns.Add("No Of App Users");
            if (filter.Columns.Contains("NoOfCategories"))
                dt.Columns.Add("No Of Categories");
            if (filter.Columns.Contains("NoOfIncidents"))
                dt.Columns.Add("No Of Incidents");
            if (filter.Columns.Contains("NoOfPTWs"))
                dt.Columns.Add("No Of PTWs");
            if (filter.Columns.Contains("NoOfNotifications"))
                dt.Columns.Add("No Of Notifications");
            if (filter.Columns.Contains("LastIncidentCreatedOn"))
                dt.Columns.Add("Last Incident Created On");
            if (filter.Columns.Contains("LastLoginAt"))
                dt.Columns.Add("Last Login Time");

            // The date pattern comes from app settings, so every date column in the export shares
            // one format no matter which time zone is used.
            string dateString = System.Configuration.ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];

            DataRow dr = null;
            // Each cell is filled under the same key check as its column, so a column that was not
            // added is never written.
            for (int i = 0; i < data.Count; i++)
            {
                dr = dt.NewRow();
                // The stored value is marked as UTC without changing its clock value, converted to
                // the organisation's zone, formatted, and wrapped as ="...", which spreadsheet
                // programs read as literal text instead of parsing it again as a date. A missing
                // date puts null in the cell.
                if (filter.Columns.Contains("CreatedOn"))
                    dr["Created On"] = ((OrganisationDBO)data[i]).CreatedOn.HasValue ? string.Format("=\"{0}\"", Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(((OrganisationDBO)data[i]).CreatedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), dateString)) : null;
                if (filter.Columns.Contains("OrganisationID"))
                    dr["Organisation Id"] = data[i].OrganisationId;
                if (filter.Columns.Contains("OrganisationName"))
                    dr["Organisation Name"] = ((OrganisationDBO)data[i]).OrganisationName;
                // The package column here takes PackageName from the base row type, so it needs no
                // cast.
                if (filter.Columns.Contains("Package"))
                    dr["Package Status"] = data[i].PackageName;
                if (filter.Columns.Contains("EnablePayments"))
                    dr["Enabled Payments"] = ((OrganisationDBO)data[i]).EnablePayments;
                if (filter.Columns.Contains("CreatedByEmail"))
                    dr["Organisation Owner Email"] = data[i].CreatedByEmail;
                if (filter.Columns.Contains("CreatedByName"))
                    dr["Organisation Owner Name"] = data[i].CreatedByName;
                if (filter.Columns.Contains("NoOfPortalUsers"))
                    dr["No Of Portal Users"] = data[i].NoOfPortalUsers;
                if (filter.Columns.Contains("NoOfAppUsers"))
                    dr["No Of App Users"] = data[i].NoOfAppUsers;
                if (filter.Columns.Contains("NoOfCategories"))
                    dr["No Of Categories"] = data[i].NoOfCategories;
                if (filter.Columns.Contains("NoOfIncidents"))
                    dr["No Of Incidents"] = data[i].NoOfIncidents;
                if (filter.Columns.Contains("NoOfPTWs"))
                    dr["No Of PTWs"] = data[i].NoOfPTWs;
                if (filter.Columns.Contains("NoOfNotifications"))
                    dr["No Of Notifications"] = data[i].NoOfNotifications;
                // Uses the same UTC-to-local conversion and ="..." wrapping as Created On;
                // LastIncidentCreatedOn sits on the base row type, so no cast is needed.
                if (filter.Columns.Contains("LastIncidentCreatedOn"))
                    dr["Last Incident Created On"] = data[i].LastIncidentCreatedOn.HasValue ? string.Format("=\"{0}\"", Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(data[i].LastIncidentCreatedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), dateString)) : null;
                if (filter.Columns.Contains("LastLoginAt"))
                    dr["Last Login Time"] = ((OrganisationDBO)data[i]).LastLoginAt.HasValue ? string.Format("=\"{0}\"", Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(((OrganisationDBO)data[i]).LastLoginAt.Value, DateTimeKind.Utc), timeZoneByOrgId), dateString)) : null;
                // The row is only part of the table once it is added, and it is added whether or
                // not any column was selected.
                dt.Rows.Add(dr);
            }
            return dt;
        }
        /// <summary>
        /// Full export with all fifteen columns. The filter is not consulted, and every element is
        /// cast to OrganisationDBO, so any other row type throws here.
        /// </summary>
        public DataTable ConvertOrganisationToDataTable(List<DashBoardDBO> data, DashboardFilter filter, string timeZoneByOrgId, string dateTimeFormat)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Created On");
            dt.Columns.Add("Organisation Id");
            dt.Columns.Add("Organisation Name");
            dt.Columns.Add("Package Status");
            dt.Columns.Add("Enabled Payments");
            dt.Columns.Add("Organisation Owner Email");
            dt.Columns.Add("Organisation Owner Name");
            dt.Columns.Add("No Of Portal Users");
            dt.Columns.Add("No Of App Users");
            dt.Columns.Add("No Of Categories");
            dt.Columns.Add("No Of Incidents");
            dt.Columns.Add("No Of PTWs");
            dt.Columns.Add("No Of Notifications");
            dt.Columns.Add("Last Incident Created On");
            dt.Columns.Add("Last Login Time");

            // Reads the same setting as the custom-column export, so both exports format dates the
            // same way.
            string dateString = System.Configuration.ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];


            DataRow dr = null;
            for (int i = 0; i < data.Count; i++)
            {
                dr = dt.NewRow();
                // Same conversion as the custom export: the raw value is treated as UTC, moved to
                // the organisation's zone, and wrapped as ="..." text, or left null when there is
                // no date.
                dr["Created On"] = ((OrganisationDBO)data[i]).CreatedOn.HasValue ? string.Format("=\"{0}\"", Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(((OrganisationDBO)data[i]).CreatedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), dateString)) : null;
                dr["Organisation Id"] = data[i].OrganisationId;
                dr["Organisation Name"] = ((OrganisationDBO)data[i]).OrganisationName;
                // This export fills the package column from OrganisationDBO.Package, while the
                // custom-column version reads PackageName from the base row.
                dr["Package Status"] = ((OrganisationDBO)data[i]).Package;
                dr["Enabled Payments"] = ((OrganisationDBO)data[i]).EnablePayments;
                dr["Organisation Owner Email"] = data[i].CreatedByEmail;
                dr["Organisation Owner Name"] = data[i].CreatedByName;
                dr["No Of Portal Users"] = data[i].NoOfPortalUsers;
                dr["No Of App Users"] = data[i].NoOfAppUsers;
                dr["No Of Categories"] = data[i].NoOfCategories;
                dr["No Of Incidents"] = data[i].NoOfIncidents;
                dr["No Of PTWs"] = data[i].NoOfPTWs;
                dr["No Of Notifications"] = data[i].NoOfNotifications;
                dr["Last Incident Created On"] = data[i].LastIncidentCreatedOn.HasValue ? string.Format("=\"{0}\"", Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(data[i].LastIncidentCreatedOn.Value, DateTimeKind.Utc), timeZoneByOrgId), dateString)) : null;
                dr["Last Login Time"] = ((OrganisationDBO)data[i]).LastLoginAt.HasValue ? string.Format("=\"{0}\"", Utils.FormatDateTime(TimeConverter.LocalTime(DateTime.SpecifyKind(((OrganisationDBO)data[i]).LastLoginAt.Value, DateTimeKind.Utc), timeZoneByOrgId), dateString)) : null;
                dt.Rows.Add(dr);
            }
            return dt;
        }
        /// <summary>
        /// Returns the stored page-flags string as it is, without parsing it. An organisation that
        /// is not found and a blank flags value both end as Fail, each with its own message.
        /// </summary>
        public BaseResponse GetOrganisationPageFlags(int orgId)
        {
            BaseResponse result = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisation = _repo.GetOrganisationPreferencesByOrgId(orgId); ;
                if (organisation == null)
                {
                    result.Message = "No Organisation found for given orgId";
                    return result;
                }

                // Whitespace-only flags count as missing, so a successful response always carries
                // non-blank text.
                if (!string.IsNullOrWhiteSpace(organisation.PageFlags))
                {
                    result.Status = ResponseStatus.Success;
                    // The anonymous object echoes the requested orgId next to the raw flags
                    // string.
                    result.Data = new { OrgId = orgId, PageFlags = organisation.PageFlags };
                }
                else
                {
                    result.Message = "Unable to fetch organisation preferences.";
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrganisationPageFlags");
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }

            return result;
        }
        /// <summary>
        /// Only Success depends on no exception being thrown, since the write's return value is not
        /// checked. If no preferences row exists for orgId, reading PageFlags off the null result
        /// throws and the response becomes Error before anything is written.
        /// </summary>
        public BaseResponse UpdateOrganisationPageFlags(int orgId, DashboardOrganisationPreferencesDBO preferencesDBO)
        {
            BaseResponse result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Old flags must be captured before the write, because the diff below compares
                // them with what was stored afterwards.
                var OldPreferences = _repo.GetOrganisationPreferencesByOrgId(orgId);

                // Parse and Capture audit for old preferences
                var oldPageDictionary = new PageFlagsAuditDTO
                {
                    PageFlags = BuildPageFlagsAuditDictionary(OldPreferences.PageFlags)
                };

                //Update Page flags
                _repo.UpdatePageFlags(orgId, preferencesDBO.PageFlags);

                // Capture after-update state
                var updatedPreferences = _repo.GetOrganisationPreferencesByOrgId(orgId);
                // The new state comes from a second read rather than from preferencesDBO, so the
                // audit shows what the store actually holds after the update.
                var newPageDictionary = new PageFlagsAuditDTO
                {
                    PageFlags = BuildPageFlagsAuditDictionary(updatedPreferences.PageFlags)
                };

                // Generate audit comments from diff
                var auditChanges = GeneratePageFlagsAuditComments(oldPageDictionary.PageFlags, newPageDictionary.PageFlags);

                // Add a history comment if any changes were made
                if (auditChanges != null && auditChanges.Count > 0)
                {
                    // For example, two changed flags give "PageFlags updated." followed by the two
                    // change lines, one per line.
                    var joinedChanges = string.Join(Environment.NewLine, auditChanges);
                    var relationComment = $"PageFlags updated.\n{joinedChanges}";

                    // A history comment is written only when the diff is non-empty, so saving
                    // identical flags leaves no history entry.
                    AddOrganisationHistoryComment(orgId, relationComment);
                }

                result.Status = ResponseStatus.Success;
                result.Message = "Organisation Page flags updated successfully.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateOrganisationPageFlags");
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }
            return result;
        }
        public BaseResponse GetOrganisationPtwPreferences(int orgId)
        {
            BaseResponse result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A new PtwRepo is built on the shared connection for each call. Its result is
                // cast to string, so a null or empty value ends as Fail, while a value that is not
                // a string throws and ends as Error.
                string ptwPreferences = (string)new PtwRepo(_conn).GetPtwOrganisationPreferences(orgId);
                if (string.IsNullOrEmpty(ptwPreferences))
                {
                    result.Message = "No Organisation found or PTW preferences missing for given orgId";
                    return result;
                }
                result.Status = ResponseStatus.Success;
                result.Data = new { OrgId = orgId, PtwPreferences = ptwPreferences };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetOrganisationPtwPreferences");
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }
            return result;
        }
        /// <summary>
        /// Unlike the page-flags update, the history comment here is written on every call, even
        /// when nothing changed. Success also needs the update to report at least one affected row.
        /// </summary>
        public BaseResponse UpdateOrganisationPtwPreferences(int orgId, DashboardOrganisationPreferencesDBO preferencesDBO)
        {
            BaseResponse result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Get old preferences
                var oldPreferences = _repo.GetOrgByIdForDashboard(orgId);

                //Update
                var update = new PtwRepo(_conn).UpdateOrganisationPreferences(orgId, preferencesDBO.PtwPreferences);

                // Get updated preferences
                var updatedPreferences = _repo.GetOrgByIdForDashboard(orgId);

                // Generate audit comments from diff
                var ptwPreferencesDifferences = GeneratePtwPreferenceDifferences(((OrganisationDBO)oldPreferences).PtwPreferencesJson, ((OrganisationDBO)updatedPreferences).PtwPreferencesJson);
                // When there are no differences, changes is null and the comment becomes just
                // "PtwPreferences updated." followed by an empty line.
                string changes = ptwPreferencesDifferences != null && ptwPreferencesDifferences.Any()
                  ? string.Join("\n", ptwPreferencesDifferences)
                  : null;
                var relationComment = $"PtwPreferences updated.\n{changes}";
                // The comment is written before the update count is checked, so a call that
                // affects zero rows still leaves a history entry.
                AddOrganisationHistoryComment(orgId, relationComment);

                // If update is zero, the response stays Fail with no message.
                if (update > 0)
                {
                    result.Status = ResponseStatus.Success;
                    result.Message = "Organisation Ptw Preferences updated successfully.";
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateOrganisationPtwPreferences");
                result.Message = "An unexpected error occurred.";
                result.Status = ResponseStatus.Error;
            }
            return result;
        }

        /// <summary>
        /// Returns the workflow handler's static actor keys unchanged as Data.
        /// </summary>
        public async Task<BaseResponse> GetEntityStateStaticActorsAsync()
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Success is set before the await; if the handler throws, the catch block replaces
                // it with Error.
                response.Status = ResponseStatus.Success;
                // ConfigureAwait(false) lets the rest of the method run without returning to the
                // caller's context.
                response.Data = await new EntityStateWorkflowHandler().GetStaticActorKeysAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetEntityStateStaticActorsAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Get static actor notification targets for the given module dimensions.
        /// </summary>
        public async Task<BaseResponse> GetStaticActorNotificationTargetsAsync(int orgId, int moduleId, EntityWorkflowDimensionsDictionaryDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var baseHandler = new EntityStateWorkflowHandler();
                // A null request throws when Dimensions is read, and the catch turns that into
                // Error.
                var targets = await baseHandler.GetStaticActorNotificationTargetsAsync(orgId, moduleId, request.Dimensions);

                // A null result from the handler gives Error rather than Fail. An empty collection
                // is not null, so it still counts as success.
                if (targets == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to fetch static actor notification targets";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = targets;
                response.Message = "Successfully fetched static actor notification targets";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetStaticActorNotificationTargetsAsync");
            }

            return response;
        }
    }
}
