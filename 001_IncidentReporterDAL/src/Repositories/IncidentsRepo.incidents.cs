using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// The name of an active area mapped to one of the organisation's sites, or an empty string.
        /// </summary>
        public string GetAreaNameById(int areaId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<string>(@"
                    SELECT a.area_name
                    FROM areas a
                    INNER JOIN area_sites ars ON ars.area_id = a.id AND ars.status = @Status
                    INNER JOIN incident_locations il ON il.id = ars.site_id AND il.organisation_id = @OrgId
                    WHERE a.id = @AreaId AND a.status = @Status
                    LIMIT 1", new { AreaId = areaId, OrgId = orgId, Status = (int)RecordStatus.Active }) ?? string.Empty;
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
