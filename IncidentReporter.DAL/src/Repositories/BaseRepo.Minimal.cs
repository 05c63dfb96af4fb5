namespace IncidentReporter.DAL.Repositories
{
    using MySql.Data.MySqlClient;
    using System.Data;
    using System.Threading.Tasks;

    /// <summary>
    /// Database session base repository
    /// </summary>
    public abstract class BaseRepo
    {
        /// <summary>
        /// The Application Version MySql connection object.
        /// </summary>
        protected MySqlConnection _conn;

        /// <summary>
        /// The mysql connection string
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseRepo" /> class.
        /// </summary>
        /// <param name="conn">Database connection</param>
        public BaseRepo(MySqlConnection conn)
        {
            // With this constructor _connectionString is taken from the given connection, so
            // ExecuteQuery and ExecuteQueryAsync use the same connection string.
            _conn = conn;
            _connectionString = conn?.ConnectionString;
        }

        /// <summary>
        /// Keeps the string so ExecuteQuery can open its own short-lived connections next to the
        /// shared _conn.
        /// </summary>
        public BaseRepo(string connectionString)
        {
            _conn = new MySqlConnection(connectionString);
            _connectionString = connectionString;
        }

        /// <summary>
        /// Check and open a connection if it was closed
        /// </summary>
        /// <returns>True if state is originally closed, otherwise False</returns>
        protected bool OpenConnection()
        {
            bool wasNotOpen = false;

            if (_conn != null)
            {
                // Any state other than Open, such as Broken, triggers Open.
                if (_conn.State != ConnectionState.Open)
                {
                    _conn.Open();
                    // The caller passes this flag to CloseConnection so that a connection opened
                    // by someone else is left open.
                    wasNotOpen = true;
                }
            }

            return wasNotOpen;
        }

        protected void CloseConnection(bool isOpened)
        {
            if (_conn != null && _conn.State != ConnectionState.Closed)
            {
                // Only closes a connection that this call opened.
                if (isOpened)
                {
                    _conn.Close();
                }
            }
        }

        protected T ExecuteQuery<T>(System.Func<IDbConnection, T> query)
        {
            // Each call gets a fresh connection that is disposed when the query returns; anything
            // the delegate returns that is read lazily must be consumed inside it.
            using (var connection = new MySqlConnection(_connectionString))
            {
                connection.Open();
                return query(connection);
            }
        }

        protected async Task<T> ExecuteQueryAsync<T>(System.Func<IDbConnection, Task<T>> query)
        {
            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                return await query(connection);
            }
        }
    }
}
