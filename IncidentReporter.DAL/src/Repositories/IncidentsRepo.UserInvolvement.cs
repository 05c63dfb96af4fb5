/*
 * Finds active incidents whose users_involved text lists a given user id, maps them to IncidentDBO
 * by the column aliases, and opens and closes the shared connection around that one query.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// The tickets whose users_involved list (comma-separated user ids) names the user; the
        /// caller (UsersBLL) splits the list again to keep exact matches only.
        /// </summary>
        public List<IncidentDBO> GetIncidentsIfUserInvolved(int userId)
        {
            bool openConn = false;
            try
            {
                // REPLACE removes spaces, so '4, 12' becomes '4,12'. FIND_IN_SET then gives the
                // 1-based position of a whole list item. For user 12 it returns 2 and the row is
                // kept, while a stored item 112 never matches 12.
                string sqlQuery = @"SELECT i.id AS Id,
                                        i.incident_uid AS IncidentUid,
                                        i.organisation_id AS OrganisationId,
                                        i.incident_description AS IncidentDescription,
                                        i.created AS CreatedOn,
                                        i.status AS Status,
                                        i.users_involved AS UsersInvolved
                                FROM incidents AS i
                                WHERE FIND_IN_SET(@UserId, REPLACE(i.users_involved, ' ', '')) > 0
                                  AND i.status = @Status";

                openConn = this.OpenConnection();
                // The id is bound as text to match the text items FIND_IN_SET compares, and Status
                // is RecordStatus.Active cast to int.
                return _conn.Query<IncidentDBO>(sqlQuery, new { UserId = userId.ToString(), Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }
    }
}
