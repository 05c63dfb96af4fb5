/*
 * Reads the permit-to-work job types that are in the active status. The repository can be built
 * from a connection string or from an existing MySqlConnection, and both are handed to BaseRepo.
 * GetJobTypesAsync opens the connection, runs one query, returns the rows as a list and closes the
 * connection in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>Lookups shared by the API's flows: the permit-to-work job types.</summary>
    public class UtilityRepo : BaseRepo
    {
        /// <summary>
        /// Hands the connection string to BaseRepo, which supplies _conn and the open and close
        /// helpers used below.
        /// </summary>
        public UtilityRepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Hands an existing MySqlConnection to BaseRepo instead of a connection string.
        /// </summary>
        public UtilityRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>The active permit-to-work job types (id and name).</summary>
        public async Task<List<JobTypeDTO>> GetJobTypesAsync()
        {
            bool openConn = false;
            try
            {
                // The aliases match the JobTypeDTO property names, which is how Dapper maps the
                // columns; a renamed property needs its alias changed here too.
                const string sql = @"SELECT id AS JobTypeId, job_type AS JobTypeName, document_number AS DocumentNumber
                                     FROM ptw_job_types WHERE status = @Status";
                openConn = await OpenConnectionAsync().ConfigureAwait(false);
                // Returns an empty list when no active job types exist.
                return (await _conn.QueryAsync<JobTypeDTO>(sql, new { Status = (int)RecordStatus.Active }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                await CloseConnectionAsync(openConn).ConfigureAwait(false);
            }
        }
    }
}
