/*
 * Reads the active appointments tied to one incident through org_invoices. It reuses the main
 * part's column list and joins, so each row maps onto AppointmentDBO in the same way, with the
 * incident's id and uid added. The connection is opened and closed around the single query.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class AppointmentsRepo
    {
        /// <summary>
        /// The active appointments billed with the ticket (org_invoices links an appointment to a
        /// ticket), earliest start first.
        /// </summary>
        public List<AppointmentDBO> GetAppointmentsByIncident(int incidentId)
        {
            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // DISTINCT collapses the repeated rows that appear when several invoice rows link
                // the same appointment to this incident. The LEFT JOIN on incidents keeps an
                // appointment even when its incident row is gone, with IncidentUid left null.
                return _conn.Query<AppointmentDBO>("SELECT DISTINCT " + AppointmentColumns
                    + ", inv.incident_id AS IncidentId, inc.incident_uid AS IncidentUid" + AppointmentJoins
                    + @" JOIN org_invoices inv ON inv.appointment_id = a.id
                         LEFT JOIN incidents inc ON inc.id = inv.incident_id
                         WHERE a.status = 1 AND inv.incident_id = @IncidentId ORDER BY a.appointment_start_time",
                    new { IncidentId = incidentId }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}
