/*
 * Adds nothing to BaseRepo except two constructors forwarding either a MySQL connection or a
 * connection string.
 */
namespace IncidentReporter.DAL.Repositories
{
    using MySql.Data.MySqlClient;

    public class LotoRepo : BaseRepo
    {
        // Constructor
        public LotoRepo(MySqlConnection conn) : base (conn)
        {

        }
        public LotoRepo (string connectionString) : base (connectionString)
        {

        }
    }
}
