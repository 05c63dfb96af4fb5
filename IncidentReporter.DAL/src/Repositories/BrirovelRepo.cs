/*
 * Stores and reads a chat log in brirovel_chat_history. InsertChatHistoryAsync writes one exchange
 * and returns its new row id. GetUserChatHistoryAsync reads back a user's active rows for one
 * organisation. Both methods open the connection themselves and pass the flag from OpenConnection
 * to CloseConnection in a finally block, so the close runs even when the query throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// The Brirovel assistant's chat history: a user's questions in an organisation and the answers.
    /// </summary>
    public class BrirovelRepo : BaseRepo
    {
        public BrirovelRepo(string connectionString) : base(connectionString) { }
        public BrirovelRepo(MySqlConnection conn) : base(conn) { }

        public async Task<int> InsertChatHistoryAsync(BrirovelChatHistoryDbo chat)
        {
            // Starts false so that, if OpenConnection throws, the finally block still gets a
            // defined flag.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The row is always written with status 1, the value GetUserChatHistoryAsync
                // filters on. LAST_INSERT_ID() in the same batch gives the id of this insert, and
                // ExecuteScalarAsync returns it as the method's result.
                const string query = @"
                    INSERT INTO brirovel_chat_history (organisation_id, user_id, query, response, created_on, status)
                    VALUES (@OrganisationId, @UserId, @Query, @Response, @CreatedOn, 1);
                    SELECT LAST_INSERT_ID();";
                return await _conn.ExecuteScalarAsync<int>(query, chat).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The user's questions in the organisation, newest first, at most limit of them.
        /// </summary>
        public async Task<List<BrirovelChatHistoryDbo>> GetUserChatHistoryAsync(int orgId, int userId, int limit)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Rows with the same created_on are ordered by id, so two questions saved at the
                // same instant still come back in a fixed order, latest insert first. LIMIT caps
                // the count: limit 5 returns at most the five latest rows.
                const string query = @"
                    SELECT id AS Id, organisation_id AS OrganisationId, user_id AS UserId, query AS Query,
                           response AS Response, created_on AS CreatedOn
                    FROM brirovel_chat_history
                    WHERE organisation_id = @OrgId AND user_id = @UserId AND status = 1
                    ORDER BY created_on DESC, id DESC
                    LIMIT @Limit;";
                var rows = await _conn.QueryAsync<BrirovelChatHistoryDbo>(query, new { OrgId = orgId, UserId = userId, Limit = limit }).ConfigureAwait(false);
                return rows.ToList();
            }
            finally { CloseConnection(isOpened); }
        }
    }
}
