/*
 * Reads a single site's active attendance settings row, or null when the site has none. It opens
 * the connection, runs one query and closes the connection in the finally block, even when the
 * query throws.
 */
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo
    {
        /// <summary>The site's active attendance settings, or null when the site has none.</summary>
        public async Task<SiteAttendanceSettingsDBO> GetSiteAttendanceSettingsAsync(int orgId, int siteId)
        {
            // Holds what OpenConnectionAsync returned, so the finally block passes the same flag
            // to CloseConnectionAsync; it stays false if opening throws.
            bool openConn = false;
            try
            {
                // Only rows in the active status count, and LIMIT 1 picks one row if several
                // match.
                const string sql = @"SELECT organisation_id AS OrganisationId, site_id AS SiteId,
                                            is_geofence_validation_disabled AS IsGeofenceValidationDisabled
                                     FROM site_attendance_settings
                                     WHERE organisation_id = @OrgId AND site_id = @SiteId AND status = @Status
                                     LIMIT 1";
                openConn = await OpenConnectionAsync().ConfigureAwait(false);
                return await _conn.QueryFirstOrDefaultAsync<SiteAttendanceSettingsDBO>(sql,
                    new { OrgId = orgId, SiteId = siteId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                await CloseConnectionAsync(openConn).ConfigureAwait(false);
            }
        }
    }
}
