/*
 * Keeps monthly incident statistics per division: one method counts a division's active incidents
 * created in a calendar month, and the other writes a stat row for that month. Both take the month
 * from a DateTime and use only its month and year.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// The division's active incidents created in the month of the given date.
        /// </summary>
        public int GetTotalIncidentCountByDivisionId(int divisionId, int organisationId, DateTime month)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only the month and year of the month argument are compared, so passing the 1st
                // or the 20th of a month gives the same count, whatever the time of day.
                return _conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM incidents
                                                  WHERE division_id = @DivisionId AND organisation_id = @OrganisationId AND status = 1
                                                    AND MONTH(created) = @Month AND YEAR(created) = @Year;",
                    new { DivisionId = divisionId, OrganisationId = organisationId, Month = month.Month, Year = month.Year });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Stores the division's stat row for the month of the given date; the resolved figures
        /// are filled in later by UpdateIncidentStatWithResolvedIncidents.
        /// </summary>
        public int AddIncidentStats(IncidentStatDBO incidentStat, DateTime month)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Execute returns the number of rows inserted, 1 on success, not the new row's id.
                // The month and year come from the month argument, not from the stat object.
                // IncidentsListStr is stored as it is when set; otherwise the list is serialized
                // to JSON, and a null list is stored as the text null.
                return _conn.Execute(@"INSERT INTO incident_stats
                                           (organisation_id, division_id, month, year, total_incident_count, total_resolved_incidents, incidents_list)
                                       VALUES (@OrganisationId, @DivisionId, @Month, @Year, @TotalIncidentsCount, @TotalResolvedIncidents, @IncidentsList);",
                    new
                    {
                        incidentStat.OrganisationId,
                        incidentStat.DivisionId,
                        Month = month.Month,
                        Year = month.Year,
                        incidentStat.TotalIncidentsCount,
                        incidentStat.TotalResolvedIncidents,
                        IncidentsList = incidentStat.IncidentsListStr ?? JsonConvert.SerializeObject(incidentStat.IncidentsList)
                    });
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
