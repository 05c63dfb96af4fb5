using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class InspectionsRepo
    {
        /// <summary>
        /// The short codes an inspection's UID is built from (organisation, inspection type, site),
        /// read inside the caller's open transaction, as GetShortCodeAutoInspection reads them.
        /// </summary>
        public InspectionShortCodesDTO GetShortCodeByOrgId(InspectionDBO inspection, MySqlTransaction transaction)
        {
            const string query = @"SELECT
                            (SELECT short_code FROM organisations WHERE id = @OrganisationId ) AS OrganisationShortCode,
                            (SELECT short_code FROM inspection_types WHERE id = @InspectionTypeId ) AS InspectionTypeShortCode,
                            (SELECT short_code FROM incident_locations WHERE organisation_id = @OrganisationId AND id = @SiteId) AS SiteShortCode;";
            return _conn.Query<InspectionShortCodesDTO>(query, new
            {
                inspection.OrganisationId,
                inspection.InspectionTypeId,
                inspection.SiteId
            }, transaction).FirstOrDefault();
        }
    }
}
