/*
 * Adds no members of its own, only passing either an existing MySqlConnection or a connection
 * string through to BaseRepo.
 */
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public class EmployeeMedicalRepo : BaseRepo
    {
        public EmployeeMedicalRepo(MySqlConnection conn) : base(conn) { }
        public EmployeeMedicalRepo(string connectionString) : base(connectionString) { }
    }
}
