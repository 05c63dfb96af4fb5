/*
 * Base class for MySQL repositories that runs Dapper queries either on one shared connection or on
 * short-lived connections of their own. The shared-connection helpers open _conn only if it is
 * closed, and close it only if they opened it. So a connection the caller already opened, or an
 * outer helper call, stays open across inner calls. The ExecuteQuery helpers instead build a fresh
 * connection from the stored string for each call and dispose it afterwards, unless a transaction
 * supplies the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public abstract class BaseRepo
    {
        protected MySqlConnection _conn;

        /// <summary>
        /// The mysql connection string, kept so ExecuteQuery can open its own short-lived
        /// connections next to the shared _conn.
        /// </summary>
        protected readonly string _connectionString;

        public BaseRepo(string connectionString)
        {
            _conn = new MySqlConnection(connectionString);
            _connectionString = connectionString;
        }

        public BaseRepo(MySqlConnection conn)
        {
            _conn = conn;
            // A null connection leaves the stored connection string null too.
            _connectionString = conn?.ConnectionString;
        }

        /// <summary>
        /// Returns true only when this call did the opening; callers pass that flag to
        /// CloseConnection so only the opener closes. If _conn is already Open, this returns false
        /// and the matching close is skipped.
        /// </summary>
        protected bool OpenConnection()
        {
            if (_conn.State == ConnectionState.Closed)
            {
                _conn.Open();
                return true;
            }

            return false;
        }

        /// <summary>
        /// With canClose false the connection is left as it is, so the code that opened it keeps
        /// ownership.
        /// </summary>
        protected void CloseConnection(bool canClose)
        {
            if (canClose)
            {
                if (_conn != null)
                    _conn.Close();
            }
        }

        protected async Task<bool> OpenConnectionAsync()
        {
            if (_conn.State == ConnectionState.Closed)
            {
                await _conn.OpenAsync();
                return true;
            }

            return false;
        }

        protected async Task CloseConnectionAsync(bool canClose)
        {
            if (canClose)
            {
                if (_conn != null)
                    await _conn.CloseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The open happens inside the try, so if opening throws, the finally runs with opened
        /// still false and closes nothing.
        /// </summary>
        protected async Task<int> ExecuteScalarAsync(string qry, object parameters = null)
        {
            var opened = false;

            try
            {
                opened = await OpenConnectionAsync().ConfigureAwait(false);

                return await _conn.ExecuteScalarAsync<int>(qry, param: parameters).ConfigureAwait(false);
            }
            finally
            {
                await CloseConnectionAsync(opened).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Here the open is outside the try, so a failed open skips the finally; a successful one
        /// is closed only if this call opened it. Returns Dapper's affected-row count.
        /// </summary>
        protected async Task<int> ExecuteAsync(string qry, object parameters = null, IDbTransaction transaction = null)
        {
            var opened = await OpenConnectionAsync().ConfigureAwait(false);

            try
            {
                return await _conn.ExecuteAsync(sql: qry, param: parameters, transaction: transaction)
                    .ConfigureAwait(false);
            }
            finally
            {
                await CloseConnectionAsync(opened).ConfigureAwait(false);
            }
        }

        protected async Task<List<T>> QueryListAsync<T>(string qry, object parameters = null, bool buffered = true, IDbTransaction transaction = null)
        {
            var opened = await OpenConnectionAsync().ConfigureAwait(false);

            try
            {
                var result = await _conn.QueryAsync<T>(sql: qry, param: parameters, transaction: transaction).ConfigureAwait(false);
                // AsList materialises the results before the finally may close the shared
                // connection.
                return result.AsList();
            }
            finally
            {
                await CloseConnectionAsync(opened).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns null when the query yields no rows, since T is limited to reference types.
        /// </summary>
        protected async Task<T> QueryFirstOrDefaultAsync<T>(string qry, object parameters = null, IDbTransaction transaction = null)
            where T : class
        {
            var opened = await OpenConnectionAsync().ConfigureAwait(false);
            try
            {
                return await _conn.QueryFirstOrDefaultAsync<T>(sql: qry, param: parameters, transaction: transaction)
                    .ConfigureAwait(false);
            }
            finally
            {
                await CloseConnectionAsync(opened).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The connection is disposed when the using block ends, so the delegate must finish all
        /// reading before it returns.
        /// </summary>
        protected T ExecuteQuery<T>(Func<IDbConnection, T> query)
        {
            using (var connection = new MySqlConnection(_connectionString))
            {
                connection.Open();
                return query(connection);
            }
        }

        /// <summary>
        /// The connection stays open until the delegate's task completes and is then disposed.
        /// </summary>
        protected async Task<T> ExecuteQueryAsync<T>(Func<IDbConnection, Task<T>> query)
        {
            using (var connection = new MySqlConnection(_connectionString))
            {
                await connection.OpenAsync();
                return await query(connection);
            }
        }

        /// <summary>
        /// Runs the query on the connection of the caller's transaction when one is given, so the
        /// write takes part in it; otherwise on a connection of its own.
        /// </summary>
        protected Task<T> ExecuteQueryAsync<T>(IDbTransaction transaction, Func<IDbConnection, Task<T>> query)
        {
            // The transaction's connection is neither opened nor disposed here; the caller that
            // owns the transaction manages it.
            return transaction != null ? query(transaction.Connection) : ExecuteQueryAsync(query);
        }
    }
}
