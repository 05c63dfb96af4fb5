using System.Linq;
using Dapper;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// The short code of the organisation's site with this id, or null when the organisation has no such site
        /// (the site part of a record's UID).
        /// </summary>
        public string GetSiteShortCodeById(int siteId, int orgId)
        {
            bool isOpened = false;
            try
            {
                var strQuery = @"SELECT il.short_code
                                        from incident_locations as il
                                where il.id = @siteId AND il.organisation_id = @orgId";

                isOpened = OpenConnection();
                return _conn.Query<string>(strQuery, new { siteId, orgId }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
