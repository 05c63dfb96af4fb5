using IncidentReporter.DAL.Models;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// Stores the incidents (tickets) one by one as CreateIncident does, on one connection, and
        /// returns their ids in the order given.
        /// </summary>
        public List<long> CreateIncidentsBatch(List<IncidentDBO> incidents)
        {
            var ids = new List<long>();
            if (incidents == null || incidents.Count == 0) return ids;

            var openConn = false;
            try
            {
                openConn = this.OpenConnection();
                foreach (var incident in incidents)
                {
                    ids.Add(CreateIncident(incident));
                }
                return ids;
            }
            finally
            {
                this.CloseConnection(openConn);
            }
        }
    }
}
