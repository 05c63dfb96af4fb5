/*
 * Tracks token identifiers (jti) per user in the jwt_token_blacklist table and whether each one is
 * blacklisted, running Dapper queries over the MySQL connection held by BaseRepo. SaveJti inserts
 * a row for a token. AddJtiToBlacklist and BlacklistAllJtisForUserId set is_blacklisted to
 * RecordStatus.Active, for one token or for all of a user's tokens that are still Inactive.
 * GetBlacklistedJtiCount reads that flag back for a token. Each method opens the connection, runs
 * one statement, and in finally passes the flag returned by OpenConnection to CloseConnection, so
 * that call runs even when the query throws.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class JwtRepo : BaseRepo
    {
        public JwtRepo(MySqlConnection conn) : base(conn) { }
        public JwtRepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// A result above zero means the token is blacklisted; zero covers both a jti that was
        /// never saved and one that is not flagged Active.
        /// </summary>
        public int GetBlacklistedJtiCount(string jti)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT COUNT(*) FROM jwt_token_blacklist WHERE jti=@Jti and is_blacklisted=@Status";
                var parameters = new { jti = jti, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<int> AddJtiToBlacklist(string jti, long userId)
        {
            bool isOpened = false;
            try
            {
                // Both jti and user_id must match, so a token stored under a different user is
                // left unchanged and the method returns 0.
                string query = @"UPDATE jwt_token_blacklist
                                SET is_blacklisted=@Status
                                WHERE jti=@Jti and user_id=@UserId";
                var parameters = new { jti = jti, UserId = userId, LastUpdatedOn = DateTime.UtcNow, LastUpdatedBy = userId, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<long> SaveJti(string jti, long userId)
        {
            bool isOpened = false;
            try
            {
                // LAST_INSERT_ID is read in the same batch on the same connection, and the
                // resulting id is read as int before widening to long.
                string query = @"INSERT INTO jwt_token_blacklist(jti, user_id, created_on, created_by)
                                VALUES(@Jti, @UserId, @CreatedOn, @CreatedBy);
                                SELECT LAST_INSERT_ID();";
                var parameters = new { jti = jti, UserId = userId, CreatedOn = DateTime.UtcNow, CreatedBy = userId };
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int BlacklistAllJtisForUserId(long userId)
        {
            bool isOpened = false;
            try
            {
                // Filtering on Inactive makes the returned count cover only the tokens this call
                // newly blacklisted, not ones that were already blacklisted.
                string query = @"UPDATE jwt_token_blacklist
                                SET is_blacklisted=@Status
                                WHERE user_id=@UserId AND is_blacklisted=@NotBlacklisted";
                var parameters = new { UserId = userId, LastUpdatedOn = DateTime.UtcNow, LastUpdatedBy = userId, Status = RecordStatus.Active, NotBlacklisted = RecordStatus.Inactive  };
                isOpened = OpenConnection();
                return _conn.Execute(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}
